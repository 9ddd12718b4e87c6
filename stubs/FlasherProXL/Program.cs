// Stand-in for the Flasher PRO XL programmer, a device not on this machine: it listens on a
// loopback TCP port (23, the client's telnet port, by default) and answers the programmer's ASCII
// protocol from a file store folder and a simulated target memory. Serial reaches it through a
// pty joined to the port by socat.
//
// Usage: FlasherProXL --store <folder> --memory <target bytes, decimal or 0x hex>
//                     [--address 127.0.0.1] [--port 23] [--operation-ms 0]
// --operation-ms is how long each erase, program and verify phase takes; while one runs the
// programmer is busy.
using System.Net;
using System.Net.Sockets;
using FlasherProXL;

Dictionary<string, string> options = new(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

if (!options.TryGetValue("store", out string? store) || !options.TryGetValue("memory", out string? memory))
{
    Console.Error.WriteLine("Usage: FlasherProXL --store <folder> --memory <bytes> [--address 127.0.0.1] [--port 23] [--operation-ms 0]");
    return 2;
}

string address = options.GetValueOrDefault("address", "127.0.0.1");
int port = int.Parse(options.GetValueOrDefault("port", "23"));
int operationMs = int.Parse(options.GetValueOrDefault("operation-ms", "0"));
int memorySize = memory.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
    ? Convert.ToInt32(memory[2..], 16)
    : int.Parse(memory);

Directory.CreateDirectory(store);
Programmer programmer = new(store, memorySize, operationMs);

TcpListener listener = new(IPAddress.Parse(address), port);
listener.Start();
Console.WriteLine($"Listening on {address}:{port}");

// Each connection is served on its own thread; all of them share the one programmer, so a second
// connection sees it busy while an operation runs.
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => programmer.Serve(client)) { IsBackground = true }.Start();
}
