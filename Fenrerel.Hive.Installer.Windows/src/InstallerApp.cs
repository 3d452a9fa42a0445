using System.IO;
using System.Reflection;
using System.Windows;
using Fenrerel.Hive.Installer.Windows.Wizard;

namespace Fenrerel.Hive.Installer.Windows;

/// <summary>
/// The start of a setup program: reads the command line, opens the log, checks the
/// definition, makes sure only one setup of the product runs, and runs the install
/// or the uninstall with or without the wizard. Returns the exit code.
/// </summary>
public static class InstallerApp
{
    public static int Run(ProductDefinition product, string[] args)
    {
        var options = SetupOptions.Parse(args);
        using var log = new SetupLog(options.LogPath ?? (options.LogRequested ? SetupLog.DefaultPath() : null));
        log.Info($"Setup of {product.ProductName} started: " + string.Join(' ', args.Select(a =>
            a.Trim().TrimStart('/', '-').StartsWith("SVCPASSWORD", StringComparison.OrdinalIgnoreCase) ? "/SVCPASSWORD=********" : a)));
        foreach (var ignored in options.Ignored)
        {
            log.Warn("Not used from the command line: " + ignored);
        }

        var problems = product.Validate();
        if (problems.Count > 0)
        {
            return Fail(product, options, log, "The product definition is not valid:\n" + string.Join("\n", problems));
        }

        // The copy restarted from %TEMP% waits for its parent to let go of the mutex.
        using var mutex = new Mutex(false, product.AppId);
        bool owned;
        try
        {
            owned = mutex.WaitOne(options.FromTempFor is null ? TimeSpan.Zero : TimeSpan.FromSeconds(10));
        }
        catch (AbandonedMutexException)
        {
            owned = true;
        }
        if (!owned)
        {
            return Fail(product, options, log, $"Another setup of {product.ProductName} is running. Wait until it is done.");
        }
        try
        {
            var payload = Payload.FromAssembly(Assembly.GetEntryAssembly()!);
            log.Info($"Setup carries {product.ProductName} {payload.Version}.");
            return options.Uninstall ? Uninstall(product, options, payload, log) : Install(product, options, payload, log);
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    private static int Install(ProductDefinition product, SetupOptions options, Payload payload, SetupLog log)
    {
        var existing = InstallEngine.Detect(product);
        log.Info(existing.IsUpgrade ? $"Version {existing.Version} is installed in {existing.Dir}." : "No installation was found.");
        return Start(new WizardWindow(product, options, payload, log, existing), options, log, unattended: options.IsSilent);
    }

    private static int Uninstall(ProductDefinition product, SetupOptions options, Payload payload, SetupLog log)
    {
        var dir = options.FromTempFor ?? UninstallEngine.ResolveInstallDir(product);
        if (string.IsNullOrWhiteSpace(dir))
        {
            return Fail(product, options, log, $"{product.ProductName} is not installed on this computer.");
        }
        // The registered uninstaller cannot remove the folder it runs from.
        if (options.FromTempFor is null
            && Path.GetFullPath(Environment.ProcessPath!).StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return UninstallEngine.RelaunchFromTemp(options, dir, log)
                ? (int)InstallerExitCode.Success
                : Fail(product, options, log, "The uninstaller could not restart from the temporary folder.");
        }
        var code = Start(new WizardWindow(product, options, payload, log, InstallEngine.Detect(product), dir), options, log, unattended: true);
        UninstallEngine.ScheduleSelfCleanup(log);
        return code;
    }

    /// <summary>
    /// Runs the dispatcher until the window closes. The run is started from the running
    /// dispatcher; a window that is never shown (<c>/VERYSILENT</c>) still closes.
    /// </summary>
    private static int Start(WizardWindow window, SetupOptions options, SetupLog log, bool unattended)
    {
        var app = Application.Current;
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        window.Closed += (_, _) => app.Shutdown();
        app.Dispatcher.BeginInvoke(() =>
        {
            if (options.Ui != SetupUi.VerySilent)
            {
                window.Show();
            }
            if (unattended)
            {
                window.StartUnattended();
            }
        });
        app.Run();
        log.Info($"Setup ended: {window.Result} ({(int)window.Result}), folder {window.InstallDir}.");
        return (int)window.Result;
    }

    private static int Fail(ProductDefinition product, SetupOptions options, SetupLog log, string message)
    {
        log.Error(message);
        if (!options.SuppressMessageBoxes)
        {
            MessageBox.Show(message, product.ProductName + " Setup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        return (int)InstallerExitCode.PrepareFailed;
    }
}
