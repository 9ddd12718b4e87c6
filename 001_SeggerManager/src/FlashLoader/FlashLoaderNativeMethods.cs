/*
 * Declares native bindings for a flash loader's prepare, restore, program, erase, chip-erase and
 * blank-check entry points, each passing back the native int result unchanged.
 */
using System.Runtime.InteropServices;

namespace SeggerManager.FlashLoader;

public static class FlashLoaderNativeMethods
{
     /// <summary>
     /// __Internal makes the runtime look for these symbols inside the running executable rather
     /// than in a separately named library.
     /// </summary>
     private const string DLLName = "__Internal";

     [DllImport(dllName: DLLName, EntryPoint = "SEGGER_FL_Prepare")]
     internal static extern int SEGGER_FL_Prepare(uint PreparePara0, uint PreparePara1, uint PreparePara2);

     [DllImport(dllName: DLLName, EntryPoint = "SEGGER_FL_Restore")]
     internal static extern int SEGGER_FL_Restore(uint RestorePara0, uint RestorePara1, uint RestorePara2);

     /// <summary>
     /// NumBytes is passed separately from pSrcBuff, so it should not exceed the array's length.
     /// </summary>
     [DllImport(dllName: DLLName, EntryPoint = "SEGGER_FL_Program")]
     internal static extern int SEGGER_FL_Program(uint DestAddr, uint NumBytes, byte[] pSrcBuff);

     [DllImport(dllName: DLLName, EntryPoint = "SEGGER_FL_Erase")]
     internal static extern int SEGGER_FL_Erase(uint SectorAddr, uint SectorIndex, uint NumSectors);

     [DllImport(dllName: DLLName, EntryPoint = "SEGGER_FL_EraseChip")]
     internal static extern int SEGGER_FL_EraseChip();

     [DllImport(dllName: DLLName, EntryPoint = "SEGGER_FL_CheckBlank")]
     internal static extern int SEGGER_FL_CheckBlank(uint Addr, uint NumBytes, byte BlankValue);
}
