/*
 * Collects J-Flash command-line command names as string constants so that every caller spells each
 * option the same way. Each value is only the bare command word, with no prefix and no arguments.
 */
namespace SeggerManager.Helpers;

public static class JFlashCommandLineCMDs
{
	public const string Help = "help";
	public const string Auto = "auto";
	public const string CheckBlank = "checkblank";
	public const string Connect = "connect";
	public const string DeleteRange = "delrange";
	public const string Disconnect = "disconnect";
	public const string Download = "download";
	public const string Eliminate = "eliminate";
	public const string EraseChip = "erasechip";
	public const string EraseSectors = "erasesectors";
	public const string Exit = "exit";
	public const string JFlashLog = "jflashlog";
	public const string JLinkLog = "jlinklog";
	public const string JLinkDevicesXmlPath = "jlinkdevicesxmlpath";
	public const string Merge = "merge";
	/// <summary>
	/// Some constant names differ from their text: Minimize holds min, OpenDataFile holds open and
	/// DeleteRange holds delrange, so search by value when matching raw command lines.
	/// </summary>
	public const string Minimize = "min";
	public const string OpenDataFile = "open";
	public const string OpenProject = "openprj";
	public const string Program = "program";
	public const string ProgramVerify = "programverify";
	public const string ReadChip = "readchip";
	public const string ReadSectors = "readsectors";
	public const string ReadRange = "readrange";
	public const string Relocate = "relocate";
	public const string Save = "save";
	public const string SaveAs = "saveas";
	/// <summary>
	/// SaveConfigFile, SaveDataFile and SaveProject each name a file type, while Save and SaveAs
	/// name none.
	/// </summary>
	public const string SaveConfigFile = "savecfg";
	public const string SaveDataFile = "savedat";
	public const string SaveProject = "saveprj";
	public const string SaveProjectAs = "saveprjas";
	public const string SecureChip = "securechip";
	public const string StartApplication = "startapp";
	public const string UnsecureChip = "unsecurechip";
	public const string Verify = "verify";


	// Undocumented commands

	public const string UsbSerialNumbers = "usb";
	public const string SetIP = "ip";
	public const string Hide = "hide";
}
