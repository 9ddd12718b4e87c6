/*
 * Abstract task input that works out where flasher files come from and where they go. Initialize
 * runs three subclass steps in order: it chooses the flasher filename, then gets and validates the
 * source paths, then computes the target paths under the configured flasher folder. Later steps
 * read properties set by earlier ones, so FileName, the source paths and HasPexFile are all set
 * before GetFlasherPaths runs. These properties stay unset until Initialize has been called.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using IDEA.CommonModels.Interfaces;
using Serilog;
using SeggerManager.Services.Interfaces;
using SeggerManager.Settings;


namespace SeggerManager.Services.Models;


	internal abstract record FlasherModelInputBase
		:
		IFlasherTasksInput
	{
		//--Constants
		public const string DefaultFilename = "unknown";
		
		
		//--Fields
		private readonly ITEReadableModel _model;
		private readonly ITEModelDataProvider _modelDataProvider;
		
		
		//--Properties
		public ITEReadableModel Model => _model;
		
		public ITEModelDataProvider ModelDataProvider => _modelDataProvider;
		
		public string ModelName => Model.Name;
		
		
		
		public string FileName { get; private set; }
		
		public FlasherProXLSettings Settings { get; private set; }
		
		public string FlasherConfigFile { get; private set; }
		
		public string FlasherDataFile { get; private set; }
		
		public string? FlasherPexFile { get; private set; }
		
		public string? FlasherPexDir { get; private set; }
		
		
		
		/// <summary>
		/// The flasher filename placed under the flasher folder, with its extension unchanged.
		/// </summary>
		public string SelectFilename { get; private set; }
		
		public string SourceConfigFile { get; private set; }
		
		public string SourceDataFile { get; private set; }
		
		public bool HasPexFile { get; private set; }
		
		public string? SourcePexFile { get; private set; }
		
		
		//--Methods
		abstract protected string GetFlasherFileName();
		
		abstract protected FlashModelFileData GetSourcePaths();
		
		abstract protected void GetFlasherPaths(out string flashConfigFile, out string flashDataFile, out string? flasherPexFile, out string? flasherPexDir);
		
		
		/// <summary>
		/// Throws unless the configuration and data paths are non-empty and their extensions match
		/// the expected constants, ignoring case. The extra file is checked only when a path is
		/// present.
		/// </summary>
		private static void VerifyFilepathSet(FlashModelFileData fileData)
		{
			if (fileData is null) { throw new ArgumentNullException(nameof(fileData)); }
			
			string cfg = fileData.ConfigFilepath;
			string dat = fileData.DataFilepath;
			string? pex = fileData.PexFilepath;
			
			if (string.IsNullOrEmpty(cfg)) { throw new InvalidOperationException("Source configuration file cannot be empty."); }
			if (string.IsNullOrEmpty(dat)) { throw new InvalidOperationException("Source data file cannot be empty."); }
			
			string cfgExt = Path.GetExtension(Path.GetFileName(cfg));
			string datExt = Path.GetExtension(Path.GetFileName(dat));
			
			if (!cfgExt.Equals(FlasherProXLConstants.ConfigFileExtension, StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException($"Invalid configuration file extension. Expected: '{FlasherProXLConstants.ConfigFileExtension}'; Actual: '{cfgExt}'."); }
			if (!datExt.Equals(FlasherProXLConstants.DataFileExtension, StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException($"Invalid data file extension. Expected: '{FlasherProXLConstants.DataFileExtension}'; Actual: '{datExt}'."); }
			
			if (string.IsNullOrEmpty(pex)) { return; }              // NOTE: If extra file is null or empty --> exit method and don't preform more checks
			string pexExt = Path.GetExtension(pex);
			if (!pexExt.Equals(FlasherProXLConstants.PexFileExtension, StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException($"Invalid extra config file extension. Expected: '{FlasherProXLConstants.PexFileExtension}'; Actual: '{pexExt}'."); }
		}
		
		protected static string GetAbsolutePath(string filepath, string? intermediateDirectory = null)
		{
			if (string.IsNullOrWhiteSpace(filepath)) { throw new ArgumentException($"'{nameof(filepath)}' cannot be null or whitespace.", nameof(filepath)); }
			
			// Settings are loaded again on each call, so the base folder is whatever Load returns
			// at that moment, not the instance's Settings property.
			FlasherProXLSettings settings = FlasherProXLSettings.Load();
			string baseDir = settings.FlasherFolderName;
			
			// With no intermediate folder the result is baseDir/filepath; otherwise it is
			// baseDir/intermediate/filepath.
			if (string.IsNullOrEmpty(intermediateDirectory)) { return Path.Combine(baseDir, filepath); }
			
			return Path.Combine(baseDir, intermediateDirectory, filepath);
		}
		
		
		
		public FlasherModelInputBase(ITEModelDataProvider modelDataProvider)
		{
			if (modelDataProvider is null) { throw new ArgumentNullException(nameof(modelDataProvider)); }
			
			// A null current model fails here, so ModelName and the subclasses can count on Model
			// being set.
			ITEReadableModel model = modelDataProvider.GetCurrentModel();
			if (model is null) { throw new InvalidOperationException("Current model is null."); }
			
			_model = model;
			_modelDataProvider = modelDataProvider;
			Settings = FlasherProXLSettings.Load();
		}
		
		
		public void Initialize()
		{
			string fileName;
			
			// Set filename
			Log.Debug("FlasherProXL filename extraction regex: {Regex}", Settings.FilenameRegex);
			// FileName must be set first, because the subclasses' path methods read it through the
			// property.
			FileName = fileName = GetFlasherFileName();
			SelectFilename = GetAbsolutePath(fileName);

			
			
			// Get source files (configuration, data flash, and extra files, if applicable)
			{
				var flashFiles = GetSourcePaths();
				
				// Assert source files set
				VerifyFilepathSet(flashFiles);
				
				SourceConfigFile = flashFiles.ConfigFilepath;
				SourceDataFile = flashFiles.DataFilepath;
				SourcePexFile = flashFiles.PexFilepath;
				
				// Set property for Pex availability (i.e., Pex file path reported to the service exists)
				HasPexFile = !string.IsNullOrEmpty(SourcePexFile);
			}

			// This step runs last because the overrides read HasPexFile and SourcePexFile to
			// decide whether to produce extra-file paths.
			GetFlasherPaths(out string flashConfigFile, out string flasherDataFile, out string? flasherPexFile, out string? flasherPexDir);
			FlasherConfigFile = flashConfigFile;
			FlasherDataFile = flasherDataFile;
			FlasherPexFile = flasherPexFile;
			FlasherPexDir = flasherPexDir;
		}
	}
