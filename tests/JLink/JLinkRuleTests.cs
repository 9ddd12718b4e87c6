/*
 * Runs J-Link jobs through a station built on the shared fixture, then checks the pass flag, the
 * start of the details text and the probe state left behind. The model tests load a model and then
 * change the model id or a firmware path or file. They expect the verify or program job to refuse,
 * and the loaded model to be cleared. The last test holds the machine-wide access lock file so a
 * connect has to wait. It then checks that the kill cancels only that waiting connect, and that
 * the probe can still load firmware afterwards.
 */
using Xunit;

namespace SeggerManager.UnitTests.JLink;

/// <summary>The rules the J-Link jobs rest on: model validation, firmware identity, probe absence, failure reports.</summary>
[Collection("Station settings")]
public class JLinkRuleTests(JLinkFixture fixture) : IClassFixture<JLinkFixture>
{
    [Theory]
    [InlineData(false, 1, "merged.hex", false, "ModelNotLoaded: J-Link is not ready; current model 1")]
    [InlineData(true, 2, "merged.hex", false, "LoadedModelMismatch: current J-Link model 2 differs from loaded model 1")]
    [InlineData(true, 1, "other.hex", false, "FirmwarePathMismatch: model parameter 'JLinkProMergedHexFilepath'")]
    [InlineData(true, 1, "merged.hex", true, "Model firmware source 'JLinkProMainHexFilepath' changed from")]
    public void ValidateModelRefusesAndInvalidatesTheLoadedModel(bool load, int modelId, string merged, bool otherMain, string expected)
    {
        using var station = new JLinkStation(fixture);
        // Only the loaded rows can reach the mismatch messages; without a load the job stops at
        // ModelNotLoaded.
        if (load) station.Pass(station.JLink, "JLinkMergeAndLoadModel");
        var main = station.File("main-copy.hex");
        File.Copy(fixture.MainHex, main);
        // With otherMain the model points at a byte-identical copy of the main hex, so the refusal
        // comes from the source path changing, not from its content.
        station.UseModel(modelId, otherMain ? main : fixture.MainHex, fixture.WorkHex, station.File(merged));
        var result = station.Run(station.JLink, "JLinkVerify");
        Assert.False(result.Result);
        Assert.StartsWith(expected, result.Details);
        // A refusal also drops the loaded model, so any later job needs a fresh load.
        Assert.Null(station.Probe.LoadedModelId);
    }

    [Theory]
    [InlineData(true, "Firmware changed after model loading; reload and approve the model input.")]
    [InlineData(false, "Merged source ")]
    public void FirmwareFileChangedAfterLoadingIsRefused(bool premerged, string expected)
    {
        using var station = new JLinkStation(fixture);
        string main = station.File("main.hex"), merged = station.File("merged.hex");
        File.Copy(fixture.MainHex, main);
        station.UseModel(1, main, fixture.WorkHex, merged);
        // With premerged the merged file exists before loading. Otherwise the loaded model comes
        // from a merge, which is why that row reports a merged source changed since merging.
        if (premerged) File.WriteAllText(merged, JLinkFixture.IntelHex(0x10000000, JLinkFixture.MainData));
        station.Pass(station.JLink, "JLinkLoadDefaultModel");
        // The path stays the same and only the content changes: the merged file itself in one row,
        // the main source of the merge in the other.
        File.WriteAllText(premerged ? merged : main, JLinkFixture.IntelHex(0x10000000, JLinkFixture.WorkData));
        var result = station.Run(station.JLink, "JLinkProgram");
        Assert.False(result.Result);
        Assert.StartsWith(expected, result.Details);
        if (!premerged) Assert.Contains(" changed since merging; explicitly merge and load again.", result.Details);
    }

    [Fact]
    public void AbsentProbeIsReportedAsNotConnected()
    {
        // With no probe attached, the only recorded event is the open error.
        using var station = new JLinkStation(fixture, attached: false);
        Assert.False(station.Probe.IsConnected);
        Assert.Equal(["open error"], station.Events);
        // Load, erase and backup jobs all answer with the same text while the probe is absent.
        Assert.Equal("J-Link Pro is not connected", station.Run(station.JLink, "JLinkLoadDefaultModel").Details);
        Assert.Equal("J-Link Pro is not connected", station.Run(station.JLink, "JLinkErase").Details);
        Assert.Equal("J-Link Pro is not connected", station.Run(station.JLink, "JLinkBackup", new() { ["OutputPath"] = station.File("backup.hex") }).Details);
    }

    [Fact]
    public void OpenOcdFailureIsReportedWithItsPhaseAndCompletedPhases()
    {
        using var station = new JLinkStation(fixture);
        // The JLinkEPV job leaves flash programmed, so the program-only job that follows writes
        // over data that is not erased.
        station.Pass(station.JLink, "JLinkMergeAndLoadModel");
        station.Pass(station.JLink, "JLinkEPV");
        // Programming without erasing writes over programmed flash, which the target refuses.
        var result = station.Run(station.JLink, "JLinkProgram");
        Assert.False(result.Result);
        // 'none' means the first phase failed; the details point to the operation log, while the
        // tool output is kept in LastOutput.
        Assert.StartsWith("J-Link ProgramOnly failed; completed phases: none. See operation log ", result.Details);
        Assert.Contains("over data that is not erased", station.Probe.LastOutput);
        // A failed tool run also leaves the probe disconnected.
        Assert.False(station.Probe.IsConnected);
    }

    [Fact]
    public void BackupOutputThatIsNotHexIsRefused()
    {
        using var station = new JLinkStation(fixture);
        var output = station.File("backup.bin");
        var source = new Dictionary<string, string?>
        {
            ["MainBinaryPath"] = fixture.Binaries[0], ["Work1BinaryPath"] = fixture.Binaries[1],
            ["Work2BinaryPath"] = fixture.Binaries[2], ["Work3BinaryPath"] = fixture.Binaries[3], ["OutputPath"] = output,
        };
        // Both backup kinds refuse an output without the .hex extension before producing anything.
        Assert.StartsWith("Backup output must use the .hex extension.", station.Run(station.JLink, "JLinkBackup", source).Details);
        Assert.StartsWith("Backup output must use the .hex extension.", station.Run(station.JLink, "JLinkMergeBackup", source).Details);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task KillWhileAConnectWaitsLeavesTheProbeToReconnect()
    {
        using var station = new JLinkStation(fixture);
        // The probe takes this lock when connecting; holding it with FileShare.None keeps the
        // first connect waiting.
        var machineLock = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SeggerManager", "jlink-access.lock");
        Task first, second, kill;
        // The first connect holds the probe gate while it waits for the machine lock; the second
        // connect and the kill queue behind it, in that order.
        using (new FileStream(machineLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            first = station.Probe.ConnectAsync();
            second = station.Probe.ConnectAsync();
            kill = station.Probe.KillAsync();
            // The kill cancels the connect that is waiting. The second connect can only go ahead
            // once the lock file is closed, and the kill completes after it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        }
        await second;
        await kill;

        // Although a connect ran before the kill, the probe ends disconnected, yet a new merge and
        // load still connects and records model 1.
        Assert.False(station.Probe.IsConnected);
        await station.Probe.MergeAndLoadFirmwareAsync(1, fixture.MainHex, fixture.WorkHex);
        Assert.Equal(1, station.Probe.LoadedModelId);
    }
}
