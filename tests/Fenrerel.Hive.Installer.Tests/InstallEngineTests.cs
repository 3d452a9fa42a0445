/*
 * Runs the install, update, uninstall and tool steps on real files in a TempFolder. Each test
 * builds a payload archive and a target folder, runs one step, then checks what the folder holds
 * and what FileChanges recorded. The update tests pass the previous folder as the fifth argument
 * to Unpack: null means a fresh install, and the target itself means an in-place update. The
 * RunTool test uses shell scripts, so it is marked as unsupported on Windows.
 */
using Fenrerel.Hive.Installer.Windows;

namespace Fenrerel.Hive.Installer.Tests;

/// <summary>The file work of install, update and uninstall, and the service tool runner, in a temporary folder.</summary>
public class InstallEngineTests
{
    /// <summary>
    /// Shared by the tests that never read the log; the RunTool test builds its own SetupLog with a
    /// file path so it can read the output.
    /// </summary>
    private static readonly SetupLog Log = new(null);

    [Fact]
    public void ANewInstallWritesThePayloadFiles()
    {
        using var temp = new TempFolder();
        var payload = temp.Payload("1.0", ("app.exe", "new app"), ("defaults.json", "{}"));
        var dir = Path.Combine(temp.Path, "Hive");
        Directory.CreateDirectory(dir);
        var changes = new InstallEngine.FileChanges();

        // Null for the previous folder makes this a fresh install into the empty folder.
        InstallEngine.Unpack(TempFolder.Product(), payload, dir, null, changes, Log);

        Assert.Equal("new app", File.ReadAllText(Path.Combine(dir, "app.exe")));
        // The folder was empty, so both payload files count as added and nothing counts as
        // replaced.
        Assert.Equal(["app.exe", "defaults.json"], changes.Added.Order());
        Assert.Empty(changes.Replaced);
    }

    [Fact]
    public void AnUpdateIntoAnotherFolderKeepsTheSettingsThePayloadLacks()
    {
        using var temp = new TempFolder();
        var payload = temp.Payload("2.0", ("app.exe", "new app"), ("defaults.json", "new defaults"));
        var old = temp.Make("old", ("app.exe", "old app"), ("appsettings.json", "mine"), ("defaults.json", "old defaults"));
        var dir = temp.Make("new");

        // Both settings files are listed to keep on upgrade. The payload still wins for
        // defaults.json, while appsettings.json, which the payload lacks, is carried over from the
        // old folder.
        InstallEngine.Unpack(TempFolder.Product("appsettings.json", "defaults.json"), payload, dir, old, new InstallEngine.FileChanges(), Log);

        Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "appsettings.json")));
        Assert.Equal("new defaults", File.ReadAllText(Path.Combine(dir, "defaults.json")));
    }

    [Fact]
    public void AFailedUpdateLeavesThePreviousFilesAsTheyWere()
    {
        using var temp = new TempFolder();
        var payload = temp.Payload("2.0", ("a.exe", "new a"), ("b.dll", "new b"), ("c.dll", "new c"));
        var dir = temp.Make("Hive", ("a.exe", "old a"), ("settings.json", "mine"));
        // A directory named b.dll stands where a payload file must go, so Unpack fails part way
        // through.
        Directory.CreateDirectory(Path.Combine(dir, "b.dll"));
        var changes = new InstallEngine.FileChanges();

        // The same folder as target and previous folder makes this an in-place update.
        Assert.ThrowsAny<Exception>(() => InstallEngine.Unpack(TempFolder.Product(), payload, dir, dir, changes, Log));
        // Restore undoes the work using the changes recorded up to the failure.
        InstallEngine.Restore(dir, changes, Log);

        // The old a.exe and the user's file are back, no c.dll remains, and the backup folder is
        // gone.
        Assert.Equal("old a", File.ReadAllText(Path.Combine(dir, "a.exe")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "settings.json")));
        Assert.False(File.Exists(Path.Combine(dir, "c.dll")));
        Assert.False(Directory.Exists(Path.Combine(dir, ".setup-backup")));
    }

    [Fact]
    public void UninstallRemovesOnlyWhatSetupPutThere()
    {
        using var temp = new TempFolder();
        var payload = temp.Payload("1.0", ("app.exe", "app"));
        // The folder holds the installed file, a leftover ".setup-new" file and a file the user
        // added.
        var dir = temp.Make("Hive", ("app.exe", "app"), ("app.exe.setup-new", "pending"), ("report.pdf", "user's"));
        temp.Make(Path.Combine("Hive", "uninstall"), ("HiveTest-Setup.exe", "setup"));

        new UninstallEngine(TempFolder.Product(), payload, Log).Run(dir);

        // Only the user's file survives; the payload file, the leftover and the uninstall folder
        // are all removed.
        Assert.Equal(["report.pdf"], Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName));
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void RunToolReturnsTheExitCodeAndLogsTheOutputWithoutThePassword()
    {
        using var temp = new TempFolder();
        var dir = temp.Make("Hive", ("tool.sh", "#!/bin/sh\necho \"args: $*\"\nexit 3\n"), ("hang.sh", "#!/bin/sh\nsleep 30\n"));
        foreach (var script in Directory.GetFiles(dir))
        {
            // Without the execute bit the scripts could not be started.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        var logPath = Path.Combine(temp.Path, "setup.txt");
        using (var log = new SetupLog(logPath))
        {
            // The script's exit code 3 comes back unchanged.
            Assert.Equal(3, InstallEngine.RunTool(dir, "tool.sh", ["install", "--account", @"DOM\svc", "--password", "s3cret!"], TimeSpan.FromSeconds(30), log));
            // A 300 ms limit against a 30 s sleep forces the timeout, which RunTool reports as -1.
            Assert.Equal(-1, InstallEngine.RunTool(dir, "hang.sh", [], TimeSpan.FromMilliseconds(300), log));
        }
        var text = File.ReadAllText(logPath);
        // The script echoes its arguments into the log, with the value after --password masked.
        Assert.Contains(@"args: install --account DOM\svc --password ********", text);
        Assert.DoesNotContain("s3cret!", text);
    }
}
