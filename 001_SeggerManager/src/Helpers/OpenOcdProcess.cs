using System.Diagnostics;
using Serilog;

namespace SeggerManager.Helpers;

internal static class OpenOcdProcess
{
    private const string CompletionMarker = "__SEGGER_OPERATION_COMPLETE__";
    internal const string OutputProperty = "ToolOutput";

    /// <summary>
    /// Runs one OpenOCD command line and returns its redacted output. Success needs exit code 0
    /// and the completion marker that the command echoes after its last step, because the marker
    /// is only printed when every step before it succeeded.
    /// </summary>
    internal static async Task<string> RunAsync(ProcessStartInfo info, TimeSpan timeout, CancellationToken token)
    {
        var (exitCode, output) = await RunToolAsync("OpenOCD", info, timeout, token).ConfigureAwait(false);
        if (exitCode != 0) throw WithOutput(new InvalidOperationException($"OpenOCD failed (exit {exitCode})."), output);
        // The marker must stand on a line of its own, so an error message quoting the command
        // line does not count as completion.
        if (!output.Split('\n').Any(line => line.Trim() == CompletionMarker))
            throw WithOutput(new InvalidOperationException("OpenOCD exited without confirming that the command completed."), output);
        return output;
    }

    /// <summary>
    /// The output an exception from RunAsync or RunToolAsync carries; empty for any other
    /// exception.
    /// </summary>
    internal static string GetCapturedOutput(Exception exception) => exception.Data[OutputProperty] as string ?? "";

    internal static ILogger WithDiagnostics(ILogger logger, Exception exception)
        => exception.Data[OutputProperty] is string output ? logger.ForContext(OutputProperty, output) : logger;

    private static Exception WithOutput(Exception exception, string output)
    {
        exception.Data[OutputProperty] = output;
        return exception;
    }

    /// <summary>
    /// Runs a tool with both streams captured through ToolOutputCapture and returns its exit code
    /// and output (stdout, then stderr). On timeout or cancellation the process tree is killed and
    /// a TimeoutException or OperationCanceledException carrying the output read so far is thrown.
    /// </summary>
    internal static async Task<(int ExitCode, string Output)> RunToolAsync(string tool, ProcessStartInfo info, TimeSpan timeout, CancellationToken token)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);
        token.ThrowIfCancellationRequested();
        ToolDiagnostics.Started(tool, info, timeout);
        long started = Stopwatch.GetTimestamp();
        using var process = new Process { StartInfo = info };
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One linked token covers both caller cancellation and the timeout; the catch below tells
        // them apart by checking the caller token.
        deadline.CancelAfter(timeout);
        if (!process.Start()) throw new InvalidOperationException($"{tool} did not start.");
        // The captures themselves run without the deadline token, so the output read up to a
        // timeout or cancellation is kept for the exception.
        var stdout = ToolOutputCapture.CaptureAsync(process.StandardOutput, CancellationToken.None);
        var stderr = ToolOutputCapture.CaptureAsync(process.StandardError, CancellationToken.None);
        Exception? stopped = null;
        try { await Task.WhenAll(process.WaitForExitAsync(deadline.Token), stdout.WaitAsync(deadline.Token), stderr.WaitAsync(deadline.Token)).ConfigureAwait(false); }
        catch (OperationCanceledException exception)
        {
            stopped = token.IsCancellationRequested
                ? new OperationCanceledException($"{tool} run canceled; process tree terminated.", exception, token)
                : new TimeoutException($"{tool} exceeded {timeout}; process tree terminated.", exception);
        }
        finally { await JLinkDriverWorker.StopAsync(process).ConfigureAwait(false); }
        // After a kill the pipes close with the tree; the wait is bounded in case a process outside
        // the tree still holds them.
        string standardOutput = await stdout.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        string standardError = await stderr.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        ToolDiagnostics.Completed(tool, process.ExitCode, Stopwatch.GetElapsedTime(started).TotalMilliseconds, standardOutput, standardError);
        // Each capture ends with a line break, so the two join without a separator.
        string output = standardOutput + standardError;
        if (stopped is not null) throw WithOutput(stopped, output);
        return (process.ExitCode, output);
    }
}
