/*
 * Numeric error codes for flasher failures such as cancel, busy, memory allocation and file
 * operations.
 */
namespace SeggerManager.Enums;

public enum SeggerErrorCode : byte
{
    Canceled         = 7,
    Busy             = 8,
    MemoryAllocation = 9,
    OpenFile         = 10,
    ReadFile         = 11,
    WriteFile        = 12,
    DeleteFile       = 13,
    Undefined        = 255
}
