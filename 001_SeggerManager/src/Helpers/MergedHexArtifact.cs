using System.IO;

namespace SeggerManager.Helpers;

/// <summary>
/// A merged Intel HEX image with the identity of the two sources it was merged from, so a later
/// load or programming run can prove the sources are still the ones merged.
/// </summary>
public sealed class MergedHexArtifact
{
    private readonly string _mainSha256;
    private readonly string _workSha256;

    /// <summary>Full path of the merged Intel HEX image.</summary>
    public string FilePath { get; }
    /// <summary>SHA-256 of the merged image file, in hex.</summary>
    public string Sha256 { get; }
    /// <summary>Full path of the main flash source.</summary>
    public string MainSourcePath { get; }
    /// <summary>Full path of the work flash source.</summary>
    public string WorkSourcePath { get; }

    internal MergedHexArtifact(string filePath, string sha256, string mainSourcePath, string mainSha256, string workSourcePath, string workSha256)
    {
        FilePath = filePath;
        Sha256 = sha256;
        MainSourcePath = mainSourcePath;
        WorkSourcePath = workSourcePath;
        _mainSha256 = mainSha256;
        _workSha256 = workSha256;
    }

    /// <summary>
    /// Both sources stay open read-shared until the lease is disposed, so nobody can rewrite them
    /// while it is held.
    /// </summary>
    private sealed class SourceLease(FileStream main, FileStream work) : IDisposable
    {
        public void Dispose()
        {
            main.Dispose();
            work.Dispose();
        }
    }

    internal static string Fingerprint(FileStream stream) => JLinkFirmware.Validate(stream);

    private static FileStream OpenUnchanged(string path, string sha256)
    {
        FileStream? stream = null;
        try
        {
            stream = JLinkFirmware.Open(path);
            // Sources are validated as at merge time, where their records may come in any order.
            if (JLinkFirmware.Validate(stream, false) == sha256) return stream;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            stream?.Dispose();
            throw new InvalidOperationException($"Merged source {path} is gone or unreadable; explicitly merge and load again.", error);
        }
        stream.Dispose();
        throw new InvalidOperationException($"Merged source {path} changed since merging; explicitly merge and load again.");
    }

    /// <summary>
    /// Opens both sources read-shared and checks each still has the hash recorded at merge.
    /// </summary>
    internal IDisposable LockSources()
    {
        var main = OpenUnchanged(MainSourcePath, _mainSha256);
        try { return new SourceLease(main, OpenUnchanged(WorkSourcePath, _workSha256)); }
        catch { main.Dispose(); throw; }
    }
}
