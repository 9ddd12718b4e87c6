/*
 * Runs the J-Link executable against a device over JTAG, feeding it a command file and printing
 * what it writes to standard output. Initialize must set the executable path before Run is called.
 * Run checks its inputs, takes the kHz number from the speed member's name, builds the argument
 * string, then waits for the process to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace SeggerManager.Helpers
{
    /// <summary>
    /// Class for enrolling on segger to unlock device
    /// </summary>
    public class JLinkLockErase
    {
        /// <summary>
        /// Get only number in enum value
        /// </summary>
        private readonly Regex NumericValueRegex;

        /// <summary>
        /// Path of the J-Link executable
        /// </summary>
        public string ExePath { get; private set; }

        public JLinkLockErase()
        {
            // Matches the first run of digits, e.g. "5334" in the name Speed5334KHz.
            NumericValueRegex = new Regex(@"(\d+)");
        }

        public void Initialize(string jlinkExePath)
        {
            ExePath = jlinkExePath;
        }

        /// <summary>
        /// Ececute erase on device with a certain speed
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="speed"></param>
        /// <param name="commandFilePath"></param>
        /// <param name="noGUI"></param>
        public void Run(string deviceName, JTAGSpeed speed, string commandFilePath, bool noGUI = false)
        {
            // These checks run before any process starts, so calling Run before Initialize throws
            // here.
            if (string.IsNullOrEmpty(ExePath))
                throw new InvalidOperationException("J-Link Exe path is not specified.");

            if (string.IsNullOrEmpty(commandFilePath))
                throw new InvalidOperationException("Command File path is not specified.");

            if (!File.Exists(ExePath))
                throw new FileNotFoundException("Could not locate J-Link exe in path: " + ExePath);

            if (!File.Exists(commandFilePath))
                throw new FileNotFoundException("Could not locate Command File in path: " + commandFilePath);

            // Rejects values with no named member, such as (JTAGSpeed)7.
            if (!Enum.IsDefined(typeof(JTAGSpeed), speed))
                throw new InvalidOperationException($"Speed enum value does not exist: {speed}");

            // Whitespace or quotes would split the unquoted -device argument; null passes and
            // leaves that value empty.
            if (deviceName != null && deviceName.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '"' }) >= 0)
                throw new ArgumentException($"Device name contains invalid characters: {deviceName}", nameof(deviceName));

            // The digits come from the member's name, not its integer value: Speed1334KHz gives
            // "1334".
            Match numericValueMatch = NumericValueRegex.Match(speed.ToString());
            if (!numericValueMatch.Success)
                throw new InvalidOperationException($"Could not retrieve speed enum value: {speed}");

            string speedInKhz = numericValueMatch.Value;

            using Process process = new Process() { StartInfo = { FileName = ExePath } };
            // The command file path is quoted so a path with spaces stays one argument; noGUI
            // becomes 1 or 0.
            process.StartInfo.Arguments = $"-device {deviceName} -if JTAG -speed {speedInKhz} -jtagconf -1,-1 -autoconnect 1 -nogui {(noGUI ? "1" : "0")} -CommandFile \"{commandFilePath}\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
            process.StartInfo.CreateNoWindow = true;
            process.Start();

            // Reading all output before WaitForExit keeps the child from blocking on a full stdout
            // pipe.
            Console.WriteLine(process.StandardOutput.ReadToEnd());
            process.WaitForExit();
        }
    }
}
