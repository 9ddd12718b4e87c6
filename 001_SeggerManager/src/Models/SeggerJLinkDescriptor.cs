using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using IDEA.Settings.Serialization;
using Newtonsoft.Json;
using SeggerManager.Helpers;

namespace SeggerManager.Models;

/// <summary>
/// Same data-bag serialization; Validate runs on both load and save, so invalid stored data fails
/// either way.
/// </summary>
[JsonConverter(typeof(JsonAdvConverter))]
public class SeggerJLinkDescriptor : EditableHardwareDescriptorBase<IConnectionDescriptor>
{
    public const string SwdInterface = "swd";
    public const string JtagInterface = "jtag";

    private const string _serialNumberKey = "serialNumber";
    private const string _targetConfigurationKey = "targetConfiguration";
    private const string _targetInterfaceKey = "targetInterface";
    private const string _interfaceSpeedKhzKey = "interfaceSpeedKhz";

    /// <summary>
    /// Serial number highlighted on the J-Link PRO label. Automatic selection requires an exact match.
    /// </summary>
    public string SerialNumber { get; set; }

    /// <summary>
    /// SEGGER target-device name, for example nRF52810_xxAA.
    /// </summary>
    public string TargetConfiguration { get; set; }

    /// <summary>
    /// J-Link target interface, either swd or jtag.
    /// </summary>
    public string TargetInterface { get; set; }

    /// <summary>
    /// J-Link clock in kHz. Must be greater than zero for programmer operations.
    /// </summary>
    public int InterfaceSpeedKhz { get; set; }

    /// <summary>
    /// Admin-configurable; replaces only the selected non-composite VID_1366/PID_1020 instance.
    /// </summary>
    public bool ReplaceUsbDriver { get; set; }

    /// <summary>
    /// The non-XML J-Link INF binds by VID/PID, so this value selects one physical instance.
    /// </summary>
    public string UsbInstanceId { get; set; } = "";

    /// <summary>
    /// The interface always starts as swd; change TargetInterface afterwards and serialize to keep
    /// jtag.
    /// </summary>
    public SeggerJLinkDescriptor(string serialNumber, string targetConfiguration, int interfaceSpeedKhz) 
        : base(HardwareDeviceType.SeggerJLinkPRO)
    {
        SerialNumber = serialNumber;
        TargetConfiguration = targetConfiguration;
        TargetInterface = SwdInterface;
        InterfaceSpeedKhz = interfaceSpeedKhz;
        Validate();
    }

    /// <summary>
    /// The base copies the stored data; call UpdateEditableData before reading the typed
    /// properties.
    /// </summary>
    public SeggerJLinkDescriptor(IHardwareSerializableDescriptor basedOn) : base(basedOn ?? throw new ArgumentNullException(nameof(basedOn)))
    {}

    /// <inheritdoc/>
    public override void UpdateEditableData()
    {
        SerialNumber = GetDataValueOrDefault<string>(_serialNumberKey, "");
        TargetConfiguration = GetDataValueOrDefault<string>(_targetConfigurationKey, "");
        // With the key present but its value null, the default is null too, so Validate rejects it
        // instead of quietly falling back to swd. Only a missing key means swd.
        var defaultInterface = Data.ContainsKey(_targetInterfaceKey) ? null : SwdInterface;
        TargetInterface = GetDataValueOrDefault<string>(_targetInterfaceKey, defaultInterface);
        // A missing speed gives zero, which Validate rejects, so a stored descriptor must carry a
        // positive speed.
        InterfaceSpeedKhz = GetDataValueOrDefault<int>(_interfaceSpeedKhzKey);
        // These two keys are string literals, not constants; keep them identical in the save path.
        ReplaceUsbDriver = GetDataValueOrDefault<bool>("replaceUsbDriver");
        UsbInstanceId = GetDataValueOrDefault<string>("usbInstanceId", "");
        Validate();
    }

    /// <inheritdoc/>
    public override void UpdateSerializableData()
    {
        // Validation happens before any write, so a failing descriptor leaves the stored data
        // unchanged.
        Validate();
        SetDataValue(_serialNumberKey, SerialNumber);
        SetDataValue(_targetConfigurationKey, TargetConfiguration);
        SetDataValue(_targetInterfaceKey, TargetInterface);
        SetDataValue(_interfaceSpeedKhzKey, InterfaceSpeedKhz);
        SetDataValue("replaceUsbDriver", ReplaceUsbDriver);
        SetDataValue("usbInstanceId", UsbInstanceId);
    }
    
    /// <summary>
    /// Checks run in order and throw on the first failure; the serial checks must come before
    /// MatchesSerial uses SerialNumber.
    /// </summary>
    public void Validate()
    {
        // Count-1601, only this device type is permitted
        if (DeviceType != HardwareDeviceType.SeggerJLinkPRO)
            throw new ArgumentException("The descriptor must identify a J-Link PRO.", nameof(DeviceType));

        // Count-1601, J-Link uses USB with serial number
        if (!string.IsNullOrWhiteSpace(ConnectionStr) || Connection != null)
            throw new ArgumentException("J-Link USB access uses the probe serial number, without an IDEA transport connection.");

        // Count-1601, serial number and target configuration is required
        ArgumentException.ThrowIfNullOrWhiteSpace(SerialNumber);
        // These throw for null as well as whitespace, which guarantees SerialNumber is non-null
        // for the digit check below.
        ArgumentException.ThrowIfNullOrWhiteSpace(TargetConfiguration);
        // Only ASCII 0-9 pass; letters, signs and non-ASCII digits are rejected.
        if (!SerialNumber.All(char.IsAsciiDigit))
            throw new ArgumentException("J-Link USB selection requires a numeric probe serial number.", nameof(SerialNumber));

        // Count-1601, only swd or jtag are permitted
        if (TargetInterface != SwdInterface && TargetInterface != JtagInterface)
            throw new ArgumentException("The J-Link target interface must be swd or jtag.", nameof(TargetInterface));

        // Count-1601, speed must be positive
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(InterfaceSpeedKhz);

        // Count-1601, driver replacement requires a USB instance ID
        if (UsbInstanceId is null)
            throw new ArgumentNullException(nameof(UsbInstanceId));
        // An empty instance ID is allowed only while ReplaceUsbDriver is false.
        if (ReplaceUsbDriver && string.IsNullOrWhiteSpace(UsbInstanceId))
            throw new ArgumentException("Driver replacement requires an explicit USB instance ID.", nameof(UsbInstanceId));
        // A non-empty ID is always checked against the serial, even with driver replacement off.
        if (UsbInstanceId.Length > 0 && !JLinkUsbDriver.MatchesSerial(UsbInstanceId, SerialNumber))
            throw new ArgumentException("USB identity must be the non-composite J-Link PRO VID_1366/PID_1020 instance matching the configured serial.", nameof(UsbInstanceId));
    }
}
