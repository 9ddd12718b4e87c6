/*
 * Contract for listing J-Link USB devices and asynchronously installing a driver from an INF path
 * and its SHA-256.
 */
using Microsoft.Win32.SafeHandles;

namespace SeggerManager.Helpers;

internal interface IJLinkUsbDriverApi
{
    IReadOnlyList<JLinkUsbDevice> Enumerate();

    Task<bool> InstallAsync(
        JLinkUsbDevice device,
        string infPath,
        string infSha256,
        CancellationToken token);
}
