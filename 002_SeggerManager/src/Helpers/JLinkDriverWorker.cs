/*
 * Installs a USB driver out of process by running the driver-worker DLL under dotnet.exe. The
 * request goes to the worker as one JSON line on stdin. RunCoreAsync starts the worker, captures
 * both output streams, feeds stdin and waits under a timeout linked to the caller's token. It then
 * turns the one-word stdout reply into a reboot flag. StopAsync kills the worker's process tree on
 * every exit path, and RunAsync attaches launch and timing details to any exception before
 * rethrowing it.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace SeggerManager.Helpers;

/// <summary>
/// Shared JSON contract: the worker deserializes this same record with default options, so renaming
/// a property breaks the exchange.
/// </summary>
internal sealed record JLinkDriverInstallRequest(
    JLinkUsbDevice Device,
    string InfPath,
    string InfSha256);

internal static class JLinkDriverWorker
{
    internal static async Task<bool> InstallAsync(
        JLinkUsbDevice device,
        string infPath,
        string infSha256,
        CancellationToken token)
    {
        // The worker is expected in a "driver-worker" folder beside this assembly.
        string worker = Path.Combine(
            Path.GetDirectoryName(typeof(JLinkDriverWorker).Assembly.Location)!,
            "driver-worker",
            "SeggerManager.DriverWorker.dll");
        if (!File.Exists(worker))
        {
            throw new FileNotFoundException(
                "Deploy the driver-worker directory alongside SeggerManager " +
                "before enabling USB replacement.",
                worker);
        }
        // All three streams are redirected, so the request travels over stdin and the result and
        // diagnostics come back over stdout and stderr.
        ProcessStartInfo info = new()
        {
            FileName = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "dotnet",
                "dotnet.exe"),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList = { worker },
        };
        string request = JsonSerializer.Serialize(
            new JLinkDriverInstallRequest(device, infPath, infSha256));
        // The whole worker run, including writing the request and waiting for exit, must finish
        // within two minutes.
        return await RunAsync(
            info,
            request,
            TimeSpan.FromMinutes(2),
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing if the process has already exited. Otherwise it kills the whole tree and waits
    /// up to five seconds. If that wait lapses, WaitForExitAsync throws OperationCanceledException.
    /// </summary>
    private static async Task StopAsync(Process process)
    {
        if (process.HasExited)
        {
            return;
        }

        try
        {
            // If the process exits between the check and Kill, the resulting
            // InvalidOperationException is swallowed by the filter below.
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
            when (process.HasExited)
        {
            return;
        }

        using CancellationTokenSource cleanup = new(TimeSpan.FromSeconds(5));
        await process.WaitForExitAsync(cleanup.Token).ConfigureAwait(false);
    }

    [SuppressMessage(
        "Reliability",
        "CA2025:Do not pass child objects",
        Justification = "Cleanup finalizes process and its captures.")]
    internal static async Task<bool> RunAsync(
        ProcessStartInfo info,
        string request,
        TimeSpan timeout,
        CancellationToken token)
    {
        // Taken before the run, so the elapsed time covers startup, I/O and cleanup.
        long started = Stopwatch.GetTimestamp();
        try
        {
            return await RunCoreAsync(info, request, timeout, token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Context is added to the exception in place, and the bare throw keeps the original
            // stack and type, including the timeout and cancellation exceptions.
            exception.Data["FileName"] = info.FileName;
            exception.Data["WorkingDirectory"] = info.WorkingDirectory;
            exception.Data["TimeoutMilliseconds"] = timeout.TotalMilliseconds;
            exception.Data["ElapsedMilliseconds"] =
                Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            throw;
        }
    }

    // False means installed with no reboot; true means a reboot is required.
    private static async Task<bool> RunCoreAsync(
        ProcessStartInfo info,
        string request,
        TimeSpan timeout,
        CancellationToken token)
    {
        // A zero or negative timeout is rejected before any process starts.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(
            timeout,
            TimeSpan.Zero);
        token.ThrowIfCancellationRequested();
        using Process process = new() { StartInfo = info };
        using CancellationTokenSource deadline =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        // The deadline fires on either caller cancellation or timeout; both reach the catch as
        // OperationCanceledException.
        deadline.CancelAfter(timeout);
        if (!process.Start())
        {
            throw new InvalidOperationException(
                "USB driver worker did not start.");
        }
        // Reading starts before stdin is written, so the child cannot block on full output pipes.
        Task<string> output = ToolOutputCapture.CaptureAsync(
            process.StandardOutput,
            deadline.Token);
        Task<string> error = ToolOutputCapture.CaptureAsync(
            process.StandardError,
            deadline.Token);
        try
        {
            await process.StandardInput.WriteLineAsync(
                request.AsMemory(),
                deadline.Token).ConfigureAwait(false);
            // Closing stdin signals the end of input after the single request line.
            process.StandardInput.Close();
            await Task.WhenAll(
                    process.WaitForExitAsync(deadline.Token),
                    output,
                    error)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
        {
            // Stop while captures may finish outside linked token.
            await StopAsync(process).ConfigureAwait(false);
            // Only the caller's own token means cancellation; otherwise the linked deadline
            // expired, which is reported as a timeout.
            if (token.IsCancellationRequested)
            {
                throw new OperationCanceledException(
                    "USB driver installation canceled; inspect Device " +
                        "Manager before retrying. Windows may retain " +
                        "driver changes.",
                    exception,
                    token);
            }
            throw new TimeoutException(
                $"USB driver installation exceeded {timeout}. Worker " +
                    "terminated; inspect Device Manager before retrying. " +
                    "Windows may retain driver changes.",
                exception);
        }
        finally
        {
            // This also runs after a normal exit and after the catch's stop; in both cases
            // StopAsync returns at once because the process has exited.
            await StopAsync(process).ConfigureAwait(false);
        }
        string result = await output.ConfigureAwait(false);
        string diagnostics = await error.ConfigureAwait(false);
        // A nonzero exit, such as the worker's 1, surfaces the captured stderr text.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"USB driver worker failed (exit {process.ExitCode}): " +
                diagnostics);
        }
        // Worker output "installed\r\n" trims to "installed" and yields false; "reboot" yields
        // true; anything else, even empty, throws.
        if (result.Trim() == "installed")
        {
            return false;
        }
        if (result.Trim() == "reboot")
        {
            return true;
        }
        throw new InvalidOperationException(
            $"USB driver worker returned an invalid result: {result}; " +
            diagnostics);
    }
}
