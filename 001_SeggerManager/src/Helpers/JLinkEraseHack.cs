/*
 * Runs the J-Link executable over JTAG with a command file and prints its standard output.
 * Initialize must set the executable path before Run, which checks that both files exist before
 * starting.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SeggerManager.Helpers
{
    public class JLinkEraseHack
    {
        public string ExePath { get; private set; }

        public JLinkEraseHack()
        {
        }

        public void Initialize(string jlinkExePath)
        {
            ExePath = jlinkExePath;
        }

        public void Run(string deviceName, int speed, string commandFilePath)
        {
            if (String.IsNullOrEmpty(ExePath))
                throw new InvalidOperationException("J-Link Exe path is not specified.");

            if (String.IsNullOrEmpty(commandFilePath))
                throw new InvalidOperationException("Command File path is not specified.");

            if (!File.Exists(ExePath))
                throw new FileNotFoundException("Could not locate J-Link exe in path: " + ExePath);

            if (!File.Exists(commandFilePath))
                throw new FileNotFoundException("Could not locate Command File in path: " + commandFilePath);

            // Each ArgumentList entry becomes its own argument, so a null device name is passed as
            // an empty value rather than dropped.
            using var process = new Process
            {
                StartInfo =
                {
                    FileName = ExePath,
                    ArgumentList =
                    {
                        "-device", deviceName ?? string.Empty,
                        "-if", "JTAG",
                        "-speed", speed.ToString(),
                        "-jtagconf", "-1,-1",
                        "-autoconnect", "1",
                        "-CommandFile", commandFilePath
                    },
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Minimized,
                    CreateNoWindow = true
                }
            };

            process.Start();
            // ReadToEnd blocks until the process closes its output, so Run returns only once
            // J-Link has finished writing.
            Console.WriteLine(process.StandardOutput.ReadToEnd());
        }
    }
}
