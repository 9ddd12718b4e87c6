/*
 * Runs as a Windows-only child process that reads one JSON install request from standard input. It
 * passes the device, INF path and SHA-256 to WindowsJLinkUsbDriverApi.BindApprovedPackage. It then
 * answers on standard output with a single word, "reboot" or "installed", and exit code 0. Any
 * failure is written to standard error with exit code 1.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using SeggerManager.Helpers;

namespace SeggerManager.DriverWorker;

internal static class Program
{
    [UnconditionalSuppressMessage(
        "Interoperability",
        "CA1416",
        Justification =
            "The explicit IsWindows comparison guards native binding.")]
    private static int Main()
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException(
                    "USB driver installation requires Windows.");
            }
            // Only the first input line is read; if input is already closed, the empty string
            // fails to parse as JSON and ends in the catch with exit 1.
            JLinkDriverInstallRequest? request = JsonSerializer.Deserialize<
                JLinkDriverInstallRequest>(Console.ReadLine() ?? "");
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.Device);
            bool rebootRequired = new WindowsJLinkUsbDriverApi()
                .BindApprovedPackage(
                    request.Device,
                    request.InfPath,
                    request.InfSha256);
            // The parent trims stdout and accepts exactly these two words, mapping "reboot" to
            // true and "installed" to false.
            Console.WriteLine(
                rebootRequired ? "reboot" : "installed");
            return 0;
        }
        catch (Exception exception)
        {
            // stderr is diagnostic; stdout is the parent result channel.
            Console.Error.WriteLine(exception);
            return 1;
        }
    }
}
