/*
 * Exception types for undefined commands, devices that are not ready and failed flasher
 * operations; the flasher failures also carry a SeggerErrorCode.
 */
using SeggerManager.Enums;
using System;

namespace SeggerManager.Exceptions
{
    public class UndefinedCommandException : Exception
    {
        public UndefinedCommandException(String message) : base(message) { }
    }

    public class DeviceNotReadyException : Exception
    {
        public DeviceNotReadyException(String message) : base(message) { }
    }

    public class FlasherOperationException : Exception
    {
        public SeggerErrorCode Code { get; }

        public FlasherOperationException(SeggerErrorCode code, String message) : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// A catch block for FlasherOperationException also catches cancellations, so a handler for
    /// this type must come before it to treat cancellations separately.
    /// </summary>
    public class FlasherOperationCanceledException : FlasherOperationException
    {
        public FlasherOperationCanceledException(SeggerErrorCode code, String message) : base(code, message) { }
    }
}
