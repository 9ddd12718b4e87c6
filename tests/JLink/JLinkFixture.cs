using System.Security.Cryptography;
using System.Text;
using IDEA.Hardware.Descriptors;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.CoreBO.Services;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Models;
using JLinkUsbStandIn;
using Newtonsoft.Json.Linq;
using SeggerManager.Devices;
using SeggerManager.Models;
using SeggerManager.Services;
using SeggerManager.Tests;
using Xunit;

namespace SeggerManager.UnitTests.JLink;

/// <summary>
/// The station's files for the J-Link tests: settings with the jLinkPro node, the OpenOCD stand-in
/// and its scripts, the model's main and work HEX files, four binary backups and a driver INF.
/// </summary>
public sealed class JLinkFixture : IDisposable
{
    /// <summary>
    /// Each buffer is 16 ASCII bytes, the size of one full data record written by IntelHex.
    /// </summary>
    public static readonly byte[] MainData = Encoding.ASCII.GetBytes("MAIN-FIRMWARE-01");
    public static readonly byte[] WorkData = Encoding.ASCII.GetBytes("WORK-DATA-000001");

    public string Root { get; } = Directory.CreateTempSubdirectory("jlink-tests-").FullName;
    public string OpenOcdExe => Path.Combine(RepositoryPaths.BuildOutput("stubs/OpenOcd"), "openocd");
    public string SettingsPath => Path.Combine(Root, "settings.json");
    public string MainHex => Path.Combine(Root, "main.hex");
    public string WorkHex => Path.Combine(Root, "work.hex");
    public string[] Binaries { get; }

    public JLinkFixture()
    {
        File.WriteAllText(MainHex, IntelHex(0x10000000, MainData));
        File.WriteAllText(WorkHex, IntelHex(0x14000000, WorkData));
        // Each binary is filled with 0xFF and starts with MainData, so Job14 can count four
        // copies; main.bin has 6_488_064 bytes, which is 0x630000.
        Binaries = [.. new[] { ("main.bin", 6_488_064), ("work1.bin", 8192), ("work2.bin", 6144), ("work3.bin", 2048) }.Select(item =>
        {
            var data = Enumerable.Repeat((byte)0xFF, item.Item2).ToArray();
            MainData.CopyTo(data, 0);
            File.WriteAllBytes(Path.Combine(Root, item.Item1), data);
            return Path.Combine(Root, item.Item1);
        })];
        var inf = Path.Combine(Root, "jlink.inf");
        File.WriteAllText(inf, "[Version]\nProvider=libusbK\nDriverVer=3.1.0.0\n");
        File.WriteAllText(SettingsPath, new JObject
        {
            ["jLinkPro"] = new JObject
            {
                ["openOcdExePath"] = OpenOcdExe,
                ["scriptsPath"] = Path.Combine(RepositoryPaths.Root, "stubs/OpenOcd/scripts"),
                ["sRecordExePath"] = "/usr/bin/srec_cat",
                ["driverInfPath"] = inf,
                ["driverInfSha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(inf))),
            },
        }.ToString());
    }

    /// <summary>A fresh state folder for the target stand-in, which the tools started from now on use.</summary>
    public string NewTargetState()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, "state-" + Guid.NewGuid().ToString("N"))).FullName;
        // Environment variables are process-wide, so this switches the state for any tool started
        // later, not only for one station.
        Environment.SetEnvironmentVariable("OPENOCD_STANDIN_STATE", folder);
        return folder;
    }

    /// <summary>
    /// Writes one extended linear address record (type 4) with the upper 16 bits of the address,
    /// then data records of up to 16 bytes addressed by the low 16 bits, then an end record (type
    /// 1). For 0x10000000 the first record carries 10 00 and data starts at offset 0000. Because
    /// only one type-4 record is written, the data has to stay within one 64 KiB segment.
    /// </summary>
    public static string IntelHex(uint address, byte[] data)
    {
        var lines = new List<string> { Record(0, 4, [(byte)(address >> 24), (byte)(address >> 16)]) };
        for (int index = 0; index < data.Length; index += 16)
            lines.Add(Record((int)(address + index) & 0xFFFF, 0, data[index..Math.Min(index + 16, data.Length)]));
        lines.Add(Record(0, 1, []));
        return string.Join("\n", lines) + "\n";
    }

    private static string Record(int address, byte type, byte[] data)
    {
        byte[] record = [(byte)data.Length, (byte)(address >> 8), (byte)address, type, .. data];
        // The checksum is the two's complement of the byte sum mod 256: the end record 00 00 00 01
        // sums to 1, giving FF and ":00000001FF". A sum that is a multiple of 256 gives 256, which
        // the byte cast turns into 00.
        return ":" + Convert.ToHexString(record) + ((byte)(256 - record.Sum(value => value) % 256)).ToString("X2");
    }

    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>
/// One J-Link nest joined as the host joins it: settings, descriptor, the service over the USB
/// stand-in, the service provider, a model table and the two step packages.
/// </summary>
public sealed class JLinkStation : IDisposable
{
    /// <summary>
    /// One serial is used for the attached probe, the descriptor and the USB instance ID; Job15's
    /// target file carries it as well.
    /// </summary>
    public const string Serial = "5001";

    public StandInSeggerJLinkService Service { get; }
    public TestServiceProvider Provider { get; }
    public SeggerJLinkProbe Probe { get; }
    public JLinkTestMethods JLink { get; } = new() { Nest = 0 };
    public SeggerTestMethods Segger { get; } = new() { Nest = 0 };
    public List<string> Events { get; } = [];
    public string Folder { get; }

    public JLinkStation(JLinkFixture fixture, bool attached = true, string provider = "libusbK", string version = "3.1.0.0", bool replaceUsbDriver = false)
    {
        fixture.NewTargetState();
        Folder = Directory.CreateDirectory(Path.Combine(fixture.Root, "station-" + Guid.NewGuid().ToString("N"))).FullName;
        // SettingsManager.Instance is shared by the whole process, which is why these classes
        // share the Station settings collection.
        SettingsManager.Instance.Initialize(fixture.SettingsPath);
        var descriptor = HardwareDescriptors.FromJson<SeggerJLinkDescriptor>(JObject.FromObject(new
        {
            deviceType = "SeggerJLinkPRO",
            name = "J1",
            nests = new[] { 0 },
            data = new { serialNumber = Serial, targetConfiguration = "target/traveo2_6m.cfg", targetInterface = "swd", interfaceSpeedKhz = 4000, replaceUsbDriver, usbInstanceId = replaceUsbDriver ? @"USB\VID_1366&PID_1020\" + Serial : "" },
        }));
        // With attached false the service sees no probe at all, which the open has to cope with.
        Service = new StandInSeggerJLinkService(attached ? [new AttachedJLinkProbe(Serial, provider, version)] : []);
        Service.OnDeviceConnected += (_, _) => Events.Add("connected");
        Service.OnDeviceDisconnected += (_, _) => Events.Add("disconnected");
        Service.OnDeviceOpenError += (_, _) => Events.Add("open error");
        Provider = new TestServiceProvider(Service);
        Provider.OpenAllDevices([descriptor]);
        // This needs the open to have put one probe into DevCollection.
        Probe = Service.DevCollection[0];
        JLink.ServiceManager = Segger.ServiceManager = Provider;
        // Every station starts with model 1 pointing at the fixture's HEX files and a merged.hex
        // in its own folder.
        UseModel(1, fixture.MainHex, fixture.WorkHex, File("merged.hex"));
    }

    public string File(string name) => Path.Combine(Folder, name);

    /// <summary>The model table now holds one current model with these firmware parameters.</summary>
    public void UseModel(int id, string main, string work, string merged)
    {
        // Each call builds a new table, so the previous model is gone and only this one is
        // current.
        var table = new ModelTable([SeggerJLinkService.MergedHexParameterName, SeggerJLinkService.MainHexParameterName, SeggerJLinkService.WorkHexParameterName]);
        table.AddModel(id, "Model " + id, new Dictionary<string, string?>
        {
            [SeggerJLinkService.MergedHexParameterName] = merged,
            [SeggerJLinkService.MainHexParameterName] = main,
            [SeggerJLinkService.WorkHexParameterName] = work,
        });
        table.SelectModel(id);
        JLink.ModelProvider = Segger.ModelProvider = table;
    }

    /// <summary>Runs a step by name with an optional Source table.</summary>
    public StepExecutionResult Run(TestMethodPackageBase package, string method, Dictionary<string, string?>? source = null) =>
        package.GetTestMethodPackageDescriptor()!.Execute(method, new StepExecutionInput(source == null ? [] : [new StepParameter(JLinkTestMethods.SourceParamName, source)]));

    /// <summary>Runs a step that must pass and gives its details.</summary>
    public string Pass(TestMethodPackageBase package, string method, Dictionary<string, string?>? source = null)
    {
        var result = Run(package, method, source);
        // On failure the assert message carries the step's details.
        Assert.True(result.Result, $"{method}: {result.Details}");
        return result.Details;
    }

    public void Dispose() => Provider.KillAllDevices();
}
