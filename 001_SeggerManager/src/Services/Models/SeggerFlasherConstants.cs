/*
 * Shared names for the FlasherProXL: extensions for config, data and PEX files, and the column
 * name paired with each kind.
 */
namespace SeggerManager.Services.Models;

public static class SeggerFlasherConstants
{
    public const string ConfigFileExtension = ".CFG";
    public const string DataFileExtension   = ".DAT";
    public const string PexFileExtension    = ".PEX";

    public const string DataFlashColumnName = "FlasherProXL Data Flash";
    public const string ConfigColumnName    = "FlasherProXL Config";
    public const string PexConfigColumnName = "FlasherProXL PEX Config";
}
