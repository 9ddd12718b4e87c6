// Stand-in for J-Link Commander with a J-Link PRO and a TRAVEO II target, which are not on this
// machine: run with its -device/-if/-speed/-CommandFile arguments, it runs the command file's lines
// on the same simulated target as the OpenOCD stand-in.
using System.Globalization;

namespace OpenOcdStandIn;

static class Commander
{
    /// <summary>
    /// Only these options are accepted, and any other one ends the run with a failure; the real
    /// J-Link Commander also takes options that are not listed here, such as -ip and
    /// -JLinkScriptFile.
    /// </summary>
    private static readonly HashSet<string> Options = new(["-device", "-if", "-speed", "-jtagconf", "-autoconnect", "-nogui", "-CommandFile", "-SelectEmuBySN", "-USB"], StringComparer.OrdinalIgnoreCase);

    /// <summary>Every option takes one value; the probe is chosen by -SelectEmuBySN or -USB, else the only one with state.</summary>
    public static int Run(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            for (int index = 0; index < args.Length; index += 2)
            {
                if (!Options.Contains(args[index]))
                    throw new FailureException($"unknown command line option '{args[index]}'");
                if (index + 1 == args.Length) throw new FailureException($"option {args[index]} requires a value");
                options[args[index]] = args[index + 1];
            }
            string commandFile = options["-CommandFile"];
            if (!File.Exists(commandFile)) throw new FailureException($"command file {commandFile} not found");
            Console.WriteLine("J-Link Commander stand-in (simulated J-Link PRO and TRAVEO II target)");
            Console.Write("Connecting to J-Link via USB...");
            var target = Target.Open(options.GetValueOrDefault("-SelectEmuBySN") ?? options.GetValueOrDefault("-USB"));
            Console.WriteLine($"O.K.{Environment.NewLine}S/N: {target.Serial}");
            bool connected = options.GetValueOrDefault("-autoconnect") == "1" && Connect(options);
            bool failed = options.GetValueOrDefault("-autoconnect") == "1" && !connected;
            foreach (var text in File.ReadLines(commandFile))
            {
                var line = text.Trim();
                if (line.Length == 0) continue;
                Console.WriteLine("J-Link>" + line);
                var words = line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
                string command = words[0].ToLowerInvariant();
                if (command is "exit" or "q" or "qc") break;
                if (command is "connect" or "con") { connected = Connect(options); failed |= !connected; continue; }
                // Only erase and mem act on the target here; the real J-Link Commander also has
                // other commands, such as r, h and loadfile, which this stub reports as unknown
                // and counts as a failure.
                if (command is not ("erase" or "mem"))
                {
                    Console.WriteLine("Unknown command. '?' for help.");
                    failed = true;
                    continue;
                }
                if (!connected && !(connected = Connect(options))) { failed = true; continue; }
                try
                {
                    if (command == "erase" && words.Length == 1) Erase(target);
                    else if (command == "mem" && words.Length == 3) Memory(target, Hex(words[1]), Hex(words[2]));
                    else throw new FailureException($"Syntax error: {line}");
                }
                catch (FailureException failure)
                {
                    Console.WriteLine("****** Error: " + failure.Message);
                    failed = true;
                }
            }
            Console.WriteLine("Script processing completed.");
            return failed ? 1 : 0;
        }
        catch (FailureException failure)
        {
            Console.WriteLine("FAILED: " + failure.Message);
            return 1;
        }
    }

    /// <summary>Connecting needs a device name, an interface (JTAG or SWD) and a speed in kHz.</summary>
    private static bool Connect(Dictionary<string, string> options)
    {
        string device = options.GetValueOrDefault("-device") ?? "", targetInterface = options.GetValueOrDefault("-if") ?? "";
        Console.WriteLine($"Connecting to target via {targetInterface}");
        bool knownSpeed = int.TryParse(options.GetValueOrDefault("-speed"), NumberStyles.None, CultureInfo.InvariantCulture, out int speed) && speed > 0;
        string? problem = device.Length == 0 ? "no device given (-device)"
            : !targetInterface.Equals("JTAG", StringComparison.OrdinalIgnoreCase) && !targetInterface.Equals("SWD", StringComparison.OrdinalIgnoreCase) ? $"interface '{targetInterface}' is not JTAG or SWD"
            : !knownSpeed ? $"speed '{options.GetValueOrDefault("-speed")}' is not a number of kHz"
            : null;
        if (problem is not null)
        {
            Console.WriteLine("Cannot connect to target: " + problem);
            return false;
        }
        Console.WriteLine($"Device \"{device}\" selected.{Environment.NewLine}InitTarget() done{Environment.NewLine}Connected to target at {speed} kHz");
        return true;
    }

    private static void Erase(Target target)
    {
        Console.WriteLine("Erasing device...");
        target.EraseAll();
        target.Save();
        foreach (var bank in Target.Banks) Console.WriteLine($"Erased {bank.Name} 0x{bank.Start:X8}-0x{bank.End - 1:X8}");
        Console.WriteLine("Erasing done.");
    }

    /// <summary>mem Addr,NumBytes (hexadecimal): 16 bytes a line, address first, then the bytes as characters.</summary>
    private static void Memory(Target target, ulong address, ulong count)
    {
        var data = target.Read(address, (long)count);
        for (int line = 0; line < data.Length; line += 16)
        {
            var bytes = data.Skip(line).Take(16).ToArray();
            Console.WriteLine($"{address + (ulong)line:X8} = {string.Join(' ', bytes.Select(item => item.ToString("X2", CultureInfo.InvariantCulture))),-47}  {new string(bytes.Select(item => item is >= 0x20 and < 0x7F ? (char)item : '.').ToArray())}");
        }
    }

    private static ulong Hex(string text)
    {
        if (!ulong.TryParse(text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            throw new FailureException($"'{text}' is not a hexadecimal number");
        return value;
    }
}
