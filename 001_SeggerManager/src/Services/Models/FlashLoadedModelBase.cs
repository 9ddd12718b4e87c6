/*
 * Abstract base for a flashable model: it takes a snapshot of the provider's current model at
 * construction and exposes that model's Id and Name. Subclasses supply an uninitialized task
 * input, and GenerateFlasherTaskInput initializes it before returning it.
 */
using System;
using IDEA.CommonModels.Interfaces;
using SeggerManager.Services.Enums;
using SeggerManager.Services.Interfaces;


namespace SeggerManager.Services.Models;


	internal abstract class FlashLoadedModelBase
		:
		IFlashModel
	{
		 public int Id => TEModel.Id;
		 
		public string Name => TEModel.Name;
		 
		public ITEReadableModel TEModel { get; }
		
		public ITEModelDataProvider ModelProvider { get; }
		
		
		abstract public FlashModelType Type { get; }
		
		
		public FlashLoadedModelBase(ITEModelDataProvider teModelProvider)
		{
			if (teModelProvider is null) { throw new ArgumentNullException(nameof(teModelProvider)); }
			
			ModelProvider = teModelProvider;
			// Id and Name read this snapshot, so a later change of model in the provider does not
			// show up here.
			TEModel = teModelProvider.GetCurrentModel();
		}
		
		abstract protected IFlasherTasksInput GetUnitializedTasksInput();
		
		public IFlasherTasksInput GenerateFlasherTaskInput()
		{
			IFlasherTasksInput tasksInput = GetUnitializedTasksInput();
			tasksInput.Initialize();
			
			return tasksInput;
		}
	}
