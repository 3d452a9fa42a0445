/*
 * Builds this product's installer description and passes it, with the command-line arguments, to
 * the shared installer runner, whose integer result becomes the process exit code. The description
 * sets up a Windows service, a shortcut, files kept on upgrade, a process closed before install,
 * and wizard branding whose licence text is read from an embedded resource.
 */
using System.Windows;
using Fenrerel.Hive.Installer.Windows;

namespace Fenrerel.Hive.BDC.Setup;

internal static class Program
{
    /// <summary>
    /// The service install arguments send credentials only for a fresh install with a non-blank
    /// account, so an upgrade keeps the existing service account. For example, exists false with
    /// account " DOM\svc " gives the trimmed "DOM\svc", and a null password becomes "".
    /// </summary>
    private static ProductDefinition CreateProduct() => new()
    {
        AppId = "{A536E22D-D00A-4FEF-A717-05E2FDC20F9A}",
        ProductName = "Hive BDC",
        DisplayName = "Hive BDC, by Fenrerel",
        Publisher = "Fenrerel GmbH",
        PublisherUrl = new Uri("https://fenrerel.example"),
        HelpUrl = new Uri("https://fenrerel.example/products"),
        InstallFolder = @"Fenrerel\Hive BDC",
        MainExecutable = "HiveBDC.exe",
        UninstallerFileName = "HiveBDC-Setup.exe",
        KeepOnUpgrade = ["appsettings.json"],
        CloseBeforeInstall = ["HiveBDC.App.exe"],
        LaunchAfterInstall = "HiveBDC.App.exe",
        LaunchLabel = "Open the Hive BDC dashboard",
        Service = new ServiceDefinition
        {
            Name = "HiveBDC",
            Executable = "HiveBDC.exe",
            InstallArguments = (exists, account, password) => exists || string.IsNullOrWhiteSpace(account)
                ? ["install", "--quiet"]
                : ["install", "--quiet", "--account", account.Trim(), "--password", password ?? ""],
            UninstallArguments = ["uninstall", "--quiet"],
            AccountHint = "Leave both fields empty to run the service as LocalSystem, which is fine for local folders. "
                + "A domain account (DOMAIN\\user) is needed when the input folders are on a network share. "
                + "The account is checked with Windows before anything is installed.",
        },
        Shortcuts =
        [
            new ShortcutDefinition { Name = "Hive BDC Dashboard", Target = "HiveBDC.App.exe", Description = "Hive BDC dashboard" },
        ],
        Branding = new InstallerBranding
        {
            Logo = new Uri("pack://application:,,,/Assets/hive-bdc-logo.png"),
            SideImage = new Uri("pack://application:,,,/Assets/wizard-image.png"),
            Description = "Hive BDC turns the documents Dynamics AX / Dynamics 365 exports into e-invoices (XRechnung, ZUGFeRD) "
                + "and PDFs, and delivers them by mail and to SharePoint.",
            LicenseText = ReadResource("eula.txt"),
            AfterInstallHint = "Open the dashboard to set up input folders, SharePoint and mail.",
            UninstallKeepsNote = @"The licence, the logs and the export ledger in C:\ProgramData\HiveBDC are kept.",
        },
    };

    /// <summary>
    /// WPF windows need a single-threaded apartment; building an Application on any other thread
    /// throws.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Creating the Application first makes Application.Current exist before the installer
        // runner opens its windows.
        _ = new Application();
        return InstallerApp.Run(CreateProduct(), args);
    }

    private static string ReadResource(string name)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        // GetManifestResourceStream returns null when no resource matches the exact manifest name,
        // so a missing licence gives empty text rather than an exception.
        return stream is null ? "" : new StreamReader(stream).ReadToEnd();
    }
}
