using IDEA.Hardware.Devices;
using IDEA.TestExecutive.DB.Models;
using SeggerManager.Enums;
using SeggerManager.Exceptions;
using SeggerManager.Helpers;
using SeggerManager.Models;
using SeggerManager.Services;
using Xunit;

namespace SeggerManager.UnitTests.Flasher;

/// <summary>Programmer A answers at once; B takes 300 ms for each erase, program and verify phase.</summary>
public sealed class FlasherJobStandIns : IDisposable
{
    public FlasherStandIn A { get; } = new("127.0.0.10", 8192);

    /// <summary>
    /// The third argument, 300, is the per-phase delay from the summary, which gives Job8 time to
    /// catch B busy and cancel its EPV.
    /// </summary>
    public FlasherStandIn B { get; } = new("127.0.0.11", 8192, 300);

    public void Dispose()
    {
        // xUnit disposes the class fixture once, after every test of the class has run.
        A.Dispose();
        B.Dispose();
    }
}

/// <summary>The Flasher PRO XL jobs 1 to 8, each run from its start as the station runs it.</summary>
[Collection("Station settings")]
public sealed class FlasherJobTests : IClassFixture<FlasherJobStandIns>
{
    private readonly FlasherStandIn _a;
    private readonly FlasherStandIn _b;

    public FlasherJobTests(FlasherJobStandIns standIns)
    {
        _a = standIns.A;
        _b = standIns.B;
        _a.ClearStore();
        _b.ClearStore();
    }

    /// <summary>
    /// The (true, true) pair is not listed, so serial runs only with twin false.
    /// </summary>
    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Job1_OpensAndClosesProgrammersFromDescriptors(bool twin, bool serial)
    {
        using FlasherHost host = new(twin);
        List<string> events = [];
        host.Service.OnDeviceConnected += (_, e) => events.Add($"connected {((DeviceOpenedEventArgs)e).Device.Name}");
        host.Service.OnDeviceOpenError += (_, e) => events.Add($"open error {((DeviceErrorEventArgs)e).Exception.GetType().Name}");

        host.Open(serial ? $"RS232:{_a.StartSerial("job1")}:115200" : _a.Tcp, "TCP:127.0.0.29:23");

        // Events follow descriptor order: the first device, named F0, connects; the second raises
        // an open error.
        Assert.Equal(["connected F0", "open error TimeoutException"], events);
        // The list is copied first, because after KillAllDevices the service list is empty, while
        // these Device objects can still be asked for IsConnected.
        Device[] devices = [.. host.Service.GetDeviceList()];
        Assert.True(devices[0].IsConnected);
        Assert.False(devices[1].IsConnected);
        host.Provider.KillAllDevices();
        Assert.False(devices[0].IsConnected);
        Assert.Empty(host.Service.GetDeviceList());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Job2_LoadsTheDefaultModelOntoTheNestsProgrammer(bool twin)
    {
        using FlasherHost host = new(twin);
        host.Open(_a.Tcp);
        // Model id 1 named A1 with 3000 bytes of data and, because of pex, a PEX file too.
        host.AddModel(1, "A1", 3000, pex: true);

        Assert.True(host.LoadDefaultModel());

        foreach ((string column, string stored) in new[] { (FlasherHost.ConfigColumn, "IDEA/A1.CFG"), (FlasherHost.DataColumn, "IDEA/A1.DAT"), (FlasherHost.PexColumn, "IDEA/A1/A1.PEX") })
        {
            // Each column's source file must equal the copy on the programmer under IDEA/, with
            // the PEX file in a subfolder named after the model.
            Assert.Equal(File.ReadAllBytes(host.Models.ReadModelParameters(column)!), File.ReadAllBytes(_a.StorePath(stored)));
        }

        Assert.True(host.Twin.HasModelId(0, 1));
        Assert.False(host.Twin.HasModelId(0, 2));
        Assert.Equal("Model 1; configuration IDEA/A1.CFG; data IDEA/A1.DAT; PEX IDEA/A1/A1.PEX", (string)host.Twin.GetModelResultDetails(0));

        // With the skip flag a ready programmer is not checked again: a file lost on it stays lost.
        File.Delete(_a.StorePath("IDEA/A1.DAT"));
        host.Twin.SetVerificationSkipFlag(0, true);
        Assert.True(host.LoadDefaultModel());
        Assert.False(File.Exists(_a.StorePath("IDEA/A1.DAT")));

        // Clearing the flags for all nests makes the next load check the files again, so the
        // deleted DAT is uploaded back.
        host.Twin.SetVerificationSkipFlags(false);
        Assert.True(host.LoadDefaultModel());
        Assert.True(File.Exists(_a.StorePath("IDEA/A1.DAT")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Job3_LoadsTheSecurityModelFromTheSourceTable(bool twin)
    {
        using FlasherHost host = new(twin);
        host.Open(_a.Tcp);
        host.AddModel(1, "A1", 100);
        string config = host.SourceFile("sec.cfg", FlasherHost.Bytes(64, 30));
        string data = host.SourceFile("sec.dat", FlasherHost.Bytes(600, 31));
        string pex = host.SourceFile("keys.pex", FlasherHost.Bytes(40, 32));

        // With twin, LoadSecurityModel is called directly with the three source paths; otherwise
        // the SeggerLoadSecurityModel step gets a Source table whose three keys name the same
        // files.
        bool loaded = twin
            ? host.Twin.LoadSecurityModel(host.Models, 0, new Services.Models.FlashModelFileData(config, data, pex))
            : host.Step("SeggerLoadSecurityModel", 0, new StepParameter("Source", new Dictionary<string, string?>
            {
                ["Segger Config"] = config,
                ["Segger Data Flash"] = data,
                ["Segger PEX Config"] = pex,
            })).Result;

        Assert.True(loaded);
        // The configuration and data are stored under the fixed name security, while the PEX keeps
        // its source name keys with an upper-case extension.
        Assert.Equal(File.ReadAllBytes(data), File.ReadAllBytes(_a.StorePath("IDEA/security.DAT")));
        Assert.Equal(File.ReadAllBytes(pex), File.ReadAllBytes(_a.StorePath("IDEA/security/keys.PEX")));
        Assert.Equal("Model 1; configuration IDEA/security.CFG; data IDEA/security.DAT; PEX IDEA/security/keys.PEX", (string)host.Twin.GetModelResultDetails(0));
        Assert.True(host.Twin.HasModelId(0, 1));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Job4_UpdatesEveryNestsProgrammerAtOnce(bool twin)
    {
        using FlasherHost host = new(twin);
        host.Open(_a.Tcp, _b.Tcp);
        host.AddModel(4, "D4", 2000);

        // Both programmers, one per nest in the order they were opened, must end up with the same
        // D4 data and model id 4.
        bool updated = twin
            ? await host.Twin.UpdateFlasherProXLProbesAsync(2, host.Models)
            : await host.Twin.UpdateSeggerProgrammersAsync(2, host.Models);

        Assert.True(updated);
        byte[] data = File.ReadAllBytes(host.Models.ReadModelParameters(FlasherHost.DataColumn)!);
        Assert.Equal(data, File.ReadAllBytes(_a.StorePath("IDEA/D4.DAT")));
        Assert.Equal(data, File.ReadAllBytes(_b.StorePath("IDEA/D4.DAT")));
        Assert.True(host.Twin.HasModelId(0, 4) && host.Twin.HasModelId(1, 4));
    }

    [Fact]
    public void Job5_ErasesProgramsVerifiesTheLoadedModel()
    {
        using FlasherHost host = new(false);
        host.Open(_a.Tcp);
        host.AddModel(1, "A1", 3000);
        // Before any model is loaded, an erase is refused with a not-loaded detail instead of
        // being sent.
        Assert.Contains("is not loaded", host.Step("SeggerErase").Details);
        Assert.True(host.LoadDefaultModel());

        Assert.Equal("Target Erased", host.Step("SeggerErase").Details);
        Assert.Equal("Target Programmed", host.Step("SeggerProgramOnly").Details);
        Assert.Equal("Target Verified", host.Step("SeggerVerify").Details);
        Assert.Equal("Target EPV'd", host.Step("SeggerEPV").Details);
        // The last result string carries the 3000 bytes given to AddModel and the CRC that
        // FlasherCrc32Algorithm computes over the source DAT file.
        uint crc = FlasherCrc32Algorithm.GetCrc32(host.Models.ReadModelParameters(FlasherHost.DataColumn)!, out _);
        Assert.Equal($"AUTO OK, 3000 bytes, CRC 0x{crc:X8}", (string)host.Device(0).GetLastResultString());

        // A step for a model other than the loaded one is refused before the programmer is asked.
        host.AddModel(2, "A2", 3000);
        Assert.Contains("Model with name 'A2' id 2 is not loaded in programmer with nest 1", host.Step("SeggerEPV").Details);
    }

    [Fact]
    public void Job6_OutOfMemoryAndOnlyItSetsTheCriticalError()
    {
        using FlasherHost host = new(false);
        SeggerFlashService service = (SeggerFlashService)host.Service;
        host.Open(_a.Tcp);
        host.AddModel(1, "A1", 3000);
        Assert.True(host.LoadDefaultModel());
        Assert.True(host.Step("SeggerErase").Result);

        // A verify right after an erase fails with ERR011, yet that failure leaves the critical
        // error off.
        Assert.Contains("ERR011", host.Step("SeggerVerify").Details);
        Assert.False(service.IsCriticalErrorActive());

        host.AddModel(2, "BIG", 9000);
        Assert.True(host.LoadDefaultModel());
        Assert.Equal("ERR255:Out of memory", host.Step("SeggerEPV").Details);
        Assert.True(service.IsCriticalErrorActive());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Job7_ManagesProgrammerFiles(bool twin)
    {
        using FlasherHost host = new(twin);
        host.Open(_a.Tcp);
        // dynamic lets the same calls bind to whichever device type the twin builds.
        dynamic device = host.Device(0);
        byte[] content = FlasherHost.Bytes(5000, 7);
        string source = host.SourceFile("F7.BIN", content);
        string other = host.SourceFile("F8.BIN", FlasherHost.Bytes(5000, 8));

        device.CreateDirectory("FILES");
        device.CreateDirectory("ERRLOGS");
        uint crc = 0;
        Assert.True(device.UploadFile(source, "FILES/F7.BIN", out crc));

        // The CRC reported by the upload must equal the one computed locally over the source file.
        Assert.Equal(FlasherCrc32Algorithm.GetCrc32(source, out _), crc);
        Assert.Equal(content, File.ReadAllBytes(_a.StorePath("FILES/F7.BIN")));
        FlasherFileInfoList files = device.GetFileList();
        // The lower-case path is found too, so the lookup ignores case.
        Assert.True(files.ContainsFileOrDirectory("FILES") && files.ContainsFileOrDirectory("files/f7.bin") && files.ContainsFileOrDirectory("ERRLOGS"));
        int size = 0;
        Assert.True(device.TryGetFileSize("FILES/F7.BIN", out size));
        Assert.Equal(5000, size);
        Assert.Equal(crc, (uint)device.GetFileCRC("FILES/F7.BIN"));
        byte[]? read = null;
        Assert.True(device.TryReadFile("FILES/F7.BIN", out read));
        Assert.Equal(content, read);
        string downloaded = Path.Combine(Path.GetDirectoryName(source)!, "down.bin");
        Assert.True(device.TryDownloadFile("FILES/F7.BIN", downloaded));
        Assert.Equal(content, File.ReadAllBytes(downloaded));
        Assert.True(device.AreFilesEqual(source, "FILES/F7.BIN"));
        // A file of the same size but other content is reported unequal.
        Assert.False(device.AreFilesEqual(other, "FILES/F7.BIN"));

        device.DeleteFile("FILES/F7.BIN");
        Assert.False(((FlasherFileInfoList)device.GetFileList()).ContainsFileOrDirectory("FILES/F7.BIN"));
        // Deleting a file that is already gone returns false instead of throwing.
        Assert.False(device.TryDeleteFile("FILES/F7.BIN"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Job8_ControlsTheProgrammer(bool twin)
    {
        using FlasherHost host = new(twin);
        host.Open(_a.Tcp, _b.Tcp);
        host.AddModel(1, "A1", 3000);
        Assert.True(host.LoadDefaultModel(0) && host.LoadDefaultModel(1));
        dynamic device = host.Device(0);

        // Two patches: one inside the 3000-byte image, one of 32 bytes past its end.
        byte[] inside = [1, 2, 3, 4];
        byte[] past = FlasherHost.Bytes(32, 9);
        byte[] image = File.ReadAllBytes(host.Models.ReadModelParameters(FlasherHost.DataColumn)!);
        // 3168 + 32 = 3200, so the image grows to 3200 bytes; the bytes from 3000 to 3167 stay
        // zero from Array.Resize, and the expected result is built over that whole buffer.
        Array.Resize(ref image, 3200);
        inside.CopyTo(image, 0x10);
        past.CopyTo(image, 3168);
        object patches = twin
            ? new List<FlasherProXLPatch> { new(0x10, inside), new(3168, past) }
            : new List<SeggerFlasherPatch> { new(0x10, inside), new(3168, past) };
        // The cast to dynamic makes EPVpatched bind to the runtime list type of the chosen twin.
        device.EPVpatched((dynamic)patches);
        // The expected value is the standard CRC-32 from System.IO.Hashing over the patched
        // 3200-byte image.
        Assert.Equal($"AUTO PATCH OK, 3200 bytes, CRC 0x{System.IO.Hashing.Crc32.HashToUInt32(image):X8}", (string)device.GetLastResultString());
        device.StartApplication();
        Assert.Equal("Ready", device.GetStatus().ToString());

        // On programmer B an EPV lasts; a second connection sees it running and cancels it.
        dynamic running = host.Device(1);
        // A second connection to B, separate from device 1, so it can poll status and cancel while
        // device 1 is blocked in its EPV.
        dynamic second = host.Connect(_b);
        try
        {
            // The EPV blocks for its 300 ms phases, so it runs on a pool thread while this test
            // polls.
            Task epv = Task.Run(() => { running.EPV(); });
            // WaitBusy gives back the status it saw once the programmer was busy, which may be any
            // phase.
            string status = await FlasherHost.WaitBusy(second);

            Assert.Contains(status, new[] { "Initializing", "Erasing", "Programming", "Verifying" });
            second.CancelProgram();
            // Awaiting the EPV task rethrows the cancellation raised on the first connection.
            Exception canceled = await Assert.ThrowsAnyAsync<Exception>(() => epv);
            Assert.IsType(twin ? typeof(FlasherProXLOperationCanceledException) : typeof(FlasherOperationCanceledException), canceled);
            Assert.Equal("Canceled", ((dynamic)canceled).Code.ToString());
            Assert.Equal("AUTO failed, Canceled", (string)second.GetLastResultString());
        }
        finally
        {
            second.Kill();
        }
    }
}
