/*
 * Holds source configuration, data and optional extra file paths.
 */
namespace SeggerManager.Services.Models;


	public record FlashModelFileData(string ConfigFilepath, string DataFilepath, string? PexFilepath) { }
