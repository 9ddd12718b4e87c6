/*
 * Holds the settings for the "jLinkPro" node: five strings for SRecordExePath, a driver .inf path,
 * its SHA-256 text, an OpenOCD executable path and a scripts path. Load passes the old name
 * "seggerJLink" and the current name to DeviceSettingsValidation.RejectLegacyNode before reading
 * the node from the SettingsManager singleton.
 */
using IDEA.MVVM;
using IDEA.Settings;
using IDEA.Settings.Attributes;
using IDEA.Settings.Manager;
using Newtonsoft.Json;

namespace SeggerManager.Settings
{
    [JsonConverter(typeof(IDEA.Settings.Serialization.JsonAdvConverter))]
    public record JLinkProSettings : BindableRecordBase
    {
        public const string NodeName = "jLinkPro";
        private const string LegacyNodeName = "seggerJLink";

        public static JLinkProSettings Load()
        {
            DeviceSettingsValidation.RejectLegacyNode(LegacyNodeName, NodeName);
            return SettingsManager.Instance.GetNode<JLinkProSettings>(NodeName);
        }

        private string _sRecordExePath;

        [JsonDefaultValue("", false)]
        public string SRecordExePath
        {
            get => _sRecordExePath;
            set => this.SetProperty(ref _sRecordExePath, value);
        }

        private string _driverInfPath;

        [JsonDefaultValue("", false)]
        public string DriverInfPath
        {
            get => _driverInfPath;
            set => this.SetProperty(ref _driverInfPath, value);
        }

        private string _driverInfSha256;

        [JsonDefaultValue("", false)]
        public string DriverInfSha256
        {
            get => _driverInfSha256;
            set => this.SetProperty(ref _driverInfSha256, value);
        }

        private string _openOcdExePath;

        [JsonDefaultValue("", false)]
        public string OpenOcdExePath
        {
            get => _openOcdExePath;
            set => this.SetProperty(ref _openOcdExePath, value);
        }

        private string _scriptsPath;

        [JsonDefaultValue("", false)]
        public string ScriptsPath
        {
            get => _scriptsPath;
            set => this.SetProperty(ref _scriptsPath, value);
        }

        /// <summary>
        /// Assigns the backing fields directly rather than the properties, so construction makes no
        /// SetProperty calls. Every string starts as "" rather than null, the same empty value that
        /// each property's JsonDefaultValue attribute is given.
        /// </summary>
        public JLinkProSettings()
        {
            _sRecordExePath = "";
            _driverInfPath = "";
            _driverInfSha256 = "";
            _openOcdExePath = "";
            _scriptsPath = "";
        }
    }
}
