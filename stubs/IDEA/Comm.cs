// Stand-in for the station framework (IDEA.*), which cannot be had: its communication classes, a
// TCP (telnet port) client and a serial port, both reading text line by line.
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace IDEA.Comm
{
    /// <summary>
    /// Received text waiting to be read as lines. A line ends at '\r' or '\n'; the empty lines
    /// between terminators (as in "\r\n") are skipped.
    /// </summary>
    internal sealed class LineBuffer
    {
        private readonly StringBuilder _pending = new();

        public void Append(byte[] bytes, int count) => _pending.Append(Encoding.Latin1.GetString(bytes, 0, count));

        public void Clear() => _pending.Clear();

        public bool TryTakeLine(out string line)
        {
            int start = 0;
            while (start < _pending.Length && _pending[start] is '\r' or '\n')
            {
                start++;
            }

            _pending.Remove(0, start);
            for (int index = 0; index < _pending.Length; index++)
            {
                if (_pending[index] is '\r' or '\n')
                {
                    line = _pending.ToString(0, index);
                    _pending.Remove(0, index + 1);
                    return true;
                }
            }

            line = "";
            return false;
        }

        /// <summary>Takes whatever text is left, terminated or not.</summary>
        public string TakeRest()
        {
            string rest = _pending.ToString();
            _pending.Clear();
            return rest;
        }
    }
}

namespace IDEA.Comm.Net.Telnet
{
    using IDEA.Comm;

    public delegate void TelnetConnectionEventHandler(string hostname, int port);

    /// <summary>A TCP client that writes text and reads it back line by line.</summary>
    public sealed class TelnetClient : IDisposable
    {
        private readonly LineBuffer _received = new();
        private readonly byte[] _buffer = new byte[4096];
        private Socket? _socket;
        private string _hostname = "";
        private int _port;
        private bool _disposed;

        public event TelnetConnectionEventHandler? TelnetConnected;

        public event TelnetConnectionEventHandler? TelnetDisconnected;

        public bool IsConnected => _socket != null;

        /// <summary>
        /// Connects, trying again every <paramref name="reconnectionTimeoutMs"/> ms after a failed
        /// attempt until <paramref name="initialConnectionTimeoutSec"/> seconds have passed; then
        /// throws <see cref="TimeoutException"/>.
        /// </summary>
        public void Connect(string hostname, int port, CancellationToken token, int initialConnectionTimeoutSec, int reconnectionTimeoutMs)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (IsConnected)
            {
                throw new InvalidOperationException($"Telnet client is already connected to {_hostname}:{_port}.");
            }

            long started = Stopwatch.GetTimestamp();
            TimeSpan limit = TimeSpan.FromSeconds(initialConnectionTimeoutSec);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
                    TimeSpan left = limit - Stopwatch.GetElapsedTime(started);
                    attempt.CancelAfter(left > TimeSpan.Zero ? left : TimeSpan.FromMilliseconds(1));
                    socket.ConnectAsync(hostname, port, attempt.Token).AsTask().GetAwaiter().GetResult();
                    _socket = socket;
                    _hostname = hostname;
                    _port = port;
                    _received.Clear();
                    TelnetConnected?.Invoke(hostname, port);
                    return;
                }
                catch (Exception exception) when (!token.IsCancellationRequested && exception is SocketException or OperationCanceledException)
                {
                    socket.Dispose();
                    TimeSpan left = limit - Stopwatch.GetElapsedTime(started);
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException($"Could not connect to {hostname}:{port} within {initialConnectionTimeoutSec} s.", exception);
                    }

                    token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(Math.Min(reconnectionTimeoutMs, left.TotalMilliseconds)));
                }
            }
        }

        public void Write(string payload)
        {
            Socket socket = _socket ?? throw new InvalidOperationException("Telnet client is not connected.");
            try
            {
                socket.Send(Encoding.Latin1.GetBytes(payload));
            }
            catch (SocketException)
            {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Waits up to <paramref name="timeoutMs"/> for a line and gives it without its terminator;
        /// gives "" when none came in time. The socket is polled in slices of
        /// <paramref name="pollIntervalMs"/>. When the peer closes, gives the unterminated rest ("" if none).
        /// </summary>
        public string ReadLine(int timeoutMs, int pollIntervalMs)
        {
            long started = Stopwatch.GetTimestamp();
            while (true)
            {
                if (_received.TryTakeLine(out string line))
                {
                    return line;
                }

                Socket socket = _socket ?? throw new InvalidOperationException("Telnet client is not connected.");
                double left = timeoutMs - Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                if (left <= 0)
                {
                    return "";
                }

                try
                {
                    if (!socket.Poll(TimeSpan.FromMilliseconds(Math.Min(left, Math.Max(pollIntervalMs, 1))), SelectMode.SelectRead))
                    {
                        continue;
                    }

                    int count = socket.Receive(_buffer);
                    if (count > 0)
                    {
                        _received.Append(_buffer, count);
                        continue;
                    }
                }
                catch (SocketException)
                {
                }

                Disconnect();
                return _received.TakeRest();
            }
        }

        /// <summary>Drops the text received and not yet read.</summary>
        public void Flush()
        {
            _received.Clear();
            while (_socket is { Available: > 0 } socket)
            {
                socket.Receive(_buffer);
            }
        }

        public void Dispose()
        {
            _disposed = true;
            Disconnect();
        }

        private void Disconnect()
        {
            Socket? socket = _socket;
            if (socket == null)
            {
                return;
            }

            _socket = null;
            socket.Dispose();
            TelnetDisconnected?.Invoke(_hostname, _port);
        }
    }
}

namespace IDEA.Comm.Uart
{
    using IDEA.Comm;

    /// <summary>A serial port (8N1), opened by the constructor, writing text and reading it line by line.</summary>
    public sealed class Uart : IDisposable
    {
        private readonly SerialPort _port;
        private readonly LineBuffer _received = new();
        private readonly byte[] _buffer = new byte[4096];

        public Uart(string portName, int baudrate)
        {
            _port = new SerialPort(portName, baudrate, Parity.None, 8, StopBits.One) { Encoding = Encoding.Latin1 };
            _port.Open();
        }

        /// <summary>Milliseconds to wait for data.</summary>
        public int ReadTimeout
        {
            get => _port.ReadTimeout;
            set => _port.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _port.WriteTimeout;
            set => _port.WriteTimeout = value;
        }

        public bool IsOpen => _port.IsOpen;

        public void SendString(string text) => _port.Write(text);

        /// <summary>
        /// Gives the next line without its terminator. When no data comes within
        /// <see cref="ReadTimeout"/>, throws <see cref="TimeoutException"/> if
        /// <paramref name="throwOnTimeout"/>, else gives "".
        /// </summary>
        public string ReadLine(bool throwOnTimeout)
        {
            string line;
            while (!_received.TryTakeLine(out line))
            {
                try
                {
                    int count = _port.Read(_buffer, 0, _buffer.Length);
                    _received.Append(_buffer, count);
                }
                catch (TimeoutException) when (!throwOnTimeout)
                {
                    return "";
                }
            }

            return line;
        }

        /// <summary>Drops the input not yet read and the output not yet sent.</summary>
        public void FlushBuffers()
        {
            _received.Clear();
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        public void Close() => _port.Close();

        public void Dispose() => _port.Dispose();
    }
}
