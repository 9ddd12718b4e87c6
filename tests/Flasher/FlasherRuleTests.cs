using System.Diagnostics;
using IDEA.Hardware.Devices;
using SeggerManager.Enums;
using SeggerManager.Exceptions;
using SeggerManager.Models.Communication;
using Xunit;

namespace SeggerManager.UnitTests.Flasher;

/// <summary>Programmer C takes 1.2 s for each erase, program and verify phase.</summary>
public sealed class FlasherRuleStandIn : IDisposable
{
    /// <summary>
    /// 1200 ms per phase makes an EPV of three phases last 3.6 s, longer than the 3 s busy limit
    /// tested below.
    /// </summary>
    public FlasherStandIn C { get; } = new("127.0.0.12", 8192, 1200);

    public void Dispose() => C.Dispose();
}

/// <summary>The rules the Flasher PRO XL jobs rest on, on both twins.</summary>
[Collection("Station settings")]
public sealed class FlasherRuleTests : IClassFixture<FlasherRuleStandIn>
{
    private readonly FlasherStandIn _c;

    public FlasherRuleTests(FlasherRuleStandIn standIn)
    {
        _c = standIn.C;
        _c.ClearStore();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ModelFilesAreUploadedAgainOnlyWhenTheirSizeOrCrcDiffers(bool twin)
    {
        using FlasherHost host = new(twin);
        host.Open(_c.Tcp);
        host.AddModel(1, "R1", 1000);
        Assert.True(host.LoadDefaultModel());
        string source = host.Models.ReadModelParameters(FlasherHost.DataColumn)!;
        string stored = _c.StorePath("IDEA/R1.DAT");
        // A fixed old write time marks the stored file; any rewrite by a later load would replace
        // it.
        DateTime marked = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(stored, marked);

        Assert.True(host.LoadDefaultModel());
        Assert.Equal(marked, File.GetLastWriteTimeUtc(stored));

        // The first image keeps the 1000-byte size but changes content, so only its CRC differs;
        // the second changes size to 1200.
        foreach (byte[] changed in new[] { FlasherHost.Bytes(1000, 50), FlasherHost.Bytes(1200, 51) })
        {
            File.WriteAllBytes(source, changed);
            Assert.True(host.LoadDefaultModel());
            Assert.Equal(changed, File.ReadAllBytes(stored));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task BusyProgrammerIsRetriedThenGivenUp(bool twin)
    {
        using FlasherHost host = new(twin);
        host.Open(_c.Tcp);
        host.AddModel(1, "R1", 1000);
        Assert.True(host.LoadDefaultModel());
        dynamic device = host.Device(0);
        // A second connection to C probes the programmer while the first one keeps it busy.
        dynamic second = host.Connect(_c);
        try
        {
            // An erase lasts 1.2 s: a command sent meanwhile gets #NACK:ERR008 and is sent again until taken.
            Task erase = Task.Run(() => { device.Erase(); });
            await FlasherHost.WaitBusy(second);
            Stopwatch waited = Stopwatch.StartNew();
            second.CreateDirectory("RETRIED");
            // More than 500 ms passing shows the command was refused and sent again while the
            // erase was still running.
            Assert.True(waited.ElapsedMilliseconds > 500);
            Assert.True(Directory.Exists(_c.StorePath("RETRIED")));
            await erase;

            // An EPV lasts 3.6 s, longer than the 3 s a busy programmer is waited for.
            Task epv = Task.Run(() => { device.EPV(); });
            await FlasherHost.WaitBusy(second);
            waited.Restart();
            Exception busy = Assert.ThrowsAny<Exception>(() => { second.CreateDirectory("GIVEN_UP"); });
            // The wait ends in a device-not-ready exception of the twin's type, and the directory
            // is never created.
            Assert.IsType(twin ? typeof(FlasherProXLDeviceNotReadyException) : typeof(DeviceNotReadyException), busy);
            Assert.True(waited.ElapsedMilliseconds >= 3000);
            Assert.False(Directory.Exists(_c.StorePath("GIVEN_UP")));
            await epv;
        }
        finally
        {
            second.Kill();
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ErrorLineBecomesOperationExceptionWithItsCode(bool twin)
    {
        using FlasherHost host = new(twin);
        host.Open(_c.Tcp);
        dynamic device = host.Device(0);

        // Selecting program files for a name with no stored files makes the programmer answer with
        // an error line.
        Exception error = Assert.ThrowsAny<Exception>(() => { device.SelectProgramFiles("IDEA/NONE"); });

        Assert.IsType(twin ? typeof(FlasherProXLOperationException) : typeof(FlasherOperationException), error);
        Assert.Equal("OpenFile", ((dynamic)error).Code.ToString());
        // The message is the error line itself, with .CFG and .DAT appended to the selected name.
        Assert.Equal("ERR010:Could not open files IDEA/NONE.CFG and IDEA/NONE.DAT", error.Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SerialProgrammerAnsweringAtNoBaudrateIsLeftClosed(bool twin)
    {
        using FlasherHost host = new(twin);
        List<string> events = [];
        host.Service.OnDeviceOpenError += (_, e) => events.Add(((DeviceErrorEventArgs)e).Exception.Message);

        // The peer answers every command, at every baudrate tried, with a line that is no ACK.
        host.Open($"RS232:{_c.StartSerial($"noack-{twin}", "EXEC:yes #NO")}:115200");

        // Exactly one open error is raised, after every baudrate has been tried.
        Assert.Equal(["Could not ensure communication with the flasher device. Verify connection properties."], events);
        Assert.False(host.Service.GetDeviceList().Single().IsConnected);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SerialHandlerKeepsTheBaudrateItMovedTo(bool twin)
    {
        string port = _c.StartSerial($"baud-{twin}");
        dynamic serial = twin ? new FlasherProXLSerialHandler(port, 115200) : new SeggerSerialHandler(port, 115200);
        using IDisposable disposed = serial;
        serial.Connect();
        serial.SetNewBaudrate(9600);
        serial.Kill();
        // After Kill and a new Connect, the connection data shows 9600 rather than the 115200
        // passed to the constructor.
        serial.Connect();

        Assert.Equal($"{port}:9600", (string)serial.GetConnectionData());
    }
}
