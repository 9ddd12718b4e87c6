/*
 * Reads and checks Intel HEX firmware that may only write main or work flash. Open gives a
 * read-only stream for a .hex path. ReadData lazily yields each data record with its absolute
 * address, so format errors surface only during enumeration. Validate hashes the file and forces
 * that enumeration to the end.
 */
using System.IO;
using System.Security.Cryptography;

namespace SeggerManager.Helpers;

internal static class JLinkFirmware
{
    // The main range may end immediately before EFuse; work flash must end
    // before SFlash. Reject the invalid combined main+work range.
    private static bool IsFlashRange(ulong start, ulong end)
        => (start >= FirmwareHexMerger.MainStart && end <= FirmwareHexMerger.MainEnd) ||
           (start >= FirmwareHexMerger.WorkStart && end <= FirmwareHexMerger.WorkEnd);

    /// <summary>
    /// A control record must carry a zero address field and exactly the expected data length.
    /// </summary>
    private static void ValidateRecord(byte[] record, int address, int length)
    {
        if (address != 0 || record[0] != length) throw new InvalidDataException("Invalid Intel HEX control record.");
    }

    internal static FileStream Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.GetExtension(path).Equals(".hex", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("J-Link firmware must be an Intel HEX file.", nameof(path));
        return new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the whole file. Count() runs ReadData to the end, so
    /// any bad record throws here, and the stream is left off position 0.
    /// </summary>
    internal static string Validate(FileStream stream, bool requireSorted = true)
    {
        stream.Position = 0;
        string sha256 = Convert.ToHexString(SHA256.HashData(stream));
        stream.Position = 0;
        _ = ReadData(stream, requireSorted).Count();
        return sha256;
    }

    internal static IEnumerable<(ulong Address, byte[] Data)> ReadData(Stream stream, bool requireSorted = true)
    {
        using var reader = new StreamReader(stream, leaveOpen: true);
        ulong upper = 0, end = 0;
        bool writes = false, sawEnd = false;
        while (reader.ReadLine() is { } line)
        {
            // 521 is the longest legal line: a colon plus 2 × (255 data bytes + 5 framing bytes).
            // Any line after the EOF record, even a blank one, is rejected.
            if (sawEnd || !line.StartsWith(':') || line.Length > 521) throw new InvalidDataException("Invalid Intel HEX record or data after EOF.");
            var record = Convert.FromHexString(line.AsSpan(1));
            // A record holds the count, two address bytes, the type, the data and a checksum, so
            // its length is count + 5. All bytes, checksum included, must sum to 0 mod 256. Bad
            // hex digits throw FormatException from Convert.FromHexString instead.
            if (record.Length < 5 || record.Length != record[0] + 5 || record.Sum(value => value) % 256 != 0)
                throw new InvalidDataException("Invalid Intel HEX record length or checksum.");
            int low = (record[1] << 8) | record[2];
            switch (record[3])
            {
                case 0:
                    // After a type-4 record holding 0x1000, upper is 0x10000000, so 16 bytes at
                    // low 0x0010 cover 0x10000010 up to 0x10000020, end exclusive. A record whose
                    // low + count exceeds 65536 would wrap inside its segment and is rejected.
                    ulong address = upper + (uint)low, itemEnd = address + record[0];
                    if (record[0] == 0 || (requireSorted && address < end) || !IsFlashRange(address, itemEnd) ||
                        low + record[0] > 65536) throw new InvalidDataException("Firmware must contain sorted, nonoverlapping main/work flash records; SFlash and EFuse are unsupported.");
                    end = itemEnd;
                    writes = true;
                    yield return (address, record[4..^1]);
                    break;
                case 1:
                    ValidateRecord(record, low, 0);
                    sawEnd = true;
                    break;
                case 2 or 4:
                    ValidateRecord(record, low, 2);
                    int shift = record[3] == 2 ? 4 : 16;
                    // Type 2 sets a segment base (value × 16); type 4 sets the upper 16 linear
                    // address bits (value << 16).
                    upper = (ulong)((record[4] << 8) | record[5]) << shift;
                    break;
                case 3 or 5:
                    // Start-address records are checked for shape only and do not change
                    // addresses.
                    ValidateRecord(record, low, 4);
                    break;
                default:
                    throw new InvalidDataException("Unsupported Intel HEX record type.");
            }
        }
        if (!sawEnd || !writes) throw new InvalidDataException("Intel HEX requires data and an EOF record.");
    }
}
