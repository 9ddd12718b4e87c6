/*
 * Declares an empty device class whose constructor does nothing.
 */
using SeggerManager.Helpers;

namespace SeggerManager.Devices
{
    public class SeggerCommandLine
    {
        public SeggerCommandLine()
        {
        }
    }
}
