using SeggerManager.Models;
using SeggerManager.Settings;

namespace SeggerManager.Helpers;

/// <summary>
/// Selects the probe's USB instance and makes sure it is bound to the pinned libusbK 3.1.0.0
/// driver, replacing the driver only where both the caller and the descriptor allow it.
/// </summary>
internal sealed class JLinkUsbDriver(IJLinkUsbDriverApi api)
{
    private const string InstancePrefix = @"USB\VID_1366&PID_1020\";

    /// <summary>
    /// True only for the non-composite J-Link PRO instance whose last part is exactly the serial;
    /// a composite child (…&amp;MI_nn) never matches.
    /// </summary>
    internal static bool MatchesSerial(string usbInstanceId, string serial)
        => usbInstanceId.StartsWith(InstancePrefix, StringComparison.OrdinalIgnoreCase) && serial.Length > 0 &&
           serial.All(char.IsAsciiDigit) && string.Equals(usbInstanceId[InstancePrefix.Length..], serial, StringComparison.Ordinal);

    // Provider and version are the ones WindowsJLinkUsbDriverApi.FindCompatibleDriver pins.
    private static bool IsBound(JLinkUsbDevice device)
        => device.ProblemCode == 0 && string.Equals(device.Provider, "libusbK", StringComparison.OrdinalIgnoreCase) && device.Version == "3.1.0.0";

    private static string Describe(JLinkUsbDevice device)
        => $"{device.InstanceId}; service {device.Service}; provider {device.Provider}; version {device.Version}; INF {device.Inf}; problem code {device.ProblemCode}";

    private JLinkUsbDevice Select(SeggerJLinkDescriptor descriptor)
    {
        var device = api.Enumerate().FirstOrDefault(item => MatchesSerial(item.InstanceId, descriptor.SerialNumber) &&
            (descriptor.UsbInstanceId.Length == 0 || string.Equals(item.InstanceId, descriptor.UsbInstanceId, StringComparison.OrdinalIgnoreCase)));
        // ProbeAbsent lets the test methods report the absence as a plain "not connected".
        return device ?? throw new InvalidOperationException($"J-Link PRO {descriptor.SerialNumber} is not connected; no present USB instance matches it.") { Data = { ["ProbeAbsent"] = true } };
    }

    /// <summary>
    /// Returns a one-line description of the selected device and its driver. A device with a
    /// problem code or another driver is refused unless allowReplacement and the descriptor's
    /// ReplaceUsbDriver are both set; then the approved INF is installed and the device must be
    /// bound when enumerated again.
    /// </summary>
    internal async Task<string> EnsureAsync(SeggerJLinkDescriptor descriptor, JLinkProSettings settings, CancellationToken token, bool allowReplacement)
    {
        var device = Select(descriptor);
        if (IsBound(device)) return Describe(device);
        if (!allowReplacement || !descriptor.ReplaceUsbDriver)
            throw new InvalidOperationException($"J-Link USB device is not bound to libusbK 3.1.0.0: {Describe(device)}. Enable USB driver replacement for this probe or install the approved driver during station setup.");
        ArgumentException.ThrowIfNullOrWhiteSpace(settings.DriverInfPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(settings.DriverInfSha256);
        Serilog.Log.Information("Replacing USB driver of {UsbInstanceId} with {DriverInfPath}", device.InstanceId, settings.DriverInfPath);
        if (await api.InstallAsync(device, settings.DriverInfPath, settings.DriverInfSha256, token).ConfigureAwait(false))
            throw new InvalidOperationException($"USB driver installed for {device.InstanceId}, but Windows requires a reboot. Reboot the station, then reconnect.");
        var installed = Select(descriptor);
        if (!IsBound(installed)) throw new InvalidOperationException($"USB driver replacement did not bind libusbK 3.1.0.0: {Describe(installed)}.");
        return Describe(installed) + "; driver replaced";
    }
}
