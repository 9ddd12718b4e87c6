/*
 * Lists source config, data and PEX paths beside their flasher counterparts, along with a PEX
 * directory, a selected filename and a readable model; HasPexFile flags PEX use.
 */
using IDEA.CommonModels.Interfaces;

namespace SeggerManager.Services.Interfaces;

internal interface IFlasherTasksInput
{
	string FlasherConfigFile { get; }
	string FlasherDataFile { get; }
	string FlasherPexDir { get; }
	string FlasherPexFile { get; }
	bool HasPexFile { get; }
	string SourceConfigFile { get; }
	string SourceDataFile { get; }
	string SourcePexFile { get; }

	string SelectFilename { get; }

	ITEReadableModel Model { get; }

	void Initialize();
}
