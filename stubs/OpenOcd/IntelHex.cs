// Stand-in for OpenOCD's and J-Link Commander's image loading (a J-Link PRO with a TRAVEO II target,
// not on this machine): reads an Intel HEX file into address spans.
using System.Globalization;

namespace OpenOcdStandIn;

/// <summary>
/// Reads an Intel HEX file into address spans, each shifted by the offset. Unlike OpenOCD, which
/// joins consecutive data records into one section, this keeps one span per data record.
/// </summary>
static class IntelHex
{
    /// <summary>Record types 00 data, 01 end, 02 segment base, 04 linear base; 03 and 05 (start addresses) are ignored.</summary>
    public static List<(ulong Address, byte[] Data)> Read(string path, ulong offset)
    {
        if (!File.Exists(path)) throw new FailureException($"couldn't open {path}");
        var spans = new List<(ulong Address, byte[] Data)>();
        ulong upper = 0;
        int number = 0;
        foreach (var text in File.ReadLines(path))
        {
            number++;
            var line = text.Trim();
            if (line.Length == 0) continue;
            byte[] record;
            try { record = line[0] == ':' ? Convert.FromHexString(line.AsSpan(1)) : throw new FormatException(); }
            catch (FormatException) { throw new FailureException($"{path}:{number}: not an Intel HEX record"); }
            if (record.Length < 5 || record.Length != record[0] + 5)
                throw new FailureException($"{path}:{number}: Intel HEX record length is wrong");
            if (record.Sum(value => value) % 256 != 0)
                throw new FailureException($"{path}:{number}: Intel HEX checksum is wrong");
            var data = record[4..^1];
            switch (record[3])
            {
                case 0:
                    spans.Add((upper + (uint)((record[1] << 8) | record[2]) + offset, data));
                    break;
                case 1:
                    if (spans.Count == 0) throw new FailureException($"{path}: Intel HEX holds no data");
                    return spans;
                case 2 or 4 when data.Length == 2:
                    upper = (ulong)((data[0] << 8) | data[1]) << (record[3] == 2 ? 4 : 16);
                    break;
                case 3 or 5:
                    break;
                default:
                    throw new FailureException($"{path}:{number}: Intel HEX record type {record[3].ToString("x2", CultureInfo.InvariantCulture)} is not supported");
            }
        }
        throw new FailureException($"{path}: Intel HEX has no end record");
    }
}
