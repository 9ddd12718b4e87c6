/*
 * Shares the Flasher Pro XL file extensions, uppercase with a leading dot, and the column names
 * labelling the data flash, config and PEX config entries.
 */
namespace SeggerManager.Services.Models;

public static class FlasherProXLConstants
{
	public const string ConfigFileExtension = ".CFG";
	public const string DataFileExtension = ".DAT";
	public const string PexFileExtension = ".PEX";
	public const string DataFlashColumnName = "FlasherProXL Data Flash";
	public const string ConfigColumnName = "FlasherProXL Config";
	public const string PexConfigColumnName = "FlasherProXL PEX Config";
}
