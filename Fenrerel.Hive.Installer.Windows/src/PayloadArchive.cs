using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace Fenrerel.Hive.Installer.Windows;

/// <summary>
/// The payload inside the installer program is a tar archive compressed with
/// Brotli. A <c>payload.json</c> entry with the version comes first, followed by
/// the files of the program sorted by name (the archive is read sequentially,
/// so the version is known before the files are handled).
/// </summary>
internal static class PayloadArchive
{
    public const string ResourceName = "payload.tar.br";
    public const string ManifestName = "payload.json";

    /// <summary>
    /// Builds the compressed payload from a folder with the program files.
    /// Subfolders are not installed and are therefore rejected.
    /// </summary>
    public static void Create(string sourceDir, string outputFile, string version)
    {
        if (!Directory.Exists(sourceDir))
        {
            throw new DirectoryNotFoundException($"Payload folder {sourceDir} does not exist.");
        }
        if (string.IsNullOrWhiteSpace(version))
        {
            throw new ArgumentException("A version is required.", nameof(version));
        }

        var files = Directory.GetFiles(sourceDir);
        if (files.Length == 0)
        {
            throw new InvalidOperationException($"Payload folder {sourceDir} is empty.");
        }
        // Checked after the empty test, so a folder that holds only subfolders is reported as
        // empty.
        if (Directory.GetDirectories(sourceDir).Length != 0)
        {
            throw new InvalidOperationException(
                $"Payload folder {sourceDir} contains subfolders; only files at the top level are installed.");
        }

        // The output folder may not exist yet, and File.Create would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputFile))!);
        using var output = File.Create(outputFile);
        using var brotli = new BrotliStream(output, CompressionLevel.SmallestSize);
        // The usings dispose in reverse order. The tar writer writes its end blocks into Brotli,
        // then Brotli flushes its last block, then the file closes.
        using var tar = new TarWriter(brotli, TarEntryFormat.Pax, leaveOpen: false);

        // The version comes first, so the installer can show it without
        // unpacking the rest of the archive again.
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(new { version });
        using (var manifest = new MemoryStream(manifestBytes))
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, ManifestName) { DataStream = manifest });
        }

        // Ordinal order keeps the entry sequence the same on every machine and in every culture.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            // A payload.json among the files would be read as a second manifest and override the
            // version.
            if (name.Equals(ManifestName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            using var content = File.OpenRead(file);
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = content });
        }
    }

    /// <summary>
    /// Reads the archive from its beginning and returns the version. Every other
    /// file is handed to the handler with its size from the tar header and its
    /// content; the handler decides whether a file is used or skipped.
    /// </summary>
    public static string Read(Stream compressed, FileHandler onFile)
    {
        string? version = null;
        // The caller owns the compressed stream and may reuse or dispose it afterwards.
        using var brotli = new BrotliStream(compressed, CompressionMode.Decompress, leaveOpen: true);
        using var tar = new TarReader(brotli);
        TarEntry? entry;
        while ((entry = tar.GetNextEntry()) is not null)
        {
            if (entry.EntryType is not TarEntryType.RegularFile and not TarEntryType.V7RegularFile)
            {
                continue;
            }
            if (entry.DataStream is null)
            {
                continue;
            }

            var name = Path.GetFileName(entry.Name);
            if (name.Equals(ManifestName, StringComparison.OrdinalIgnoreCase))
            {
                // Each manifest entry overwrites the version, so the last one wins. A manifest
                // without a "version" property throws here.
                using var json = JsonDocument.Parse(entry.DataStream);
                version = json.RootElement.GetProperty("version").GetString();
                continue;
            }
            // The content can only be read until the handler returns, because the next
            // GetNextEntry moves the reader past it.
            onFile?.Invoke(name, entry.Length, entry.DataStream);
        }
        return !string.IsNullOrWhiteSpace(version)
            ? version
            : throw new InvalidDataException("The payload has no version (payload.json).");
    }

    /// <summary>
    /// Lists the file names and their total size without unpacking the whole payload
    /// to disk.
    /// </summary>
    public static (string Version, IReadOnlyList<string> Files, long UnpackedBytes) Inspect(Stream compressed)
    {
        var names = new List<string>();
        long total = 0;
        // Only header sizes are summed and the content is never read. Files of 10, 20 and 30 bytes
        // give 60, and the manifest is not counted.
        var version = Read(compressed, (name, length, _) =>
        {
            names.Add(name);
            total += length;
        });
        return (version, names, total);
    }

    public delegate void FileHandler(string name, long length, Stream content);
}
