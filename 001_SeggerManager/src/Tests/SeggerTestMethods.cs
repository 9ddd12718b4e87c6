/*
 * Runs Segger programming operations as test steps for the current nest. Each step finds the one
 * programming service whose device list covers that nest, runs one operation on it, and returns a
 * passed result or, on any exception, a failed one. GetProgrammingService checks first that the
 * current model is loaded. A J-Link service does this check itself; any other service is checked
 * through the flash service's model-id lookup for the nest's device index. Most steps also scan
 * the failure message for the out-of-memory text, which flags the first SeggerFlashService found
 * as being in a critical error state.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.Extensions;
using IDEA.Hardware.Services;
using IDEA.TestExecutive.Core.Exceptions;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.DB.Models;
using SeggerManager.Devices;
using SeggerManager.Helpers;
using SeggerManager.Services;
using SeggerManager.Services.Interfaces;
using SeggerManager.Services.Models;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SeggerManager.Tests;

public class SeggerTestMethods : TestMethodPackageBase
{
    /// <summary>
    /// Name of the step parameter whose data columns hold the three flash source file paths read by
    /// GetSourceFilepaths.
    /// </summary>
    public const string SourceParamName = "Source";
    /// <summary>
    /// Used as a regex pattern, so the parentheses form a group rather than literal characters: any
    /// message containing "ERR255:Out of memory", with or without brackets around it, counts as
    /// critical.
    /// </summary>
    private const string CriticalErrorMessage = "(ERR255:Out of memory)";

   /// <summary>
   /// retrieve the Programming service corresponding to device with service index of nest
   /// </summary>
   /// <param name="nest">nest connection for the device hardware instance</param>
   /// <param name="serviceProvider">the service provider containing the programming services</param>
   /// <returns>The programming service for the given nest</returns>
    private static ISeggerProgrammingService? ResolveProgrammingService(int nest, ITestServiceProvider serviceProvider)
        {
            ArgumentNullException.ThrowIfNull(serviceProvider, nameof(serviceProvider));

            // Keeps only device services that also implement ISeggerProgrammingService and that
            // list a device whose NestIndexes contains the nest; a device with null NestIndexes
            // gives null == true, which is false, so it is skipped.
            var services = serviceProvider
                .GetServiceEnumerable()
                .OfType<DeviceServiceBase>()
                .Where(service => service is ISeggerProgrammingService)
                .Where(service => service.GetDeviceList().Any(device => device.NestIndexes?.Contains(nest) == true))
                .Cast<ISeggerProgrammingService>()
                .ToArray();

            // Exactly one match is required; for example, if both a J-Link service and a flash
            // service list nest 2, the count is 2 and the lookup throws instead of picking one.
            if (services.Length != 1)
            {
                throw new InvalidOperationException($"Expected one Segger programming service for nest {nest}; found {services.Length}.");
            }

            return services[0];
        }

        private static ISeggerProgrammingService? GetProgrammingService(int nest, ITestServiceProvider serviceProvider, ITEModelDataProvider modelProvider)
        {
            // modelProvider is checked before the service lookup, so a null provider fails even
            // when the nest has a valid service.
            ArgumentNullException.ThrowIfNull(modelProvider, nameof(modelProvider));
            var service = ResolveProgrammingService(nest, serviceProvider);

            // A J-Link service checks the loaded model itself and needs no flash programmer
            // lookup.
            if (service is SeggerJLinkService jLinkService)
            {
                jLinkService.ValidateModel(modelProvider, nest);
                return service;
            }

            // The returned programmer is discarded; the call matters only because it throws when
            // the flash service, the nest's programmer or the loaded model is missing.
            GetFlasherProgrammer(nest, serviceProvider, modelProvider);
            return service;
        }

    /// <summary>
    /// Reads the three file paths from the Source parameter; each must be non-empty and exist on
    /// disk, or the whole read throws before any load starts.
    /// </summary>
    private static FlashModelFileData GetSourceFilepaths(StepExecutionInput paramList)
    {
        var stepParameter = paramList.GetStepParameter(SourceParamName, true);
        if (stepParameter == null)
            throw new InvalidOperationException("Could not get parameter with name 'Source'.");

        var firmwareFilepath = GetParamFilepath(stepParameter, "Segger Config");
        var dataFlashFilepath = GetParamFilepath(stepParameter, "Segger Data Flash");
        var pexFilepath = GetParamFilepath(stepParameter, "Segger PEX Config");

        // Paths are passed in firmware, data flash, PEX order.
        return new FlashModelFileData(firmwareFilepath, dataFlashFilepath, pexFilepath);
    }

    private static string GetParamFilepath(StepParameter parameter, string columnName)
    {
        if (parameter == null)
            throw new ArgumentNullException(nameof(parameter));

        if (string.IsNullOrEmpty(columnName))
            throw new ArgumentException($"'{nameof(columnName)}' cannot be null or empty.", nameof(columnName));

        var filepath = parameter.GetDataValue(columnName);

        if (string.IsNullOrEmpty(filepath))
            throw new InvalidOperationException($"Flasher filepath for column name '{columnName}' is empty");

        // File.Exists also returns false for a directory or a path the process cannot access, so
        // those cases raise this same error.
        if (!File.Exists(filepath))
            throw new InvalidOperationException($"Flash source file with file path '{filepath}' does not exist.");

        return filepath;
    }

    private static SeggerFlashProgrammer GetFlasherProgrammer(int nest, ITestServiceProvider serviceProvider, ITEModelDataProvider modelProvider)
    {
        if (serviceProvider == null)
            throw new ArgumentNullException(nameof(serviceProvider));

        if (modelProvider == null)
            throw new ArgumentNullException(nameof(modelProvider));

        // Uses the registered SeggerFlashService, not the nest-resolved service, to check the
        // loaded model.
        var seggerFlashService = serviceProvider.GetRegisteredService<SeggerFlashService>();
        if (seggerFlashService == null)
            throw new InvalidOperationException("Segger flash service not found.");

        return GetNestProgrammer(nest, serviceProvider, modelProvider, seggerFlashService);
    }

    private static SeggerFlashProgrammer GetNestProgrammer(int nest, ITestServiceProvider serviceProvider, ITEModelDataProvider modelProvider,
        SeggerFlashService seggerFlashService)
    {
        // The device index is looked up first so the model check runs before the programmer is
        // fetched; a model mismatch is reported even if the programmer would also be missing.
        var deviceIndex = serviceProvider.GetRegisteredDeviceIndex<SeggerFlashProgrammer>(nest);
        ValidateLoadedScript(seggerFlashService, deviceIndex, modelProvider);

        var programmer = serviceProvider.GetRegisteredDevice<SeggerFlashProgrammer>(nest);
        if (programmer == null)
            throw new InvalidOperationException($"Could not find programmer for nest {nest}.");

        return programmer;
    }

    /// <summary>
    /// Throws unless the flash service reports the current model's Id as loaded for this device
    /// index; the messages show deviceIndex + 1 as the nest, so index 0 appears as nest 1.
    /// </summary>
    private static void ValidateLoadedScript(SeggerFlashService flashService, int deviceIndex, ITEModelDataProvider modelProvider)
    {
        var currentModel = modelProvider.GetCurrentModel();
        if (currentModel == null)
            throw new InvalidOperationException($"Could not validate loaded data in flasher with nest {deviceIndex + 1}. Current model not found.");

        if (!flashService.HasModelId(deviceIndex, currentModel.Id))
            throw new InvalidOperationException($"Model with name '{currentModel.Name}' id {currentModel.Id} is not loaded in programmer with nest {deviceIndex + 1}.");
    }

    public override ITestPackageDescriptor? GetTestMethodPackageDescriptor()
    {
        // Describes the step methods of this type, bound to this instance, to the test executive.
        return new TestPackageDescriptor(typeof(SeggerTestMethods), this);
    }

    /// <summary>
    /// Like the other operation steps, ignores paramList and works on the current Nest; the
    /// null-forgiving operator is used because the lookup throws instead of returning null.
    /// </summary>
    public StepExecutionResult SeggerEPV(StepExecutionInput paramList)
    {
        try
        {
            GetProgrammingService(Nest, ServiceManager, ModelProvider)!.EPV(Nest);
            return StepExecutionResult.CreatePassedResult("Target EPV'd");
        }
        catch (Exception ex)
        {
            // The critical-error check runs before the failed result is built, so the flash
            // service is flagged even though the step returns normally.
            CheckForCriticalError(ex);
            return StepExecutionResult.CreateFailedResult(ex);
        }
    }

    public StepExecutionResult SeggerErase(StepExecutionInput paramList)
    {
        try
        {
            GetProgrammingService(Nest, ServiceManager, ModelProvider)!.Erase(Nest);
            return StepExecutionResult.CreatePassedResult("Target Erased");
        }
        catch (Exception ex)
        {
            CheckForCriticalError(ex);
            return StepExecutionResult.CreateFailedResult(ex);
        }
    }

    public StepExecutionResult SeggerProgramOnly(StepExecutionInput paramList)
    {
        try
        {
            GetProgrammingService(Nest, ServiceManager, ModelProvider)!.ProgramOnly(Nest);
            return StepExecutionResult.CreatePassedResult("Target Programmed");
        }
        catch (Exception ex)
        {
            CheckForCriticalError(ex);
            return StepExecutionResult.CreateFailedResult(ex);
        }
    }

    public StepExecutionResult SeggerVerify(StepExecutionInput paramList)
    {
        try
        {
            GetProgrammingService(Nest, ServiceManager, ModelProvider)!.Verify(Nest);
            return StepExecutionResult.CreatePassedResult("Target Verified");
        }
        catch (Exception ex)
        {
            CheckForCriticalError(ex);
            return StepExecutionResult.CreateFailedResult(ex);
        }
    }

    /// <summary>
    /// Unlike the operation steps, this logs the exception and builds the failed result from the
    /// message text only.
    /// </summary>
    public StepExecutionResult SeggerLoadSecurityModel(StepExecutionInput paramList)
    {
        try
        {
            return LoadSecurityModel(paramList);
        }
        catch (Exception ex)
        {
            CheckForCriticalError(ex);
            Log.Error(ex, "Could not load security model for in nest '{Nest}'", Nest);
            return StepExecutionResult.CreateFailedResult(ex.Message);
        }
    }

    /// <summary>
    /// Merges the source firmware and loads the merged HEX model through the J-Link service.
    /// </summary>
    /// <param name="paramList">Step parameters. The Source parameter is not used by this method.</param>
    /// <returns>The result of merging and loading the J-Link model.</returns>
    public StepExecutionResult SeggerMergeAndLoadModel(StepExecutionInput paramList)
    {
        // Has no critical-error check in its handler, so an out-of-memory failure here does not
        // flag the flash service.
        try
        {
            // Calls ResolveProgrammingService directly, skipping model validation, because this
            // step produces and loads the model.
            if (ResolveProgrammingService(Nest, ServiceManager) is not SeggerJLinkService jLinkService)
            {
                throw new InvalidOperationException("Source firmware merging requires a J-Link service.");
            }

            // The merged artifact's file path is put into the pass message.
            var mergedArtifact = jLinkService.MergeAndLoadModel(ModelProvider, Nest);
            return StepExecutionResult.CreatePassedResult($"J-Link merged HEX model loaded: {mergedArtifact.FilePath}");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not merge and load firmware for nest '{Nest}'", Nest);
            return StepExecutionResult.CreateFailedResult(ex.Message);
        }
    }

    public StepExecutionResult SeggerLoadDefaultModel(StepExecutionInput paramList)
    {
        try
        {
            // Also skips model validation, since it loads the default model for the nest.
            var service = ResolveProgrammingService(Nest, ServiceManager);
            if (service is SeggerJLinkService jLinkService)
            {
                jLinkService.LoadModel(ModelProvider, Nest);
                return StepExecutionResult.CreatePassedResult("J-Link merged HEX model loaded");
            }

            // Any non-J-Link service is treated as a SeggerFlashService; if it is another type,
            // the cast throws InvalidCastException, which the handler below turns into a failed
            // result.
            var seggerFlashService = (SeggerFlashService)service!;

            Log.Information("Loading normal programming model using test method...");
            var returnVal = seggerFlashService.LoadDefaultModel(ModelProvider, Nest);
            if (returnVal)
                Log.Information("Normal programming model is now loaded through test method.");

            // The boolean from the flash service decides pass or fail; the same value picks
            // "passed" or "failed" in the message.
            return StepExecutionResult.CreateAutoResult(returnVal, "Default model load " + (returnVal ? "passed" : "failed"));
        }
        catch (Exception ex)
        {
            CheckForCriticalError(ex);
            Log.Error(ex, "Could not load default model for nest '{Nest}'", Nest);
            return StepExecutionResult.CreateFailedResult(ex.Message);
        }
    }

    /// <summary>
    /// Any exception raised during the check is logged and swallowed, so the caller still returns
    /// its original failed result.
    /// </summary>
    private void CheckForCriticalError(Exception ex)
    {
        try
        {
            // A null exception or one without a message cannot match and is ignored.
            if (ex == null || string.IsNullOrEmpty(ex.Message)) return;

            // Takes the first SeggerFlashService among all services, not the one resolved for the
            // current nest.
            var flashService = ServiceManager.GetServiceEnumerable()
                .OfType<SeggerFlashService>()
                .FirstOrDefault();
            if (flashService == null) return;

            if (!Regex.IsMatch(ex.Message, CriticalErrorMessage)) return;

            flashService.SetCriticalError(true);
        }
        catch (Exception e)
        {
            Log.Error(e, "Error checking for Segger critical error");
        }
    }

    /// <summary>
    /// Loads the security model through the registered SeggerFlashService regardless of which
    /// service serves the nest; there is no J-Link path here.
    /// </summary>
    private StepExecutionResult LoadSecurityModel(StepExecutionInput paramList)
    {
        var seggerFlashService = ServiceManager.GetRegisteredService<SeggerFlashService>();
        if (seggerFlashService == null)
            throw new InvalidOperationException("Segger flash service not found.");

        // File paths are checked before the load is logged or attempted, so a missing file fails
        // the step without touching the programmer.
        var sourceFilepaths = GetSourceFilepaths(paramList);
        Log.Information("Loading security model using test method...");
        var returnVal = seggerFlashService.LoadSecurityModel(ModelProvider, Nest, sourceFilepaths);

        if (returnVal)
            Log.Information("Security model is now loaded through test method.");

        // Pass or fail follows the load's boolean, with an empty message in both cases.
        return StepExecutionResult.CreateAutoResult(returnVal, "");
    }
}
