// Stand-in for the Windows USB driver layer (SetupAPI) that WindowsJLinkUsbDriverApi reaches, which
// this machine does not have: it lists the J-Link PRO probes that the station's configuration says
// are attached, each with the driver it is bound to, and rebinds one to the approved INF's
// libusbK 3.1.0.0 driver (no reboot). The project's own JLinkUsbDriver runs over it.
using System.Security.Cryptography;
using SeggerManager.Helpers;

namespace JLinkUsbStandIn;

/// <summary>A probe on the USB bus: its serial and the driver it is bound to.</summary>
public sealed record AttachedJLinkProbe(string SerialNumber, string Provider = "SEGGER", string Version = "7.94.0.0", uint ProblemCode = 0);

internal sealed class StandInJLinkUsbDriverApi(IEnumerable<AttachedJLinkProbe> probes) : IJLinkUsbDriverApi
{
    private readonly List<JLinkUsbDevice> _devices = probes.Select(probe => new JLinkUsbDevice(
        @"USB\VID_1366&PID_1020\" + probe.SerialNumber, probe.Provider, probe.Provider, probe.Version, "oem0.inf", probe.ProblemCode)).ToList();

    public IReadOnlyList<JLinkUsbDevice> Enumerate()
    {
        lock (this._devices) return this._devices.ToArray();
    }

    /// <summary>Checks the INF against its approved hash, then binds the device to libusbK 3.1.0.0.</summary>
    public async Task<bool> InstallAsync(JLinkUsbDevice device, string infPath, string infSha256, CancellationToken token)
    {
        string actual;
        using (var inf = File.OpenRead(infPath))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(inf, token).ConfigureAwait(false));
        if (!string.Equals(actual, infSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Published driver INF hash mismatch: {infPath}, observed {actual}.");
        lock (this._devices)
        {
            int index = this._devices.FindIndex(item => item.InstanceId == device.InstanceId);
            if (index < 0) throw new InvalidOperationException($"USB instance {device.InstanceId} is not present.");
            this._devices[index] = device with { Service = "libusbK", Provider = "libusbK", Version = "3.1.0.0", Inf = Path.GetFileName(infPath), ProblemCode = 0 };
        }
        return false;
    }
}
