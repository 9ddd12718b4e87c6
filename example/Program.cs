// The station's part, and no more: reads one station file, opens the programmers and probes it
// names, then runs the named test steps of SeggerTestMethods and JLinkTestMethods for one nest, in
// order and in this one process (a loaded model stays in memory between steps).
//
// Usage: SeggerManager.Example <station.json> <nest> <step>...
// A step is a method of SeggerTestMethods or JLinkTestMethods, or UpdateSeggerProgrammers /
// UpdateFlasherProXLProbes: the station's update of every nest's programmer for the current model.
// In the station file a text starting with "./" or "../" is a path relative to the file's folder.
using System.Globalization;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using IDEA.Hardware.Services;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.CoreBO.Services;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Models;
using JLinkUsbStandIn;
using Newtonsoft.Json.Linq;
using SeggerManager.Models;
using SeggerManager.Services;
using SeggerManager.Tests;
using Serilog;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: SeggerManager.Example <station.json> <nest> <step>...");
    return 2;
}

Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Console().CreateLogger();

string stationPath = Path.GetFullPath(args[0]);
int nest = int.Parse(args[1], CultureInfo.InvariantCulture);
string[] stepNames = args[2..];

JObject station = JObject.Parse(File.ReadAllText(stationPath));
string stationFolder = Path.GetDirectoryName(stationPath)!;
foreach (JValue value in station.Descendants().OfType<JValue>().Where(value => value.Value is string text && (text.StartsWith("./") || text.StartsWith("../"))).ToList())
{
    value.Value = Path.GetFullPath(Path.Combine(stationFolder, (string)value.Value!));
}

// The settings nodes (flasherProXL, jLinkPro) are read from the station file, its paths resolved.
string settingsPath = Path.GetTempFileName();
File.WriteAllText(settingsPath, station.ToString());
SettingsManager.Instance.Initialize(settingsPath);
File.Delete(settingsPath);

// The model table and its current model.
JToken models = station["models"]!;
ModelTable modelTable = new(models["columns"]!.ToObject<string[]>()!);
foreach (JToken row in models["rows"]!)
{
    modelTable.AddModel(row.Value<int>("id"), row.Value<string>("name")!, row["parameters"]!.ToObject<Dictionary<string, string?>>()!);
}

modelTable.SelectModel(models.Value<int>("current"));

// The step parameter tables, the same for every step.
StepExecutionInput input = new(((JObject?)station["stepParameters"])?.Properties()
    .Select(table => new StepParameter(table.Name, table.Value.ToObject<Dictionary<string, string?>>()!)) ?? []);

// One service per kind the hardware names; each opens the descriptors of its own type.
List<AttachedJLinkProbe> attachedProbes = station["attachedProbes"]?.ToObject<List<AttachedJLinkProbe>>() ?? [];
Dictionary<string, DeviceServiceBase> services = [];
List<IEditableHardwareDescriptor> descriptors = [];
foreach (JObject device in station["hardware"]!.Cast<JObject>())
{
    string serviceName = device.Value<string>("service")!;
    descriptors.Add(serviceName switch
    {
        nameof(SeggerFlashService) => HardwareDescriptors.FromJson<SeggerFlashDescriptor>(device),
        nameof(FlasherProXLService) => HardwareDescriptors.FromJson<FlasherProXLDescriptor>(device),
        nameof(SeggerJLinkService) => HardwareDescriptors.FromJson<SeggerJLinkDescriptor>(device),
        _ => throw new InvalidOperationException($"Unknown service '{serviceName}' in {stationPath}."),
    });
    if (!services.ContainsKey(serviceName))
    {
        services[serviceName] = serviceName switch
        {
            nameof(SeggerFlashService) => new SeggerFlashService(),
            nameof(FlasherProXLService) => new FlasherProXLService(),
            _ => OperatingSystem.IsWindows() ? new SeggerJLinkService() : new StandInSeggerJLinkService(attachedProbes),
        };
    }
}

int nestCount = descriptors.SelectMany(descriptor => descriptor.NestIndexes).Max() + 1;
TestServiceProvider serviceProvider = new([.. services.Values]);
List<ITestPackageDescriptor> packages = [];
foreach (TestMethodPackageBase package in new TestMethodPackageBase[] { new SeggerTestMethods(), new JLinkTestMethods() })
{
    package.Nest = nest;
    package.ServiceManager = serviceProvider;
    package.ModelProvider = modelTable;
    packages.Add(package.GetTestMethodPackageDescriptor()!);
}

string[] stationCalls = ["UpdateSeggerProgrammers", "UpdateFlasherProXLProbes"];
string? unknown = stepNames.FirstOrDefault(step => !stationCalls.Contains(step) && !packages.Any(package => package.MethodNames.Contains(step)));
if (unknown != null)
{
    Console.Error.WriteLine($"Unknown step '{unknown}'. Steps: {string.Join(", ", packages.SelectMany(package => package.MethodNames).Concat(stationCalls))}.");
    return 2;
}

bool allPassed = true;
try
{
    serviceProvider.OpenAllDevices(descriptors);
    foreach (string step in stepNames)
    {
        StepExecutionResult result;
        try
        {
            result = step switch
            {
                "UpdateSeggerProgrammers" => UpdateResult(serviceProvider.GetRegisteredService<SeggerFlashService>()?.UpdateSeggerProgrammers(nestCount, modelTable)),
                "UpdateFlasherProXLProbes" => UpdateResult(serviceProvider.GetRegisteredService<FlasherProXLService>()?.UpdateFlasherProXLProbes(nestCount, modelTable)),
                _ => packages.First(package => package.MethodNames.Contains(step)).Execute(step, input),
            };
        }
        catch (Exception exception)
        {
            result = StepExecutionResult.CreateFailedResult(exception);
        }

        Console.WriteLine($"{step}: {(result.Result ? "Passed" : "Failed")}: {result.Details}");
        allPassed &= result.Result;
    }
}
catch (Exception exception)
{
    Console.Error.WriteLine($"Could not open the devices: {exception.Message}");
    allPassed = false;
}
finally
{
    serviceProvider.KillAllDevices();
    Log.CloseAndFlush();
}

return allPassed ? 0 : 1;

StepExecutionResult UpdateResult(bool? updated) => updated switch
{
    null => StepExecutionResult.CreateFailedResult("The station file names no device of that service."),
    _ => StepExecutionResult.CreateAutoResult(updated.Value, $"Programmers of {nestCount} nest(s) {(updated.Value ? "updated" : "not updated")} for model {modelTable.GetCurrentModel()!.Id}"),
};
