namespace SeggerManager.Services.Enums;

/// <summary>
/// Specifies the kinds of flash model supported by the Segger Manager service.
/// </summary>
public enum FlashModelType
{
	/// <summary>
	/// Security models are handled apart from the Default model.
	/// </summary>
	Security,
	Default
}
