// Stand-in for a TRAVEO II 6M target behind a J-Link PRO (OpenOCD and J-Link Commander drive it),
// which are not on this machine: the target's flash banks kept in one state file per probe serial.
namespace OpenOcdStandIn;

sealed class FailureException(string message) : Exception(message);

sealed record FlashBank(int Number, string Name, uint Start, int Size, int SectorSize)
{
    public uint End => Start + (uint)Size;
    public int SectorCount => Size / SectorSize;
}

sealed class Target
{
    public static readonly FlashBank[] Banks =
    [
        new(0, "main flash", 0x10000000, 0x630000, 0x8000),
        new(1, "work flash", 0x14000000, 0x20000, 0x800),
    ];

    private readonly string _path;
    private readonly byte[] _memory;

    public string Serial { get; }

    private Target(string serial, string path, byte[] memory) { Serial = serial; _path = path; _memory = memory; }

    /// <summary>The folder of the state files: OPENOCD_STANDIN_STATE, else "state" beside the program.</summary>
    public static string StateFolder =>
        Environment.GetEnvironmentVariable("OPENOCD_STANDIN_STATE") is { Length: > 0 } folder
            ? Path.GetFullPath(folder) : Path.Combine(AppContext.BaseDirectory, "state");

    /// <summary>
    /// Opens the target behind the probe with this serial (a fresh, erased target when no state exists).
    /// Without a serial the only probe that has state is taken, as a tool picks the only attached probe.
    /// </summary>
    public static Target Open(string? serial)
    {
        var folder = StateFolder;
        if (serial is null)
        {
            var known = Directory.Exists(folder) ? Directory.GetFiles(folder, "target-*.bin") : [];
            if (known.Length != 1)
                throw new FailureException(known.Length == 0
                    ? $"No J-Link found: no probe serial given and no target state in {folder}"
                    : $"Several J-Link probes found in {folder}; select one by serial");
            serial = Path.GetFileNameWithoutExtension(known[0])["target-".Length..];
        }
        if (serial.Length == 0 || !serial.All(char.IsAsciiDigit)) throw new FailureException($"No J-Link with serial number '{serial}' found");
        var path = Path.Combine(folder, $"target-{serial}.bin");
        int size = Banks.Sum(bank => bank.Size);
        byte[] memory;
        if (File.Exists(path))
        {
            memory = File.ReadAllBytes(path);
            if (memory.Length != size) throw new FailureException($"Target state {path} is damaged: {memory.Length} bytes instead of {size}");
        }
        else
        {
            memory = new byte[size];
            Array.Fill(memory, (byte)0xFF);
        }
        return new Target(serial, path, memory);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var staged = _path + ".tmp";
        File.WriteAllBytes(staged, _memory);
        File.Move(staged, _path, true);
    }

    public static FlashBank Bank(ulong number) =>
        Banks.FirstOrDefault(bank => (ulong)bank.Number == number) ?? throw new FailureException($"flash bank '{number}' does not exist");

    /// <summary>Index in the state of the address, or an error when no bank holds it.</summary>
    private int Offset(ulong address)
    {
        int offset = 0;
        foreach (var bank in Banks)
        {
            if (address >= bank.Start && address < bank.End) return offset + (int)(address - bank.Start);
            offset += bank.Size;
        }
        throw new FailureException($"no flash bank found for address 0x{address:x8}");
    }

    public byte Read(ulong address) => _memory[Offset(address)];

    public byte[] Read(ulong address, long length)
    {
        if (length < 0) throw new FailureException("invalid length");
        var data = new byte[length];
        for (long index = 0; index < length; index++)
        {
            try { data[index] = Read(address + (ulong)index); }
            catch (FailureException) { throw new FailureException($"Failed to read memory at 0x{address + (ulong)index:x8}"); }
        }
        return data;
    }

    public void EraseSectors(FlashBank bank, int first, int last)
    {
        if (first < 0 || last >= bank.SectorCount || first > last)
            throw new FailureException($"flash sector range {first}..{last} is outside bank {bank.Number} (sectors 0..{bank.SectorCount - 1})");
        int offset = Offset(bank.Start) + first * bank.SectorSize;
        Array.Fill(_memory, (byte)0xFF, offset, (last - first + 1) * bank.SectorSize);
    }

    /// <summary>Erases every sector that holds a byte of the image.</summary>
    public int EraseCovered(IReadOnlyList<(ulong Address, byte[] Data)> image)
    {
        var sectors = new SortedSet<(int Bank, int Sector)>();
        foreach (var (start, data) in image)
            for (ulong address = start; address < start + (ulong)data.Length; address++)
            {
                _ = Offset(address);
                var bank = Banks.First(item => address >= item.Start && address < item.End);
                sectors.Add((bank.Number, (int)(address - bank.Start) / bank.SectorSize));
            }
        foreach (var (bank, sector) in sectors) EraseSectors(Bank((ulong)bank), sector, sector);
        return sectors.Count;
    }

    /// <summary>Programs the image; as on flash, no byte may be written that is not erased, and nothing is written then.</summary>
    public void Write(IReadOnlyList<(ulong Address, byte[] Data)> image)
    {
        foreach (var (start, data) in image)
            for (int index = 0; index < data.Length; index++)
                if (_memory[Offset(start + (ulong)index)] is var old && old != 0xFF)
                    throw new FailureException($"flash write at 0x{start + (ulong)index:x8} over data that is not erased (0x{old:x2}); erase the sector first");
        foreach (var (start, data) in image)
            for (int index = 0; index < data.Length; index++) _memory[Offset(start + (ulong)index)] = data[index];
    }

    public void EraseAll() => Array.Fill(_memory, (byte)0xFF);
}
