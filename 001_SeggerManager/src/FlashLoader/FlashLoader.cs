/*
 * Runs one flash cycle through the native loader: prepare, erase a fixed sector range from the
 * start address, program the payload, then restore. The two static checkers turn the return codes
 * of prepare and program into exceptions or log lines, and Start calls each one right after its
 * native call.
 */
using SeggerManager.Enums;
using Serilog;
using System;

namespace SeggerManager.FlashLoader
{
    public class FlashLoader
    {
        public FlashLoader()
        {
        }

        /// <summary>
        /// Each failing step throws at once, so the later steps, Restore included, do not run;
        /// payloadSize is passed to the native program call separately from the array.
        /// </summary>
        public void Start(uint startAddress, byte[] payload, uint payloadSize)
        {
            int result = FlashLoaderNativeMethods.SEGGER_FL_Prepare(0, 0, 0);
            CheckForPrepareError(result);

            uint numSectors = 72;
            uint sectorId = 0;

            if (FlashLoaderNativeMethods.SEGGER_FL_Erase(startAddress, sectorId, numSectors) != 0)
                throw new InvalidOperationException($"Could not erase in Segger Flash Loader. Start Addr: {startAddress}, sector idx: {sectorId}, num sectors: {numSectors}");

            result = FlashLoaderNativeMethods.SEGGER_FL_Program(startAddress, payloadSize, payload);
            CheckForProgramError(result);

            result = FlashLoaderNativeMethods.SEGGER_FL_Restore(0, 0, 0);
            if (result < 0)
                throw new InvalidOperationException("Could not perform Restore operation in Segger Flash Loader");
        }

        /// <summary>
        /// A negative result throws, a positive one is the clock speed in Hz that the loader chose
        /// and is only logged, and zero passes silently.
        /// </summary>
        public static void CheckForPrepareError(int result)
        {
            if (result < 0)
            {
                throw new InvalidOperationException("Error preparing Segger Flash Loader");
            }
            else if (result > 0)
            {
                Log.Information("New clock speed set to {Speed}Hz in Segger Flash Loader", result);
            }
        }

        /// <summary>
        /// Only a result of exactly 1 throws; any larger positive value is logged as a block
        /// already verified during programming, and zero passes silently.
        /// </summary>
        public static void CheckForProgramError(int result)
        {
            if (result == 1)
            {
                throw new InvalidOperationException("Error programming Segger Flash Loader");
            }
            else if (result > 0)
            {
                Log.Information("Programming OK, already performed implicit verify of block that was just programmed");
            }
        }
    }
}
