/*
 * Selects whether a reply's last line must start with OK or STATUS.
 */
namespace SeggerManager.Enums;

public enum SeggerResponseType
{
    OK     = 1,
    Status = 2
}
