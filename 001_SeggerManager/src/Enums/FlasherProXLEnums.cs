/*
 * Enumerations for a FlasherProXL device: byte-sized error codes, where the data of a response is
 * placed, the kinds of response, and the stages an operation reports.
 */
namespace SeggerManager.Enums
{
    /// <summary>
    /// Backed by byte, so each code fits in one byte; the defined codes start at 0x7 and Undefined
    /// sits at 0xFF.
    /// </summary>
    public enum FlasherProXLErrorCode : byte
    {
        Canceled = 0x7,
        Busy = 0x8,
        MemoryAllocation = 0x9,
        OpenFile = 0xA,
        ReadFile = 0xB,
        WriteFile = 0xC,
        DeleteFile = 0xD,
        Undefined = 0xFF
    }

    public enum FlasherProXLResponseDataLocation
    {
        GroupedInLastMessage = 0,
        FirstLines = 1,
        None = 2
    }

    public enum FlasherProXLResponseType
    {
        OK = 1,
        Status = 2,
    }

    public enum FlasherProXLStatus
    {
        Ready,
        Connecting,
        Initializing,
        Unlocking,
        Erasing,
        Programming,
        Verifying
    }
}
