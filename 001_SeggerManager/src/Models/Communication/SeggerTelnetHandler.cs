/*
 * Carries command text and reply lines over a Telnet session to the flasher on port 23. The
 * constructor loads the connect and reconnect timeouts from the FlasherProXL settings and creates
 * one TelnetClient. It also subscribes to the client's connect and disconnect notifications and
 * passes them on as this handler's events, with the host and port. The read timeout is only stored
 * here and is handed to the client on each ReadLine call.
 */
using System;
using System.Threading;
using IDEA.Comm.Net.Telnet;
using SeggerManager.Interfaces;
using SeggerManager.Settings;

namespace SeggerManager.Models.Communication
{
    public class SeggerTelnetHandler : ISeggerCommunicationHandler
    {
        public const int TelnetPort = 23;
        private readonly TelnetClient _client;

        /// <summary>
        /// Both are read from settings at construction, so changing the settings afterwards does
        /// not affect an existing handler.
        /// </summary>
        private readonly int _initialConnectionTimeoutInSec;
        private readonly int _reconnectionTimeoutMs;

        public string? Ip { get; }

        public bool Connected => _client?.IsConnected ?? false;

        public SeggerCommunicationType Type => SeggerCommunicationType.Ethernet;

        /// <summary>
        /// Defaults to 5000 ms; SetReadTimeout may change it even before Connect, since the value
        /// only reaches the client on the next ReadLine.
        /// </summary>
        public int ReadingTimeout { get; private set; }

        public event SeggerEvents.SeggerConnectionEventHandler? OnConnected;
        public event SeggerEvents.SeggerConnectionEventHandler? OnDisconnected;

        public SeggerTelnetHandler(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                throw new ArgumentException($"'{nameof(ip)}' cannot be null or whitespace.", nameof(ip));
            }

            var flasherProXLSettings = FlasherProXLSettings.Load();
            _initialConnectionTimeoutInSec = flasherProXLSettings.InitialConnectionTimeoutInSec;
            _reconnectionTimeoutMs         = flasherProXLSettings.ReconnectionTimeoutMs;
            Ip                             = ip;
            _client                        = new TelnetClient();
            _client.TelnetConnected        += OnTelnetConnected;
            _client.TelnetDisconnected     += OnTelnetDisconnected;
            ReadingTimeout                 = 5000;
        }

        private void OnTelnetConnected(string hostname, int port)
        {
            OnConnected?.Invoke(this, new SeggerConnectionEventArgs(hostname, port));
        }

        private void OnTelnetDisconnected(string hostname, int port)
        {
            OnDisconnected?.Invoke(this, new SeggerConnectionEventArgs(hostname, port));
        }

        public void SetReadTimeout(int readTimeout)
        {
            ReadingTimeout = readTimeout;
        }

        public void Connect()
        {
            if (Connected)
            {
                throw new InvalidOperationException("Segger Telnet is already open.");
            }

            // Uses seconds for the first connection attempt and milliseconds for reconnection,
            // both read from settings; the attempt cannot be cancelled.
            _client.Connect(Ip!, TelnetPort, CancellationToken.None, _initialConnectionTimeoutInSec,  _reconnectionTimeoutMs);
        }

        public void Kill()
        {
            if (!Connected)
            {
                return;
            }

            // Does nothing when not connected; otherwise it disposes the client, the same step
            // Dispose takes.
            _client.Dispose();
        }

        public string GetConnectionData()
        {
            return $"{Ip}:{TelnetPort}";
        }

        public void Flush()
        {
            _client.Flush();
        }

        public void SendCommand(string payload)
        {
            _client.Write(payload);
        }

        public string ReadLine()
        {
            return _client.ReadLine(ReadingTimeout, 250);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern: there is only managed cleanup, so the false branch does
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _client?.Dispose();
            }
        }
    }
}
