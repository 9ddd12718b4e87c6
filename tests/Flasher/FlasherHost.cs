using System.Diagnostics;
using IDEA.Hardware.Descriptors;
using IDEA.Hardware.Services;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.CoreBO.Services;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Models;
using Newtonsoft.Json.Linq;
using SeggerManager.Models;
using SeggerManager.Services;
using SeggerManager.Tests;
using Xunit;

namespace SeggerManager.UnitTests.Flasher;

/// <summary>The programmer stand-in (stubs/FlasherProXL) on its own loopback address, port 23, with a temporary store.</summary>
public sealed class FlasherStandIn : IDisposable
{
    private readonly Process _process;
    private readonly List<Process> _bridges = [];
    private readonly List<string> _links = [];

    public FlasherStandIn(string address, int memory, int operationMs = 0)
    {
        Address = address;
        Store = Directory.CreateTempSubdirectory("flasher-store-").FullName;
        string program = Path.Combine(RepositoryPaths.BuildOutput("stubs/FlasherProXL"), "FlasherProXL.dll");
        _process = Start("dotnet", program, "--store", Store, "--memory", $"{memory}", "--address", address, "--operation-ms", $"{operationMs}");
        string? line = _process.StandardOutput.ReadLine();
        if (line?.StartsWith("Listening on") != true)
        {
            throw new InvalidOperationException($"Stand-in did not start: {line} {_process.StandardError.ReadToEnd()}");
        }
    }

    public string Address { get; }

    public string Store { get; }

    public string Tcp => $"TCP:{Address}:23";

    public string StorePath(string path) => Path.Combine(Store, path);

    /// <summary>Empties the store, so each test starts without programmer files.</summary>
    public void ClearStore()
    {
        foreach (string entry in Directory.EnumerateFileSystemEntries(Store))
        {
            if (Directory.Exists(entry))
            {
                Directory.Delete(entry, true);
            }
            else
            {
                File.Delete(entry);
            }
        }
    }

    /// <summary>Joins a pty to the stand-in's port, or to another socat peer, with socat, as a serial line; gives the pty's path.</summary>
    public string StartSerial(string name, string? peer = null)
    {
        string link = $"/tmp/segger-test-flasher-{name}";
        _links.Add(link);
        File.Delete(link);
        _bridges.Add(Start("socat", $"pty,link={link},raw,echo=0", peer ?? $"tcp:{Address}:23"));
        Stopwatch waited = Stopwatch.StartNew();
        while (!File.Exists(link))
        {
            if (waited.Elapsed > TimeSpan.FromSeconds(5))
            {
                throw new TimeoutException($"socat did not create {link}.");
            }

            Thread.Sleep(20);
        }

        return link;
    }

    public void Dispose()
    {
        foreach (Process process in _bridges.Append(_process))
        {
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }

        _links.ForEach(File.Delete);

        Directory.Delete(Store, true);
    }

    private static Process Start(string fileName, params string[] arguments)
    {
        ProcessStartInfo startInfo = new(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        return Process.Start(startInfo)!;
    }
}

/// <summary>
/// The host's part, as a station joins the programmers: a settings file with the flasherProXL node,
/// descriptors from JSON opened by the service held in a TestServiceProvider, a model table with the
/// model columns the services read, and the step package. <c>twin</c> picks FlasherProXLService and
/// FlasherProXLProbe instead of SeggerFlashService and SeggerFlashProgrammer.
/// </summary>
public sealed class FlasherHost : IDisposable
{
    public const string ConfigColumn = "FlasherProXL Config";
    public const string DataColumn = "FlasherProXL Data Flash";
    public const string PexColumn = "FlasherProXL PEX Config";

    private readonly bool _twin;
    private readonly string _folder = Directory.CreateTempSubdirectory("flasher-host-").FullName;

    public FlasherHost(bool twin)
    {
        _twin = twin;
        string settings = Path.Combine(_folder, "settings.json");
        File.WriteAllText(settings, """{ "flasherProXL": { "flasherFolderName": "IDEA", "initialConnectionTimeoutInSec": 1, "reconnectionTimeoutMs": 100 } }""");
        SettingsManager.Instance.Initialize(settings);
        Service = twin ? new FlasherProXLService() : new SeggerFlashService();
        Provider = new TestServiceProvider(Service);
    }

    public DeviceServiceBase Service { get; }

    /// <summary>The service as dynamic, for the members both twins name alike.</summary>
    public dynamic Twin => Service;

    public TestServiceProvider Provider { get; }

    public ModelTable Models { get; } = new([ConfigColumn, DataColumn, PexColumn]);

    /// <summary>Opens one programmer per connection; the i-th serves nest i.</summary>
    public void Open(params string[] connections)
    {
        Type descriptorType = _twin ? typeof(FlasherProXLDescriptor) : typeof(SeggerFlashDescriptor);
        Provider.OpenAllDevices(connections.Select((connection, nest) => HardwareDescriptors.FromJson(descriptorType, JObject.FromObject(new
        {
            deviceType = _twin ? "FlasherProXL" : "FlasherProXLDebugger",
            name = $"F{nest}",
            nests = new[] { nest },
            connection,
        }))));
    }

    public dynamic Device(int nest) => Twin.GetDeviceByNest(nest);

    /// <summary>A second connection to a programmer, of the same kind as the service's devices.</summary>
    public dynamic Connect(FlasherStandIn standIn)
    {
        dynamic device = _twin ? new SeggerManager.Devices.FlasherProXLProbe() : new SeggerManager.Devices.SeggerFlashProgrammer();
        device.SetConnectionProperties(standIn.Address);
        device.Connect();
        return device;
    }

    /// <summary>Waits, up to 5 s, until the programmer behind the connection is busy; gives its status.</summary>
    public static async Task<string> WaitBusy(dynamic connection)
    {
        for (int attempt = 0; attempt < 250; attempt++)
        {
            string status = connection.GetStatus().ToString();
            if (status != "Ready")
            {
                return status;
            }

            await Task.Delay(20);
        }

        throw new TimeoutException("The programmer did not start the operation.");
    }

    public static byte[] Bytes(int size, int seed)
    {
        byte[] bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    public string SourceFile(string name, byte[] content)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>Adds a model whose name is also its programmer file name, with source files of its own and makes it current.</summary>
    public void AddModel(int id, string name, int dataSize, bool pex = false)
    {
        Models.AddModel(id, name, new Dictionary<string, string?>
        {
            [ConfigColumn] = SourceFile($"{name}.CFG", Bytes(100, id)),
            [DataColumn] = SourceFile($"{name}.DAT", Bytes(dataSize, id + 1)),
            [PexColumn] = pex ? SourceFile($"{name}.PEX", Bytes(50, id + 2)) : null,
        });
        Models.SelectModel(id);
    }

    /// <summary>Loads the current model: through the step method on the flash service, through the service on the twin.</summary>
    public bool LoadDefaultModel(int nest = 0) => _twin
        ? Twin.LoadDefaultModel(Models, nest)
        : Step("SeggerLoadDefaultModel", nest).Result;

    public StepExecutionResult Step(string method, int nest = 0, params StepParameter[] parameters)
    {
        SeggerTestMethods package = new() { Nest = nest, ServiceManager = Provider, ModelProvider = Models };
        return package.GetTestMethodPackageDescriptor()!.Execute(method, new StepExecutionInput(parameters));
    }

    public void Dispose()
    {
        Provider.KillAllDevices();
        Directory.Delete(_folder, true);
    }
}
