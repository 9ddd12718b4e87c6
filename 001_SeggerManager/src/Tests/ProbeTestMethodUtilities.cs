/*
 * Shared helpers for Segger probe steps. ExecuteProductionStep runs a step inside a fresh
 * SeggerOperationContext and log scope, then logs its outcome. ResolveProgrammingService picks the
 * single backend and probe assigned to a nest. GetParamFilepath reads a required, existing file
 * path from a step parameter column.
 */
using Serilog;
using System.Diagnostics;
using Serilog.Context;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.DB.Models;
using SeggerManager.Exceptions;
using SeggerManager.Helpers;
using SeggerManager.Services.Interfaces;

namespace SeggerManager.Tests;

internal static class ProbeTestMethodUtilities
{
    /// <summary>
    /// The wrapper only logs. Whatever execute returns is passed back unchanged. Cancellation is
    /// judged from the context's recorded Failure, not from the result. An exception thrown by
    /// execute leaves without outcome logging, and the using declarations still dispose the context
    /// and log properties.
    /// </summary>
    internal static StepExecutionResult ExecuteProductionStep(
        Func<StepExecutionResult> execute,
        string method,
        int nest)
    {
        using var operationContext = new SeggerOperationContext();
        using var nestProperty = LogContext.PushProperty("Nest", nest);
        using var methodProperty = LogContext.PushProperty("Method", method);
        var logger = Log.ForContext("Method", method).ForContext("Nest", nest).ForContext("OperationId", operationContext.OperationId);
        var started = Stopwatch.GetTimestamp();
        logger.Information("{Method} started for nest {Nest}; operation {OperationId}", method, nest, operationContext.OperationId);

        var result = execute();
        var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;

        // Both cancellation types log at Information and return before the failure branch, even
        // though the result is a failure.
        if (operationContext.Failure is OperationCanceledException or FlasherProXLOperationCanceledException)
        {
            SeggerOperationContext.WithProbeFailure(logger, operationContext.Failure).Information(
                operationContext.Failure,
                "{Method} cancelled for nest {Nest} in {ElapsedMilliseconds} ms",
                method,
                nest,
                elapsed);
            return result;
        }

        if (!result.Result)
        {
            (operationContext.Failure == null ? logger : SeggerOperationContext.WithProbeFailure(logger, operationContext.Failure)).Error(
                operationContext.Failure,
                "{Method} failed for nest {Nest}: {FailureReason}; operation {OperationId} took {ElapsedMilliseconds} ms; inspect the failed result and correct configuration or recover the probe before retrying",
                method,
                nest,
                operationContext.FailureDetail ?? result.Details,
                operationContext.OperationId,
                elapsed);
            return result;
        }

        logger.Information(
            "{Method} succeeded for nest {Nest} in {ElapsedMilliseconds} ms",
            method,
            nest,
            elapsed);
        return result;
    }

    internal static ISeggerProgrammingService ResolveProgrammingService(
        int nest,
        ITestServiceProvider serviceProvider)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);

        // A service qualifies only if it is a DeviceServiceBase, implements
        // ISeggerProgrammingService and lists a device whose NestIndexes contains the nest. A
        // device with null NestIndexes never matches.
        var services = serviceProvider.GetServiceEnumerable().OfType<IDEA.Hardware.Services.DeviceServiceBase>()
            .Where(service => service is ISeggerProgrammingService)
            .Where(service => service.GetDeviceList().Any(device =>
                device.NestIndexes?.Contains(nest) == true)).Cast<ISeggerProgrammingService>().ToArray();

        // Zero or several matching backends both fail. For example, two services that each list
        // nest 2 give "found 2".
        if (services.Length != 1)
        {
            throw new InvalidOperationException(
                $"Expected one Segger programming service for nest {nest}; found {services.Length}.");
        }

        // Even with one backend, exactly one of its devices may be assigned to the nest.
        var probeCount = ((IDEA.Hardware.Services.DeviceServiceBase)services[0]).GetDeviceList().Count(device => device.NestIndexes?.Contains(nest) == true);
        if (probeCount != 1)
        {
            throw new InvalidOperationException(
                $"Expected one Segger probe for nest {nest}; found {probeCount}.");
        }

        Log.Debug("Selected {ServiceType} for nest {Nest}; exactly one backend and probe assigned", services[0].GetType().Name, nest);
        return services[0];
    }

    /// <summary>
    /// Checks run in order: null parameter, empty column name, empty cell value, then file
    /// existence. The path is returned exactly as stored.
    /// </summary>
    internal static string GetParamFilepath(StepParameter parameter, string columnName)
    {
        ArgumentNullException.ThrowIfNull(parameter);

        if (string.IsNullOrEmpty(columnName))
        {
            throw new ArgumentException($"'{nameof(columnName)}' cannot be null or empty.", nameof(columnName));
        }

        var filepath = parameter.GetDataValue(columnName);

        if (string.IsNullOrEmpty(filepath))
        {
            throw new InvalidOperationException($"Flasher filepath for column name '{columnName}' is empty");
        }

        if (!File.Exists(filepath))
        {
            throw new InvalidOperationException($"Flash source file with file path '{filepath}' does not exist.");
        }

        return filepath;
    }
}
