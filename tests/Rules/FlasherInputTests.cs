/*
 * Checks the flasher file rules against a temporary folder. One part covers the file list that
 * compares station contents. The other covers the two model inputs, which map the source
 * configuration, data and optional extra files to names inside the station folder. Each test
 * writes small source files with Source and builds a one-model table through Table. It calls
 * Initialize before reading the mapped paths. The settings name the flasher folder STATION, which
 * is why every expected path starts there.
 */
using IDEA.TestExecutive.DB;
using SeggerManager.Models;
using SeggerManager.Services.Models;
using Xunit;

namespace SeggerManager.UnitTests.Rules;

/// <summary>
/// Runs in the settings collection with the other classes that call SettingsCollection.Use, so
/// their settings do not interleave.
/// </summary>
[Collection(SettingsCollection.Name)]
public sealed class FlasherInputTests : IDisposable
{
    /// <summary>
    /// xunit builds the class once per test, so each test gets its own folder, removed again in
    /// Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("rules-input-").FullName;

    public FlasherInputTests() => SettingsCollection.Use("""{"flasherProXL":{"flasherFolderName":"STATION"},"jLinkPro":{}}""");

    public void Dispose() => Directory.Delete(_folder, true);

    private string Source(string name)
    {
        string path = Path.Combine(_folder, name);
        // Each source file holds its own name, which is enough for it to exist.
        File.WriteAllText(path, name);
        return path;
    }

    private static ModelTable Table(string name, string? config, string? data, string? pex)
    {
        // A null value leaves that column empty for the model.
        var table = new ModelTable([FlasherProXLConstants.ConfigColumnName, FlasherProXLConstants.DataFlashColumnName, FlasherProXLConstants.PexConfigColumnName]);
        table.AddModel(1, name, new Dictionary<string, string?>
        {
            [FlasherProXLConstants.ConfigColumnName] = config,
            [FlasherProXLConstants.DataFlashColumnName] = data,
            [FlasherProXLConstants.PexConfigColumnName] = pex,
        });
        // Selecting model 1 makes it the model the inputs read.
        table.SelectModel(1);
        return table;
    }

    [Fact]
    public void FileInfoList_RefusesCaseInsensitiveDuplicatesAndListsFilesFirst()
    {
        var list = new FlasherFileInfoList();
        list.AddFile(new FlasherDirInfo(@"STATION\Board"));
        list.AddFile(new FlasherFileInfo(@"STATION\b.DAT", 4));
        list.AddFile(new FlasherFileInfo(@"STATION\a.CFG", 8));

        // Paths compare without case, so a file whose path matches the Board directory in another
        // case is refused.
        Assert.Throws<InvalidOperationException>(() => list.AddFile(new FlasherFileInfo(@"station\board", 1)));
        // A blank path is an argument error, not a miss.
        Assert.Throws<ArgumentException>(() => list.ContainsFileOrDirectory(" "));
        Assert.True(list.ContainsFileOrDirectory(@"Station\A.cfg"));
        // Only whole entries match; the parent folder STATION is not an entry of its own.
        Assert.False(list.ContainsFileOrDirectory("STATION"));
        // Entries are numbered from 1, files come before directories, and files are sorted by name
        // (a.CFG before b.DAT, despite the order they were added). Directories are marked (DIR).
        Assert.Equal($"1 STATION\\a.CFG{Environment.NewLine}2 STATION\\b.DAT{Environment.NewLine}3 STATION\\Board (DIR){Environment.NewLine}", list.ToString());
    }

    /// <summary>
    /// Rows: "AB 1234 X" gives AB1234X, "AB 12345 XY" gives 12345XY, and an empty name or one of
    /// only '#-+' falls back to DefaultFilename.
    /// </summary>
    [Theory]
    [InlineData("AB 1234 X", true, "AB1234X")]
    [InlineData("AB 12345 XY", false, "12345XY")]
    [InlineData("", false, FlasherModelInputBase.DefaultFilename)]
    [InlineData("#-+", false, FlasherModelInputBase.DefaultFilename)]
    public void DefaultModelInput_NamesFilesFromTheModelName(string modelName, bool withPex, string fileName)
    {
        string config = Source("m.cfg"), data = Source("m.dat");
        string? pex = withPex ? Source("extra.pex") : null;
        // Without withPex the model's extra-file column stays empty.
        var input = new FlasherDefaultModelInput(Table(modelName, config, data, pex));

        input.Initialize();

        // Source paths come back as given, and HasPexFile follows whether an extra file was set.
        Assert.Equal((config, data, pex, withPex), (input.SourceConfigFile, input.SourceDataFile, input.SourcePexFile, input.HasPexFile));
        Assert.Equal(Path.Combine("STATION", fileName), input.SelectFilename);
        // The configuration and data copies take the selected name with upper-case .CFG and .DAT
        // extensions.
        Assert.Equal((Path.Combine("STATION", fileName + ".CFG"), Path.Combine("STATION", fileName + ".DAT")), (input.FlasherConfigFile, input.FlasherDataFile));
        // The extra file goes into a subfolder named after the selection, with its extension
        // upper-cased; both paths are null when there is no extra file.
        Assert.Equal(withPex ? Path.Combine("STATION", fileName, "extra.PEX") : null, input.FlasherPexFile);
        Assert.Equal(withPex ? Path.Combine("STATION", fileName) : null, input.FlasherPexDir);
    }

    [Theory]
    [InlineData("missing.cfg", "m.dat", null)]
    [InlineData(null, "m.dat", null)]
    [InlineData("m.cfg", "missing.dat", null)]
    [InlineData("m.cfg", "m.dat", "missing.pex")]
    [InlineData("m.txt", "m.dat", null)]
    [InlineData("m.cfg", "m.bin", null)]
    [InlineData("m.cfg", "m.dat", "m.txt")]
    public void DefaultModelInput_RefusesMissingSourcesAndWrongExtensions(string? config, string data, string? pex)
    {
        // All four candidate files exist, so each row fails on one thing only: a missing file, an
        // absent configuration, or the wrong extension for its column.
        foreach (string name in new[] { "m.cfg", "m.dat", "m.txt", "m.bin" }) Source(name);
        string? Full(string? name) => name == null ? null : Path.Combine(_folder, name);
        var input = new FlasherDefaultModelInput(Table("AB1", Full(config), Full(data), Full(pex)));

        // Every row fails in Initialize, not in the constructor.
        Assert.Throws<InvalidOperationException>(input.Initialize);
    }

    [Theory]
    [InlineData("a.CFG", "a.DAT", "x.pex", "")]
    [InlineData("a.cfg", "a.dat", null, "")]
    [InlineData("", "a.dat", null, "Source configuration file cannot be empty.")]
    [InlineData("a.cfg", "a", null, "Invalid data file extension. Expected: '.DAT'; Actual: ''.")]
    [InlineData("a.dat", "a.dat", null, "Invalid configuration file extension. Expected: '.CFG'; Actual: '.dat'.")]
    [InlineData("a.cfg", "a.dat", "x.cfg", "Invalid extra config file extension. Expected: '.PEX'; Actual: '.cfg'.")]
    public void SecurityModelInput_UsesTheSecurityNameAndChecksExtensionsOnly(string config, string data, string? pex, string error)
    {
        // The security input takes its files from FlashModelFileData and needs nothing from the
        // table's file columns, which are all empty here.
        var input = new FlasherSecurityModelInput(Table("AB1", null, null, null), new FlashModelFileData(config, data, pex));

        // Only extensions are checked, without regard to case; none of these source files exists,
        // yet the valid rows pass.
        if (error.Length > 0)
        {
            Assert.Equal(error, Assert.Throws<InvalidOperationException>(input.Initialize).Message);
            return;
        }
        input.Initialize();
        // The selection is named security rather than after the model AB1, and the extra file
        // keeps its name with an upper-cased extension: x.pex becomes x.PEX.
        Assert.Equal((Path.Combine("STATION", "security"), Path.Combine("STATION", "security.CFG"), Path.Combine("STATION", "security.DAT")), (input.SelectFilename, input.FlasherConfigFile, input.FlasherDataFile));
        Assert.Equal(pex == null ? null : Path.Combine("STATION", "security", "x.PEX"), input.FlasherPexFile);
    }
}
