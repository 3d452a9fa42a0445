using System.Diagnostics;
using System.IO;
using System.Text;

namespace Fenrerel.Hive.Installer.Windows;

/// <summary>
/// Human-readable log written next to the other messages of the installer. The file
/// looks like the Inno Setup log (same sections), so the support questions ("What do
/// you get in the setup log?") keep the same answer as before the technique change.
/// </summary>
internal sealed class SetupLog : IDisposable
{
    private readonly StreamWriter? _writer;
    public string? Path { get; }

    public SetupLog(string? path)
    {
        Path = path;
        if (path is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Append mode plus FileShare.ReadWrite lets a second process, such as the restarted
            // uninstaller given the same /LOG path, add to the same file. No BOM, so appending
            // never puts one mid-file. AutoFlush keeps each line even if the process is killed.
            _writer = new StreamWriter(
                new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                new UTF8Encoding(false))
            {
                AutoFlush = true,
            };
        }
        catch
        {
            // A log that cannot be opened must not stop setup. A null Path tells callers there is
            // no file.
            _writer = null;
            Path = null;
        }
    }

    /// <summary>
    /// Same pattern as the Inno Setup setup log: a counter picks a free file name
    /// for the day, and a GUID is used when all numbers are taken.
    /// </summary>
    public static string DefaultPath()
    {
        var folder = System.IO.Path.GetTempPath();
        var day = DateTime.Now.ToString("yyyy-MM-dd");
        // Counters run 1 to 999 and are printed as three digits, so the first free name ends in
        // "#001.txt".
        for (var counter = 1; counter < 1000; counter++)
        {
            var candidate = System.IO.Path.Combine(folder, $"Setup Log {day} #{counter:000}.txt");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
        // All 999 names are taken: the 32 hex digits of a new GUID stand in for the counter.
        return System.IO.Path.Combine(folder, $"Setup Log {day} #{Guid.NewGuid():N}.txt");
    }

    private readonly object _gate = new();
    public event Action<string>? Line;

    public void Info(string message) => Write("INF", message);
    public void Warn(string message) => Write("WRN", message);
    public void Error(string message) => Write("ERR", message);

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        // The same gate as Dispose. A write after Dispose throws inside the try and is dropped.
        lock (_gate)
        {
            try
            {
                _writer?.WriteLine(line);
            }
            catch
            {
            }
        }
        // Raised outside the lock, so a handler that logs again or blocks does not hold the gate.
        // It fires even when there is no file.
        Line?.Invoke(line);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
        }
    }
}

/// <summary>
/// Command-line options in the Inno Setup style. The switches the scripts of this
/// repository pass are understood (<c>/VERYSILENT</c>, <c>/SUPPRESSMSGBOXES</c>,
/// <c>/LOG</c>, <c>/UNINSTALL</c>, <c>/DIR=</c>, <c>/TASKS=...desktopicon</c>); the
/// rest is kept in <see cref="Ignored"/> so the log shows what was not acted on.
/// </summary>
public sealed class SetupOptions
{
    public SetupUi Ui { get; private set; }
    public bool IsSilent => Ui != SetupUi.Interactive;
    public bool SuppressMessageBoxes { get; private set; }
    public bool Uninstall { get; private set; }
    /// <summary>Explicit log path; <c>null</c> uses the default based on <see cref="LogRequested"/>.</summary>
    public string? LogPath { get; private set; }
    public bool LogRequested { get; private set; }
    public string? InstallDir { get; private set; }

    /// <summary>Account for <see cref="ServiceDefinition"/>; empty means LocalSystem.</summary>
    public string? ServiceAccount { get; private set; }
    public string? ServicePassword { get; private set; }

    /// <summary>The desktop shortcut checkbox was ticked (<c>/DESKTOPICON</c> or <c>/TASKS=</c>).</summary>
    public bool DesktopIcon { get; private set; }

    /// <summary>A silent run refuses to downgrade unless this is set.</summary>
    public bool AllowDowngrade { get; private set; }

    /// <summary>
    /// Set by the re-launched copy run from <c>%TEMP%</c>: the install folder comes
    /// with the switch because the running file itself sits inside it.
    /// </summary>
    public string? FromTempFor { get; private set; }

    public IList<string> Ignored { get; } = new List<string>();

    public static SetupOptions Parse(IEnumerable<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var options = new SetupOptions();
        foreach (var raw in args)
        {
            var trimmed = raw.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            // Both "/" and "-" start a switch. TrimStart below removes every leading one, so
            // "--LOG" is read as LOG.
            var isSwitch = trimmed[0] is '/' or '-';
            if (!isSwitch)
            {
                // Positional tokens are not used; they are only logged.
                options.Ignored.Add(trimmed);
                continue;
            }

            var body = trimmed.TrimStart('/', '-');
            var eq = body.IndexOf('=');
            // Only the name is upper-cased; the value keeps its case.
            var name = (eq < 0 ? body : body[..eq]).ToUpperInvariant();
            var value = eq < 0 ? null : Unquote(body[(eq + 1)..]);

            switch (name)
            {
                // Accepted without effect, so Inno-style command lines keep working.
                case "NORESTART" or "NOCANCEL" or "NOCLOSEAPPLICATIONS" or "SP-":
                    break;
                case "SILENT":
                    // /SILENT never lowers an earlier /VERYSILENT, so the order of the two
                    // switches does not matter.
                    if (options.Ui != SetupUi.VerySilent)
                    {
                        options.Ui = SetupUi.Silent;
                    }
                    break;
                case "VERYSILENT":
                    options.Ui = SetupUi.VerySilent;
                    break;
                case "SUPPRESSMSGBOXES":
                    options.SuppressMessageBoxes = true;
                    break;
                case "LOG":
                    options.LogRequested = true;
                    // /LOG with no value or a blank one still asks for a log, at the default path.
                    options.LogPath = string.IsNullOrWhiteSpace(value) ? null : value;
                    break;
                case "DIR":
                    options.InstallDir = string.IsNullOrWhiteSpace(value) ? null : value;
                    break;
                case "SVCACCOUNT":
                    // A value of "" after "=" keeps an empty account, meaning LocalSystem. A
                    // switch without "=" gives null.
                    options.ServiceAccount = value?.Trim();
                    break;
                case "SVCPASSWORD":
                    // Not trimmed, because spaces can be part of a password.
                    options.ServicePassword = value;
                    break;
                case "DESKTOPICON":
                    options.DesktopIcon = true;
                    break;
                case "TASKS":
                    // /TASKS="startmenu,desktopicon" is unquoted, then split at commas. Only
                    // desktopicon is acted on, and the other tasks are not put in Ignored.
                    if ((value ?? "").Split(',').Any(t => t.Trim().Equals("desktopicon", StringComparison.OrdinalIgnoreCase)))
                    {
                        options.DesktopIcon = true;
                    }
                    break;
                case "UNINSTALL":
                    options.Uninstall = true;
                    break;
                case "FROMTEMP":
                    options.FromTempFor = value;
                    // The re-launched copy gets /FROMTEMP, so that switch alone is enough to run
                    // the uninstall.
                    options.Uninstall = true;
                    break;
                case "ALLOWDOWNGRADE":
                    options.AllowDowngrade = true;
                    break;
                default:
                    options.Ignored.Add(trimmed);
                    break;
            }
        }
        return options;
    }

    /// <summary>
    /// Arguments that forward the silence flags a run was started with to a second
    /// process (the re-launched uninstaller). Options Inno Setup would not
    /// understand are never forwarded.
    /// </summary>
    public IReadOnlyList<string> ToArguments()
    {
        var list = new List<string>();
        // Ui holds one value, so at most one of /SILENT and /VERYSILENT is added.
        if (Ui == SetupUi.Silent)
        {
            list.Add("/SILENT");
        }
        if (Ui == SetupUi.VerySilent)
        {
            list.Add("/VERYSILENT");
        }
        if (SuppressMessageBoxes)
        {
            list.Add("/SUPPRESSMSGBOXES");
        }
        // An explicit path wins, and a bare /LOG is only sent when there is none. The account,
        // password and folder are never forwarded; RelaunchFromTemp adds /FROMTEMP itself.
        if (LogPath is not null)
        {
            list.Add("/LOG=" + LogPath);
        }
        else if (LogRequested)
        {
            list.Add("/LOG");
        }
        if (Uninstall)
        {
            list.Add("/UNINSTALL");
        }
        return list;
    }

    private static string Unquote(string value)
    {
        value = value.Trim();
        // One pair of surrounding quotes is removed. A lone '"' or a quote on only one side stays.
        return value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;
    }
}

/// <summary>
/// What the uninstall mode does (the Inno Setup uninstaller semantics), without any
/// UI: wait for the processes, unregister the service, remove the files this
/// installer put into the folder, the shortcuts and the uninstall entry.
/// </summary>
internal sealed class UninstallEngine
{
    private const string TempPrefix = "HiveInstallerUninstall-";
    private readonly ProductDefinition _product;
    private readonly Payload _payload;
    private readonly SetupLog _log;
    private readonly InstallEngine _helper;

    public Action<int, string> Progress { get; init; } = (_, _) => { };

    public UninstallEngine(ProductDefinition product, Payload payload, SetupLog log)
    {
        _product = product;
        _payload = payload;
        _log = log;
        // The helper is only used for WaitForExit here.
        _helper = new InstallEngine(product, payload, log, silent: true);
    }

    /// <summary>
    /// The folder being removed. A registered uninstaller sits in
    /// <c>{InstallFolder}\uninstall</c>, so the folder above that is the program
    /// folder in that case; otherwise the detected installation is used.
    /// </summary>
    public static string ResolveInstallDir(ProductDefinition product)
    {
        var here = Environment.ProcessPath;
        var dir = here is null ? null : Path.GetDirectoryName(here);
        // Compared without case, because Windows paths are not case-sensitive.
        if (dir is not null && Path.GetFileName(dir).Equals("uninstall", StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetDirectoryName(dir)!;
        }
        return InstallEngine.Detect(product).Dir!;
    }

    /// <summary>
    /// The uninstaller cannot remove its own folder while it runs, so it re-starts a
    /// copy of itself from <c>%TEMP%</c> (with the same file name) and leaves.
    /// Returns <c>false</c> when the copy could not be started; the caller then
    /// reports it.
    /// </summary>
    public static bool RelaunchFromTemp(SetupOptions options, string installDir, SetupLog log)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), TempPrefix + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(dir);
            // A unique folder name so two uninstall runs never share a copy being deleted.
            var copy = Path.Combine(dir, Path.GetFileName(Environment.ProcessPath)!);
            File.Copy(Environment.ProcessPath!, copy);
            var start = new ProcessStartInfo(copy)
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
            };
            foreach (var argument in options.ToArguments())
            {
                start.ArgumentList.Add(argument);
            }
            // The copy no longer sits in an uninstall folder, so ResolveInstallDir could not find
            // the program folder from its own path.
            start.ArgumentList.Add("/FROMTEMP=" + installDir);
            // Disposing releases only the process handle. The copy keeps running and is not waited
            // for.
            using var child = Process.Start(start);
            log.Info("Uninstaller restarted from " + copy);
            return true;
        }
        catch (Exception ex)
        {
            log.Error("The uninstaller could not restart from %TEMP%: " + ex.Message);
            return false;
        }
    }

    public (InstallerExitCode Code, string Message) Run(string installDir)
    {
        // Without the trim, "C:\Program Files\Hive\" would make the parent lookup in RemoveFiles
        // return the folder itself instead of "C:\Program Files".
        var dir = installDir.TrimEnd('\\');
        _log.Info($"Uninstalling {_product.ProductName} from {dir}.");
        try
        {
            // Nothing is removed until every listed process has exited. A timeout ends the run
            // with all files still in place.
            foreach (var exe in _product.CloseBeforeInstall)
            {
                Progress(10, "Waiting for " + exe + " to close...");
                if (!_helper.WaitForExit(Path.GetFileNameWithoutExtension(exe), 15))
                {
                    return (InstallerExitCode.PrepareFailed,
                        exe + " is still running. Close it and run the uninstall again.");
                }
            }
            // The service goes before the files, because unregistering runs its executable from
            // this folder.
            if (_product.Service is { } service)
            {
                Progress(25, $"Removing the {service.Name} service...");
                RemoveService(dir, service);
            }
            Progress(55, "Removing the program files...");
            RemoveFiles(dir);
            Progress(80, "Removing shortcuts...");
            foreach (var shortcut in _product.Shortcuts)
            {
                TryDelete(InstallEngine.StartMenuShortcutPath(shortcut), "shortcut");
                TryDelete(InstallEngine.DesktopShortcutPath(shortcut), "shortcut");
            }
            Progress(90, "Removing the uninstall entry...");
            using (var localMachine = NativeMethods.LocalMachine64())
            {
                localMachine.DeleteSubKeyTree(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + InstallPlan.UninstallKeyName(_product),
                    throwOnMissingSubKey: false);
            }
            Progress(100, _product.ProductName + " was removed.");
            _log.Info("Uninstall finished.");
            return (InstallerExitCode.Success, "");
        }
        catch (Exception ex)
        {
            _log.Error("Uninstall failed: " + ex.Message);
            return (InstallerExitCode.InstallFailed, ex.Message);
        }
    }

    internal void RemoveService(string dir, ServiceDefinition service)
    {
        // Without the executable the tool cannot run. The service stays registered and only a
        // warning is logged.
        if (!File.Exists(Path.Combine(dir, service.Executable)))
        {
            _log.Warn(service.Executable + " not found; the " + service.Name + " service is not unregistered.");
            return;
        }
        var exit = InstallEngine.RunTool(dir, service.Executable, service.UninstallArguments, TimeSpan.FromMinutes(2), _log);
        // A non-zero exit is only logged; the uninstall goes on.
        if (exit != 0)
        {
            _log.Warn($"Unregistering the service returned exit code {exit}.");
        }
        // Waits for the service process to exit so its executable is unlocked before the files are
        // deleted. The result is not checked.
        _helper.WaitForExit(Path.GetFileNameWithoutExtension(service.Executable), 15);
    }

    /// <summary>
    /// Only what this installer put there: the payload files, leftover updates and
    /// the <c>uninstall</c> and backup folders. Anything else stays.
    /// </summary>
    private void RemoveFiles(string dir)
    {
        foreach (var name in InstallPlan.FilesToRemove(_payload.FileNames))
        {
            TryDelete(Path.Combine(dir, name), "file");
        }
        if (Directory.Exists(dir))
        {
            // Leftovers from an interrupted upgrade: new files whose swap was only
            // scheduled.
            foreach (var leftover in Directory.EnumerateFiles(dir, "*.setup-new").ToList())
            {
                TryDelete(leftover, "file");
            }
        }
        foreach (var sub in new[] { "uninstall", ".setup-backup" })
        {
            var path = Path.Combine(dir, sub);
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Could not remove " + path + ": " + ex.Message);
            }
        }
        try
        {
            // The folder goes only when it is empty. User files keep it.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
            else if (Directory.Exists(dir))
            {
                _log.Info(dir + " still holds files that Setup did not install; the folder is kept.");
            }
            var parent = Path.GetDirectoryName(dir);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // An empty parent is removed too, but never Program Files itself. For "C:\Program
            // Files\Vendor\Hive", an empty "Vendor" is deleted non-recursively.
            if (parent is not null
                && !parent.Equals(programFiles, StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(parent)
                && !Directory.EnumerateFileSystemEntries(parent).Any())
            {
                Directory.Delete(parent);
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Could not remove the install folder: " + ex.Message);
        }
    }

    private void TryDelete(string path, string what)
    {
        try
        {
            // A file that is already gone is skipped without a log line.
            if (!File.Exists(path))
            {
                return;
            }
            File.Delete(path);
            _log.Info("Removed " + what + " " + path);
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not remove {what} {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Last step of a re-launched uninstaller: delete its own temporary copy. A
    /// detached helper waits a few seconds so the copy is no longer locked.
    /// </summary>
    public static void ScheduleSelfCleanup(SetupLog log)
    {
        var dir = Path.GetDirectoryName(Environment.ProcessPath);
        // Acts only when running from a folder made by RelaunchFromTemp. A normally started setup
        // never deletes its own folder.
        if (dir is null || !Path.GetFileName(dir).StartsWith(TempPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        try
        {
            // ping -n 5 sends five echoes a second apart, about four seconds, so this process has
            // exited first. "&" runs rmdir whatever ping returns.
            var start = new ProcessStartInfo("cmd.exe", "/c ping -n 5 127.0.0.1 >nul & rmdir /s /q \"" + dir + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var child = Process.Start(start);
        }
        catch (Exception ex)
        {
            log.Warn("The temporary uninstaller in " + dir + " could not be scheduled for deletion: " + ex.Message);
        }
    }
}
