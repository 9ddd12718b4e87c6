/*
 * Exception for a command that is undefined, carrying only a message.
 */
namespace SeggerManager.Exceptions;

public class FlasherProXLUndefinedCommandException : Exception
{
    #region Constructors

    public FlasherProXLUndefinedCommandException(string message)
        : base(message) { }

    #endregion
}
