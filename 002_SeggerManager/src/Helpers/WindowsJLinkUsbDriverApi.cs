using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SeggerManager.Helpers;

/// <summary>
/// Holds no instance state: each call builds and frees its own device information set.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsJLinkUsbDriverApi : IJLinkUsbDriverApi
{
    private const uint PresentAllClasses = 6, CompatibleDriver = 2, EnumSingleInf = 0x0001_0000;
    private const uint QuietInstall = 0x0080_0000;
    /// <summary>
    /// Error returned by the enumeration calls once the index passes the last item; both loops here
    /// treat it as the normal end and every other failure as an exception.
    /// </summary>
    private const int NoMoreItems = 259;
    /// <summary>
    /// Property set GUID that DriverProperty pairs with a small numeric ID to read one driver
    /// property of a device node.
    /// </summary>
    private static readonly Guid DriverPropertySet = new("a8b865dd-2e3d-4094-ad97-e593a70c75d6");

    /// <summary>
    /// Frees the set with SetupDiDestroyDeviceInfoList on dispose; the imports return this type
    /// directly, so a failed call shows up as IsInvalid.
    /// </summary>
    private sealed class DeviceSet : SafeHandleZeroOrMinusOneIsInvalid
    { public DeviceSet() : base(true) { } protected override bool ReleaseHandle() => SetupDiDestroyDeviceInfoList(handle); }
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfo { internal int Size; internal Guid ClassGuid; internal uint DevInst; internal IntPtr Reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InstallParameters
    {
        internal int Size;
        internal uint Flags, FlagsEx;
        internal IntPtr Parent, Callback, Context, FileQueue;
        internal nuint ClassInstallReserved;
        internal uint Reserved;
        /// <summary>
        /// BuildApprovedDriverList writes the INF path here; together with EnumSingleInf it limits
        /// which INF the driver list is built from.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string DriverPath;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DriverInfo
    {
        internal int Size;
        internal uint Type;
        internal nuint Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string Description;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string Manufacturer, Provider;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Date;
        /// <summary>
        /// Packed four-part version, 16 bits per part with the major part highest;
        /// FindCompatibleDriver compares it with 3.1.0.0.
        /// </summary>
        internal ulong Version;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct PropertyKey { internal Guid FormatId; internal uint Id; }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern DeviceSet SetupDiGetClassDevsW(IntPtr classGuid, string enumerator, IntPtr parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern DeviceSet SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr parent);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(DeviceSet set, uint index, ref DeviceInfo device);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiOpenDeviceInfoW(DeviceSet set, string instanceId, IntPtr parent, uint flags, ref DeviceInfo device);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(DeviceSet set, ref DeviceInfo device, StringBuilder id, int size, out int required);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(DeviceSet set, ref DeviceInfo device, uint property, out uint type, byte[]? buffer, int size, out int required);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDevicePropertyW(DeviceSet set, ref DeviceInfo device, ref PropertyKey key, out uint type, byte[] buffer, int size, out int required, uint flags);
    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstallParamsW(DeviceSet set, ref DeviceInfo device, ref InstallParameters parameters);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiSetDeviceInstallParamsW(DeviceSet set, ref DeviceInfo device, ref InstallParameters parameters);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiBuildDriverInfoList(DeviceSet set, ref DeviceInfo device, uint type);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDriverInfoList(DeviceSet set, ref DeviceInfo device, uint type);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiEnumDriverInfoW(DeviceSet set, ref DeviceInfo device, uint type, uint index, ref DriverInfo driver);
    [DllImport("newdev.dll", SetLastError = true)]
#pragma warning disable SYSLIB1054
    private static extern bool DiInstallDevice(IntPtr parent, DeviceSet set, ref DeviceInfo device, ref DriverInfo driver, uint flags, out bool reboot);
#pragma warning restore SYSLIB1054

    /// <summary>
    /// Reads the thread's last error, so it must run right after a SetLastError import with no
    /// other interop call in between.
    /// </summary>
    private static void Check(bool success, string operation)
    { if (!success) throw new Win32Exception(Marshal.GetLastWin32Error(), operation); }

    /// <summary>
    /// Builds the snapshot that Enumerate returns and that BindApprovedPackage compares with !=, so
    /// every field read here takes part in that change check.
    /// </summary>
    private static JLinkUsbDevice ReadDevice(DeviceSet set, ref DeviceInfo device)
    {
        var id = new StringBuilder(512);
        Check(SetupDiGetDeviceInstanceIdW(set, ref device, id, id.Capacity, out _), "Read USB instance ID");
        uint status;
        uint problem;
        // Returns a CONFIGRET code instead of setting the last error, so it is checked against
        // zero and reported in hex.
        var result = CM_Get_DevNode_Status(out status, out problem, device.DevInst, 0);
        if (result != 0)
            throw new InvalidOperationException($"CM_Get_DevNode_Status failed: CONFIGRET 0x{result:X8}, {id}.");

        // The numeric IDs choose which property fills each position: one registry property, three
        // driver properties, then the node's problem code.
        return new JLinkUsbDevice(
            id.ToString(),
            RegistryProperty(set, ref device, 4),
            DriverProperty(set, ref device, 9),
            DriverProperty(set, ref device, 3),
            DriverProperty(set, ref device, 5),
            problem);
    }

    /// <summary>
    /// Reads into a zeroed 8 KB buffer and decodes it as UTF-16; ERROR_INVALID_DATA yields an empty
    /// string instead of an exception.
    /// </summary>
    private static string RegistryProperty(DeviceSet set, ref DeviceInfo device, uint property)
    {
        var data = new byte[8192];
        var ok = SetupDiGetDeviceRegistryPropertyW(
            set,
            ref device,
            property,
            out _,
            data,
            data.Length,
            out _);
        // Read before Check so this one error can be told apart; Check reads it again and gets the
        // same value because no interop call runs in between.
        var error = Marshal.GetLastWin32Error();
        if (!ok && error == 13) // ERROR_INVALID_DATA
            return "";
        Check(ok, "Read USB registry property");
        // Unused bytes stay zero, so trimming trailing NULs leaves the value; in a multi-string
        // the NULs between entries remain, which Enumerate splits on.
        return Encoding.Unicode.GetString(data).TrimEnd('\0');
    }

    /// <summary>
    /// Same pattern as RegistryProperty, keyed by DriverPropertySet and id; ERROR_NOT_FOUND yields
    /// an empty string.
    /// </summary>
    private static string DriverProperty(DeviceSet set, ref DeviceInfo device, uint id)
    {
        var key = new PropertyKey { FormatId = DriverPropertySet, Id = id };
        var data = new byte[8192];
        var ok = SetupDiGetDevicePropertyW(
            set,
            ref device,
            ref key,
            out _,
            data,
            data.Length,
            out _,
            0);
        var error = Marshal.GetLastWin32Error();
        if (!ok && error == 1168) // ERROR_NOT_FOUND
            return "";
        Check(ok, "Read USB driver property");
        return Encoding.Unicode.GetString(data).TrimEnd('\0');
    }

    /// <summary>
    /// Returns an empty list when no present USB device carries the matching ID.
    /// </summary>
    public IReadOnlyList<JLinkUsbDevice> Enumerate()
    {
        // The using frees the set on every exit, including the return from inside the loop.
        using var set = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, PresentAllClasses);
        if (set.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Enumerate present USB devices");

        var found = new List<JLinkUsbDevice>();
        for (uint index = 0; ; index++)
        {
            // A fresh struct per index, so Size is set and no field carries over from the previous
            // device.
            var info = NewDeviceInfo();
            var has = SetupDiEnumDeviceInfo(set, index, ref info);
            var error = Marshal.GetLastWin32Error();
            if (!has && error == NoMoreItems)
                return found;
            Check(has, "Enumerate USB device");

            // Property 1 is split on NUL and whole entries are compared ignoring case, so an entry
            // that only starts with this VID/PID, such as one with a revision suffix, does not
            // match by itself.
            if (RegistryProperty(set, ref info, 1).Split('\0').Contains(
                @"USB\VID_1366&PID_1020", StringComparer.OrdinalIgnoreCase))
                found.Add(ReadDevice(set, ref info));
        }
    }

    /// <summary>
    /// Only forwards the arguments to JLinkDriverWorker.
    /// </summary>
    public Task<bool> InstallAsync(
        JLinkUsbDevice selected,
        string infPath,
        string infSha256,
        CancellationToken token)
        => JLinkDriverWorker.InstallAsync(selected, infPath, infSha256, token);

    /// <summary>
    /// Returns true when the install reports a reboot or has either tested flag bit set, false
    /// otherwise; all checks that can reject the request run before DiInstallDevice.
    /// </summary>
    internal bool BindApprovedPackage(JLinkUsbDevice selected, string infPath, string infSha256)
    {
        ArgumentNullException.ThrowIfNull(selected);
        // Accepts only this VID/PID followed by a purely numeric last segment, e.g.
        // USB\VID_1366&PID_1020\000123456; an &MI_ interface suffix or letters in the last segment
        // are rejected.
        if (!System.Text.RegularExpressions.Regex.IsMatch(selected.InstanceId,
            @"\AUSB\\VID_1366&PID_1020\\[0-9]+\z",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            throw new ArgumentException(
                "Driver binding requires the exact supported non-composite J-Link USB instance.",
                nameof(selected));
        // Checked before any handle is opened, so an unelevated process fails without touching the
        // device.
        RequireAdministrator();

        // The stream stays open with FileShare.Read until the method returns, so no other writer
        // can change the INF after it was hashed.
        using var inf = OpenApprovedInf(infPath, infSha256);
        using var set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (set.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Create device information set");
        var device = NewDeviceInfo();
        Check(SetupDiOpenDeviceInfoW(set, selected.InstanceId, IntPtr.Zero, 0, ref device),
            "Open exact USB instance");
        // Catches any change in the fields ReadDevice collects between enumeration and binding,
        // such as a new problem code or driver.
        var observed = ReadDevice(set, ref device);
        if (observed != selected)
            throw new InvalidOperationException(
                $"USB device state changed before binding. Expected {selected}; observed {observed}. Retry startup.");

        // Called before the try: if it throws there is no list to destroy, and once it succeeds
        // the finally always frees it.
        BuildApprovedDriverList(set, ref device, infPath);
        try
        {
            var driver = FindCompatibleDriver(set, ref device);
            Check(
                DiInstallDevice(IntPtr.Zero, set, ref device, ref driver, 0, out var reboot),
                "DiInstallDevice failed for selected instance");
            // The flags are reread after install because they are checked in addition to the
            // reboot out value.
            var parameters = new InstallParameters { Size = Marshal.SizeOf<InstallParameters>() };
            Check(SetupDiGetDeviceInstallParamsW(set, ref device, ref parameters),
                "Read post-install flags");
            return reboot || (parameters.Flags & (0x0000_0080 | 0x0000_0100)) != 0;
        }
        finally { SetupDiDestroyDriverInfoList(set, ref device, CompatibleDriver); }
    }

    /// <summary>
    /// Runs the same INF checks and driver selection as BindApprovedPackage without the elevation
    /// check, instance ID pattern or install; returns e.g. "...; provider libusbK; version
    /// 0x0003000100000000".
    /// </summary>
    internal string InspectApprovedPackage(string instanceId, string infPath, string infSha256)
    {
        using var inf = OpenApprovedInf(infPath, infSha256);
        using var set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        var device = NewDeviceInfo();
        Check(SetupDiOpenDeviceInfoW(set, instanceId, IntPtr.Zero, 0, ref device),
            "Open exact USB instance for package inspection");
        BuildApprovedDriverList(set, ref device, infPath);
        try
        {
            var driver = FindCompatibleDriver(set, ref device);
            return $"{driver.Description}; provider {driver.Provider}; version 0x{driver.Version:X16}";
        }
        finally { SetupDiDestroyDriverInfoList(set, ref device, CompatibleDriver); }
    }

    private static DeviceInfo NewDeviceInfo() =>
        new() { Size = Marshal.SizeOf<DeviceInfo>() };

    /// <summary>
    /// Checks only the current token's role and never elevates, so the process must already run as
    /// administrator.
    /// </summary>
    private static void RequireAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException(
                "USB driver replacement requires an already elevated station process. No UAC prompt is launched. Use a provisioned administrator service account or install the approved driver during station setup.");
    }

    /// <summary>
    /// Accepts only a fully qualified path directly in the Windows INF folder named oem, digits,
    /// .inf, e.g. C:\Windows\INF\oem42.inf; a relative path, subfolder or other name is rejected.
    /// The caller owns the returned stream.
    /// </summary>
    private static FileStream OpenApprovedInf(string path, string sha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        var infDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        if (!Path.IsPathFullyQualified(path) ||
            !string.Equals(Path.GetDirectoryName(path), infDirectory, StringComparison.OrdinalIgnoreCase) ||
            !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(path), @"\Aoem[0-9]+\.inf\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            throw new ArgumentException(
                "Configure an approved published INF already in the Windows INF directory (oem<number>.inf). Runtime package staging is deliberately unsupported.",
                nameof(path));
        // Exactly 64 hex digits; the comparison below ignores case because ToHexString returns
        // uppercase.
        if (sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit))
            throw new ArgumentException("Configure the approved INF's 64-character SHA-256.", nameof(sha256));

        var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var observed = Convert.ToHexString(SHA256.HashData(stream));
            if (!string.Equals(observed, sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Published driver INF hash mismatch: {path}, observed {observed}.");
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// Must run after the device is opened and before FindCompatibleDriver, since that enumerates
    /// the list built here.
    /// </summary>
    private static void BuildApprovedDriverList(DeviceSet set, ref DeviceInfo device, string infPath)
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new PlatformNotSupportedException("Driver binding currently supports Windows x64 processes only.");
        var parameters = new InstallParameters { Size = Marshal.SizeOf<InstallParameters>() };
        Check(SetupDiGetDeviceInstallParamsW(set, ref device, ref parameters),
            "Get device installation parameters");
        // Read-modify-write keeps the existing flags and only adds the quiet and single-INF bits.
        parameters.Flags |= QuietInstall | EnumSingleInf;
        parameters.DriverPath = infPath;
        Check(SetupDiSetDeviceInstallParamsW(set, ref device, ref parameters),
            "Set quiet, single-INF installation parameters");
        Check(
            SetupDiBuildDriverInfoList(set, ref device, CompatibleDriver),
            "Build selected INF's compatible driver list");
    }

    private static DriverInfo FindCompatibleDriver(DeviceSet set, ref DeviceInfo device)
    {
        for (uint index = 0; ; index++)
        {
            var driver = new DriverInfo { Size = Marshal.SizeOf<DriverInfo>() };
            var has = SetupDiEnumDriverInfoW(set, ref device, CompatibleDriver, index, ref driver);
            var error = Marshal.GetLastWin32Error();
            if (!has && error == NoMoreItems)
                throw new InvalidOperationException(
                    "The approved INF has no compatible libusbK 3.1.0.0 driver for the selected USB device.");
            Check(has, "Enumerate compatible driver");
            if (string.Equals(driver.Provider, "libusbK", StringComparison.OrdinalIgnoreCase) &&
                driver.Version == ((ulong)3 << 48 | (ulong)1 << 32))
                return driver;
        }
    }
}

internal static class ToolOutputCapture
{
    internal const int MaximumCharacters = 16 * 1024;
    internal const string TruncationMarker = "[diagnostics truncated]";
    private const string RedactionMarker = "[sensitive tool detail redacted]";
    /// <summary>
    /// Case-insensitive: matches a line starting with : or S then eight or more hex digits,
    /// credential or flash/image operation words, sixteen or more separated hex byte pairs, or any
    /// run of 64 or more hex digits.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SensitiveLine = new(
        @"(^\s*[:S][0-9A-F]{8,}|(?:password|passwd|token|secret|credential|sflash|efuse|dump_image|write_image|verify_image|^\s*program\s)|(?:[0-9A-F]{2}[ :,-]){16,}|[0-9A-F]{64,})",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The whole line is replaced, not only the matching part.
    /// </summary>
    internal static string Redact(string line) => SensitiveLine.IsMatch(line) ? RedactionMarker : line;

    internal static void Append(System.Text.StringBuilder output, string line)
    {
        var safe = Redact(line);
        // Room left after reserving the marker and its newline: with a two-character newline,
        // 16384 - 23 - 2 = 16359.
        var available = MaximumCharacters - TruncationMarker.Length - Environment.NewLine.Length;
        // A line longer than that replaces everything: only its last 16359 characters are kept
        // after the marker, so the result is exactly MaximumCharacters.
        if (safe.Length > available)
        {
            output.Clear();
            output.AppendLine(TruncationMarker);
            output.Append(safe.AsSpan(safe.Length - available));
            return;
        }

        output.AppendLine(safe);
        // The oldest text is cut from the front down to available characters and the marker line
        // is prepended, so the newest output survives; the cut can fall mid-line.
        if (output.Length > MaximumCharacters)
        {
            output.Remove(0, output.Length - available);
            output.Insert(0, TruncationMarker + Environment.NewLine);
        }
    }

    /// <summary>
    /// Reads to end of stream; a cancellation raised by ReadLineAsync propagates and the collected
    /// text is lost.
    /// </summary>
    internal static async Task<string> CaptureAsync(StreamReader reader, CancellationToken token)
    {
        var output = new System.Text.StringBuilder();
        while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } line)
            Append(output, line);
        return output.ToString();
    }
}
