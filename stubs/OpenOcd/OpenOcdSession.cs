// Stand-in for OpenOCD driving a J-Link PRO with a TRAVEO II 6M target, which are not on this machine:
// takes OpenOCD's -s/-f/-c command line and runs the commands, in order, on the simulated target.
using System.Globalization;

namespace OpenOcdStandIn;

/// <summary>
/// Runs OpenOCD's -s, -f and -c options in order on a simulated target, stopping after shutdown.
/// Scripts given with -f are matched by name only, and -c scripts are split by TclScript and
/// dispatched through Execute. Unlike OpenOCD, only the commands and argument shapes in Execute
/// exist, and images are always read as Intel HEX.
/// </summary>
sealed class OpenOcdSession
{
    private readonly List<string> _searchPaths = [];
    private bool _adapter;
    private string? _targetName;
    private string? _serial;
    private string? _transport;
    private int _speedKhz;
    private Target? _target;
    private bool _shutdown;

    public void Run(string[] args)
    {
        for (int index = 0; index < args.Length && !_shutdown; index++)
        {
            string option = args[index];
            if (option is not ("-s" or "-f" or "-c")) throw new FailureException($"unknown command line option {option}");
            if (++index == args.Length) throw new FailureException($"option {option} requires an argument");
            string value = args[index];
            if (option == "-s") _searchPaths.Add(value);
            else if (option == "-f") LoadScript(value);
            else foreach (var command in TclScript.Parse(value)) { Execute(command); if (_shutdown) break; }
        }
    }

    /// <summary>The script's lines are not run: the stand-in knows the adapter and target it names.</summary>
    private void LoadScript(string name)
    {
        var found = (Path.IsPathRooted(name) ? [name] : _searchPaths.Select(path => Path.Combine(path, name)).Append(name))
            .FirstOrDefault(File.Exists) ?? throw new FailureException($"Can't find {name}");
        var file = name.Replace('\\', '/');
        if (file == "interface/jlink.cfg") _adapter = true;
        else if (file.StartsWith("target/traveo2_6m", StringComparison.Ordinal)) _targetName = Path.GetFileNameWithoutExtension(file);
        else throw new FailureException($"{name}: this stand-in simulates only interface/jlink.cfg and the TRAVEO II 6M target scripts");
        Console.WriteLine($"Info : loaded {Path.GetFullPath(found)}");
    }

    private void Execute(List<string> words)
    {
        string name = words[0], all = string.Join(' ', words);
        switch (name)
        {
            case "init": Init(); break;
            case "shutdown":
                Console.WriteLine("shutdown command invoked");
                _shutdown = true;
                break;
            case "echo": Console.WriteLine(string.Join(' ', words.Skip(1))); break;
            case "adapter" when words.Count == 3 && words[1] == "serial":
                RequireConfigStage(all);
                _serial = words[2];
                break;
            case "adapter" when words.Count == 3 && words[1] == "speed":
                _speedKhz = (int)Number(words[2]);
                if (_speedKhz <= 0) throw new FailureException($"adapter speed {words[2]} is not valid");
                Console.WriteLine($"Info : adapter speed: {_speedKhz} kHz");
                break;
            case "transport" when words.Count == 3 && words[1] == "select":
                RequireConfigStage(all);
                if (words[2] is not ("swd" or "jtag")) throw new FailureException($"Transport '{words[2]}' not supported by J-Link; use swd or jtag");
                _transport = words[2];
                Console.WriteLine($"Info : transport {_transport} selected");
                break;
            case "gdb_port" or "tcl_port" or "telnet_port" when words.Count == 2:
                RequireConfigStage(all);
                // The port is only checked and printed; unlike OpenOCD, no GDB, Tcl or telnet
                // server is opened at init.
                if (words[1] != "disabled") _ = Number(words[1]);
                Console.WriteLine($"Info : {name} {words[1]}");
                break;
            case "reset" when words.Count <= 2:
                RequireTarget(all);
                string mode = words.Count == 2 ? words[1] : "run";
                if (mode is not ("run" or "halt" or "init")) throw new FailureException($"reset mode '{mode}' is not valid");
                // Only OpenOCD's message is printed, because the simulated target has no run or
                // halt state for a reset to change.
                Console.WriteLine(mode == "run" ? $"Info : {_targetName}: target reset and running" : $"Info : {_targetName}: target halted due to debug-request after reset");
                break;
            case "traveo2" when words.Count == 3 && words[1] == "sflash_restrictions":
                if (Number(words[2]) is < 0 or > 3) throw new FailureException($"SFlash restriction level {words[2]} is not 0..3");
                Console.WriteLine($"Info : SFlash write restriction level set to {words[2]}");
                break;
            case "flash" when words.Count == 5 && words[1] == "erase_sector":
                RequireTarget(all);
                var bank = Target.Bank(Number(words[2]));
                int first = (int)Number(words[3]), last = words[4] == "last" ? bank.SectorCount - 1 : (int)Number(words[4]);
                _target!.EraseSectors(bank, first, last);
                _target.Save();
                Console.WriteLine($"erased sectors {first} through {last} on flash bank {bank.Number} ({bank.Name} 0x{bank.Start:x8})");
                break;
            case "flash" when words.Count >= 3 && words[1] == "write_image":
                RequireTarget(all);
                bool erase = words[2] == "erase";
                var image = ReadImage(words.Skip(erase ? 3 : 2).ToList(), all);
                if (erase) Console.WriteLine($"Info : erased {_target!.EraseCovered(image)} sectors the image covers");
                _target!.Write(image);
                _target.Save();
                Console.WriteLine($"wrote {image.Sum(span => span.Data.Length)} bytes from file {words[erase ? 3 : 2]}");
                break;
            case "verify_image" when words.Count >= 2:
                RequireTarget(all);
                Verify(ReadImage(words.Skip(1).ToList(), all));
                break;
            case "program" when words.Count >= 2: Program(words); break;
            case "dump_image" when words.Count == 4:
                RequireTarget(all);
                ulong address = Number(words[2]);
                // Only addresses inside the two flash banks can be read here, while OpenOCD can
                // also dump other memory the target maps.
                var data = _target!.Read(address, (long)Number(words[3]));
                File.WriteAllBytes(Path.GetFullPath(words[1]), data);
                Console.WriteLine($"dumped {data.Length} bytes from 0x{address:x8} to {words[1]}");
                break;
            default: throw new FailureException($"invalid command or arguments: {all}");
        }
    }

    private void Init()
    {
        if (_target is not null) return;
        if (!_adapter) throw new FailureException("Debug Adapter has to be specified, see \"adapter driver\" command (load interface/jlink.cfg)");
        if (_transport is null) throw new FailureException("no transport selected; use \"transport select swd\" or \"transport select jtag\"");
        if (_targetName is null) throw new FailureException("no target configured (load target/traveo2_6m.cfg or target/traveo2_6m_b1.cfg)");
        _target = Target.Open(_serial);
        Console.WriteLine($"Info : J-Link PRO serial number {_target.Serial} (simulated)");
        Console.WriteLine($"Info : clock speed {(_speedKhz > 0 ? _speedKhz : 1000)} kHz over {_transport}");
        Console.WriteLine($"Info : {_targetName}: flash bank 0 main flash 0x10000000 0x630000, bank 1 work flash 0x14000000 0x20000");
    }

    private void RequireConfigStage(string command)
    {
        if (_target is not null) throw new FailureException($"The '{command}' command must be used before 'init'.");
    }

    private void RequireTarget(string command)
    {
        if (_target is null) throw new FailureException($"The '{command}' command must be used after 'init'.");
    }

    /// <summary>Arguments after the file: an optional offset and an optional type, which must be ihex.</summary>
    private static List<(ulong Address, byte[] Data)> ReadImage(List<string> arguments, string command)
    {
        if (arguments.Count is 0 or > 3) throw new FailureException($"invalid arguments: {command}");
        if (arguments.Count == 3 && arguments[2] != "ihex") throw new FailureException($"image type '{arguments[2]}' is not supported by this stand-in (ihex only)");
        // A file given without a type is still read as Intel HEX, where OpenOCD would detect ELF,
        // S-record or binary images from the file's content.
        return IntelHex.Read(Path.GetFullPath(arguments[0]), arguments.Count >= 2 ? Number(arguments[1]) : 0);
    }

    private void Verify(List<(ulong Address, byte[] Data)> image)
    {
        int differences = 0;
        foreach (var (start, data) in image)
            for (int index = 0; index < data.Length; index++)
            {
                byte actual = _target!.Read(start + (ulong)index);
                if (actual != data[index] && differences++ < 16)
                    Console.WriteLine($"diff {differences - 1} address 0x{start + (ulong)index:x8}. Was 0x{actual:x2} instead of 0x{data[index]:x2}");
            }
        if (differences > 0) throw new FailureException($"verify_image: {differences} bytes differ from the image");
        Console.WriteLine($"verified {image.Sum(span => span.Data.Length)} bytes");
    }

    /// <summary>program file [verify] [reset] [exit] [offset]: init, reset init, erase what the image covers, write, verify.</summary>
    private void Program(List<string> words)
    {
        bool verify = false, reset = false, exit = false;
        ulong offset = 0;
        foreach (var word in words.Skip(2))
        {
            if (word == "verify") verify = true;
            else if (word == "reset") reset = true;
            else if (word == "exit") exit = true;
            else offset = Number(word);
        }
        try
        {
            Init();
            Execute(["reset", "init"]);
            Console.WriteLine("** Programming Started **");
            var image = IntelHex.Read(Path.GetFullPath(words[1]), offset);
            Console.WriteLine($"Info : erased {_target!.EraseCovered(image)} sectors the image covers");
            _target.Write(image);
            _target.Save();
            Console.WriteLine($"wrote {image.Sum(span => span.Data.Length)} bytes from file {words[1]}");
            Console.WriteLine("** Programming Finished **");
            if (verify)
            {
                Console.WriteLine("** Verify Started **");
                Verify(image);
                Console.WriteLine("** Verified OK **");
            }
            if (reset) { Console.WriteLine("** Resetting Target **"); Execute(["reset", "run"]); }
            if (exit) Execute(["shutdown"]);
        }
        catch (FailureException)
        {
            Console.WriteLine("** Programming Failed **");
            throw;
        }
    }

    private static ulong Number(string text)
    {
        bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (!ulong.TryParse(hex ? text[2..] : text, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            throw new FailureException($"'{text}' is not a number");
        return value;
    }
}
