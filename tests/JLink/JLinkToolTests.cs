/*
 * Runs three pieces outside the station: the flash loader programming one payload twice, the
 * driver worker process fed one JSON request on standard input, and the argument checks of
 * JLinkLockErase. The worker is started with dotnet from the build output. Its exit code and both
 * output streams are checked once standard input is closed.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using SeggerManager.Helpers;
using Xunit;

namespace SeggerManager.UnitTests.JLink;

/// <summary>Jobs 16 and 17, and the argument checks of the J-Link Commander runner.</summary>
public class JLinkToolTests(JLinkFixture fixture) : IClassFixture<JLinkFixture>
{
    [Fact]
    public void Job16_ProgramsPayloadsThroughTheFlashLoader()
    {
        var loader = new FlashLoader.FlashLoader();
        // 4096 bytes counting 0 to 255 sixteen times, because the byte cast wraps, e.g. 256
        // becomes 0.
        var payload = Enumerable.Range(0, 4096).Select(value => (byte)value).ToArray();
        // The second run programs over the first, so it passes only when the loader erased first.
        loader.Start(0x10000000, payload, (uint)payload.Length);
        loader.Start(0x10000000, payload, (uint)payload.Length);
    }

    [Fact]
    public void Job17_DriverWorkerRefusesToInstallOutsideWindows()
    {
        // The worker comes from the main project's build output in the same configuration as the
        // tests, so that project must be built first.
        var worker = Path.Combine(RepositoryPaths.BuildOutput("001_SeggerManager"), "driver-worker/SeggerManager.DriverWorker.dll");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(worker);
        using var process = Process.Start(info)!;
        // One compact JSON line carries the device, the INF path and its hash; on this platform
        // the worker answers with the platform error instead of installing.
        process.StandardInput.WriteLine(new JObject
        {
            ["Device"] = new JObject { ["InstanceId"] = @"USB\VID_1366&PID_1020\5001", ["Service"] = "SEGGER", ["Provider"] = "SEGGER", ["Version"] = "7.94.0.0", ["Inf"] = "oem0.inf", ["ProblemCode"] = 0 },
            ["InfPath"] = Path.Combine(fixture.Root, "jlink.inf"),
            ["InfSha256"] = "00",
        }.ToString(Newtonsoft.Json.Formatting.None));
        // Closing standard input ends the request so the worker can read it fully and exit.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Exit code 1 and nothing on standard output: the failure appears only on standard error.
        Assert.Equal((1, ""), (process.ExitCode, output));
        Assert.Contains("System.PlatformNotSupportedException: USB driver installation requires Windows.", error);
    }

    [Theory]
    [InlineData(null, "file", 4000, "CYT3", typeof(InvalidOperationException), "J-Link Exe path is not specified.")]
    [InlineData("exe", "", 4000, "CYT3", typeof(InvalidOperationException), "Command File path is not specified.")]
    [InlineData("missing", "file", 4000, "CYT3", typeof(FileNotFoundException), "Could not locate J-Link exe in path: ")]
    [InlineData("exe", "missing", 4000, "CYT3", typeof(FileNotFoundException), "Could not locate Command File in path: ")]
    [InlineData("exe", "file", 4001, "CYT3", typeof(InvalidOperationException), "Speed enum value does not exist: 4001")]
    [InlineData("exe", "file", 4000, "CYT3 M7", typeof(ArgumentException), "Device name contains invalid characters: CYT3 M7")]
    public void LockEraseRunRefusesBadArguments(string? exe, string commandFile, int speed, string device, Type expected, string message)
    {
        // Maps the row tokens: exe and file give an existing file, missing gives a path under the
        // fixture root that does not exist, and null or empty pass through.
        string? Resolve(string? name, string existing) => name is "exe" or "file" ? existing : name == "missing" ? Path.Combine(fixture.Root, "missing") : name;
        var lockErase = new JLinkLockErase();
        lockErase.Initialize(Resolve(exe, fixture.OpenOcdExe));
        // Initialize takes every path given here, even null, so each bad argument surfaces from
        // Run; 4001 is not a defined JTAGSpeed value while 4000 is.
        var exception = Assert.ThrowsAny<Exception>(() => lockErase.Run(device, (JTAGSpeed)speed, Resolve(commandFile, fixture.SettingsPath)));
        Assert.IsType(expected, exception);
        Assert.StartsWith(message, exception.Message);
    }
}
