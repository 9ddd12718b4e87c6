using System.IO;
using System.IO.Hashing;

namespace SeggerManager.Helpers;

/// <summary>
/// Running CRC-32 (IEEE, reflected, initial value and final xor 0xFFFFFFFF), the value the
/// programmer answers to FCRC, so a local file and its uploaded copy compare directly.
/// </summary>
internal sealed class FlasherCrc32Algorithm : IDisposable
{
    private readonly Crc32 _crc = new();

    internal uint Crc32 => _crc.GetCurrentHashAsUInt32();

    internal void Append(byte[] data) => _crc.Append(data);

    /// <summary>
    /// Reads the file in blocks of blockSize bytes, so a large file is never held in memory at
    /// once.
    /// </summary>
    internal static uint GetCrc32(string path, out int fileSize, int blockSize = 4096)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockSize);
        using var algorithm = new FlasherCrc32Algorithm();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var block = new byte[blockSize];
        long length = 0;
        int read;
        while ((read = stream.Read(block, 0, block.Length)) > 0)
        {
            algorithm._crc.Append(block.AsSpan(0, read));
            length += read;
        }
        // The programmer reports sizes as int, so a file beyond int.MaxValue bytes fails here
        // rather than wrapping.
        fileSize = checked((int)length);
        return algorithm.Crc32;
    }

    /// <summary>
    /// Drops the running value, so a disposed instance holds no state of the data it saw.
    /// </summary>
    public void Dispose() => _crc.Reset();
}
