using IDEA.Comm.Net.Telnet;
using SeggerManager.Interfaces;
using SeggerManager.Settings;

namespace SeggerManager.Models.Communication;

/// <summary>
/// Class to handle the Telnet communication used by the FlasherProXL.
/// </summary>
public class FlasherProXLTelnetHandler : IFlasherProXLCommunicationHandler, IDisposable
{
    /// <summary>
    /// Connect always uses port 23; only the IP is configurable.
    /// </summary>
    public const int TelnetPort = 23;
        
    /// <summary>
    /// Timeouts are read once from saved settings at construction; later settings changes need a
    /// new handler.
    /// </summary>
    private readonly int _initialConnectionTimeoutInSec;
    private readonly int _reconnectionTimeoutMs;

    private readonly IDEA.Comm.Net.Telnet.TelnetClient _client;

    public event FlasherProXLEvents.FlasherProXLConnectionEventHandler? OnConnected;
    public event FlasherProXLEvents.FlasherProXLConnectionEventHandler? OnDisconnected;

    /// <summary>
    /// Remote server IP address.
    /// </summary>
    public string Ip { get; }
        
    /// <summary>
    /// The client is created in the constructor, so the null check only matters during
    /// construction.
    /// </summary>
    public bool Connected => _client?.IsConnected ?? false;
        
    public FlasherProXLCommunicationType Type => FlasherProXLCommunicationType.Ethernet;
        
    public int ReadingTimeout { get; private set; }

    /// <summary>
    /// Constructor for the FlasherProXLTelnetHandler class.
    /// </summary>
    /// <param name="ip">IP address for the connection. Cannot be null or white space.</param>
    public FlasherProXLTelnetHandler(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) throw new ArgumentException($"'{nameof(ip)}' cannot be null or whitespace.", nameof(ip));

        var handlerSettings = FlasherProXLSettings.Load();
        _initialConnectionTimeoutInSec = handlerSettings.InitialConnectionTimeoutInSec;
        _reconnectionTimeoutMs = handlerSettings.ReconnectionTimeoutMs;
            
        Ip = ip;

        _client = new TelnetClient();
        // Client events are forwarded with the host and port the client reports.
        _client.TelnetConnected += OnTelnetConnected;
        _client.TelnetDisconnected += OnTelnetDisconnected;

        // Applies per ReadLine call, 5 s by default; SetReadTimeout changes it for later reads.
        ReadingTimeout = 5000;
    }

    private void OnTelnetConnected(string hostname, int port)
    {
        OnConnected?.Invoke(this, new FlasherProXLConnectionEventArgs(hostname, port));
    }

    private void OnTelnetDisconnected(string hostname, int port)
    {
        OnDisconnected?.Invoke(this, new FlasherProXLConnectionEventArgs(hostname, port));
    }

    public void SetReadTimeout(int readTimeout)
    {
        ReadingTimeout = readTimeout;
    }

    /// <summary>
    /// Connects with the remote socket using the remote IP address with TELNET port 23.
    /// </summary>
    public void Connect()
    {
        if (Connected) throw new InvalidOperationException("FlasherProXL Telnet is already open.");

        // Not cancellable; the blocking time is bounded only by the configured timeouts.
        _client.Connect(Ip, TelnetPort, CancellationToken.None, _initialConnectionTimeoutInSec, _reconnectionTimeoutMs);
    }

    public void Kill()
    {
        if (!Connected) return;

        // Disposes the client, so this handler cannot reconnect afterwards; create a new one.
        _client.Dispose();
    }

    /// <inheritdoc/>
    public string GetConnectionData()
    {
        return $"{Ip}:{TelnetPort}";
    }

    /// <inheritdoc/>
    public void Flush()
    {
        _client.Flush();
    }

    /// <summary>
    /// Sends a command to the remote endpoint with the specified data.
    /// </summary>
    public void SendCommand(string payload)
    {
        // No connected check, unlike the serial handler; errors come from the client.
        _client.Write(payload);
    }

    /// <summary>
    /// Reads a new line with the configured timeout in the connection.
    /// </summary>
    public string ReadLine()
    {
        // The second argument, 250, is passed through unchanged to the client.
        return _client.ReadLine(ReadingTimeout, 250);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only managed disposal is done; there is no finalizer path to handle.
        if (!disposing) return;

        _client?.Dispose();
    }
}
