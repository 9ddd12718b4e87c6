/*
 * Describes a flasher element by its path and whether it's a file.
 */
namespace SeggerManager.Models.Interfaces;

public interface IFlasherElementInfo
{
	bool IsFile { get; }

	string Path { get; }
}
