/*
 * Describes a FlasherProXL debugger as an editable hardware descriptor with two extra settings,
 * communication logging and a serial number, stored under fixed keys. A new descriptor takes these
 * values directly. One rebuilt from serialized data gets them when UpdateEditableData reads the
 * keys back. UpdateSerializableData writes them under the same keys, so the two methods must keep
 * using matching keys.
 */
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using IDEA.Settings.Serialization;
using Newtonsoft.Json;

namespace SeggerManager.Models;

[JsonConverter(typeof(JsonAdvConverter))]
public class SeggerFlashDescriptor : EditableHardwareDescriptorBase<IConnectionDescriptor>
{
    private const string _logCommunicationKey = "logComm";
    private const string _serialNumberKey = "serialNumber";
    private const bool _logCommunicationDefaultValue = false;
    private const string _serialNumberDefaultValue = "";

    public bool LogCommunication { get; set; }

    public string SerialNumber { get; set; }

    public SeggerFlashDescriptor(bool logCommunication, string serialNumber, IConnectionDescriptor connection) : base(HardwareDeviceType.FlasherProXLDebugger)
    {
        Connection   = connection;
        LogCommunication = logCommunication;
        SerialNumber = serialNumber;
    }

    public SeggerFlashDescriptor(IHardwareSerializableDescriptor basedOn) : base(basedOn)
    {

    }

    public override void UpdateEditableData()
    {
        base.UpdateEditableData();
        // A missing key falls back to logging off and an empty serial number.
        LogCommunication = GetDataValueOrDefault(_logCommunicationKey, _logCommunicationDefaultValue);
        SerialNumber     = GetDataValueOrDefault(_serialNumberKey, _serialNumberDefaultValue);
    }

    public override void UpdateSerializableData()
    {
        base.UpdateSerializableData();
        SetDataValue(_logCommunicationKey, LogCommunication);
        SetDataValue(_serialNumberKey, SerialNumber);
    }
}
