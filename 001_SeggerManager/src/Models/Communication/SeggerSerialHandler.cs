/*
 * Wraps a UART port as a transport for text commands and reply lines. Connect builds a fresh Uart
 * at the stored port and baud and raises OnConnected. SendCommand and ReadLine refuse to run
 * unless the port reports open. SetNewBaudrate swaps the Uart instance for one at the new speed.
 * Kill only closes, so the next Connect disposes the old instance before replacing it. Events
 * carry -1 as the port because a serial link has no network port.
 */
using IDEA.Comm.Uart;
using SeggerManager.Interfaces;
using System;

namespace SeggerManager.Models.Communication;

public class SeggerSerialHandler : ISeggerCommunicationHandler
{
    /// <summary>
    /// Null until the first Connect; SetReadTimeout and Flush dereference it without a check, so
    /// they need Connect to have run first.
    /// </summary>
    private Uart _uart;

    public event SeggerEvents.SeggerConnectionEventHandler OnConnected;

    public event SeggerEvents.SeggerConnectionEventHandler OnDisconnected;

    public string COMPort { get; }

    public int Baudrate { get; private set; }

    public bool Connected => _uart?.IsOpen ?? false;

    public SeggerCommunicationType Type => SeggerCommunicationType.Serial;

    public SeggerSerialHandler(string comPort, int baudrate)
    {
        if (string.IsNullOrWhiteSpace(comPort))
        {
            throw new ArgumentException($"'{nameof(comPort)}' cannot be null or whitespace.", nameof(comPort));
        }

        COMPort          = comPort;
        Baudrate         = baudrate;
    }

    public void Connect()
    {
        if (Connected)
        {
            throw new InvalidOperationException("Serial interface is already open.");
        }

        // Releases a Uart left over from an earlier Kill or a lost connection before building the
        // next one.
        _uart?.Dispose();
        _uart = GetNewUartAndConnect(COMPort, Baudrate);
        OnConnected?.Invoke(this, new SeggerConnectionEventArgs(COMPort,connPort:-1));
    }

    /// <summary>
    /// Changing baud means closing and reopening the port, so listeners see a disconnect and then a
    /// connect. Baudrate takes the new value, so a later Connect reopens at it.
    /// </summary>
    public void SetNewBaudrate(int baudRate)
    {
        if (!Connected)
        {
            throw new InvalidOperationException("Cannot assign new baudrate. Serial interface is not open.");
        }

        _uart.Close();
        _uart.Dispose();
        OnDisconnected?.Invoke(this, new SeggerConnectionEventArgs(COMPort, connPort: -1));

        Baudrate = baudRate;
        // The fresh instance starts with the 5000 ms read timeout, so a value set through
        // SetReadTimeout before the change must be set again.
        _uart = GetNewUartAndConnect(COMPort, baudRate);
        OnConnected?.Invoke(this, new SeggerConnectionEventArgs(COMPort, connPort: -1));
    }

    /// <summary>
    /// Builds the Uart with a 5000 ms read timeout and a 2000 ms write timeout; these apply after
    /// every Connect and every baud change.
    /// </summary>
    private static Uart GetNewUartAndConnect(string comPort, int baudrate) =>
        new Uart(comPort, baudrate)
        {
            ReadTimeout       = 5000,
            WriteTimeout      = 2000
        };

    public void SetReadTimeout(int readTimeout)
    {
        _uart.ReadTimeout = readTimeout;
    }

    /// <summary>
    /// Closes without disposing; Connect disposes it before opening a new instance. Errors are
    /// logged and swallowed.
    /// </summary>
    public void Kill()
    {
        if (!Connected || _uart == null)
        {
            return;
        }

        try
        {
            _uart.Close();            
            OnDisconnected?.Invoke(this, new SeggerConnectionEventArgs(COMPort, connPort: -1));
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e,"Segger serial interface kill error.");
        }

    }

    public string GetConnectionData()
    {
        // For example, port COM3 at 115200 baud gives "COM3:115200".
        return $"{COMPort}:{Baudrate}";
    }

    public void Flush()
    {
        _uart.FlushBuffers();
    }

    public void SendCommand(string payload)
    {
        if (!Connected)
        {
            throw new InvalidOperationException("Segger serial interface is not open.");
        }

        _uart.SendString(payload);
    }

    public string ReadLine()
    {
        if (!Connected)
        {
            throw new InvalidOperationException("Segger serial interface is not open.");
        }

        return _uart.ReadLine(false);
    }

    public void Dispose()
    {
        _uart?.Dispose();
    }
}
