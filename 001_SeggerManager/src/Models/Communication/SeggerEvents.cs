/*
 * Holds the delegate type for connection opened and closed notifications.
 */
namespace SeggerManager.Models.Communication
{
    public class SeggerEvents
    {
        public delegate void SeggerConnectionEventHandler(object sender, SeggerConnectionEventArgs e);
    }
}
