/*
 * Lets only one process on the machine use the J-Link probe at a time, by opening a common lock
 * file with no sharing. The open handle is the lock. AcquireAsync polls every 100 ms until it gets
 * the handle, the token is cancelled or the timeout passes. The returned lease releases the handle
 * on Dispose, and the file itself is never deleted.
 */
using System.Diagnostics;
using System.IO;

namespace SeggerManager.Helpers;

internal static class JLinkProbeLock
{
    private sealed class ProbeLease(FileStream stream, string path) : IDisposable
    {
        public void Dispose()
        {
            stream.Dispose();
            Serilog.Log.Debug("Released machine J-Link probe lock {LockPath}", path);
        }
    }

    /// <summary>
    /// The caller's flag makes the busy warning appear at most once per acquisition.
    /// </summary>
    private static void ReportContention(string path, ref bool reported)
    {
        if (reported) return;
        reported = true;
        Serilog.Log.Warning("Machine J-Link probe lock {LockPath} is busy; waiting for the owning operation to finish", path);
    }

    internal static Task<IDisposable> AcquireAsync(CancellationToken token)
    {
        // Under the common application data folder, processes of all users resolve the same lock
        // path; the wait is capped at five minutes.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SeggerManager");
        Directory.CreateDirectory(directory);
        return AcquireAsync(Path.Combine(directory, "jlink-access.lock"), TimeSpan.FromMinutes(5), token);
    }

    internal static async Task<IDisposable> AcquireAsync(string path, TimeSpan timeout, CancellationToken token)
    {
        var timer = Stopwatch.StartNew();
        bool contentionReported = false;
        Serilog.Log.Debug("Waiting for machine J-Link probe lock {LockPath}; timeout {TimeoutMilliseconds} ms", path, timeout.TotalMilliseconds);
        // A zero or negative timeout throws TimeoutException without a single open attempt.
        while (timer.Elapsed < timeout)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                Serilog.Log.Debug("Acquired machine J-Link probe lock {LockPath} in {ElapsedMilliseconds} ms", path, timer.Elapsed.TotalMilliseconds);
                return new ProbeLease(stream, path);
            }
            // Windows reports a sharing or lock violation (32, 33); Unix reports the held lock as
            // EWOULDBLOCK, whose plain HResult is 11.
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33 || exception.HResult == 11)
            {
                // Only sharing or lock violations are retried; any other IOException propagates at
                // once.
                ReportContention(path, ref contentionReported);
                await Task.Delay(100, token).ConfigureAwait(false);
            }
        }
        throw new TimeoutException("Timed out waiting for J-Link access at " + path + ".");
    }
}
