/*
 * A flash model of the Security type whose task input takes its file paths from the supplied file
 * data, and which passes the same provider on to that input.
 */
using SeggerManager.Services.Enums;
using SeggerManager.Services.Interfaces;
using System;
using IDEA.CommonModels.Interfaces;


namespace SeggerManager.Services.Models;


	internal class FlashSecurityModel : FlashLoadedModelBase
	{
		public override FlashModelType Type => FlashModelType.Security;
		
		public FlashModelFileData SecurityFileData { get; }
		
		
		public FlashSecurityModel(ITEModelDataProvider teModelProvider, FlashModelFileData securityFileData) : base(teModelProvider)
		{
			if (securityFileData is null) { throw new ArgumentNullException(nameof(securityFileData)); }
			SecurityFileData = securityFileData;
		}
		
		
		/// <summary>
		/// Each call creates a new input, and GenerateFlasherTaskInput in the base class then
		/// initializes it.
		/// </summary>
		protected override IFlasherTasksInput GetUnitializedTasksInput() => new FlasherSecurityModelInput(ModelProvider, SecurityFileData);
	}
