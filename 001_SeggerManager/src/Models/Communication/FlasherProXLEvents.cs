namespace SeggerManager.Models.Communication;

/// <summary>
/// Auxiliary class describing the events used by the FlasherProXL class.
/// </summary>
public class FlasherProXLEvents
{
    /// <summary>
    /// Definition of the event delegate for the connection and disconnection events.
    /// </summary>
    /// <param name="sender">FlasherProXL object triggering the event.</param>
    /// <param name="e">Connection event arguments.</param>
    public delegate void FlasherProXLConnectionEventHandler(object sender, FlasherProXLConnectionEventArgs e);
}
