/*
 * Checks the setup's rules outside the file work. The tests cover what the built HiveBDC-Setup
 * assembly embeds, the layout of the payload archive and what PayloadArchive.Create refuses, and
 * how Inno-style switches are parsed and which ones are passed on to a restarted uninstaller. They
 * also cover pending-rename encoding and splitting, ProductDefinition validation, version
 * comparison, and SetupLog's file and default name. Most checks work on values in memory, and the
 * ones that need files use a TempFolder.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Reflection;
using System.Resources;
using Fenrerel.Hive.Installer.Windows;

namespace Fenrerel.Hive.Installer.Tests;

public class SetupRulesTests
{
    [Fact]
    public void TheBuiltSetupCarriesThePayloadTheLicenceAndTheImages()
    {
        // Loads the built setup assembly by name and reads its embedded payload, not one made by
        // TempFolder.
        var setup = Assembly.Load("HiveBDC-Setup");
        var payload = Payload.FromAssembly(setup);

        Assert.Equal("1.0.0", payload.Version);
        Assert.Equal(["HiveBDC.App.exe", "HiveBDC.exe"], payload.FileNames);
        Assert.Contains("eula.txt", setup.GetManifestResourceNames());
        // The images sit in the assembly's compiled resource bundle, keyed by lowercase relative
        // paths.
        using var images = new ResourceReader(setup.GetManifestResourceStream("HiveBDC-Setup.g.resources")!);
        var names = images.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).ToList();
        Assert.Contains("assets/hive-bdc-logo.png", names);
        Assert.Contains("assets/wizard-image.png", names);
    }

    [Fact]
    public void PayloadRoundTripPutsTheVersionFirstAndKeepsNamesAndSizes()
    {
        using var temp = new TempFolder();
        var payload = temp.Payload("2.1.0", ("b.dll", "bbb"), ("A.exe", "aaaaa"), ("payload.json", "{}"));

        Assert.Equal("2.1.0", payload.Version);
        // The names come out sorted, and payload.json from the source folder is not among them.
        Assert.Equal(["A.exe", "b.dll"], payload.FileNames);
        // 8 is 5 bytes of "aaaaa" plus 3 of "bbb"; the payload.json content is not counted.
        Assert.Equal(8, payload.UnpackedBytes);
        var contents = new Dictionary<string, string>();
        payload.Read((name, length, content) => contents[name] = new StreamReader(content).ReadToEnd());
        Assert.Equal("aaaaa", contents["A.exe"]);

        // Opens the archive directly as a Brotli-compressed tar to check the order of its entries.
        using var tar = new TarReader(new BrotliStream(File.OpenRead(Path.Combine(temp.Path, "payload.tar.br")), CompressionMode.Decompress));
        // The manifest is the first entry, so the version can be read before any file data.
        Assert.Equal(PayloadArchive.ManifestName, tar.GetNextEntry()!.Name);
    }

    [Fact]
    public void CreateRefusesWhatCannotBeInstalled()
    {
        using var temp = new TempFolder();
        var output = Path.Combine(temp.Path, "out.tar.br");
        var files = temp.Make("files", ("a.exe", "a"));
        var nested = temp.Make("nested", ("a.exe", "a"));
        Directory.CreateDirectory(Path.Combine(nested, "sub"));

        // A missing folder, a blank version, an empty folder and a folder with a subfolder are
        // each refused, with the exception type shown.
        Assert.Throws<DirectoryNotFoundException>(() => PayloadArchive.Create(Path.Combine(temp.Path, "missing"), output, "1.0"));
        Assert.Throws<ArgumentException>(() => PayloadArchive.Create(files, output, " "));
        Assert.Throws<InvalidOperationException>(() => PayloadArchive.Create(temp.Make("empty"), output, "1.0"));
        Assert.Throws<InvalidOperationException>(() => PayloadArchive.Create(nested, output, "1.0"));
    }

    [Fact]
    public void InnoSwitchesAreUnderstood()
    {
        // /VERYSILENT wins over /SILENT whatever their order. The next line shows that case and a
        // leading '-' do not matter either.
        Assert.Equal(SetupUi.VerySilent, SetupOptions.Parse(["/VERYSILENT", "/SILENT"]).Ui);
        Assert.Equal(SetupUi.VerySilent, SetupOptions.Parse(["/silent", "-verysilent"]).Ui);

        // Quotes around values are removed and spaces around the account trimmed. /NORESTART is
        // accepted, while the unknown switch and the bare argument end up in Ignored.
        var options = SetupOptions.Parse(["/DIR=\"C:\\Program Files\\Hive\"", "/TASKS=\"startmenu,desktopicon\"", "/SVCACCOUNT= DOM\\svc ", "/NORESTART", "/FOO", "extra"]);
        Assert.Equal(SetupUi.Interactive, options.Ui);
        Assert.Equal(@"C:\Program Files\Hive", options.InstallDir);
        Assert.True(options.DesktopIcon);
        Assert.Equal(@"DOM\svc", options.ServiceAccount);
        Assert.Equal(["/FOO", "extra"], options.Ignored);

        // /FROMTEMP alone turns on uninstall and records the folder it was given.
        var fromTemp = SetupOptions.Parse([@"/FROMTEMP=C:\Program Files\Hive"]);
        Assert.True(fromTemp.Uninstall);
        Assert.Equal(@"C:\Program Files\Hive", fromTemp.FromTempFor);
    }

    [Fact]
    public void TheRestartedUninstallerGetsOnlyTheSilenceLogAndUninstallSwitches()
    {
        var options = SetupOptions.Parse(["/VERYSILENT", "/SUPPRESSMSGBOXES", "/LOG", "/UNINSTALL", @"/DIR=C:\x", "/SVCPASSWORD=secret"]);
        // /DIR and the password are dropped, and the kept switches keep their order.
        Assert.Equal(["/VERYSILENT", "/SUPPRESSMSGBOXES", "/LOG", "/UNINSTALL"], options.ToArguments());
        // A value given to /LOG is passed on as written.
        Assert.Equal(["/SILENT", @"/LOG=C:\setup.txt"], SetupOptions.Parse(["/SILENT", @"/LOG=C:\setup.txt"]).ToArguments());
    }

    [Fact]
    public void PendingRenamesRoundTripAndSplitAtTheFolderBoundary()
    {
        // The leading '!' on the target is kept as part of the string and must survive the round
        // trip.
        PendingRenames.Pair ours = new(@"\??\C:\Program Files\Product\a.dll.setup-new", @"!\??\C:\Program Files\Product\a.dll");
        // An empty target, here for the product folder itself, must survive encoding as an empty
        // string.
        PendingRenames.Pair whole = new(@"\??\C:\Program Files\Product", "");
        PendingRenames.Pair other = new(@"\??\C:\Program Files\Product Professional\b.dll", "");
        var items = PendingRenames.FromPairs([whole, ours, other]);

        Assert.Equal([whole, ours, other], PendingRenames.ToPairs(PendingRenames.Decode(PendingRenames.Encode(items))));
        // The folder is given with a trailing backslash, so "Product Professional" is not taken
        // despite the shared prefix, while the entry for the folder itself is taken.
        var (others, taken) = PendingRenames.Split(items, @"C:\Program Files\Product\");
        Assert.Equal([whole, ours], taken);
        Assert.Equal([other], others);
    }

    [Fact]
    public void ValidateNamesEachProblemOfABadDefinition()
    {
        Assert.Empty(TempFolder.Product().Validate());
        var bad = new ProductDefinition
        {
            AppId = "A536E22D-D00A-4FEF-A717-05E2FDC20F9A",
            ProductName = "Hive",
            Publisher = " ",
            InstallFolder = "/Hive",
            MainExecutable = "",
            Service = new ServiceDefinition { Name = "Hive", Executable = "", InstallArguments = (_, _, _) => [], UninstallArguments = [] },
            Shortcuts = [new ShortcutDefinition { Name = "Hive", Target = "" }],
        };
        // Every blank or odd field here adds to the six problems; which six is not checked.
        Assert.Equal(6, bad.Validate().Count);
    }

    [Fact]
    public void CompareTellsNewerOlderAndSamePerNumericPart()
    {
        Assert.Equal(VersionChange.NotInstalled, InstallPlan.Compare(null, "1.0"));
        // The parts compare as numbers: 9 < 10, so 1.10 is newer even though it sorts before 1.9
        // as text.
        Assert.Equal(VersionChange.Newer, InstallPlan.Compare("1.9", "1.10"));
        Assert.Equal(VersionChange.Older, InstallPlan.Compare("2.0.1", "2.0"));
        // A missing part counts as zero, so 1.2 equals 1.2.0.
        Assert.Equal(VersionChange.Same, InstallPlan.Compare("1.2", "1.2.0"));
    }

    [Fact]
    public void SetupLogWritesItsFileAndTheDefaultNameIsTheNextFreeOne()
    {
        using var temp = new TempFolder();
        // The test does not create the logs folder, so SetupLog must create it before writing.
        var path = Path.Combine(temp.Path, "logs", "setup.txt");
        var shown = new List<string>();
        using (var log = new SetupLog(path))
        {
            log.Line += shown.Add;
            log.Info("Installing");
        }
        // TrimEnd drops the line break after the entry; a single Info call raised Line once.
        Assert.EndsWith("[INF] Installing", File.ReadAllText(path).TrimEnd());
        Assert.Single(shown);

        var first = SetupLog.DefaultPath();
        // Creating the first default file forces DefaultPath to pick the next free number.
        File.WriteAllText(first, "");
        try
        {
            var next = SetupLog.DefaultPath();
            Assert.Matches($@"Setup Log {DateTime.Now:yyyy-MM-dd} #\d{{3}}\.txt$", next);
            Assert.True(string.CompareOrdinal(next, first) > 0);
        }
        finally
        {
            // Deletes the file this test created at the default log location.
            File.Delete(first);
        }
    }
}
