using System.Diagnostics;
using System.IO;

namespace SeggerManager.Helpers;

internal static class FirmwareHexMerger
{
    // Main flash and work flash, the only ranges the merged image may hold.
    internal const ulong MainStart = 0x10000000, MainEnd = 0x10630000, WorkStart = 0x14000000, WorkEnd = 0x14020000;

    /// <summary>
    /// The bytes one flash range must hold, with a mark for each address that has data.
    /// </summary>
    private sealed class FlashImage(ulong start, ulong end)
    {
        private readonly byte[] _data = new byte[end - start];
        private readonly bool[] _present = new bool[end - start];
        internal ulong Start => start;
        internal ulong End => end;
        internal long Count { get; private set; }

        internal void Add(ulong address, byte value)
        {
            ulong offset = address - start;
            // srec_cat refuses contradictory bytes too; checking here names the source.
            if (_present[offset] && _data[offset] != value) throw new InvalidDataException($"Source data contradicts itself at 0x{address:X8}.");
            if (!_present[offset]) Count++;
            _present[offset] = true;
            _data[offset] = value;
        }

        internal bool Holds(ulong address, byte value) => _present[address - start] && _data[address - start] == value;
    }

    internal static string RequirePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException($"Path '{path}' must be absolute.", nameof(path));
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Holds &lt;output&gt;.merge.lock exclusively until disposed; a second merge to the same
    /// output waits for it.
    /// </summary>
    internal static Task<IDisposable> LockDestinationAsync(string output, CancellationToken token)
        => JLinkProbeLock.AcquireAsync(output + ".merge.lock", TimeSpan.FromMinutes(5), token);

    /// <summary>
    /// An absent output or a plain file passes. A directory or a link there is refused, so the
    /// final move never replaces a directory or writes through a link.
    /// </summary>
    internal static void CheckExistingOutput(string output)
    {
        var info = new FileInfo(output);
        // LinkTarget also reports a dangling link, which File.Exists would miss.
        if (info.LinkTarget is null && !Directory.Exists(output) && (!info.Exists || !info.Attributes.HasFlag(FileAttributes.ReparsePoint))) return;
        throw new IOException($"Output {output} must be absent or a plain file; a directory or link is there.");
    }

    /// <summary>
    /// Runs SRecord; a blank executable means srec_cat from PATH. A non-zero exit throws with the
    /// captured output in the message.
    /// </summary>
    internal static async Task RunProcessAsync(string executable, IEnumerable<string> arguments, TimeSpan timeout, CancellationToken token)
    {
        var info = new ProcessStartInfo(string.IsNullOrWhiteSpace(executable) ? "srec_cat" : RequirePath(executable))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        var (exitCode, output) = await OpenOcdProcess.RunToolAsync("SRecord", info, timeout, token).ConfigureAwait(false);
        if (exitCode != 0) throw new InvalidOperationException($"SRecord failed (exit {exitCode}): {output}") { Data = { [OpenOcdProcess.OutputProperty] = output } };
    }

    private static void Load(FileStream source, FlashImage image, string name)
    {
        source.Position = 0;
        foreach (var (address, data) in JLinkFirmware.ReadData(source, false))
        {
            if (address < image.Start || address + (ulong)data.Length > image.End)
                throw new InvalidDataException($"{name} HEX data at 0x{address:X8} lies outside 0x{image.Start:X8}-0x{image.End:X8}.");
            for (int index = 0; index < data.Length; index++) image.Add(address + (ulong)index, data[index]);
        }
    }

    /// <summary>
    /// The staged image must hold exactly the sources' bytes: each of its bytes present in a
    /// source with the same value, and as many bytes as the sources hold together.
    /// </summary>
    private static void Verify(string staged, FlashImage main, FlashImage work, CancellationToken token)
    {
        using var stream = JLinkFirmware.Open(staged);
        long count = 0;
        // Sorted reading refuses overlaps, so no address is counted twice.
        foreach (var (address, data) in JLinkFirmware.ReadData(stream))
        {
            token.ThrowIfCancellationRequested();
            var image = address < WorkStart ? main : work;
            for (int index = 0; index < data.Length; index++)
                if (!image.Holds(address + (ulong)index, data[index]))
                    throw new InvalidDataException("Merged HEX differs from its sources.");
            count += data.Length;
        }
        if (count != main.Count + work.Count) throw new InvalidDataException("Merged HEX lacks source data.");
    }

    /// <summary>
    /// Merges the main and work sources with srec_cat into a staged file beside the output,
    /// checks it against the still-open sources, then moves it into place.
    /// </summary>
    internal static async Task<MergedHexArtifact> MergeAsync(string executable, string mainPath, string workPath, string outputPath, CancellationToken token)
    {
        string main = RequirePath(mainPath), work = RequirePath(workPath), output = RequirePath(outputPath);
        if (!Path.GetExtension(output).Equals(".hex", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Merged output must use the .hex extension.", nameof(outputPath));
        // A repeat would let the tool read a file it is overwriting.
        if (new[] { main, work, output }.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3)
            throw new ArgumentException("Main source, work source and merged output must be distinct.");
        Serilog.Log.Debug("Merging {MainSourcePath} and {WorkSourcePath} into {OutputPath}", main, work, output);
        using var destination = await LockDestinationAsync(output, token).ConfigureAwait(false);
        string staged = Path.Combine(Path.GetDirectoryName(output)!, $".segger-merge-{Guid.NewGuid():N}.hex");
        try
        {
            // Sources stay open with FileShare.Read until the move, so nobody can rewrite them
            // between hashing, the tool run and the compare.
            using var mainSource = JLinkFirmware.Open(main);
            using var workSource = JLinkFirmware.Open(work);
            string mainSha256 = JLinkFirmware.Validate(mainSource, false), workSha256 = JLinkFirmware.Validate(workSource, false);
            var mainImage = new FlashImage(MainStart, MainEnd);
            var workImage = new FlashImage(WorkStart, WorkEnd);
            Load(mainSource, mainImage, "Main");
            Load(workSource, workImage, "Work");
            CheckExistingOutput(output);
            await RunProcessAsync(executable, [main, "-Intel", work, "-Intel", "-o", staged, "-Intel"], TimeSpan.FromMinutes(2), token).ConfigureAwait(false);
            Verify(staged, mainImage, workImage, token);
            string sha256;
            using (var artifact = JLinkFirmware.Open(staged)) sha256 = MergedHexArtifact.Fingerprint(artifact);
            token.ThrowIfCancellationRequested();
            // Checked again, because the tool run can take up to two minutes.
            CheckExistingOutput(output);
            // The staged file lives in the output's directory, so this move stays on one volume.
            File.Move(staged, output, overwrite: true);
            return new MergedHexArtifact(output, sha256, main, mainSha256, work, workSha256);
        }
        finally
        {
            // Runs after a successful move too, when the staged file is already gone.
            File.Delete(staged);
        }
    }
}
