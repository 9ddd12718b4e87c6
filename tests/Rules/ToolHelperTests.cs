/*
 * Tests helpers from SeggerManager.Helpers: the CRC-32 over appended chunks and over a file,
 * merging a main and a work Intel HEX file into one output, and running an external process
 * through OpenOcdProcess. Each test instance creates its own temporary folder in a field
 * initializer, and Dispose deletes that folder recursively. Hex writes one Intel HEX record into
 * that folder and returns the file's path.
 */
using System.Diagnostics;
using System.Text;
using SeggerManager.Helpers;
using Xunit;

namespace SeggerManager.UnitTests.Rules;

public sealed class ToolHelperTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("rules-tools-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Hex(string name, uint address, params byte[] data)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, JLink.JLinkFixture.IntelHex(address, data));
        return path;
    }

    [Fact]
    public void Crc32_IsTheStandardCrcOverAppendsAndFileBlocks()
    {
        string path = Path.Combine(_folder, "check.bin");
        File.WriteAllText(path, "123456789");
        using var algorithm = new FlasherCrc32Algorithm();
        algorithm.Append("1234"u8.ToArray());
        algorithm.Append("56789"u8.ToArray());

        uint fileCrc = FlasherCrc32Algorithm.GetCrc32(path, out int size, 4);

        // 0xCBF43926 is the standard CRC-32 check value for the ASCII text "123456789". The
        // appended chunks and the file read must both reach it, and the file read must report a
        // size of nine bytes.
        Assert.Equal((0xCBF43926u, 0xCBF43926u, 9), (algorithm.Crc32, fileCrc, size));
    }

    [Fact]
    public async Task Merge_JoinsMainAndWorkWithSrecCat_AndLockSourcesCatchesAChange()
    {
        // The main data goes at 0x10000100 and the work data at 0x14000010. The merged output must
        // contain exactly these two runs, in that order.
        string main = Hex("main.hex", 0x10000100, 1, 2, 3, 4), work = Hex("work.hex", 0x14000010, 9, 8), output = Path.Combine(_folder, "firmware.hex");

        var artifact = await FirmwareHexMerger.MergeAsync("", main, work, output, CancellationToken.None);

        using (var merged = JLinkFirmware.Open(output))
            Assert.Equal(["10000100:01020304", "14000010:0908"], JLinkFirmware.ReadData(merged).Select(item => $"{item.Address:X8}:{Convert.ToHexString(item.Data)}").ToList());
        Assert.Equal((output, main, work), (artifact.FilePath, artifact.MainSourcePath, artifact.WorkSourcePath));
        // A successful merge must leave no ".segger-merge-" temporary files in the folder.
        Assert.Empty(Directory.GetFiles(_folder, ".segger-merge-*"));
        artifact.LockSources().Dispose();
        // Only the last data byte of main.hex changes here, so a lock taken after this point must
        // fail because the source differs from what was merged.
        Hex("main.hex", 0x10000100, 1, 2, 3, 5);
        Assert.Contains("merge and load again", Assert.Throws<InvalidOperationException>(artifact.LockSources).Message);
    }

    /// <summary>
    /// Each row breaks one rule: main data placed at the work address, work data placed at the main
    /// address, the same file given twice, or an output name without the .hex extension.
    /// </summary>
    [Theory]
    [InlineData(0x14000000u, 0x14000010u, "main.hex", "work.hex", "firmware.hex", "Main HEX data at 0x14000000 lies outside")]
    [InlineData(0x10000000u, 0x1000FFF0u, "main.hex", "work.hex", "firmware.hex", "Work HEX data at 0x1000FFF0 lies outside")]
    [InlineData(0x10000000u, 0x14000010u, "main.hex", "main.hex", "firmware.hex", "must be distinct")]
    [InlineData(0x10000000u, 0x14000010u, "main.hex", "work.hex", "firmware.bin", "must use the .hex extension")]
    public async Task Merge_RefusesSourcesOutsideTheirFlashOrNotDistinct(uint mainAddress, uint workAddress, string mainName, string workName, string outputName, string message)
    {
        Hex("main.hex", mainAddress, 1, 2);
        Hex("work.hex", workAddress, 3, 4);
        string output = Path.Combine(_folder, outputName);

        var error = await Record.ExceptionAsync(() => FirmwareHexMerger.MergeAsync("", Path.Combine(_folder, mainName), Path.Combine(_folder, workName), output, CancellationToken.None));

        Assert.Contains(message, error?.Message);
        // A refused merge must not leave an output file.
        Assert.False(File.Exists(output));
    }

    /// <summary>
    /// The rows test four cases: the marker on its own line passes; exit code 3 fails even after
    /// normal output; the marker inside a longer line does not count; and a sleep that outlasts the
    /// 300 ms limit raises a timeout that keeps the output read so far.
    /// </summary>
    [Theory]
    [InlineData("echo progress; echo __SEGGER_OPERATION_COMPLETE__", 10000, "", "progress")]
    [InlineData("echo flashed; echo 'Error: target not halted' >&2; exit 3", 10000, "InvalidOperationException", "Error: target not halted")]
    [InlineData("echo done; echo 'x __SEGGER_OPERATION_COMPLETE__'", 10000, "InvalidOperationException", "x __SEGGER_OPERATION_COMPLETE__")]
    [InlineData("echo started; exec sleep 30", 300, "TimeoutException", "started")]
    public async Task OpenOcdRun_NeedsExitZeroAndTheMarker_AndFailuresCarryTheOutput(string script, int timeoutMs, string exception, string output)
    {
        // The scripts run through /bin/sh -c, so this theory needs a POSIX shell.
        var info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, ArgumentList = { "-c", script } };

        var run = OpenOcdProcess.RunAsync(info, TimeSpan.FromMilliseconds(timeoutMs), CancellationToken.None);

        if (exception.Length == 0)
        {
            Assert.Contains(output, await run);
            return;
        }
        var error = await Assert.ThrowsAnyAsync<Exception>(() => run);
        Assert.Equal(exception, error.GetType().Name);
        // Failures must keep the process output, and GetCapturedOutput reads that output back from
        // the exception.
        Assert.Contains(output, OpenOcdProcess.GetCapturedOutput(error));
    }
}
