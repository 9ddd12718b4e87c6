// Stand-in for the Flasher PRO XL programmer, a device not on this machine: the simulated
// programmer itself. A command is "#NAME[ args]" ended by CR (or LF); the first reply line is
// "#ACK" or "#NACK:ERRnnn" (008 busy, 255 unknown or malformed), then any data lines, then "#OK",
// "#OK:a:b", "#STATUS:<state>" or "#ERRnnn:text". Every reply line ends with CR LF.
using System.IO.Hashing;
using System.Net.Sockets;
using System.Text;

namespace FlasherProXL;

public class Programmer(string store, int memorySize, int operationMs)
{
    private const string Ready = "READY";

    private readonly Lock _lock = new();
    private readonly string _store = Path.GetFullPath(store);
    private readonly byte[] _target = Enumerable.Repeat((byte)0xFF, memorySize).ToArray();
    private string _state = Ready;
    private volatile bool _cancel;
    private string _lastResult = "No operation run";
    private string? _selectedData;
    private FileStream? _openFile;
    private char _separator = Path.DirectorySeparatorChar;

    public void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            StringBuilder line = new();
            bool lastWasCarriageReturn = false;
            byte[] buffer = new byte[4096];
            int count;

            try
            {
                while ((count = stream.Read(buffer)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        char c = (char)buffer[i];

                        // CR LF counts as one end of command; a lone CR or LF ends one too.
                        if (c == '\n' && lastWasCarriageReturn)
                        {
                            lastWasCarriageReturn = false;
                            continue;
                        }

                        lastWasCarriageReturn = c == '\r';

                        if (c is '\r' or '\n')
                        {
                            Execute(line.ToString().Trim(), stream);
                            line.Clear();
                        }
                        else
                        {
                            line.Append(c);
                        }
                    }
                }
            }
            catch (IOException)
            {
                // The client went away; the next connection is accepted by the listener.
            }
        }
    }

    private static void Send(NetworkStream stream, IEnumerable<string> lines)
    {
        byte[] bytes = Encoding.Latin1.GetBytes(string.Concat(lines.Select(l => l + "\r\n")));

        try
        {
            lock (stream)
            {
                stream.Write(bytes);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    private void Execute(string text, NetworkStream stream)
    {
        if (!text.StartsWith('#'))
        {
            Send(stream, ["#NACK:ERR255"]);
            return;
        }

        text = text[1..];
        int space = text.StartsWith("AUTO PATCH", StringComparison.OrdinalIgnoreCase) ? 10 : text.IndexOf(' ');
        string name = (space < 0 ? text : text[..space]).ToUpperInvariant();
        string args = space < 0 ? string.Empty : text[space..].Trim();

        lock (_lock)
        {
            if (_state != Ready && name is not ("STATUS" or "CANCEL"))
            {
                Send(stream, ["#NACK:ERR008"]);
                return;
            }

            if (name is "ERASE" or "PROGRAM" or "VERIFY" or "AUTO" or "AUTO PATCH")
            {
                List<(long Address, byte[] Data)>? patches = name == "AUTO PATCH" ? ParsePatches(args) : [];

                if (patches == null || (name != "AUTO PATCH" && args.Length > 0))
                {
                    Send(stream, ["#NACK:ERR255"]);
                    return;
                }

                // The operation runs on its own thread so that STATUS and CANCEL are answered
                // while it lasts; its last line follows the ACK when it ends.
                _state = "INITIALIZING";
                _cancel = false;
                Send(stream, ["#ACK"]);
                new Thread(() => RunOperation(name, patches, stream)) { IsBackground = true }.Start();
                return;
            }

            string[]? reply = Command(name, args);
            Send(stream, reply == null ? ["#NACK:ERR255"] : ["#ACK", .. reply]);
        }
    }

    private string[]? Command(string name, string args)
    {
        switch (name)
        {
            case "STATUS":
                return [$"#STATUS:{_state}"];
            case "CANCEL":
                _cancel = _state != Ready;
                return ["#OK"];
            case "START":
                return ["#OK"];
            case "BAUDRATE":
                // This stub checks that the baud rate is a positive number but never applies it,
                // since it talks over TCP, while the real programmer switches its serial line to
                // the new rate.
                return int.TryParse(args, out int baudrate) && baudrate > 0 ? ["#OK"] : null;
            case "RESULT":
                return [$"#OK:{_lastResult}"];
            case "FLIST":
                return [.. List(_store, string.Empty), "#OK"];
            case "FCLOSE":
                _openFile?.Dispose();
                _openFile = null;
                return ["#OK"];
            case "FSIZE":
                return _openFile == null ? Error(11, "No file open") : [$"#OK:{_openFile.Length:X}"];
            case "FREAD":
                return Read(args);
            case "FWRITE":
                return Write(args);
        }

        if (args.Length == 0)
        {
            return null;
        }

        string path = Resolve(args);

        switch (name)
        {
            case "FOPEN":
                if (Directory.Exists(path) || !Directory.Exists(Path.GetDirectoryName(path)))
                {
                    return Error(10, $"Could not open file {args}");
                }

                _openFile?.Dispose();
                _openFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                return ["#OK"];
            case "FDELETE":
                if (File.Exists(path))
                {
                    if (_openFile?.Name == path)
                    {
                        _openFile.Dispose();
                        _openFile = null;
                    }

                    File.Delete(path);
                    return ["#OK"];
                }

                if (path != _store && Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
                {
                    Directory.Delete(path);
                    return ["#OK"];
                }

                return Error(13, $"Could not delete {args}");
            case "FCRC":
                return File.Exists(path)
                    ? [$"#OK:{Crc32.HashToUInt32(File.ReadAllBytes(path)):X8}"]
                    : Error(10, $"Could not open file {args}");
            case "MKDIR":
                if (Directory.Exists(path))
                {
                    return ["#OK"];
                }

                if (File.Exists(path) || !Directory.Exists(Path.GetDirectoryName(path)))
                {
                    return Error(12, $"Could not create directory {args}");
                }

                Directory.CreateDirectory(path);
                return ["#OK"];
            case "SELECT":
                string configFile = Resolve(args + ".CFG");
                string dataFile = Resolve(args + ".DAT");

                if (!File.Exists(configFile) || !File.Exists(dataFile))
                {
                    return Error(10, $"Could not open files {args}.CFG and {args}.DAT");
                }

                _selectedData = dataFile;
                return ["#OK"];
            default:
                return null;
        }
    }

    private static string[] Error(int code, string text) => [$"#ERR{code:D3}:{text}"];

    /// <summary>
    /// Finds the entry a client path names, matching each part without case; parts not found keep
    /// the client's spelling, so a new entry is stored under the name it was given.
    /// </summary>
    private string Resolve(string clientPath)
    {
        if (clientPath.Contains('\\') || clientPath.Contains('/'))
        {
            _separator = clientPath.Contains('\\') ? '\\' : '/';
        }

        string current = _store;

        foreach (string part in clientPath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
        {
            string? found = Directory.Exists(current)
                ? Directory.EnumerateFileSystemEntries(current).FirstOrDefault(e => Path.GetFileName(e).Equals(part, StringComparison.OrdinalIgnoreCase))
                : null;
            current = found ?? Path.Combine(current, part);
        }

        return current;
    }

    private IEnumerable<string> List(string folder, string prefix)
    {
        foreach (string directory in Directory.GetDirectories(folder).Order())
        {
            string name = prefix + Path.GetFileName(directory);
            yield return $"{name} (DIR)";

            foreach (string entry in List(directory, name + _separator))
            {
                yield return entry;
            }
        }

        foreach (string file in Directory.GetFiles(folder).Order())
        {
            yield return $"{prefix}{Path.GetFileName(file)} Size: {new FileInfo(file).Length}";
        }
    }

    private string[]? Read(string args)
    {
        string[] parts = args.Split(',');

        if (parts.Length != 2 || !TryHex(parts[0], out long offset) || !TryHex(parts[1], out long length))
        {
            return null;
        }

        if (_openFile == null || offset > _openFile.Length)
        {
            return Error(11, "Could not read file");
        }

        byte[] data = new byte[Math.Min(length, _openFile.Length - offset)];
        _openFile.Position = offset;
        _openFile.ReadExactly(data);

        return [$"#OK:{data.Length:X}:{Convert.ToHexString(data)}"];
    }

    private string[]? Write(string args)
    {
        // "offset,length:data" in hex, as the client sends it; a comma before the data is taken too.
        string[] parts = args.Split([',', ':'], 3);
        byte[]? data = parts.Length == 3 ? FromHex(parts[2]) : null;

        if (data == null || !TryHex(parts[0], out long offset) || !TryHex(parts[1], out long length))
        {
            return null;
        }

        if (_openFile == null || offset > _openFile.Length || length != data.Length)
        {
            return Error(12, "Could not write file");
        }

        _openFile.Position = offset;
        _openFile.Write(data);
        _openFile.Flush();

        return ["#OK"];
    }

    private static bool TryHex(string text, out long value) =>
        long.TryParse(text.Trim(), System.Globalization.NumberStyles.AllowHexSpecifier, null, out value);

    private static byte[]? FromHex(string text)
    {
        try
        {
            return Convert.FromHexString(string.Concat(text.Where(c => c is not (':' or ' ' or '-'))));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// "count,address,length:data,address,length:data…" with the count in decimal and the rest in
    /// hex, as the client sends AUTO PATCH.
    /// </summary>
    private static List<(long Address, byte[] Data)>? ParsePatches(string args)
    {
        string[] parts = args.Split(',', ':');

        if (!int.TryParse(parts[0], out int count))
        {
            return null;
        }

        List<(long Address, byte[] Data)> patches = [];
        int index = 1;

        for (int patch = 0; patch < count; patch++)
        {
            if (index + 2 >= parts.Length || !TryHex(parts[index], out long address) || !TryHex(parts[index + 1], out long length))
            {
                return null;
            }

            index += 2;
            string hex = string.Empty;

            do
            {
                hex += parts[index++];
            }
            while (hex.Length < 2 * length && index < parts.Length);

            byte[]? data = FromHex(hex);

            if (data == null || data.Length != length)
            {
                return null;
            }

            patches.Add((address, data));
        }

        return index == parts.Length ? patches : null;
    }

    private void RunOperation(string name, List<(long Address, byte[] Data)> patches, NetworkStream stream)
    {
        string last = Operate(name, patches);

        lock (_lock)
        {
            _state = Ready;
            _cancel = false;
        }

        Send(stream, [last]);
    }

    /// <summary>
    /// Erases (fills with FF), programs (flash only clears bits, so programming over unerased data
    /// leaves a mismatch) and verifies the target with the selected DAT image, patched if asked.
    /// </summary>
    private string Operate(string name, List<(long Address, byte[] Data)> patches)
    {
        if (_selectedData == null || !File.Exists(_selectedData))
        {
            return Fail(name, 10, "No programming files selected");
        }

        byte[] image = File.ReadAllBytes(_selectedData);

        foreach ((long address, byte[] data) in patches)
        {
            if (address + data.Length > _target.Length)
            {
                return Fail(name, 255, "Out of memory");
            }

            if (address + data.Length > image.Length)
            {
                Array.Resize(ref image, (int)address + data.Length);
            }

            data.CopyTo(image, address);
        }

        if (name != "ERASE" && image.Length > _target.Length)
        {
            return Fail(name, 255, "Out of memory");
        }

        if (name is "ERASE" or "AUTO" or "AUTO PATCH")
        {
            if (!Phase("ERASING"))
            {
                return Fail(name, 7, "Canceled");
            }

            Array.Fill(_target, (byte)0xFF);
        }

        if (name is "PROGRAM" or "AUTO" or "AUTO PATCH")
        {
            if (!Phase("PROGRAMMING"))
            {
                return Fail(name, 7, "Canceled");
            }

            for (int i = 0; i < image.Length; i++)
            {
                _target[i] &= image[i];
            }
        }

        if (name is "VERIFY" or "AUTO" or "AUTO PATCH")
        {
            if (!Phase("VERIFYING"))
            {
                return Fail(name, 7, "Canceled");
            }

            int mismatch = Enumerable.Range(0, image.Length).FirstOrDefault(i => _target[i] != image[i], -1);

            if (mismatch >= 0)
            {
                return Fail(name, 11, $"Verify failed at 0x{mismatch:X8}");
            }
        }

        _lastResult = name == "ERASE"
            ? $"ERASE OK, {_target.Length} bytes erased"
            : $"{name} OK, {image.Length} bytes, CRC 0x{Crc32.HashToUInt32(image):X8}";

        return "#OK";
    }

    private string Fail(string name, int code, string text)
    {
        // RESULT sends this text after "OK:", so it holds no colon.
        _lastResult = $"{name} failed, {text}";
        return Error(code, text)[0];
    }

    private bool Phase(string state)
    {
        lock (_lock)
        {
            _state = state;
        }

        for (int waited = 0; waited < operationMs && !_cancel; waited += 10)
        {
            Thread.Sleep(10);
        }

        return !_cancel;
    }
}
