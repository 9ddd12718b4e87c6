/*
 * Stages a flasher reports, from ready through connecting, erasing, programming and verifying.
 */
namespace SeggerManager.Enums;

public enum SeggerStatus
{
    Ready        = 0,
    Connecting   = 1,
    Initializing = 2,
    Unlocking    = 3,
    Erasing      = 4,
    Programming  = 5,
    Verifying    = 6
}
