// Stand-in for the station framework (IDEA.*), which cannot be had: the application settings
// (one JSON file of named nodes) and the JSON converter that gives absent properties their
// declared default.
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using IDEA.Settings.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IDEA.Settings
{
    /// <summary>Holds the namespace that setting types import.</summary>
    internal static class SettingsNamespace
    {
    }
}

namespace IDEA.Settings.Manager
{
    /// <summary>
    /// The application settings: a JSON object whose top-level properties are the nodes.
    /// </summary>
    public sealed class SettingsManager
    {
        public static SettingsManager Instance { get; } = new();

        private JObject? _root;

        private SettingsManager()
        {
        }

        public bool IsInitialized => _root != null;

        public string? SettingsFilePath { get; private set; }

        /// <summary>Reads the settings file; calling it again replaces the settings read before.</summary>
        public void Initialize(string settingsFilePath)
        {
            JObject root = JObject.Parse(File.ReadAllText(settingsFilePath));
            SettingsFilePath = Path.GetFullPath(settingsFilePath);
            _root = root;
        }

        /// <summary>Reads a node; a node the file lacks throws.</summary>
        public T GetNode<T>(string name)
        {
            JToken token = Root[name] ?? throw new KeyNotFoundException($"Settings node '{name}' not found in '{SettingsFilePath}'.");
            return Convert<T>(token);
        }

        /// <summary>Reads a node, or gives <paramref name="defaultValue"/> when the file lacks it. Names are case sensitive.</summary>
        public T GetNodeOrDefault<T>(string name, T defaultValue)
        {
            JToken? token = Root[name];
            return token == null ? defaultValue : Convert<T>(token);
        }

        private JObject Root => _root ?? throw new InvalidOperationException("Settings are not initialized.");

        private static T Convert<T>(JToken token) => token is T same ? same : token.ToObject<T>()!;
    }
}

namespace IDEA.Settings.Attributes
{
    /// <summary>
    /// The value a property takes when its JSON object lacks it. With <c>applyToNull</c> an explicit
    /// JSON null takes it as well.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class JsonDefaultValueAttribute(object value, bool applyToNull) : Attribute
    {
        public object Value { get; } = value;

        public bool ApplyToNull { get; } = applyToNull;
    }
}

namespace IDEA.Settings.Serialization
{
    /// <summary>
    /// Reads settings objects property by property (absent ones take their
    /// <see cref="JsonDefaultValueAttribute"/>), and hardware descriptors through their data bag.
    /// </summary>
    public class JsonAdvConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => true;

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            JObject json = JObject.Load(reader);
            if (typeof(IEditableHardwareDescriptor).IsAssignableFrom(objectType))
            {
                return HardwareDescriptors.FromJson(objectType, json);
            }

            object target = existingValue ?? Activator.CreateInstance(objectType)!;
            foreach (PropertyInfo property in WritableProperties(objectType))
            {
                JToken? token = json.GetValue(property.Name, StringComparison.OrdinalIgnoreCase);
                var defaultValue = property.GetCustomAttribute<JsonDefaultValueAttribute>();
                if (defaultValue != null && (token == null || (defaultValue.ApplyToNull && token.Type == JTokenType.Null)))
                {
                    token = defaultValue.Value == null ? JValue.CreateNull() : JToken.FromObject(defaultValue.Value);
                }

                if (token != null)
                {
                    property.SetValue(target, token.ToObject(property.PropertyType, serializer));
                }
            }

            return target;
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value is IEditableHardwareDescriptor descriptor)
            {
                HardwareDescriptors.ToJson(descriptor).WriteTo(writer);
                return;
            }

            writer.WriteStartObject();
            foreach (PropertyInfo property in WritableProperties(value!.GetType()))
            {
                writer.WritePropertyName(char.ToLowerInvariant(property.Name[0]) + property.Name[1..]);
                serializer.Serialize(writer, property.GetValue(value));
            }

            writer.WriteEndObject();
        }

        private static IEnumerable<PropertyInfo> WritableProperties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.GetIndexParameters().Length == 0 && property.GetMethod?.IsPublic == true && property.SetMethod?.IsPublic == true);
    }
}

namespace IDEA.MVVM
{
    /// <summary>A record that tells its listeners when one of its properties changes.</summary>
    public abstract record BindableRecordBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
