// Stand-in for the station framework (IDEA.*), which cannot be had: the common models shared by
// the station's hardware, devices and test models.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace IDEA.CommonModels
{
    /// <summary>The kinds of hardware that descriptors, devices and services name.</summary>
    public enum HardwareDeviceType
    {
        FlasherProXL,
        FlasherProXLDebugger,
        SeggerFlashPro,
        SeggerFlashProgrammer,
        SeggerJLinkPRO,
        SeggerJLinkProbe,
        SEGGER_JLINK_DEVICE,
    }
}

namespace IDEA.CommonModels.Interfaces
{
    /// <summary>A model of the station's model table.</summary>
    public interface ITEReadableModel
    {
        int Id { get; }

        string Name { get; }
    }

    /// <summary>The current model and its parameter columns.</summary>
    public interface ITEModelDataProvider
    {
        ITEReadableModel? GetCurrentModel();

        /// <summary>The current model's value in the column; a column the table lacks throws.</summary>
        string? ReadModelParameters(string columnName);
    }

    /// <summary>How the station reaches a device; its text form is what descriptors store.</summary>
    public interface IConnectionDescriptor
    {
    }

    /// <summary>A hardware descriptor as stored: every value beside the fixed ones is in <see cref="Data"/>.</summary>
    public interface IHardwareSerializableDescriptor
    {
        HardwareDeviceType DeviceType { get; }

        string Name { get; }

        bool Enabled { get; }

        /// <summary>The zero-based nests the device serves.</summary>
        List<int> NestIndexes { get; }

        string? ConnectionStr { get; }

        Dictionary<string, JToken?> Data { get; }
    }

    /// <summary>A descriptor whose typed properties are copied from and to <see cref="IHardwareSerializableDescriptor.Data"/>.</summary>
    public interface IEditableHardwareDescriptor : IHardwareSerializableDescriptor
    {
        void UpdateEditableData();

        void UpdateSerializableData();
    }
}

namespace IDEA.CommonModels.Connection
{
    using IDEA.CommonModels.Interfaces;

    /// <summary>A serial port; text form <c>RS232:port:baudrate</c>.</summary>
    public class Rs232ConnectionDescriptor(string comPort, int baudrate) : IConnectionDescriptor
    {
        public const string Prefix = "RS232";

        public string COMPort { get; } = comPort;

        public int Baudrate { get; } = baudrate;

        public override string ToString() => $"{Prefix}:{COMPort}:{Baudrate.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>A TCP endpoint; text form <c>TCP:address:port</c>.</summary>
    public class TcpConnectionDescriptor(string ipAddress, int port) : IConnectionDescriptor
    {
        public const string Prefix = "TCP";

        public string IPAddress { get; } = ipAddress;

        public int Port { get; } = port;

        public override string ToString() => $"{Prefix}:{IPAddress}:{Port.ToString(CultureInfo.InvariantCulture)}";
    }
}
