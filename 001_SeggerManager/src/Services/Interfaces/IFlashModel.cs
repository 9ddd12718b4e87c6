using System;
using SeggerManager.Services.Enums;

namespace SeggerManager.Services.Interfaces;

/// <summary>
/// Interface for a flash model.
/// </summary>
internal interface IFlashModel
{
	/// <summary>
	/// Gets the name of the model.
	/// </summary>
	string Name { get; }

	/// <summary>
	/// Gets the ID of the model.
	/// </summary>
	int Id { get; }

	/// <summary>
	/// Gets the type of the flash model.
	/// </summary>
	FlashModelType Type { get; }

	/// <summary>
	/// Generates the flash task input.
	/// </summary>
	IFlasherTasksInput GenerateFlasherTaskInput();
}
