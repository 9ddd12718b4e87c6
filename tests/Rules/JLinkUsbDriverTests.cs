/*
 * Checks how JLinkUsbDriver.EnsureAsync picks and prepares the USB device of a probe. UsbApi lists
 * fixed devices; on install it records the call and rebinds that device to the expected driver
 * version. Each test builds a descriptor for serial 123456 and then looks at the returned
 * description, the thrown error and the recorded installs. A replacement needs both the
 * descriptor's ReplaceUsbDriver flag and the last argument of EnsureAsync.
 */
using SeggerManager.Helpers;
using SeggerManager.Models;
using SeggerManager.Settings;
using Xunit;

namespace SeggerManager.UnitTests.Rules;

public class JLinkUsbDriverTests
{
    private const string Instance = @"USB\VID_1366&PID_1020\123456";

    /// <summary>Lists the given devices; an install rebinds the device to libusbK 3.1.0.0.</summary>
    private sealed class UsbApi(params JLinkUsbDevice[] devices) : IJLinkUsbDriverApi
    {
        /// <summary>
        /// The list is swapped on install, so the next Enumerate sees the rebound device.
        /// </summary>
        private List<JLinkUsbDevice> _devices = [.. devices];
        public bool RequestReboot;
        public List<string> Installs { get; } = [];

        public IReadOnlyList<JLinkUsbDevice> Enumerate() => _devices;

        public Task<bool> InstallAsync(JLinkUsbDevice device, string infPath, string infSha256, CancellationToken token)
        {
            Installs.Add($"{device.InstanceId} {infPath} {infSha256}");
            // Record equality finds the device passed in, which is replaced by a copy with the new
            // service, provider and version and a cleared problem code.
            _devices = [.. _devices.Select(item => item == device ? item with { Service = "libusbK", Provider = "libusbK", Version = "3.1.0.0", ProblemCode = 0 } : item)];
            // RequestReboot decides what the install reports back.
            return Task.FromResult(RequestReboot);
        }
    }

    private static JLinkUsbDevice Device(string instanceId, string provider = "libusbK", string version = "3.1.0.0", uint problemCode = 0)
        => new(instanceId, provider, provider, version, "oem7.inf", problemCode);

    private static SeggerJLinkDescriptor Descriptor(bool replaceUsbDriver = false, string usbInstanceId = "")
        => new("123456", "CYT4BF", 4000) { ReplaceUsbDriver = replaceUsbDriver, UsbInstanceId = usbInstanceId };

    private static readonly JLinkProSettings Settings = new() { DriverInfPath = "/drivers/jlink.inf", DriverInfSha256 = "ABCD" };

    [Theory]
    [InlineData("")]
    [InlineData(Instance)]
    public async Task Ensure_SelectsTheBoundInstanceOfTheSerial(string usbInstanceId)
    {
        // Two near misses come before the match: a serial with an extra digit, and an interface
        // path ending in the same serial. Both are passed over whether or not UsbInstanceId is
        // given.
        var api = new UsbApi(Device(@"USB\VID_1366&PID_1020\1234567", "WinUSB"), Device(@"USB\VID_1366&PID_1020&MI_00\123456", "WinUSB"), Device(Instance));

        string description = await new JLinkUsbDriver(api).EnsureAsync(Descriptor(usbInstanceId: usbInstanceId), Settings, CancellationToken.None, false);

        Assert.StartsWith(Instance + "; service libusbK; provider libusbK; version 3.1.0.0", description);
        // A device already bound to the expected driver is used without an install.
        Assert.Empty(api.Installs);
    }

    /// <summary>
    /// Rows: another serial, the same serial under another PID, and a pinned instance id with an
    /// extra character.
    /// </summary>
    [Theory]
    [InlineData(@"USB\VID_1366&PID_1020\654321", "")]
    [InlineData(@"USB\VID_1366&PID_0101\123456", "")]
    [InlineData(Instance, @"usb\vid_1366&pid_1020\123456x")]
    public async Task Ensure_ReportsAnAbsentProbe(string present, string usbInstanceId)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new JLinkUsbDriver(new UsbApi(Device(present))).EnsureAsync(Descriptor(usbInstanceId: usbInstanceId), Settings, CancellationToken.None, true));

        // An absent probe is marked with ProbeAbsent = true in the exception's Data, even with
        // replacement allowed.
        Assert.Equal(true, error.Data["ProbeAbsent"]);
    }

    /// <summary>
    /// Each row misses a permission: a foreign driver with only the descriptor flag, an older
    /// version with only the call's permission, and the expected version with problem code 28 and
    /// neither.
    /// </summary>
    [Theory]
    [InlineData("WinUSB", "10.0.1", 0u, false, true)]
    [InlineData("libusbK", "3.0.7.0", 0u, true, false)]
    [InlineData("libusbK", "3.1.0.0", 28u, false, false)]
    public async Task Ensure_RefusesAnUnboundProbeWithoutPermission(string provider, string version, uint problemCode, bool allowReplacement, bool replaceUsbDriver)
    {
        var api = new UsbApi(Device(Instance, provider, version, problemCode));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new JLinkUsbDriver(api).EnsureAsync(Descriptor(replaceUsbDriver, Instance), Settings, CancellationToken.None, allowReplacement));

        Assert.Contains("Enable USB driver replacement", error.Message);
        // Refused before any install is attempted.
        Assert.Empty(api.Installs);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Ensure_ReplacesThePermittedDriver_OrAsksForAReboot(bool reboot)
    {
        var api = new UsbApi(Device(Instance, "WinUSB", "10.0.1")) { RequestReboot = reboot };

        var run = new JLinkUsbDriver(api).EnsureAsync(Descriptor(true, Instance), Settings, CancellationToken.None, true);

        // A requested reboot turns the result into an error even though the install ran; otherwise
        // the description ends with the rebound driver details.
        if (reboot) Assert.Contains("requires a reboot", (await Assert.ThrowsAsync<InvalidOperationException>(() => run)).Message);
        else Assert.EndsWith("version 3.1.0.0; INF oem7.inf; problem code 0; driver replaced", await run);
        // Exactly one install, with the INF path and hash from the settings.
        Assert.Equal([$"{Instance} /drivers/jlink.inf ABCD"], api.Installs);
    }
}
