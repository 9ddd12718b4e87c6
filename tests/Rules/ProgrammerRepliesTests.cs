/*
 * Sends the CRC request of both flasher device classes to ScriptedProgrammer. That server answers
 * every command with '#NACK:ERR255' except #FCRC, whose reply the test sets. It starts listening
 * before the devices connect and serves each accepted client on its own task. It also counts CRC
 * requests, so a test can see how often a device repeated the request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SeggerManager.Devices;
using Xunit;

namespace SeggerManager.UnitTests.Rules;

/// <summary>
/// A scripted programmer on 127.0.0.60:23 that answers the ASCII protocol with fixed lines, so
/// each ACK/NACK/ERR branch of the real devices can be reached on purpose.
/// </summary>
public sealed class ScriptedProgrammer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Parse("127.0.0.60"), 23);
    private readonly List<TcpClient> _clients = [];

    /// <summary>
    /// Public fields, so a test can set the reply and reset the count; a reply may hold several
    /// lines separated by '|'.
    /// </summary>
    public string CrcReply = "";
    public int CrcRequests;

    public FlasherProXLProbe Probe { get; } = new();
    public SeggerFlashProgrammer Programmer { get; } = new();

    public ScriptedProgrammer()
    {
        _listener.Start();
        // Accepting runs in the background, so the connects below can be answered.
        _ = Task.Run(AcceptAsync);
        SettingsCollection.Use("""{"flasherProXL":{"initialConnectionTimeoutInSec":5},"jLinkPro":{}}""");
        Probe.SetConnectionProperties("127.0.0.60");
        Probe.Connect();
        Programmer.SetConnectionProperties("127.0.0.60");
        Programmer.Connect();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            // Stopping the listener in Dispose makes the accept throw, which ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            // Locked because Dispose walks the list from another thread.
            lock (_clients) _clients.Add(client);
            _ = Task.Run(() => Serve(client.GetStream()));
        }
    }

    private void Serve(NetworkStream stream)
    {
        var line = new StringBuilder();
        int value;
        try
        {
            // Reads byte by byte until the client closes; '\r' ends a command, and a '\n' or
            // spaces around it are trimmed away.
            while ((value = stream.ReadByte()) >= 0)
            {
                if (value != '\r') { line.Append((char)value); continue; }
                string reply = Reply(line.ToString().Trim());
                line.Clear();
                // Each '|'-separated part goes out as its own CRLF-terminated line, e.g. 'A|B'
                // sends 'A\r\n' then 'B\r\n'.
                stream.Write(Encoding.ASCII.GetBytes(string.Join("", reply.Split('|').Select(text => text + "\r\n"))));
            }
        }
        catch (Exception) { }
    }

    private string Reply(string command)
    {
        // Counted with Interlocked because each connection is served on its own task.
        if (command.StartsWith("#FCRC ")) Interlocked.Increment(ref CrcRequests);
        // Only the first word chooses the reply.
        return command.Split(' ')[0] switch
        {
            "#FCRC" => CrcReply,
            _ => "#NACK:ERR255",
        };
    }

    public void Dispose()
    {
        // Devices are killed before the listener stops and the client sockets close.
        Probe.Kill();
        Programmer.Kill();
        _listener.Stop();
        lock (_clients) _clients.ForEach(client => client.Dispose());
    }
}

[Collection(SettingsCollection.Name)]
public class ProgrammerRepliesTests(ScriptedProgrammer programmer) : IClassFixture<ScriptedProgrammer>
{
    /// <summary>
    /// dynamic because GetFileCRC is called by name on two unrelated device classes.
    /// </summary>
    private dynamic Device(bool segger) => segger ? programmer.Programmer : programmer.Probe;

    /// <summary>
    /// Exception names are compared without their FlasherProXL/Flasher prefix, which is all
    /// that differs between the two devices.
    /// </summary>
    [Theory]
    [InlineData(false, "#NACK:ERR255", "UndefinedCommandException", 4)]
    [InlineData(true, "#NACK:ERR255", "UndefinedCommandException", 4)]
    [InlineData(false, "#ACKED", "InvalidOperationException", 1)]
    [InlineData(true, "#ACKED", "InvalidOperationException", 1)]
    public void CrcReply_NotAckedIsRefused(bool segger, string reply, string exception, int requests)
    {
        programmer.CrcReply = reply;
        // The fixture is shared by all rows, so the count is reset each time.
        programmer.CrcRequests = 0;

        // A NACK is repeated until four requests have gone out, then fails as an undefined
        // command; an unexpected '#ACKED' fails after one request.
        Exception? error = Record.Exception(() => Device(segger).GetFileCRC("A.CFG"));

        Assert.Equal(exception, error?.GetType().Name.Replace("FlasherProXL", "").Replace("Flasher", ""));
        Assert.Equal(requests, programmer.CrcRequests);
    }
}
