/*
 * Tells the response parser where a reply keeps its data values.
 */
namespace SeggerManager.Enums
{
    public enum ResponseDataLocation
    {
        GroupedInLastMessage,
        FirstLines,
        None
    }
}
