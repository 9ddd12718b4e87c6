/*
 * Task input for security flashing. The flasher filename is always "security", and the source
 * paths come straight from the file data given to the constructor, so nothing is read from model
 * parameters. Target paths are built as in the default input: for example, the configuration file
 * becomes "security" with the configuration extension, under the flasher folder.
 */
using IDEA.CommonModels.Interfaces;
using System;
using System.IO;


namespace SeggerManager.Services.Models;


	internal record FlasherSecurityModelInput
		:
		FlasherModelInputBase
	{
		//--Constants
		public const string SecurityFilename = "security";
		
		
		//--Properties
		public FlashModelFileData SecurityFileData { get; }
		
		
		public FlasherSecurityModelInput(ITEModelDataProvider modelDataProvider, FlashModelFileData securityFileData)
			: base(modelDataProvider)
		{
			SecurityFileData = securityFileData ?? throw new ArgumentNullException(nameof(securityFileData));
		}
		
		
		//--Methods
		protected override string GetFlasherFileName()
		{
			return SecurityFilename;
		}
		
		protected override FlashModelFileData GetSourcePaths()
		{
			// The supplied data still passes through the base class's non-empty and extension
			// checks during Initialize.
			return SecurityFileData;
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
