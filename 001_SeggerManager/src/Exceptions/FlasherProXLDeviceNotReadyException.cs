/*
 * Exception for a device that is not ready, carrying only a message.
 */
namespace SeggerManager.Exceptions;

public class FlasherProXLDeviceNotReadyException : Exception
{
    #region Constructors

    public FlasherProXLDeviceNotReadyException(string message)
        : base(message)
    {
    }

    #endregion
}
