using System;

namespace SeggerManager.Helpers
{
    /// <summary>
    /// Keywords meant for the command script passed to Run, plus a device name usable as its device
    /// argument.
    /// </summary>
    public static class JLinkCommandLineCommands
    {
        /// <summary>
        /// Erase command for J-link
        /// </summary>
        public const string Erase = "Erase";

        /// <summary>
        /// Memory read command for J-link
        /// </summary>
        public const string ReadMemory = "mem";

        /// <summary>
        /// Connect command for J-link
        /// </summary>
        public const string Connect = "con";

        /// <summary>
        /// The infamous CYT3 device name for segger
        /// </summary>
        public const string CYT3DeviceName = "CYT3BB8CEB_M7_0";
    }
}
