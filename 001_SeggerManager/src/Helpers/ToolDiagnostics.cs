/*
 * Logs external tool launches and exits, and captures a tool's output lines into bounded text.
 * Each captured line is first replaced by a fixed marker if it looks sensitive, then appended so
 * that the buffer never exceeds 16 KiB of characters, keeping the newest text and prefixing a
 * truncation marker once older text is dropped.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace SeggerManager.Helpers
{
    internal static class ToolDiagnostics
    {
        internal static void Started(string tool, ProcessStartInfo info, TimeSpan timeout)
        {
            // Arguments are left out of the launch log; only the executable, working directory and
            // timeout are recorded.
            Log.Debug("Launching {Tool}: executable {ExecutablePath}, working directory {WorkingDirectory}, timeout {TimeoutMilliseconds} ms; arguments omitted",
                tool, info.FileName, info.WorkingDirectory, timeout.TotalMilliseconds);
        }

        internal static void Completed(string tool, int exitCode, double elapsed, string stdout, string stderr)
        {
            Log.Debug("{Tool} exited {ExitCode} after {ElapsedMilliseconds} ms; stdout {StandardOutput}; stderr {StandardError}",
                tool, exitCode, elapsed, stdout, stderr);
        }
    }

    internal static class ToolOutputCapture
    {
        /// <summary>
        /// Upper bound on the captured string length in characters, truncation marker and line
        /// breaks included.
        /// </summary>
        internal const int MaximumCharacters = 16 * 1024;
        internal const string TruncationMarker = "[diagnostics truncated]";
        private const string RedactionMarker = "[sensitive tool detail redacted]";
        /// <summary>
        /// Flags a whole line if it starts with ':' or 'S' followed by 8+ hex digits, contains one
        /// of the listed keywords, has 16+ separated hex byte pairs, or a run of 64+ hex digits.
        /// </summary>
        private static readonly Regex SensitiveLine = new(
            @"(^\s*[:S][0-9A-F]{8,}|(?:password|passwd|token|secret|credential|sflash|efuse|dump_image|write_image|verify_image|^\s*program\s)|(?:[0-9A-F]{2}[ :,-]){16,}|[0-9A-F]{64,})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The entire line is replaced, not just the matching part.
        /// </summary>
        internal static string Redact(string line) => SensitiveLine.IsMatch(line) ? RedactionMarker : line;

        internal static void Append(StringBuilder output, string line)
        {
            string safe = Redact(line);
            // With a 23-character marker and a CRLF break, available is 16384 - 23 - 2 = 16359.
            int available = MaximumCharacters - TruncationMarker.Length - Environment.NewLine.Length;
            if (safe.Length > available)
            {
                // A pathological complete line must not force a complete string copy.
                // Retain the most recent command/protocol context within the fixed budget, ended
                // by its own line break so the next line is not joined onto it.
                output.Clear();
                output.AppendLine(TruncationMarker);
                // Keeps the last available minus newline characters (16357 with CRLF), so marker
                // line, tail and break total exactly 16384.
                output.Append(safe.AsSpan(safe.Length - available + Environment.NewLine.Length)).AppendLine();
                return;
            }

            output.AppendLine(safe);
            if (output.Length > MaximumCharacters)
            {
                // Drops the oldest characters down to available, possibly mid-line, then the
                // inserted marker line brings the total back to the cap.
                output.Remove(0, output.Length - available);
                output.Insert(0, TruncationMarker + Environment.NewLine);
            }
        }

        internal static async Task<string> CaptureAsync(StreamReader reader, CancellationToken token)
        {
            StringBuilder output = new();
            // Reads until the reader returns null at end of stream; cancellation through the token
            // aborts the capture.
            while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } line)
                Append(output, line);
            return output.ToString();
        }
    }
}
