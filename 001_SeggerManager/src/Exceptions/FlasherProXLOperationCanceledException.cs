/*
 * Exception for a canceled operation, adding nothing to its base class.
 */
using SeggerManager.Enums;

namespace SeggerManager.Exceptions;

/// <summary>
/// Because this derives from the operation exception, a handler that catches that base also catches
/// cancellations.
/// </summary>
public class FlasherProXLOperationCanceledException : FlasherProXLOperationException
{
    #region Constructors

    public FlasherProXLOperationCanceledException(FlasherProXLErrorCode code, string message)
        : base(code, message)
    {
    }

    #endregion
}
