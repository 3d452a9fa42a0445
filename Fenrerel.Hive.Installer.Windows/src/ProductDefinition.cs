using System.IO;

namespace Fenrerel.Hive.Installer.Windows;

/// <summary>
/// Everything that differs between the installed programs. The reusable part is
/// the installer framework (payload, silent installation, upgrade, uninstaller);
/// these values are the part that changes per program.
/// </summary>
public sealed class ProductDefinition
{
    /// <summary>
    /// GUID (braces included) of this product. Only one installer with a given
    /// AppId can run at a time; most installers use their AppId as their mutex name.
    /// </summary>
    public required string AppId { get; init; }

    /// <summary>
    /// Name as people know the program. The setup title, the taskbar and the
    /// uninstaller title are derived from it.
    /// </summary>
    public required string ProductName { get; init; }

    /// <summary>
    /// Name of the program in the operating system: the Programs and Features
    /// list, the start menu folder and the uninstaller title.
    /// Defaults to the product name.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// The required keyword only forces Publisher to be set, so Validate still rejects an empty or
    /// whitespace value.
    /// </summary>
    public required string Publisher { get; init; }
    public Uri? PublisherUrl { get; init; }
    public Uri? HelpUrl { get; init; }

    /// <summary>Relative to the Program Files folder, for example <c>Fenrerel\Product</c>.</summary>
    public required string InstallFolder { get; init; }

    /// <summary>Relative to the install folder.</summary>
    public required string MainExecutable { get; init; }

    /// <summary>
    /// File name of the uninstaller in the <c>uninstall</c> subfolder. The
    /// default is the product name without spaces followed by <c>-Setup.exe</c>,
    /// for example <c>Product-Setup.exe</c>.
    /// </summary>
    public string? UninstallerFileName { get; init; }

    /// <summary>
    /// Service installed and removed with this program, or <c>null</c> when the
    /// program runs without one.
    /// </summary>
    public ServiceDefinition? Service { get; init; }

    /// <summary>
    /// File names of settings copied from the installation being upgraded when
    /// this installer does not come with its own.
    /// </summary>
    public IReadOnlyCollection<string> KeepOnUpgrade { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Processes that are closed (if they are running) before the installation
    /// starts. Leave empty to wait for none.
    /// </summary>
    public IReadOnlyCollection<string> CloseBeforeInstall { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Shortcuts to create. Leave empty for none.
    /// </summary>
    public IReadOnlyCollection<ShortcutDefinition> Shortcuts { get; init; } = Array.Empty<ShortcutDefinition>();

    /// <summary>Text of the "Launch" checkbox after a successful installation.</summary>
    public string LaunchLabel { get; init; } = "Open the application";

    /// <summary>
    /// Executable started after a successful installation, relative to the
    /// install folder. <c>null</c> means <see cref="MainExecutable"/>, and an
    /// empty string offers no launch at all (an installer that only registers a
    /// service, for example).
    /// </summary>
    public string? LaunchAfterInstall { get; init; }

    /// <summary>
    /// Defaults to an empty branding: no license page, no description and the default blue accent.
    /// </summary>
    public InstallerBranding Branding { get; init; } = new();

    /// <summary>Name shown to people; falls back to <see cref="ProductName"/>.</summary>
    internal string EffectiveDisplayName =>
        string.IsNullOrWhiteSpace(DisplayName) ? ProductName : DisplayName;

    /// <summary>
    /// The uninstaller name, defaulting to the product name without spaces
    /// followed by <c>-Setup.exe</c> (spaces would need quoting in scripts and
    /// in the uninstall registry entry).
    /// </summary>
    internal string EffectiveUninstallerFileName =>
        string.IsNullOrWhiteSpace(UninstallerFileName)
            ? string.Concat(ProductName.Where(c => !char.IsWhiteSpace(c))) + "-Setup.exe"
            : UninstallerFileName;

    /// <summary>
    /// Empty when the definition can build an installer; otherwise one line per
    /// problem.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Every problem is collected instead of stopping at the first one, so a single run lists
        // them all.
        var problems = new List<string>();
        // The braces are stripped for the parse and then required separately, because
        // Guid.TryParse also accepts a GUID without them. A null AppId fails both tests.
        if (!Guid.TryParse(AppId?.Trim('{', '}'), out _)
            || AppId?.StartsWith('{') != true || AppId?.EndsWith('}') != true)
        {
            problems.Add("AppId must be a GUID in braces, for example {A536E22D-D00A-4FEF-A717-05E2FDC20F9A}.");
        }
        // The required keyword does not stop empty or whitespace strings, so they are checked
        // here.
        if (string.IsNullOrWhiteSpace(ProductName))
        {
            problems.Add("ProductName is required.");
        }
        if (string.IsNullOrWhiteSpace(Publisher))
        {
            problems.Add("Publisher is required.");
        }
        // Rooted paths are rejected because the folder is taken relative to Program Files.
        if (string.IsNullOrWhiteSpace(InstallFolder) || Path.IsPathRooted(InstallFolder))
        {
            problems.Add("InstallFolder must be a folder below Program Files, for example Fenrerel\\Product.");
        }
        if (string.IsNullOrWhiteSpace(MainExecutable))
        {
            problems.Add("MainExecutable is required.");
        }
        // Name and Executable are only checked when a service is set.
        if (Service is { } svc)
        {
            if (string.IsNullOrWhiteSpace(svc.Name))
            {
                problems.Add("Service.Name is required.");
            }
            if (string.IsNullOrWhiteSpace(svc.Executable))
            {
                problems.Add("Service.Executable is required.");
            }
        }
        // Each incomplete shortcut adds its own line, so the same message can appear several
        // times.
        foreach (var shortcut in Shortcuts)
        {
            if (string.IsNullOrWhiteSpace(shortcut.Name) || string.IsNullOrWhiteSpace(shortcut.Target))
            {
                problems.Add("Every shortcut needs a Name and a Target.");
            }
        }
        return problems;
    }
}

/// <summary>
/// A Windows service the product runs. The executable handles its own control
/// requests (install/uninstall arguments for the service) and runs as LocalSystem
/// by default; <c>InstallArguments</c> decides how the logon account is passed.
/// </summary>
public sealed class ServiceDefinition
{
    /// <summary>
    /// Validate requires both Name and Executable to be non-blank and reports each one separately.
    /// </summary>
    public required string Name { get; init; }
    public required string Executable { get; init; }

    /// <summary>
    /// Arguments that install the service. The first parameter tells the
    /// executable whether it is being installed or updated (<c>true</c>), the
    /// second and third are the account and its password (both empty for
    /// LocalSystem).
    /// </summary>
    public required Func<bool, string, string, IReadOnlyList<string>> InstallArguments { get; init; }

    public required IReadOnlyList<string> UninstallArguments { get; init; }

    /// <summary>Ask for the logon account before installing. Default on.</summary>
    public bool AskForAccount { get; init; } = true;

    /// <summary>Short helper text next to the account fields.</summary>
    public string AccountHint { get; init; } =
        "Leave both fields empty to run the service as LocalSystem. A domain account (DOMAIN\\user) is needed when the service works with network shares. The account is checked with Windows before anything is installed.";
}

/// <summary>
/// A start menu shortcut that can also be offered on the desktop. Validate reports a line for each
/// one that is missing a Name or a Target.
/// </summary>
public sealed class ShortcutDefinition
{
    /// <summary>File name of the shortcut without <c>.lnk</c>.</summary>
    public required string Name { get; init; }

    /// <summary>Executable name relative to the install folder, or a full path.</summary>
    public required string Target { get; init; }
    public string Description { get; init; } = "";

    /// <summary>Offer a desktop shortcut with a checkbox; the start menu one is always created.</summary>
    public bool OfferDesktop { get; init; } = true;
}

/// <summary>
/// Strings and images of the wizard that are not part of the framework.
/// Images are resources of the installer assembly (a <c>pack://</c> URI into the
/// assembly that the definition belongs to); the tile behind a product's logo is
/// drawn by the framework, so the logo PNG only needs its shape, not its
/// background; <c>Logo</c> files are PNG, <c>SideImage</c> a JPG or PNG that is
/// shown at full height on the right side of the welcome page.
/// </summary>
public sealed class InstallerBranding
{
    public Uri? Logo { get; init; }
    public Uri? SideImage { get; init; }

    /// <summary>One sentence about the program, shown on the welcome page.</summary>
    public string Description { get; init; } = "";

    /// <summary>License text shown on the license page; empty skips the page.</summary>
    public string LicenseText { get; init; } = "";

    /// <summary>Next step shown on the finish page, for example "Open the settings from the tray icon once."</summary>
    public string AfterInstallHint { get; init; } = "";

    /// <summary>Note shown above the "remove my settings" checkbox.</summary>
    public string UninstallKeepsNote { get; init; } = "";

    /// <summary>Accent color (hex); "#2563EB" keeps the default blue.</summary>
    public string AccentColor { get; init; } = "#2563EB";
}
