/*
 * Installs a USB driver for a J-Link device by handing the work to a separate worker assembly run
 * under dotnet.exe. InstallAsync serializes the device, INF path and hash as one JSON line.
 * RunAsync and RunCoreAsync start the child, send that line on standard input, and collect both
 * output streams under a deadline. They then map the exit code and one-word answer to whether a
 * reboot is needed. StopAsync kills the child's process tree on any path that leaves it running.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace SeggerManager.Helpers;

internal sealed record JLinkDriverInstallRequest(JLinkUsbDevice Device, string InfPath, string InfSha256);

internal static class JLinkDriverWorker
{
    /// <summary>
    /// Returns true when the worker answers reboot and false when it answers installed. The worker
    /// is resolved next to this assembly, and dotnet.exe is taken from Program Files rather than
    /// from PATH.
    /// </summary>
    internal static async Task<bool> InstallAsync(JLinkUsbDevice device, string infPath, string infSha256, CancellationToken token)
    {
        string worker = Path.Combine(Path.GetDirectoryName(typeof(JLinkDriverWorker).Assembly.Location)!, "driver-worker", "SeggerManager.DriverWorker.dll");
        if (!File.Exists(worker)) throw new FileNotFoundException("Deploy the driver-worker directory alongside SeggerManager before enabling USB replacement.", worker);
        var request = new JLinkDriverInstallRequest(device, infPath, infSha256);
#pragma warning disable IL2026, IL3050
        string payload = JsonSerializer.Serialize(request);
#pragma warning restore IL2026, IL3050
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(worker);
        return await RunAsync(info, payload, TimeSpan.FromMinutes(2), token).ConfigureAwait(false);
    }

    /// <summary>
    /// The filter absorbs a process that exits between the check and Kill. The wait after Kill is
    /// capped at five seconds; if that expires, WaitForExitAsync throws OperationCanceledException.
    /// </summary>
    internal static async Task StopAsync(Process process)
    {
        if (process.HasExited) return;
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) when (process.HasExited) { return; }
        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await process.WaitForExitAsync(cleanup.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds the executable, working directory, timeout and elapsed time to the exception's Data,
    /// then rethrows with the original stack.
    /// </summary>
    internal static async Task<bool> RunAsync(ProcessStartInfo info, string request, TimeSpan timeout, CancellationToken token)
    {
        long started = Stopwatch.GetTimestamp();
        try { return await RunCoreAsync(info, request, timeout, token).ConfigureAwait(false); }
        catch (Exception error)
        {
            error.Data["FileName"] = info.FileName;
            error.Data["WorkingDirectory"] = info.WorkingDirectory;
            error.Data["TimeoutMilliseconds"] = timeout.TotalMilliseconds;
            error.Data["ElapsedMilliseconds"] = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            throw;
        }
    }

    private static async Task<bool> RunCoreAsync(ProcessStartInfo info, string request, TimeSpan timeout, CancellationToken token)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);
        token.ThrowIfCancellationRequested();

        using var process = new Process { StartInfo = info };
        // One linked token fires on either caller cancellation or the timeout, and it governs
        // writing, waiting and output capture.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        // Drain both pipes while writing the request to avoid deadlocks on child IO waits.
        if (!process.Start()) throw new InvalidOperationException("USB driver worker did not start.");
        var output = ToolOutputCapture.CaptureAsync(process.StandardOutput, deadline.Token);
        var error = ToolOutputCapture.CaptureAsync(process.StandardError, deadline.Token);
        try
        {
            await process.StandardInput.WriteLineAsync(request.AsMemory(), deadline.Token).ConfigureAwait(false);
            // Closing standard input marks the end of the request for the worker.
            process.StandardInput.Close();
            await Task.WhenAll(process.WaitForExitAsync(deadline.Token), output, error).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
        {
            await StopAsync(process).ConfigureAwait(false);
            // Checking the caller's own token separates a user cancel from the deadline; if only
            // the deadline fired, a TimeoutException is thrown.
            if (token.IsCancellationRequested) throw new OperationCanceledException("USB driver installation canceled; inspect Device Manager before retrying. Windows may retain driver changes.", exception, token);
            throw new TimeoutException($"USB driver installation exceeded {timeout}. Worker terminated; inspect Device Manager before retrying. Windows may retain driver changes.", exception);
        }
        finally { await StopAsync(process).ConfigureAwait(false); }
        string result = await output.ConfigureAwait(false);
        string message = await error.ConfigureAwait(false);
        if (process.ExitCode != 0) throw new InvalidOperationException($"USB driver worker failed (exit {process.ExitCode}): {message}");
        // Output is trimmed before matching, so a trailing newline is accepted; any other text,
        // including empty output with exit code 0, is rejected.
        if (result.Trim() == "installed") return false;
        if (result.Trim() == "reboot") return true;
        throw new InvalidOperationException("USB driver worker returned an invalid result: " + result + "; " + message);
    }
}
