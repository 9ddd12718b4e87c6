using Xunit;
using SeggerManager.Helpers;

namespace SeggerManager.UnitTests.JLink;

/// <summary>Jobs 9 to 15 of the plan, each from its start on the stand-ins.</summary>
[Collection("Station settings")]
public class JLinkJobTests(JLinkFixture fixture) : IClassFixture<JLinkFixture>
{
    [Fact]
    public void Job09_OpensProbeReplacingItsUsbDriverAndClosesIt()
    {
        var station = new JLinkStation(fixture, provider: "SEGGER", version: "7.94.0.0", replaceUsbDriver: true);
        Assert.True(station.Probe.IsConnected);
        Assert.EndsWith("provider libusbK; version 3.1.0.0; INF jlink.inf; problem code 0; driver replaced", station.Probe.LastDriverSetup);
        // Disposed by hand rather than with using, so the closed state can be checked afterwards.
        station.Dispose();
        Assert.False(station.Probe.IsConnected);
        Assert.Empty(station.Service.DevCollection);
        Assert.Equal(["connected", "disconnected"], station.Events);
    }

    [Fact]
    public void Job10_LoadsModelMergedFromMainAndWorkThenThePremergedHex()
    {
        using var station = new JLinkStation(fixture);
        // The JLink load builds merged firmware; the Segger load that follows drops it and uses
        // the merged HEX path instead.
        Assert.StartsWith("Image: " + station.File("merged.hex"), station.Pass(station.JLink, "JLinkLoadDefaultModel"));
        Assert.NotNull(station.Probe.MergedFirmware);
        Assert.Equal("J-Link merged HEX model loaded", station.Pass(station.Segger, "SeggerLoadDefaultModel"));
        Assert.Null(station.Probe.MergedFirmware);
        Assert.Equal((1, station.File("merged.hex")), (station.Probe.LoadedModelId, station.Probe.FirmwarePath));
    }

    [Fact]
    public void Job11_MergesAndLoadsModel()
    {
        using var station = new JLinkStation(fixture);
        Assert.StartsWith($"J-Link model 1 loaded; image {station.File("merged.hex")}; Image file SHA-256: ", station.Pass(station.JLink, "JLinkMergeAndLoadModel"));
        Assert.Equal(station.File("merged.hex"), station.Probe.ConfiguredFirmwarePath);
        // Without a merged path the image is merged into a folder of the probe's own.
        station.UseModel(1, fixture.MainHex, fixture.WorkHex, "");
        // Cutting off the fixed prefix leaves only the image path.
        var image = station.Pass(station.Segger, "SeggerMergeAndLoadModel")["J-Link merged HEX model loaded: ".Length..];
        Assert.Equal((1, image, null), (station.Probe.LoadedModelId, station.Probe.MergedFirmware!.FilePath, station.Probe.ConfiguredFirmwarePath));
        Assert.Matches("/segger-firmware-[^/]+/firmware.hex$", image);
        station.Dispose();
        // Disposing the station removes the probe's own firmware folder.
        Assert.False(Directory.Exists(Path.GetDirectoryName(image)));
    }

    [Fact]
    public async Task Job12_ErasesProgramsVerifiesAndFlashes()
    {
        using var station = new JLinkStation(fixture);
        station.Pass(station.JLink, "JLinkMergeAndLoadModel");
        Assert.EndsWith("completed phases: EraseMainFlash, EraseWorkFlash", station.Pass(station.JLink, "JLinkErase"));
        Assert.EndsWith("completed phases: ProgramOnly", station.Pass(station.JLink, "JLinkProgram"));
        Assert.EndsWith("completed phases: Verify", station.Pass(station.JLink, "JLinkVerify"));
        // An EPV erases both banks, applies the write policy and flashes, in that order.
        Assert.EndsWith("completed phases: EraseMainFlash, EraseWorkFlash, ApplyWritePolicy, Flash", station.Pass(station.JLink, "JLinkEPV"));
        foreach (var step in new[] { "SeggerErase", "SeggerProgramOnly", "SeggerVerify", "SeggerEPV" }) station.Pass(station.Segger, step);
        // Flashing through the service directly on nest 0 leaves the probe marked verified.
        await station.Service.FlashAsync(0);
        Assert.True(station.Probe.IsVerified);
    }

    [Fact]
    public async Task Job13_BacksUpTheFlashRangesIntoOneIntelHex()
    {
        using var station = new JLinkStation(fixture);
        station.Pass(station.JLink, "JLinkMergeAndLoadModel");
        station.Pass(station.JLink, "JLinkEPV");
        var output = station.File("backup.hex");
        Assert.StartsWith($"J-Link backup HEX saved: {output}; Output file SHA-256: ", station.Pass(station.JLink, "JLinkBackup", new() { ["OutputPath"] = output }));
        var text = File.ReadAllText(output);
        Assert.Contains(Convert.ToHexString(JLinkFixture.MainData), text);
        Assert.Contains(Convert.ToHexString(JLinkFixture.WorkData), text);
        // After the backup step no model id remains loaded on the probe.
        Assert.Null(station.Probe.LoadedModelId);
        await station.Service.BackupAsync(0, station.File("again.hex"));
        // The direct service call must give the same text as the step did.
        Assert.Equal(text, File.ReadAllText(station.File("again.hex")));
    }

    [Fact]
    public async Task Job14_MergesFourBinaryBackupsIntoOneIntelHex()
    {
        using var station = new JLinkStation(fixture);
        var output = station.File("merged-backup.hex");
        var source = new Dictionary<string, string?>
        {
            ["MainBinaryPath"] = fixture.Binaries[0], ["Work1BinaryPath"] = fixture.Binaries[1],
            ["Work2BinaryPath"] = fixture.Binaries[2], ["Work3BinaryPath"] = fixture.Binaries[3], ["OutputPath"] = output,
        };
        Assert.StartsWith($"J-Link binary backup merged: {output}; Output file SHA-256: ", station.Pass(station.JLink, "JLinkMergeBackup", source));
        var text = File.ReadAllText(output);
        // Splitting on a substring yields one more part than it has occurrences, so 4 means all
        // four binaries' leading MainData appear.
        Assert.Equal(4, text.Split(Convert.ToHexString(JLinkFixture.MainData)).Length - 1);
        await station.Service.MergeBackupAsync(0, fixture.Binaries[0], fixture.Binaries[1], fixture.Binaries[2], fixture.Binaries[3], station.File("again.hex"));
        Assert.Equal(text, File.ReadAllText(station.File("again.hex")));
    }

    [Fact]
    public void Job15_RunsJLinkCommanderScriptsThatEraseTheTarget()
    {
        var state = fixture.NewTargetState();
        var script = Path.Combine(state, "erase.jlink");
        // Connect, erase, read four bytes at 0x10000000, then quit.
        File.WriteAllLines(script, [JLinkCommandLineCommands.Connect, JLinkCommandLineCommands.Erase, JLinkCommandLineCommands.ReadMemory + " 0x10000000,4", "q"]);
        var lockErase = new JLinkLockErase();
        lockErase.Initialize(fixture.OpenOcdExe);
        var eraseHack = new JLinkEraseHack();
        eraseHack.Initialize(fixture.OpenOcdExe);
        // Both tools run the same script on the same device at 4000 kHz, one taking a JTAGSpeed
        // value and the other a plain number.
        foreach (var run in new Action[] { () => lockErase.Run(JLinkCommandLineCommands.CYT3DeviceName, JTAGSpeed.Speed4000KHz, script), () => eraseHack.Run(JLinkCommandLineCommands.CYT3DeviceName, 4000, script) })
        {
            // The one attached probe's target, programmed all zero (the stand-in's state: both banks, one byte each).
            File.WriteAllBytes(Path.Combine(state, "target-5001.bin"), new byte[0x630000 + 0x20000]);
            var output = ConsoleOutput(run);
            Assert.Contains($"Device \"{JLinkCommandLineCommands.CYT3DeviceName}\" selected.", output);
            Assert.Contains("Erasing done.", output);
            // After the erase, the bytes read back are FF where the state file held zeros.
            Assert.Contains("10000000 = FF FF FF FF", output);
        }
    }

    /// <summary>
    /// Console.Out is swapped for the whole process and put back in finally even if run throws, so
    /// later output is not lost into this writer.
    /// </summary>
    private static string ConsoleOutput(Action run)
    {
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { run(); }
        finally { Console.SetOut(previous); }
        return writer.ToString();
    }
}
