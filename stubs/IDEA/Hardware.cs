// Stand-in for the station framework (IDEA.*), which cannot be had: hardware descriptors read from
// the station's hardware JSON, devices, and the device services that open and kill them.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;
using Newtonsoft.Json.Linq;

namespace IDEA.Hardware
{
    /// <summary>Holds the namespace that hardware helpers import.</summary>
    internal static class HardwareNamespace
    {
    }
}

namespace IDEA.Hardware.Descriptors
{
    /// <summary>A descriptor as stored in the station's hardware JSON.</summary>
    public class HardwareSerializableDescriptor : IHardwareSerializableDescriptor
    {
        public HardwareDeviceType DeviceType { get; set; }

        public string Name { get; set; } = "";

        public bool Enabled { get; set; } = true;

        public List<int> NestIndexes { get; set; } = [];

        public string? ConnectionStr { get; set; }

        public Dictionary<string, JToken?> Data { get; set; } = [];
    }

    /// <summary>
    /// Reads and writes descriptors as JSON objects:
    /// <c>{ "deviceType": "FlasherProXL", "name": "...", "enabled": true, "nests": [0, 1],
    /// "connection": "TCP:127.0.0.1:23", "data": { ... } }</c>. Only <c>deviceType</c> is required;
    /// <c>enabled</c> defaults to true.
    /// </summary>
    public static class HardwareDescriptors
    {
        public static TDescriptor FromJson<TDescriptor>(JObject json) where TDescriptor : IEditableHardwareDescriptor =>
            (TDescriptor)FromJson(typeof(TDescriptor), json);

        /// <summary>
        /// Builds the stored descriptor, passes it to the type's constructor taking an
        /// <see cref="IHardwareSerializableDescriptor"/>, then runs the type's UpdateEditableData.
        /// </summary>
        public static IEditableHardwareDescriptor FromJson(Type descriptorType, JObject json)
        {
            string deviceType = json.Value<string>("deviceType") ?? throw new FormatException("Hardware descriptor lacks 'deviceType'.");
            HardwareSerializableDescriptor stored = new()
            {
                DeviceType = Enum.Parse<HardwareDeviceType>(deviceType, true),
                Name = json.Value<string>("name") ?? "",
                Enabled = json.Value<bool?>("enabled") ?? true,
                NestIndexes = json["nests"]?.ToObject<List<int>>() ?? [],
                ConnectionStr = json.Value<string>("connection"),
                Data = json["data"] is JObject data ? data.Properties().ToDictionary(property => property.Name, property => (JToken?)property.Value.DeepClone()) : [],
            };

            IEditableHardwareDescriptor descriptor;
            try
            {
                descriptor = (IEditableHardwareDescriptor)Activator.CreateInstance(descriptorType, stored)!;
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Throw(exception.InnerException);
                throw;
            }

            descriptor.UpdateEditableData();
            return descriptor;
        }

        /// <summary>Runs the descriptor's UpdateSerializableData, then writes the stored form.</summary>
        public static JObject ToJson(IEditableHardwareDescriptor descriptor)
        {
            descriptor.UpdateSerializableData();
            JObject json = new()
            {
                ["deviceType"] = descriptor.DeviceType.ToString(),
                ["name"] = descriptor.Name,
                ["enabled"] = descriptor.Enabled,
                ["nests"] = new JArray(descriptor.NestIndexes),
                ["data"] = new JObject(descriptor.Data.Select(pair => new JProperty(pair.Key, pair.Value?.DeepClone()))),
            };
            if (!string.IsNullOrEmpty(descriptor.ConnectionStr))
            {
                json["connection"] = descriptor.ConnectionStr;
            }

            return json;
        }
    }

    /// <summary>
    /// A descriptor with typed properties; a derived type copies them from and to the
    /// <see cref="Data"/> bag in its UpdateEditableData and UpdateSerializableData.
    /// </summary>
    public abstract class EditableHardwareDescriptorBase<TConnection> : IEditableHardwareDescriptor
        where TConnection : class, IConnectionDescriptor
    {
        private TConnection? _connection;

        protected EditableHardwareDescriptorBase(HardwareDeviceType deviceType)
        {
            DeviceType = deviceType;
        }

        /// <summary>Copies the stored values; typed properties are filled by UpdateEditableData.</summary>
        protected EditableHardwareDescriptorBase(IHardwareSerializableDescriptor basedOn)
        {
            DeviceType = basedOn.DeviceType;
            Name = basedOn.Name;
            Enabled = basedOn.Enabled;
            NestIndexes = [.. basedOn.NestIndexes];
            ConnectionStr = basedOn.ConnectionStr;
            Data = basedOn.Data.ToDictionary(pair => pair.Key, pair => pair.Value?.DeepClone());
        }

        public HardwareDeviceType DeviceType { get; }

        public string Name { get; set; } = "";

        public bool Enabled { get; set; } = true;

        public List<int> NestIndexes { get; set; } = [];

        /// <summary>Setting it also sets <see cref="ConnectionStr"/> to its text form.</summary>
        public TConnection? Connection
        {
            get => _connection;
            set
            {
                _connection = value;
                ConnectionStr = value?.ToString();
            }
        }

        public IConnectionDescriptor? ConnectionObj => Connection;

        public string? ConnectionStr { get; set; }

        public Dictionary<string, JToken?> Data { get; } = [];

        /// <summary>The stored value converted to <typeparamref name="T"/>; a missing key or a null value gives <paramref name="defaultValue"/>.</summary>
        public T GetDataValueOrDefault<T>(string key, T defaultValue = default!)
        {
            if (!Data.TryGetValue(key, out JToken? token) || token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            return token.ToObject<T>()!;
        }

        public void SetDataValue(string key, object? value)
        {
            Data[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        /// <summary>Reads <see cref="Connection"/> from <see cref="ConnectionStr"/>.</summary>
        public virtual void UpdateEditableData()
        {
            IConnectionDescriptor? connection = ParseConnection(ConnectionStr);
            Connection = connection == null
                ? null
                : connection as TConnection ?? throw new FormatException($"Connection '{ConnectionStr}' is not a {typeof(TConnection).Name}.");
        }

        /// <summary>Writes <see cref="ConnectionStr"/> from <see cref="Connection"/>.</summary>
        public virtual void UpdateSerializableData()
        {
            ConnectionStr = Connection?.ToString();
        }

        /// <summary>Reads <c>TCP:address:port</c> or <c>RS232:port:baudrate</c>; blank text gives null.</summary>
        private static IConnectionDescriptor? ParseConnection(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            int kindEnd = text.IndexOf(':');
            int numberStart = text.LastIndexOf(':');
            if (kindEnd < 0 || numberStart <= kindEnd)
            {
                throw new FormatException($"Connection '{text}' is not 'TCP:address:port' or 'RS232:port:baudrate'.");
            }

            string kind = text[..kindEnd];
            string target = text[(kindEnd + 1)..numberStart];
            int number = int.Parse(text[(numberStart + 1)..], CultureInfo.InvariantCulture);
            return kind.ToUpperInvariant() switch
            {
                TcpConnectionDescriptor.Prefix => new TcpConnectionDescriptor(target, number),
                Rs232ConnectionDescriptor.Prefix => new Rs232ConnectionDescriptor(target, number),
                _ => throw new FormatException($"Connection kind '{kind}' is not '{TcpConnectionDescriptor.Prefix}' or '{Rs232ConnectionDescriptor.Prefix}'."),
            };
        }
    }
}

namespace IDEA.Hardware.Devices
{
    /// <summary>A device opened by a service; it serves the nests its descriptor names.</summary>
    public abstract class Device : INotifyPropertyChanged
    {
        private bool _isConnected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public abstract HardwareDeviceType DeviceType { get; }

        public string Name { get; set; } = "";

        /// <summary>Zero-based nests; set by the service from the descriptor when the device is opened.</summary>
        public List<int>? NestIndexes { get; set; }

        public virtual bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected == value)
                {
                    return;
                }

                _isConnected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected)));
            }
        }
    }

    public class DeviceOpenedEventArgs(Device device) : EventArgs
    {
        public Device Device { get; } = device;
    }

    public class DeviceErrorEventArgs(string message, Exception exception, Device? device = null) : EventArgs
    {
        public string Message { get; } = message;

        public Exception Exception { get; } = exception;

        public Device? Device { get; } = device;
    }
}

namespace IDEA.Hardware.Services
{
    /// <summary>A service owning the devices of one kind.</summary>
    public abstract class DeviceServiceBase
    {
        public abstract HardwareDeviceType DeviceType { get; }

        public abstract event EventHandler OnDeviceConnected;

        public abstract event EventHandler OnDeviceDisconnected;

        public abstract event EventHandler OnDeviceOpenError;

        public abstract event EventHandler OnDeviceCloseError;

        public abstract IEnumerable<Device> GetDeviceList();

        /// <summary>Opens a device for each descriptor of the service's descriptor type.</summary>
        public abstract void OpenAllDevices(IEnumerable<IEditableHardwareDescriptor> descriptors);

        public abstract void KillAllDevices();
    }

    public abstract class DeviceService<TDevice, TDescriptor> : DeviceServiceBase
        where TDevice : Device
        where TDescriptor : class, IEditableHardwareDescriptor
    {
        private readonly List<TDevice> _devices = [];

        /// <summary>The opened devices, in the order of their descriptors.</summary>
        public IReadOnlyList<TDevice> DevCollection => _devices;

        public int DevCount => _devices.Count;

        /// <summary>Opens one descriptor; a disabled descriptor is passed too, for the service to decide.</summary>
        protected abstract TDevice OpenDevice(TDescriptor descriptor);

        protected abstract void KillDevice(TDevice device);

        public override IEnumerable<Device> GetDeviceList() => _devices;

        public int GetIndexOf(TDevice device) => _devices.IndexOf(device);

        /// <summary>The first device serving the nest, or null.</summary>
        public TDevice? GetDeviceByNest(int nestIndex) => _devices.FirstOrDefault(device => device.NestIndexes?.Contains(nestIndex) == true);

        /// <summary>
        /// For each descriptor of type <typeparamref name="TDescriptor"/>: OpenDevice, the device's
        /// nests from the descriptor, OnDeviceAdded; then OnAllDevicesOpened. An exception from
        /// OpenDevice stops the opening and propagates.
        /// </summary>
        public override void OpenAllDevices(IEnumerable<IEditableHardwareDescriptor> descriptors)
        {
            foreach (TDescriptor descriptor in descriptors.OfType<TDescriptor>())
            {
                TDevice device = OpenDevice(descriptor);
                device.NestIndexes = [.. descriptor.NestIndexes];
                _devices.Add(device);
                OnDeviceAdded(device);
            }

            OnAllDevicesOpened();
        }

        /// <summary>
        /// OnKillingAllDevices, KillDevice for each device (a failure does not stop the others), the
        /// collection emptied, OnAllDevicesKilled; then the failures, if any, are thrown.
        /// </summary>
        public override void KillAllDevices()
        {
            OnKillingAllDevices();
            List<Exception> failures = [];
            foreach (TDevice device in _devices)
            {
                try
                {
                    KillDevice(device);
                }
                catch (Exception exception)
                {
                    failures.Add(exception);
                }
            }

            _devices.Clear();
            OnAllDevicesKilled();
            if (failures.Count > 0)
            {
                throw new AggregateException("Some devices could not be killed.", failures);
            }
        }

        public virtual void OnDeviceAdded(TDevice device)
        {
        }

        public virtual void OnAllDevicesOpened()
        {
        }

        public virtual void OnKillingAllDevices()
        {
        }

        public virtual void OnAllDevicesKilled()
        {
        }
    }
}
