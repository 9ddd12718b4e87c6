/*
 * Packs four raw flash dumps into one Intel HEX backup using an external conversion tool, then
 * checks the result before publishing it. MergeCoreAsync holds the destination lock and keeps each
 * input open while the tool writes a staged file beside the output. Verify then re-reads that
 * staged HEX through JLinkFirmware and compares it byte by byte against the same open input
 * handles. Only a verified, fingerprinted staged file is moved over the output, and a delete of
 * the staged name is attempted on every way out.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SeggerManager.Helpers;

/// <summary>
/// Index i of Ranges pairs with the i-th source path, and Verify expects the HEX data in that same
/// order; for example WorkFlash2 covers 0x14018000 up to 0x14019800 (6 KiB).
/// </summary>
public static class JLinkBackup
{
    // The ranges are also the flash base, the reported size and the HEX offset.
    internal static readonly (string File, uint Start, int Length)[] Ranges =
    {
        ("MainFlash.bin", 0x10000000, 6_488_064),
        ("WorkFlash1.bin", 0x14000000, 8 * 1024),
        ("WorkFlash2.bin", 0x14018000, 6 * 1024),
        ("WorkFlash3.bin", 0x1401F800, 2 * 1024)
    };

    /// <summary>
    /// File.Delete does not fail on a missing file, which is the normal case after a successful
    /// move. Because this runs in a finally block, a rethrown error here replaces any exception
    /// already propagating.
    /// </summary>
    private static void RemoveStagedBackup(string staged)
    {
        try { File.Delete(staged); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(error, "Could not remove owned staged backup {RecoveryPath}; inspect retained file", staged);
            throw;
        }
    }

    /// <summary>
    /// The HEX data records must tile the four ranges exactly, in order, with no gaps or extra
    /// bytes. After a 16-byte span at 0x10000000, the next span must start at 0x10000010. Bytes are
    /// compared with sequential reads of the inputs, which are still at position 0. A complete file
    /// ends with range == 4 and consumed == 0.
    /// </summary>
    private static void Verify(FileStream[] inputs, string output, CancellationToken token)
    {
        using var verify = JLinkFirmware.Open(output);
        JLinkFirmware.Validate(verify);
        // Validate leaves the stream somewhere after its full parse, so the data walk restarts
        // from the beginning.
        verify.Position = 0;
        int range = 0;
        int consumed = 0;
        foreach (var span in JLinkFirmware.ReadData(verify))
        {
            token.ThrowIfCancellationRequested();
            if (range >= Ranges.Length || span.Address != (uint)(Ranges[range].Start + consumed) || consumed +
                span.Data.Length > Ranges[range].Length)
                throw new InvalidDataException("Backup HEX does not contain the exact backup ranges.");
            foreach (byte item in span.Data)
                if (inputs[range].ReadByte() != item)
                    throw new InvalidDataException("Backup HEX differs from the binary inputs.");
            consumed += span.Data.Length;
            if (consumed == Ranges[range].Length)
                (range, consumed) = (range + 1, 0);
        }
        if (range != Ranges.Length || consumed != 0)
            throw new InvalidDataException("Backup HEX is incomplete.");
    }

    /// <summary>
    /// Arguments follow srec_cat's form: each input as a binary file offset to its flash base, then
    /// -o staged -Intel. The tool is launched through the run delegate with a two-minute limit.
    /// </summary>
    internal static async Task<string> MergeCoreAsync(
        string executable,
        string[] paths,
        string outputPath,
        Func<string, IEnumerable<string>, TimeSpan, CancellationToken, Task> run,
        CancellationToken token)
    {
        Serilog.Log.Debug("Preparing backup merge to {OutputPath}; source count {SourceCount}", outputPath, paths.Length);
        string output = FirmwareHexMerger.RequirePath(outputPath);
        if (!Path.GetExtension(output).Equals(".hex", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Backup output must use the .hex extension.", nameof(outputPath));
        string[] sources = paths.Select(FirmwareHexMerger.RequirePath).ToArray();
        // With four sources, all four inputs and the output must differ, ignoring case; any
        // repeated path leaves fewer than five distinct names.
        if (sources.Append(output).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 5)
            throw new ArgumentException("Backup inputs and output must be distinct.");
        using var destination = await FirmwareHexMerger.LockDestinationAsync(output, token).ConfigureAwait(false);
        var inputs = new List<FileStream>();
        // A random name in the output's own directory keeps an unfinished tool run away from the
        // output name and keeps the final move within one directory.
        string staged = Path.Combine(Path.GetDirectoryName(output)!, $".segger-backup-{Guid.NewGuid():N}.hex");
        try
        {
            var arguments = new List<string>();
            for (int index = 0; index < Ranges.Length; index++)
            {
                // Inputs stay open with FileShare.Read until the finally block, so writers are
                // refused while the tool reads them and while Verify compares against them.
                var stream = new FileStream(sources[index], FileMode.Open, FileAccess.Read, FileShare.Read);
                inputs.Add(stream);
                if (stream.Length != Ranges[index].Length)
                    throw new InvalidDataException($"{sources[index]} must contain exactly {Ranges[index].Length} bytes.");
                arguments.AddRange([sources[index], "-binary", "-offset", Ranges[index].Start.ToString(CultureInfo.InvariantCulture)]);
            }
            FirmwareHexMerger.CheckExistingOutput(output);
            arguments.AddRange(["-o", staged, "-Intel"]);
            await run(executable, arguments, TimeSpan.FromMinutes(2), token).ConfigureAwait(false);
            Serilog.Log.Debug("Checking backup HEX against locked binary ranges for {OutputPath}", output);
            Verify(inputs.ToArray(), staged, token);
            string artifactId;
            using (var artifact = JLinkFirmware.Open(staged)) artifactId = MergedHexArtifact.Fingerprint(artifact);
            token.ThrowIfCancellationRequested();
            // Repeated after the tool run and verification, just before the output is replaced.
            FirmwareHexMerger.CheckExistingOutput(output);
            // overwrite replaces any existing output, while the destination lock taken above is
            // still held.
            File.Move(staged, output, overwrite: true);
            return artifactId;
        }
        finally
        {
            foreach (var input in inputs) input.Dispose();
            RemoveStagedBackup(staged);
        }
    }

    /// <summary>
    /// Owning contexts log at Information, or at Error on failure; other contexts log at Debug.
    /// Cancellation is logged apart from failure, and every exception is rethrown unchanged.
    /// </summary>
    internal static async Task<string> MergeWithEvidenceAsync(
        string srecCatPath, string mainPath, string work1Path, string work2Path, string work3Path, string outputPath,
        CancellationToken cancellationToken = default)
    {
        using var context = new SeggerOperationContext();
        var logger = Serilog.Log.ForContext("OperationId", context.OperationId);
        var level = context.IsOwner ? Serilog.Events.LogEventLevel.Information : Serilog.Events.LogEventLevel.Debug;
        long started = Stopwatch.GetTimestamp();
        logger.Write(level, "JLinkBackup merge started; output {OutputPath}; operation {OperationId}",
            outputPath, context.OperationId);
        try
        {
            string id = await MergeCoreAsync(srecCatPath, [mainPath, work1Path, work2Path, work3Path], outputPath,
                FirmwareHexMerger.RunProcessAsync, cancellationToken).ConfigureAwait(false);
            logger.Write(level, "JLinkBackup merge succeeded; output {OutputPath}; elapsed {ElapsedMilliseconds} ms",
                outputPath, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            return id;
        }
        catch (OperationCanceledException)
        {
            logger.Write(level, "JLinkBackup merge cancelled; output {OutputPath}; elapsed {ElapsedMilliseconds} ms",
                outputPath, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            throw;
        }
        catch (Exception exception)
        {
            var failureLevel = context.IsOwner ? Serilog.Events.LogEventLevel.Error : Serilog.Events.LogEventLevel.Debug;
            logger.Write(failureLevel, exception,
                "JLinkBackup merge failed; output {OutputPath}; elapsed {ElapsedMilliseconds} ms; {FailureReason}",
                outputPath, Stopwatch.GetElapsedTime(started).TotalMilliseconds, exception.Message);
            throw;
        }
    }

    /// <summary>
    /// Drops the fingerprint that MergeWithEvidenceAsync returns.
    /// </summary>
    public static Task MergeAsync(
        string srecCatPath,
        string mainPath,
        string work1Path,
        string work2Path,
        string work3Path,
        string outputPath,
        CancellationToken cancellationToken = default)
        => MergeWithEvidenceAsync(srecCatPath, mainPath, work1Path, work2Path, work3Path, outputPath, cancellationToken);
}
