namespace SeggerManager.Models;

/// <summary>
/// Defines a patch for the FlasherProXL device software version. The patch is applied at 
/// a specific address and contains the data to be written.
/// </summary>
/// <param name="Address">The address where the patch should be applied in the device firmware.</param>
/// <param name="Data">The data to be written at the specified address.</param>
public record FlasherProXLPatch(uint Address, byte[] Data);
