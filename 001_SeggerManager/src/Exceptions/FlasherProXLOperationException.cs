/*
 * Exception for a failed operation that pairs the message with a FlasherProXLErrorCode.
 */
using SeggerManager.Enums;

namespace SeggerManager.Exceptions;

public class FlasherProXLOperationException : Exception
{
    #region Properties

    /// <summary>
    /// Set only in the constructor and read-only afterwards.
    /// </summary>
    public FlasherProXLErrorCode Code { get; }

    #endregion

    #region Constructors

    public FlasherProXLOperationException(FlasherProXLErrorCode code, string message)
        : base(message)
    {
        Code = code;
    }

    #endregion
}
