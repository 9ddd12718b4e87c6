/*
 * Holds the settings for the "flasherProXL" node as a serializable record: a filename pattern, a
 * verification-skip flag, a folder name, two paths and two timeouts. Load passes the old node name
 * "seggerFlash" and the current name to DeviceSettingsValidation.RejectLegacyNode, then asks the
 * SettingsManager singleton for the node. Each property writes its backing field through
 * SetProperty. Each non-empty default is a constant that both its JsonDefaultValue attribute and
 * the constructors use, so they stay in step.
 */
using IDEA.MVVM;
using IDEA.Settings;
using IDEA.Settings.Attributes;
using IDEA.Settings.Manager;
using Newtonsoft.Json;

namespace SeggerManager.Settings
{
    [JsonConverter(typeof(IDEA.Settings.Serialization.JsonAdvConverter))]
    public record FlasherProXLSettings : BindableRecordBase
    {
        public const string NodeName = "flasherProXL";
        private const string LegacyNodeName = "seggerFlash";

        /// <summary>
        /// The legacy check runs first, so the node is only read once that call has returned.
        /// </summary>
        public static FlasherProXLSettings Load()
        {
            DeviceSettingsValidation.RejectLegacyNode(LegacyNodeName, NodeName);
            return SettingsManager.Instance.GetNode<FlasherProXLSettings>(NodeName);
        }

        private string _filenameRegex;
        /// <summary>
        /// Matches one to seven word characters (letters, digits, underscore) at the end of the
        /// string; with no start anchor, "board_fw" matches on its last seven characters,
        /// "oard_fw".
        /// </summary>
        private const string _fileNameRegexDefaultValue = @"(\w){1,7}$";

        [JsonDefaultValue(_fileNameRegexDefaultValue, false)]
        public string? FilenameRegex
        {
            get => _filenameRegex;
            set => this.SetProperty(ref _filenameRegex, value);
        }

                private bool _skipVerificationPerRun;
                private const bool _skipVerificationPerRunDefaultValue = false;

                [JsonDefaultValue(_skipVerificationPerRunDefaultValue, false)]
                public bool SkipVerificationPerRun
                {
                    get => _skipVerificationPerRun;
                    set => this.SetProperty(ref _skipVerificationPerRun, value);
                }

                private string? _flashFilesFolderName;
                private const string _flashFilesFolderNameDefaultValue = @"IDEA";

                [JsonDefaultValue(_flashFilesFolderNameDefaultValue, false)]
                public string? FlasherFolderName
                {
                    get => _flashFilesFolderName;
                    set => this.SetProperty(ref _flashFilesFolderName, value);
                }

                private string _jFlashExePath;
                private const string _jFlashExePathDefaultValue = @"C:\Program Files\SEGGER\Flasher\JFlash.exe";

                [JsonDefaultValue(_jFlashExePathDefaultValue, false)]
                public string JFlashExePath
                {
                    get => _jFlashExePath;
                    set => this.SetProperty(ref _jFlashExePath, value);
                }

                private string _jFlashProjectPath;

                [JsonDefaultValue("", false)]
                public string JFlashProjectPath
                {
                    get => _jFlashProjectPath;
                    set => this.SetProperty(ref _jFlashProjectPath, value);
                }

                /// <summary>
                /// In seconds; default 20.
                /// </summary>
                private int _initialConnectionTimeoutInSec;
                private const int _initialConnectionTimeoutValue = 20;

                [JsonDefaultValue(_initialConnectionTimeoutValue, false)]
                public int InitialConnectionTimeoutInSec
                {
                    get => _initialConnectionTimeoutInSec;
                    set => this.SetProperty(ref _initialConnectionTimeoutInSec, value);
                }

                /// <summary>
                /// In milliseconds, unlike the initial timeout above: the default 2000 is 2 s.
                /// </summary>
                private int _reconnectionTimeoutMs;
                private const int _reconnectionTimeoutMsValue = 2000;

                [JsonDefaultValue(_reconnectionTimeoutMsValue, false)]
                public int ReconnectionTimeoutMs
                {
                    get => _reconnectionTimeoutMs;
                    set => this.SetProperty(ref _reconnectionTimeoutMs, value);
                }

        /// <summary>
        /// A null or empty filenameRegex or folderName falls back to its default constant, so ("",
        /// true, null) gives FilenameRegex "(\w){1,7}$", SkipVerificationPerRun true and
        /// FlasherFolderName "IDEA".
        /// </summary>
        public FlasherProXLSettings(string? filenameRegex, bool skipVerificationPerRun, string? folderName)
        {
            SkipVerificationPerRun = skipVerificationPerRun;
            FilenameRegex = string.IsNullOrEmpty(filenameRegex) ? _fileNameRegexDefaultValue : filenameRegex;
            FlasherFolderName = string.IsNullOrEmpty(folderName) ? _flashFilesFolderNameDefaultValue : folderName;
        }

        /// <summary>
        /// Sets only the same three properties, to their defaults; JFlashExePath, JFlashProjectPath
        /// and both timeouts keep null and 0 until assigned.
        /// </summary>
        public FlasherProXLSettings()
        {
            SkipVerificationPerRun = _skipVerificationPerRunDefaultValue;
            FilenameRegex = _fileNameRegexDefaultValue;
            FlasherFolderName = _flashFilesFolderNameDefaultValue;
        }
    }
}
