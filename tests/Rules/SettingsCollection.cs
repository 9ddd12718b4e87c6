using IDEA.Settings.Manager;
using Xunit;

namespace SeggerManager.UnitTests.Rules;

/// <summary>
/// SettingsManager.Instance is process-wide, so the classes that initialize it run alone, after
/// the parallel classes.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class SettingsCollection
{
    public const string Name = "Station settings";

    /// <summary>Writes the settings JSON to a temp file and initializes the settings from it.</summary>
    public static void Use(string json)
    {
        string path = Path.Combine(Path.GetTempPath(), $"rules-settings-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        try { SettingsManager.Instance.Initialize(path); }
        finally { File.Delete(path); }
    }
}
