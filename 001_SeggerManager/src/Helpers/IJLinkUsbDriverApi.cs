using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IDEA.Hardware;

namespace SeggerManager.Helpers;

/// <summary>
/// Kept as an interface so driver enumeration and installation can be replaced in tests.
/// </summary>
internal interface IJLinkUsbDriverApi
{
	IReadOnlyList<JLinkUsbDevice> Enumerate();
	/// <summary>
	/// The returned bool is true when a reboot is required, false when installed without one; the
	/// hash lets the driver file be checked before it is used.
	/// </summary>
	Task<bool> InstallAsync(JLinkUsbDevice device, string infPath, string infSha256, CancellationToken token);
}
