/*
 * Checks settings loading and the flasher and J-Link descriptors in their station JSON. Settings
 * tests set the JSON with SettingsCollection.Use and load each section. Descriptor tests convert a
 * stored object to a descriptor and back. Others merge one bad change into a valid J-Link object
 * and expect validation to name the parameter.
 */
using IDEA.Hardware.Descriptors;
using Newtonsoft.Json.Linq;
using SeggerManager.Models;
using SeggerManager.Settings;
using Xunit;

namespace SeggerManager.UnitTests.Rules;

[Collection(SettingsCollection.Name)]
public class SettingsAndDescriptorTests
{
    [Fact]
    public void Load_ReadsGivenValuesAndDefaultsTheRest()
    {
        // Only the regex and reconnection timeout are given for the flasher, and one path for
        // J-Link; the other checked values come from defaults.
        SettingsCollection.Use("""{"flasherProXL":{"filenameRegex":"(\\d){1,4}$","reconnectionTimeoutMs":500},"jLinkPro":{"sRecordExePath":"/usr/bin/srec_cat"}}""");

        var flasher = FlasherProXLSettings.Load();
        var jLink = JLinkProSettings.Load();

        // Defaults seen here: initial timeout 20, folder IDEA, verification not skipped, and empty
        // J-Link paths.
        Assert.Equal((@"(\d){1,4}$", 500, 20, "IDEA", false), (flasher.FilenameRegex, flasher.ReconnectionTimeoutMs, flasher.InitialConnectionTimeoutInSec, flasher.FlasherFolderName, flasher.SkipVerificationPerRun));
        Assert.Equal(("/usr/bin/srec_cat", "", ""), (jLink.SRecordExePath, jLink.DriverInfPath, jLink.OpenOcdExePath));
    }

    [Theory]
    [InlineData("seggerFlash", true)]
    [InlineData("SeggerFlash", true)]
    [InlineData("seggerJLink", false)]
    [InlineData("SeggerJLink", false)]
    public void Load_RefusesLegacyNodeEvenBesideTheNewOne(string legacyNode, bool flasher)
    {
        // The triple-dollar raw string keeps single braces as literal JSON, while {{{legacyNode}}}
        // inserts the node name.
        SettingsCollection.Use($$$"""{"flasherProXL":{},"jLinkPro":{},"{{{legacyNode}}}":{}}""");

        // A legacy node fails the loader of its own section even when the new node is present.
        var error = Assert.Throws<InvalidOperationException>(() => flasher ? FlasherProXLSettings.Load() : (object)JLinkProSettings.Load());
        // The message quotes the node with its first letter lower-cased, so SeggerFlash and
        // seggerFlash give the same text.
        Assert.Contains($"'{legacyNode[..1].ToLowerInvariant()}{legacyNode[1..]}'", error.Message);
    }

    [Theory]
    [InlineData(typeof(FlasherProXLDescriptor), """{"deviceType":"FlasherProXL","name":"F1","enabled":true,"nests":[0,1],"data":{"logComm":true,"serialNumber":"801000123"},"connection":"TCP:127.0.0.60:23"}""")]
    [InlineData(typeof(SeggerFlashDescriptor), """{"deviceType":"FlasherProXLDebugger","name":"F2","enabled":false,"nests":[2],"data":{"logComm":false,"serialNumber":"7"},"connection":"RS232:/tmp/rules-pty:115200"}""")]
    [InlineData(typeof(SeggerJLinkDescriptor), """{"deviceType":"SeggerJLinkPRO","name":"J1","enabled":true,"nests":[0],"data":{"serialNumber":"123456","targetConfiguration":"CYT4BF","targetInterface":"jtag","interfaceSpeedKhz":4000,"replaceUsbDriver":true,"usbInstanceId":"USB\\VID_1366&PID_1020\\123456"}}""")]
    public void Descriptor_RoundTripsThroughTheStationJson(Type descriptorType, string json)
    {
        var stored = JObject.Parse(json);

        var descriptor = HardwareDescriptors.FromJson(descriptorType, stored);

        // DeepEquals on the whole object means writing back must keep every field, such as enabled
        // false, and add none; the J-Link row has neither enabled nor connection.
        Assert.True(JToken.DeepEquals(stored, HardwareDescriptors.ToJson(descriptor)), HardwareDescriptors.ToJson(descriptor).ToString());
    }

    [Theory]
    [InlineData("""{"deviceType":"FlasherProXL"}""", "DeviceType")]
    [InlineData("""{"connection":"TCP:127.0.0.60:23"}""", null)]
    [InlineData("""{"data":{"serialNumber":" "}}""", "SerialNumber")]
    [InlineData("""{"data":{"serialNumber":"12A456"}}""", "SerialNumber")]
    [InlineData("""{"data":{"targetConfiguration":""}}""", "TargetConfiguration")]
    [InlineData("""{"data":{"targetInterface":"uart"}}""", "TargetInterface")]
    [InlineData("""{"data":{"targetInterface":null}}""", "TargetInterface")]
    [InlineData("""{"data":{"interfaceSpeedKhz":0}}""", "InterfaceSpeedKhz")]
    [InlineData("""{"data":{"replaceUsbDriver":true}}""", "UsbInstanceId")]
    [InlineData("""{"data":{"usbInstanceId":"USB\\VID_1366&PID_1020\\654321"}}""", "UsbInstanceId")]
    [InlineData("""{"data":{"usbInstanceId":"USB\\VID_1366&PID_1020&MI_00\\123456"}}""", "UsbInstanceId")]
    public void JLinkDescriptor_ValidateRejects(string change, string? parameter)
    {
        // Each row breaks one thing: the device type, an added connection (whose error names no
        // parameter), a blank or non-digit serial, the target or interface, speed 0, or
        // replaceUsbDriver without an instance id. The rest give an instance id for another serial
        // or an interface node.
        var json = JObject.Parse("""{"deviceType":"SeggerJLinkPRO","name":"J1","data":{"serialNumber":"123456","targetConfiguration":"CYT4BF","interfaceSpeedKhz":4000}}""");
        // MergeNullValueHandling.Merge lets a null in the change overwrite the base value instead
        // of being skipped, which the null targetInterface row needs.
        json.Merge(JObject.Parse(change), new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge });

        var error = Assert.ThrowsAny<ArgumentException>(() => HardwareDescriptors.FromJson<SeggerJLinkDescriptor>(json));
        // ParamName is compared exactly, so a null expected value requires an exception without a
        // parameter name.
        Assert.Equal(parameter, error.ParamName);
    }
}
