/*
 * Gives each test its own folder under the system temp directory and deletes it, with everything
 * in it, on Dispose. Make writes text files into a subfolder, and Payload turns such a subfolder
 * into payload.tar.br and returns a Payload that reopens the archive on every read. Product
 * supplies a definition that passes Validate.
 */
using Fenrerel.Hive.Installer.Windows;

namespace Fenrerel.Hive.Installer.Tests;

/// <summary>A temporary folder for one test, with the product and payload the tests install.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A new uniquely named folder for each instance.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("hive-setup-test-").FullName;

    public string Make(string name, params (string Name, string Text)[] files)
    {
        // System.IO.Path is named in full because the Path property hides it.
        var dir = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(dir);
        foreach (var (file, text) in files)
        {
            File.WriteAllText(System.IO.Path.Combine(dir, file), text);
        }
        return dir;
    }

    public Payload Payload(string version, params (string Name, string Text)[] files)
    {
        // Fixed names: SetupRulesTests opens payload.tar.br by this name.
        var archive = System.IO.Path.Combine(Path, "payload.tar.br");
        PayloadArchive.Create(Make("payload-source", files), archive, version);
        // Opens a new stream on each call, so the payload can be read more than once.
        return new Payload(() => File.OpenRead(archive));
    }

    public static ProductDefinition Product(params string[] keepOnUpgrade) => new()
    {
        AppId = "{6F1C2B9E-3D4A-4E5F-9A8B-7C6D5E4F3A2B}",
        ProductName = "Hive Test",
        Publisher = "Fenrerel GmbH",
        InstallFolder = @"Fenrerel\Hive Test",
        MainExecutable = "app.exe",
        KeepOnUpgrade = keepOnUpgrade,
    };

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
