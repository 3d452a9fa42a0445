using System.IO;
using System.Reflection;

namespace Fenrerel.Hive.Installer.Windows;

public enum SetupUi
{
    Interactive,
    /// <summary>Only the progress window is shown (<c>/SILENT</c>).</summary>
    Silent,
    /// <summary>No window at all (<c>/VERYSILENT</c>).</summary>
    VerySilent,
}

/// <summary>The exit codes of Inno Setup, so the scripts that run a setup keep working.</summary>
public enum InstallerExitCode
{
    Success = 0,
    /// <summary>Cancelled before anything was installed.</summary>
    Cancelled = 2,
    /// <summary>A fatal error during the installation.</summary>
    InstallFailed = 4,
    /// <summary>The preparation found that setup cannot go on.</summary>
    PrepareFailed = 7,
}

internal enum CredentialCheck { Valid, Bad, Unknown }

/// <summary>The payload's version compared with the installed one.</summary>
internal enum VersionChange { NotInstalled, Same, Newer, Older }

/// <summary>An installation found on this machine; <c>Dir</c> is null when there is none.</summary>
internal sealed record ExistingInstall(string? Dir, string? Version, bool IsUpgrade, bool ServiceExists, bool DesktopShortcut);

/// <summary>What the wizard or the command line chose for one run.</summary>
internal sealed record InstallChoices(string InstallDir, string? ServiceAccount, string? ServicePassword, bool DesktopIcon, bool AllowDowngrade);

/// <summary>The decisions of a run that need no machine: versions, names and folders.</summary>
internal static class InstallPlan
{
    /// <summary>Numeric per dot-separated part, so 1.10 is newer than 1.9.</summary>
    public static VersionChange Compare(string? installed, string incoming)
    {
        if (string.IsNullOrWhiteSpace(installed))
        {
            return VersionChange.NotInstalled;
        }
        var old = Parts(installed);
        var now = Parts(incoming);
        for (var index = 0; index < Math.Max(old.Length, now.Length); index++)
        {
            var a = index < old.Length ? old[index] : 0;
            var b = index < now.Length ? now[index] : 0;
            if (a != b)
            {
                return b > a ? VersionChange.Newer : VersionChange.Older;
            }
        }
        return VersionChange.Same;
    }

    private static long[] Parts(string version) => version.Trim().Split('.')
        .Select(part => long.TryParse(string.Concat(part.TakeWhile(char.IsAsciiDigit)), out var number) ? number : 0)
        .ToArray();

    /// <summary>Inno Setup's key, so an installation made by the earlier Inno Setup installer is found and updated.</summary>
    public static string UninstallKeyName(ProductDefinition product) => product.AppId + "_is1";

    public static IReadOnlyList<string> FilesToRemove(IEnumerable<string> payloadFiles)
        => payloadFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public static string DefaultInstallDir(ProductDefinition product, string programFiles)
        => Path.Combine(programFiles, product.InstallFolder);
}

/// <summary>The payload archive carried by a setup program as its <c>payload.tar.br</c> resource.</summary>
internal sealed class Payload
{
    private readonly Func<Stream> _open;

    public Payload(Func<Stream> open)
    {
        _open = open;
        using var stream = open();
        (Version, FileNames, UnpackedBytes) = PayloadArchive.Inspect(stream);
    }

    public string Version { get; }
    public IReadOnlyList<string> FileNames { get; }
    public long UnpackedBytes { get; }

    public static Payload FromAssembly(Assembly assembly) => new(() =>
        assembly.GetManifestResourceStream(PayloadArchive.ResourceName)
        ?? throw new InvalidDataException($"{assembly.GetName().Name} carries no {PayloadArchive.ResourceName}."));

    /// <summary>Hands every file of the payload to the handler, in the archive's order.</summary>
    public void Read(PayloadArchive.FileHandler onFile)
    {
        using var stream = _open();
        PayloadArchive.Read(stream, onFile);
    }
}
