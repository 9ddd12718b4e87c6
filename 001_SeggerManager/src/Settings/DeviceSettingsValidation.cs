using IDEA.Settings.Manager;
using Newtonsoft.Json.Linq;

namespace SeggerManager.Settings;

/// <summary>
/// Centralized device-settings validation so legacy schema names are never silently reinterpreted.
/// </summary>
internal static class DeviceSettingsValidation
{
    /// <summary>Reject legacy node names before any service or tool I/O.</summary>
    internal static void RejectLegacyNode(string legacyName, string nodeName)
    {
        var settings = SettingsManager.Instance;
        if (!settings.IsInitialized)
        {
            throw new InvalidOperationException("Initialize IDEA application settings before loading device settings.");
        }
        // Both the given spelling and the one with an upper-case first letter are checked.
        // legacyName must be non-empty, or indexing it throws.
        string capitalized = char.ToUpperInvariant(legacyName[0]) + legacyName[1..];
        if (settings.GetNodeOrDefault<JToken>(legacyName, null) == null &&
            settings.GetNodeOrDefault<JToken>(capitalized, null) == null)
        {
            return;
        }
        // The presence of either legacy node throws, even when the new node also exists, so values
        // are never picked silently.
        throw new InvalidOperationException(
            $"Rename legacy settings node '{legacyName}' to '{nodeName}' before device I/O. If both nodes exist, resolve their values explicitly and remove the legacy node; no values are migrated automatically.");
    }
}
