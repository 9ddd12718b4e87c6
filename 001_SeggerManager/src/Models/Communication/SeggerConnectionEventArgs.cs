/*
 * Carries the host or port name and the port number of a connection that opened or closed; serial
 * links report -1 as the port.
 */
namespace SeggerManager.Models.Communication;

public class SeggerConnectionEventArgs
{
    public string? ConnectionName { get; set; }

    public int ConnectionPort { get; set; }

    public SeggerConnectionEventArgs() { }

    public SeggerConnectionEventArgs(string connName,int connPort)
    {
        ConnectionName = connName;
        ConnectionPort = connPort;
    }
}
