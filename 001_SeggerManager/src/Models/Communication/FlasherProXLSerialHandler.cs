using IDEA.Comm.Uart;
using SeggerManager.Interfaces;
using Serilog;

namespace SeggerManager.Models.Communication;

/// <summary>
/// Class to handle the FlasherProXL communications over serial port.
/// </summary>
public class FlasherProXLSerialHandler : IFlasherProXLCommunicationHandler, IDisposable
{
    #region Auxiliary methods

    /// <summary>
    /// The Uart is only constructed here; the caller relies on construction opening the port.
    /// </summary>
    private static Uart GetNewUartAndConnect(string comPort, int baudrate)
    {
        // Read waits up to 5 s and write up to 2 s before timing out.
        return new(comPort, baudrate)
        {
            ReadTimeout = 5000, //ms
            WriteTimeout = 2000 //ms
        };
    }

    #endregion

    #region Members and attributes

    /// <summary>
    /// Connection event.
    /// </summary>
    public event FlasherProXLEvents.FlasherProXLConnectionEventHandler? OnConnected;

    /// <summary>
    /// Disconnection event.
    /// </summary>
    public event FlasherProXLEvents.FlasherProXLConnectionEventHandler? OnDisconnected;

    private Uart? _uart;

    /// <summary>
    /// COM port to be used in the connection.
    /// </summary>
    public string COMPort { get; }

    /// <summary>
    /// The baudrate for the serial connection.
    /// </summary>
    public int Baudrate { get; private set; }

    /// <summary>
    /// Checks if the serial port for the FlasherProXL is open or not.
    /// </summary>
    public bool Connected => _uart?.IsOpen ?? false;

    /// <summary>
    /// Communication device type.
    /// </summary>
    public FlasherProXLCommunicationType Type => FlasherProXLCommunicationType.Serial;

    #endregion

    #region Constructors

    /// <summary>
    /// Constructor for the FlasherProXLSerialHandler class.
    /// </summary>
    /// <param name="comPort">The COM port to be used. Cannot be null or white space.</param>
    /// <param name="baudrate">The baudrate</param>
    public FlasherProXLSerialHandler(string comPort, int baudrate)
    {
        if (string.IsNullOrWhiteSpace(comPort)) throw new ArgumentException($"'{nameof(comPort)}' cannot be null or whitespace.", nameof(comPort));

        COMPort = comPort;
        Baudrate = baudrate;
    }

    #endregion

    /// <summary>
    /// Opens the communication port with the specified configuration in the class constructor.
    /// </summary>
    public void Connect()
    {
        // A second Connect while open throws instead of leaking the existing port.
        if (Connected) throw new InvalidOperationException("Serial interface is already open.");

        // A port left closed by Kill is disposed before it is replaced.
        _uart?.Dispose();
        _uart = GetNewUartAndConnect(COMPort, Baudrate);

        OnConnected?.Invoke(this, new FlasherProXLConnectionEventArgs(COMPort, -1));
    }

    /// <inheritdoc/>
    public void SetNewBaudrate(int baudRate)
    {
        if (!Connected) throw new InvalidOperationException("Cannot assign new baudrate. Serial interface is not open.");

        // Close, dispose and reopen at the new rate; subscribers see a disconnect then a connect.
        _uart!.Close();
        _uart.Dispose();
        OnDisconnected?.Invoke(this, new FlasherProXLConnectionEventArgs(COMPort, -1));

        // The Baudrate property follows, so GetConnectionData and a later Connect use the new rate.
        Baudrate = baudRate;
        _uart = GetNewUartAndConnect(COMPort, baudRate);
        OnConnected?.Invoke(this, new FlasherProXLConnectionEventArgs(COMPort, -1));
    }

    /// <inheritdoc/>
    public void SetReadTimeout(int readTimeout)
    {
        // Throws NullReferenceException if called before Connect.
        _uart!.ReadTimeout = readTimeout;
    }

    /// <summary>
    /// Closes without disposing; errors are logged, not thrown, so shutdown never fails.
    /// </summary>
    public void Kill()
    {
        // A closed or never-opened port is a no-op and raises no event.
        if (!Connected || _uart == null) return;

        try
        {
            _uart.Close();
            OnDisconnected?.Invoke(this, new FlasherProXLConnectionEventArgs(COMPort, -1));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "FlasherProXL serial interface kill error.");
        }
    }

    /// <inheritdoc/>
    public string GetConnectionData()
    {
        return $"{COMPort}:{Baudrate}";
    }

    /// <inheritdoc/>
    public void Flush()
    {
        // Requires a prior Connect; no open-state check is made.
        _uart!.FlushBuffers();
    }

    /// <inheritdoc/>
    public void SendCommand(string payload)
    {
        if (!Connected) throw new InvalidOperationException("FlasherProXL serial interface is not open.");

        _uart!.SendString(payload);
    }

    /// <inheritdoc/>
    public string ReadLine()
    {
        if (!Connected) throw new InvalidOperationException("FlasherProXL serial interface is not open.");

        // Uses the Uart read timeout, 5 s unless changed with SetReadTimeout.
        return _uart!.ReadLine(false);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Disposes without raising OnDisconnected.
        _uart?.Dispose();
    }
}
