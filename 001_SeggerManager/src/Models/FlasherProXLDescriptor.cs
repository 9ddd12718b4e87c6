using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using IDEA.Settings.Serialization;
using Newtonsoft.Json;

namespace SeggerManager.Models;

/// <summary>
/// Serialized through the custom converter, which works on the key/value data bag, so typed
/// properties must be synced with the Update methods below.
/// </summary>
[JsonConverter(typeof(JsonAdvConverter))]
public class FlasherProXLDescriptor : EditableHardwareDescriptorBase<IConnectionDescriptor>
{
    /// <summary>
    /// Data-bag keys; renaming them orphans values already stored under the old names.
    /// </summary>
    private const string _logCommunicationKey = "logComm";
    private const string _serialNumberKey = "serialNumber";
    private const bool _logCommunicationDefaultValue = false;
    private const string _serialNumberDefaultValue = "";

    /// <summary>
    /// If True then all the communication messages will be logged.
    /// </summary>
    public bool LogCommunication { get; set; }
    
    /// <summary>
    /// Serial number of the device. If left null, then the communication is assumed to target a FlasherProXL
    /// that with unknown serial number. In order to catch the serial number of the FlasherProXL, then an ERASE_CHIP command
    /// should be executed so the responses may contain the serial number identity information.
    /// </summary>
    public string? SerialNumber { get; set; }

    /// <summary>
    /// Default constructor for class <see cref="FlasherProXLDescriptor"/>.
    /// </summary>
    /// <param name="logCommunication">If True, all the communication is logged to the app log file.</param>
    /// <param name="serialNumber">Serial number of the FlasherProXL device of which configuration will be updated. Can be null.</param>
    /// <param name="connection">Connection descriptor.</param>
    public FlasherProXLDescriptor(bool logCommunication, string? serialNumber, IConnectionDescriptor connection) 
        : base(HardwareDeviceType.FlasherProXL)
    {
        // Connection goes to the base descriptor; this type never checks it, unlike the J-Link
        // descriptor.
        Connection = connection;
        LogCommunication = logCommunication;
        SerialNumber = serialNumber;
    }

    /// <summary>
    /// Properties stay at their defaults until UpdateEditableData copies them out of the stored
    /// data.
    /// </summary>
    public FlasherProXLDescriptor(IHardwareSerializableDescriptor basedOn) : base(basedOn)
    {
    }

    public override void UpdateEditableData()
    {
        base.UpdateEditableData();

        LogCommunication = GetDataValueOrDefault<bool>(_logCommunicationKey, _logCommunicationDefaultValue);
        // A missing key yields an empty string, not null, so after a reload the unknown-serial
        // case reads as "".
        SerialNumber = GetDataValueOrDefault<string>(_serialNumberKey, _serialNumberDefaultValue);
    }

    public override void UpdateSerializableData()
    {
        base.UpdateSerializableData();

        SetDataValue(_logCommunicationKey, LogCommunication);
        // Writes SerialNumber even when null, so the stored value may be null rather than the
        // empty default.
        SetDataValue(_serialNumberKey, SerialNumber);
    }
}
