namespace SeggerManager.Models.Communication;

/// <summary>
/// Connection event arguments for the FlasherProXL class. This contains information of the actual
/// connection state. It is checked and redefined by the FlasherProXL class and sent through the
/// connection event.
/// </summary>
public class FlasherProXLConnectionEventArgs
{
    /// <summary>
    /// Information of the connection name, e.g. COM port, IP address, etc.
    /// </summary>
    public string? ConnectionName { get; set; }

    /// <summary>
    /// Information of the connection port. For serial ports, it doesn't have any meaning.
    /// </summary>
    public int ConnectionPort { get; set; }

    /// <summary>
    /// Leaves ConnectionName null and ConnectionPort 0.
    /// </summary>
    public FlasherProXLConnectionEventArgs() { }

    /// <summary>
    /// Serial handlers pass -1 as the port since it has no meaning there.
    /// </summary>
    public FlasherProXLConnectionEventArgs(string connName, int connPort)
    {
        ConnectionName = connName;
        ConnectionPort = connPort;
    }
}
