/*
 * Default task input that reads source file paths from the current model's parameter columns and
 * checks that each file exists. The flasher filename comes from matching the model name against
 * the configured regex, or falls back to the default name. The target configuration and data files
 * go directly under the flasher folder. An optional extra file goes into a subfolder named after
 * the flasher filename.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using IDEA.CommonModels.Interfaces;


namespace SeggerManager.Services.Models;


	internal record FlasherDefaultModelInput
		:
		FlasherModelInputBase
	{
		public FlasherDefaultModelInput(ITEModelDataProvider modelDataProvider)
			: base(modelDataProvider)
		{
		}
		
		
		//--Methods
		protected static bool TryGetPexFilepath(ITEModelDataProvider modelDataProvider, string modelName, string cfgFilepath, out string pexFilepath)
		{
			// A blank value means the model has no extra file, so the method returns false instead
			// of throwing; a value that names a missing file throws.
			string pex = modelDataProvider.ReadModelParameters(FlasherProXLConstants.PexConfigColumnName);
			if (string.IsNullOrWhiteSpace(pex))
			{
				pexFilepath = null;
				return false;
			}
			
			if (!File.Exists(pex))
			{
				throw new InvalidOperationException($"Flasher data file for model '{modelName}' with file path '{cfgFilepath}' does not exist.");
			}
			
			pexFilepath = pex;
			return true;
		}
		
		protected static string GetDataFlashFilepath(ITEModelDataProvider modelDataProvider, string modelName, string cfgFilepath)
		{
			string dataFlash = modelDataProvider.ReadModelParameters(FlasherProXLConstants.DataFlashColumnName);
			// This parameter is required: any value that does not name an existing file throws,
			// including an empty one.
			if (!File.Exists(dataFlash))
			{
				throw new InvalidOperationException($"Flasher data file for model '{modelName}' with file path '{cfgFilepath}' does not exist.");
			}
			
			return dataFlash;
		}
		
		protected static string GetConfigurationFilepath(ITEModelDataProvider modelDataProvider, string modelName)
		{
			string config = modelDataProvider.ReadModelParameters(FlasherProXLConstants.ConfigColumnName);
			if (!File.Exists(config))
			{
				throw new InvalidOperationException($"Flasher configuration file for model '{modelName}' with file path '{config}' does not exist.");
			}
			
			return config;
		}
		
		protected override string GetFlasherFileName()
		{
			string modelName = ModelName;
			string regex = Settings.FilenameRegex;
			
			// Spaces are removed before matching, so the name "A B 1" becomes "AB1". The first
			// regex match becomes the filename, and no match gives DefaultFilename.
			if (string.IsNullOrWhiteSpace(modelName)) { return DefaultFilename; }
			
			Match match = Regex.Match(modelName.Replace(" ", ""), regex);
			return match.Success ? match.Value : DefaultFilename;
		}
		
		protected override FlashModelFileData GetSourcePaths()
		{
			// Get configuration file
			string cfgFilepath = GetConfigurationFilepath(ModelDataProvider, ModelName);
			if (string.IsNullOrWhiteSpace(cfgFilepath)) { throw new InvalidOperationException("Configuration file for model '" + ModelName + "' cannot be null or whitespace."); }
			
			// Get data flash file
			string dataFlashFilepath = GetDataFlashFilepath(ModelDataProvider, ModelName, cfgFilepath);
			if (string.IsNullOrWhiteSpace(dataFlashFilepath)) { throw new InvalidOperationException("Data flash file for model '" + ModelName + "' cannot be null or whitespace."); }
			
			// Get extra file path
			string? pexFilepath = null;                                             // NOTE: Can/Might be null if not needed
			// The extra path stays null when the model parameter is blank, and Initialize then
			// sets HasPexFile to false.
			if (TryGetPexFilepath(ModelDataProvider, ModelName, cfgFilepath, out string? pex)) { pexFilepath = pex; }
			
			return new FlashModelFileData(cfgFilepath, dataFlashFilepath, pexFilepath);
		}
		
		protected override void GetFlasherPaths(out string flashConfigFile, out string flashDataFile, out string? flasherPexFile, out string? flasherPexDir)
		{
			// Get configuration file path
			flashConfigFile = GetAbsolutePath(Path.ChangeExtension(FileName, FlasherProXLConstants.ConfigFileExtension));
			if (string.IsNullOrEmpty(flashConfigFile)) { throw new InvalidOperationException("Flasher config file for model '" + ModelName + "' cannot be null or whitespace."); }
			
			// Get data flash file path
			flashDataFile = GetAbsolutePath(Path.ChangeExtension(FileName, FlasherProXLConstants.DataFileExtension));
			if (string.IsNullOrEmpty(flashDataFile)) { throw new InvalidOperationException("Flasher data file for model '" + ModelName + "' cannot be null or whitespace."); }
			
			// Get extra file path
			flasherPexFile = HasPexFile ? GetAbsolutePath(Path.ChangeExtension(Path.GetFileNameWithoutExtension(SourcePexFile), FlasherProXLConstants.PexFileExtension), FileName) : null;
			flasherPexDir = (HasPexFile ? GetAbsolutePath(FileName) : null);
		}
	}
