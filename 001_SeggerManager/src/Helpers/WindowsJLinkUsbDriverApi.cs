/*
 * Finds present USB devices whose hardware ID list contains VID_1366&PID_1020 through SetupAPI and
 * configuration-manager calls and reports each one's instance ID, node problem code and selected
 * registry and driver properties. Binding replaces one exact instance's driver with a libusbK
 * driver taken from a published oem INF whose SHA-256 matches the configured value. The process
 * must already be elevated and 64-bit. InstallAsync only forwards to JLinkDriverWorker, while
 * BindApprovedPackage and InspectApprovedPackage do the native work: validate the INF, open the
 * instance, restrict the driver search to that INF, pick the matching driver, then install it or
 * describe it.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace SeggerManager.Helpers
{
    [SupportedOSPlatform("windows")]
    internal sealed class WindowsJLinkUsbDriverApi : IJLinkUsbDriverApi
    {
        private const uint PresentAllClasses = 0x00000006, CompatibleDriver = 2, EnumSingleInf = 0x00010000, QuietInstall = 0x00800000;
        private static readonly Guid DriverPropertySet = new("a8b865dd-2e3d-4094-ad97-e593a70c75d6");
        /// <summary>
        /// Last-error value that ends both the device and the driver enumeration loops; any other
        /// failure throws through Check.
        /// </summary>
        private const int NoMoreItems = 259;

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern DeviceSet SetupDiGetClassDevsW(IntPtr classGuid, string? enumerator, IntPtr parent, uint flags);
        [DllImport("setupapi.dll", SetLastError = true)] private static extern DeviceSet SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr parent);
        [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
        [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiEnumDeviceInfo(DeviceSet set, uint index, ref DeviceInfo device);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiOpenDeviceInfoW(DeviceSet set, string instanceId, IntPtr parent, uint flags, ref DeviceInfo device);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiGetDeviceInstanceIdW(DeviceSet set, ref DeviceInfo device, StringBuilder id, int size, out int required);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiGetDeviceRegistryPropertyW(DeviceSet set, ref DeviceInfo device, uint property, out uint type, byte[] buffer, int size, out int required);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiGetDevicePropertyW(DeviceSet set, ref DeviceInfo device, ref PropertyKey key, out uint type, byte[] buffer, int size, out int required, uint flags);
        [DllImport("cfgmgr32.dll")] private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiGetDeviceInstallParamsW(DeviceSet set, ref DeviceInfo device, ref InstallParameters parameters);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiSetDeviceInstallParamsW(DeviceSet set, ref DeviceInfo device, ref InstallParameters parameters);
        [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiBuildDriverInfoList(DeviceSet set, ref DeviceInfo device, uint type);
        [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiDestroyDriverInfoList(DeviceSet set, ref DeviceInfo device, uint type);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiEnumDriverInfoW(DeviceSet set, ref DeviceInfo device, uint type, uint index, ref DriverInfo driver);
        [DllImport("newdev.dll", SetLastError = true)] private static extern bool DiInstallDevice(IntPtr parent, DeviceSet set, ref DeviceInfo device, ref DriverInfo driver, uint flags, out bool reboot);

        /// <summary>
        /// Owns a device information set and destroys it on release; a zero or -1 handle is
        /// invalid, so creators test IsInvalid right after the call.
        /// </summary>
        private sealed class DeviceSet : SafeHandleZeroOrMinusOneIsInvalid
        {
            public DeviceSet() : base(true) { }
            protected override bool ReleaseHandle() => SetupDiDestroyDeviceInfoList(handle);
        }
        /// <summary>
        /// Size must be set to the marshalled struct size before use, which NewDeviceInfo does.
        /// </summary>
        private struct DeviceInfo
        {
            internal int Size;
            internal Guid ClassGuid;
            internal uint DevInst;
            internal IntPtr Reserved;
        }
        /// <summary>
        /// Callers set Size before enumerating; the three strings are fixed 256-character buffers,
        /// and Version is compared as one 64-bit value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DriverInfo
        {
            internal int Size;
            internal uint Type;
            internal UIntPtr Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string Description;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string Manufacturer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string Provider;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Date;
            internal ulong Version;
        }
        /// <summary>
        /// Read, changed and written back around a device; DriverPath carries the INF path within a
        /// fixed 260-character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct InstallParameters
        {
            internal int Size;
            internal uint Flags;
            internal uint FlagsEx;
            internal IntPtr Parent;
            internal IntPtr Callback, Context, FileQueue;
            internal UIntPtr ClassInstallReserved;
            internal uint Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string DriverPath;
        }
        /// <summary>
        /// Pairs the DriverPropertySet GUID with a numeric property id for
        /// SetupDiGetDevicePropertyW.
        /// </summary>
        private struct PropertyKey
        {
            internal Guid FormatId;
            internal uint Id;
        }

        /// <summary>
        /// Reads the last Win32 error when it throws, so it must follow the native call with no
        /// other P/Invoke in between.
        /// </summary>
        private static void Check(bool success, string operation)
        {
            if (!success) throw new Win32Exception(Marshal.GetLastWin32Error(), operation);
        }
        private static DeviceInfo NewDeviceInfo() => new() { Size = Marshal.SizeOf<DeviceInfo>() };

        /// <summary>
        /// Decodes the whole 8192-byte buffer as UTF-16 and trims only trailing NULs, so NULs
        /// inside a multi-string stay and Enumerate can split on them. The error is captured right
        /// after the call; error 13 yields an empty string, any other failure throws.
        /// </summary>
        private static string RegistryProperty(DeviceSet set, ref DeviceInfo device, uint property)
        {
            var buffer = new byte[8192];
            bool ok = SetupDiGetDeviceRegistryPropertyW(set, ref device, property, out _, buffer, buffer.Length, out _);
            int error = Marshal.GetLastWin32Error();
            if (!ok && error == 13) return "";
            Check(ok, "Read USB registry property");
            return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }
        /// <summary>
        /// Same pattern as RegistryProperty, but a failure with error 1168 yields an empty string.
        /// </summary>
        private static string DriverProperty(DeviceSet set, ref DeviceInfo device, uint id)
        {
            var key = new PropertyKey { FormatId = DriverPropertySet, Id = id };
            var buffer = new byte[8192];
            bool ok = SetupDiGetDevicePropertyW(set, ref device, ref key, out _, buffer, buffer.Length, out _, 0);
            int error = Marshal.GetLastWin32Error();
            if (!ok && error == 1168) return "";
            Check(ok, "Read USB driver property");
            return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }
        /// <summary>
        /// The status call's return code is checked separately because it does not set the last
        /// Win32 error; the record combines the instance ID, registry property 4, driver properties
        /// 9, 3 and 5, and the node's problem code.
        /// </summary>
        private static JLinkUsbDevice ReadDevice(DeviceSet set, ref DeviceInfo device)
        {
            var instance = new StringBuilder(512);
            Check(SetupDiGetDeviceInstanceIdW(set, ref device, instance, instance.Capacity, out _), "Read USB instance ID");
            uint result = CM_Get_DevNode_Status(out _, out var problem, device.DevInst, 0);
            if (result != 0) throw new InvalidOperationException($"CM_Get_DevNode_Status failed: CONFIGRET 0x{result:X8}, {instance}.");
            return new(instance.ToString(), RegistryProperty(set, ref device, 4), DriverProperty(set, ref device, 9), DriverProperty(set, ref device, 3), DriverProperty(set, ref device, 5), problem);
        }
        /// <summary>
        /// Checks the current token for the Administrators role and throws instead of asking for
        /// elevation.
        /// </summary>
        private static void RequireAdministrator()
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            if (!principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("USB driver replacement requires an already elevated station process. No UAC prompt is launched. Use a provisioned administrator service account or install the approved driver during station setup.");
        }
        /// <summary>
        /// The path must be fully qualified, sit directly in %windir%\INF and be named
        /// oem&lt;digits&gt;.inf: for example C:\Windows\INF\oem12.inf passes, while oem12.inf.bak
        /// or a subfolder fails. The stream is opened with FileShare.Read, hashed and handed back
        /// still open, and callers keep it until they finish, so the file cannot be written while
        /// it is in use. Uppercase hex from ToHexString is compared ignoring case, and on any
        /// failure the stream is disposed before rethrowing.
        /// </summary>
        private static FileStream OpenApprovedInf(string path, string sha256)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
            string infDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            if (!Path.IsPathFullyQualified(path) || !string.Equals(Path.GetDirectoryName(path), infDirectory, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(path), @"\Aoem[0-9]+\.inf\z", RegexOptions.IgnoreCase))
                throw new ArgumentException("Configure an approved published INF already in the Windows INF directory (oem<number>.inf). Runtime package staging is deliberately unsupported.", nameof(path));
            if (sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit)) throw new ArgumentException("Configure the approved INF's 64-character SHA-256.", nameof(sha256));
            var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                string actual = Convert.ToHexString(SHA256.HashData(stream));
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Published driver INF hash mismatch: {path}, observed {actual}.");
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }
        /// <summary>
        /// Restricts the compatible-driver search to the given INF by setting DriverPath and OR-ing
        /// QuietInstall and EnumSingleInf into the existing flags; callers must destroy the built
        /// list in a finally block.
        /// </summary>
        private static void BuildApprovedDriverList(DeviceSet set, ref DeviceInfo device, string infPath)
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                throw new PlatformNotSupportedException("Driver binding currently supports Windows x64 processes only.");
            var parameters = new InstallParameters { Size = Marshal.SizeOf<InstallParameters>() };
            Check(SetupDiGetDeviceInstallParamsW(set, ref device, ref parameters), "Get device installation parameters");
            parameters.Flags |= QuietInstall | EnumSingleInf;
            parameters.DriverPath = infPath;
            Check(SetupDiSetDeviceInstallParamsW(set, ref device, ref parameters), "Set quiet, single-INF installation parameters");
            Check(SetupDiBuildDriverInfoList(set, ref device, CompatibleDriver), "Build selected INF's compatible driver list");
        }
        /// <summary>
        /// Walks the compatible list from index 0 and returns the first entry whose provider is
        /// libusbK, ignoring case, and whose packed version equals the constant exactly; running
        /// out of entries throws.
        /// </summary>
        private static DriverInfo FindCompatibleDriver(DeviceSet set, ref DeviceInfo device)
        {
            uint index = 0;
            while (true)
            {
                var driver = new DriverInfo { Size = Marshal.SizeOf<DriverInfo>() };
                bool ok = SetupDiEnumDriverInfoW(set, ref device, CompatibleDriver, index, ref driver);
                int last = Marshal.GetLastWin32Error();
                if (!ok && last == NoMoreItems) throw new InvalidOperationException("The approved INF has no compatible libusbK 3.1.0.0 driver for the selected USB device.");
                Check(ok, "Enumerate compatible driver");
                if (string.Equals(driver.Provider, "libusbK", StringComparison.OrdinalIgnoreCase) && driver.Version == 0x0003000100000000UL)
                    return driver;
                index++;
            }
        }

        /// <summary>
        /// Only devices under the USB enumerator are listed; property 1 is split on NUL and each
        /// entry must equal the VID/PID string exactly, ignoring case, so an entry with an extra
        /// suffix does not match.
        /// </summary>
        public IReadOnlyList<JLinkUsbDevice> Enumerate()
        {
            using DeviceSet set = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, PresentAllClasses);
            if (set.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Enumerate present USB devices");
            var matches = new List<JLinkUsbDevice>();
            for (uint index = 0; ; index++)
            {
                var device = NewDeviceInfo();
                bool ok = SetupDiEnumDeviceInfo(set, index, ref device);
                int last = Marshal.GetLastWin32Error();
                if (!ok && last == NoMoreItems) break;
                Check(ok, "Enumerate USB device");
                string ids = RegistryProperty(set, ref device, 1);
                if (ids.Split('\0').Contains(@"USB\VID_1366&PID_1020", StringComparer.OrdinalIgnoreCase))
                    matches.Add(ReadDevice(set, ref device));
            }
            return matches;
        }

        public Task<bool> InstallAsync(JLinkUsbDevice selected, string infPath, string infSha256, CancellationToken token) => JLinkDriverWorker.InstallAsync(selected, infPath, infSha256, token);

        /// <summary>
        /// Checks run from cheapest to most costly: instance format, elevation, INF path and hash,
        /// then a fresh read of the instance. The instance ID must be VID/PID followed by a
        /// digits-only segment, e.g. USB\VID_1366&amp;PID_1020\000123. If the freshly read device
        /// differs from selected, binding stops, so a driver change between enumeration and binding
        /// is not overwritten. Returns true when a reboot is required.
        /// </summary>
        internal bool BindApprovedPackage(JLinkUsbDevice selected, string infPath, string infSha256)
        {
            ArgumentNullException.ThrowIfNull(selected);
            if (!Regex.IsMatch(selected.InstanceId, @"\AUSB\\VID_1366&PID_1020\\[0-9]+\z", RegexOptions.IgnoreCase))
                throw new ArgumentException("Driver binding requires the exact supported non-composite J-Link USB instance.", nameof(selected));
            RequireAdministrator();
            using var package = OpenApprovedInf(infPath, infSha256);
            using DeviceSet set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
            if (set.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Create device information set");
            var device = NewDeviceInfo();
            Check(SetupDiOpenDeviceInfoW(set, selected.InstanceId, IntPtr.Zero, 0, ref device), "Open exact USB instance");
            var target = ReadDevice(set, ref device);
            if (target != selected) throw new InvalidOperationException($"USB device state changed before binding. Expected {selected}; observed {target}. Retry startup.");
            BuildApprovedDriverList(set, ref device, infPath);
            try
            {
                DriverInfo driver = FindCompatibleDriver(set, ref device);
                Check(DiInstallDevice(IntPtr.Zero, set, ref device, ref driver, 0, out bool reboot), "DiInstallDevice failed for selected instance");
                var parameters = new InstallParameters { Size = Marshal.SizeOf<InstallParameters>() };
                Check(SetupDiGetDeviceInstallParamsW(set, ref device, ref parameters), "Read post-install flags");
                // A reboot is reported if DiInstallDevice says so or if either bit of 0x180 is set
                // in the flags read after installation.
                return reboot || (parameters.Flags & 0x180) != 0;
            }
            finally { SetupDiDestroyDriverInfoList(set, ref device, CompatibleDriver); }
        }
        /// <summary>
        /// Follows the same INF and driver-list path as binding but skips the instance-format,
        /// elevation and staleness checks and installs nothing, returning the chosen driver's
        /// description, provider and version in hex.
        /// </summary>
        internal string InspectApprovedPackage(string instanceId, string infPath, string infSha256)
        {
            using var package = OpenApprovedInf(infPath, infSha256);
            using DeviceSet set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
            var device = NewDeviceInfo();
            Check(SetupDiOpenDeviceInfoW(set, instanceId, IntPtr.Zero, 0, ref device), "Open exact USB instance for package inspection");
            BuildApprovedDriverList(set, ref device, infPath);
            try { DriverInfo driver = FindCompatibleDriver(set, ref device); return $"{driver.Description}; provider {driver.Provider}; version 0x{driver.Version:X16}"; }
            finally { SetupDiDestroyDriverInfoList(set, ref device, CompatibleDriver); }
        }
    }
}
