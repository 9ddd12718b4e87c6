/*
 * Runs and checks production test steps that use a Segger programmer. ExecuteProductionStep runs a
 * step delegate inside a SeggerOperationContext and a log scope, times it, and logs the outcome
 * from the context's recorded failure and the result flag. ResolveProgrammingService picks the one
 * programming backend that serves a nest. GetParamFilepath reads a flash file path from step
 * parameters and checks that the file exists. The methods keep no shared state.
 */
using System.IO;

using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.DB.Models;
using IDEA.Hardware.Services;
using IDEA.Hardware;
using IDEA.CommonModels.Interfaces;
using SeggerManager.Helpers;
using SeggerManager.Services.Interfaces;
using Serilog;
using Serilog.Context;

using SeggerManager.Exceptions;

namespace SeggerManager.Tests;

internal static class ProgrammerTestMethodUtilities
{
    internal static StepExecutionResult ExecuteProductionStep(
        Func<StepExecutionResult> execute,
        string method,
        int nest)
    {
        // Failure and FailureDetail are read from this context after execute returns, so it must
        // stay alive for the whole call; it is disposed when the method exits.
        using var operationContext = new SeggerOperationContext();
        using (LogContext.PushProperty("Nest", nest))
        using (LogContext.PushProperty("Method", method))
        {
            var logger = Log.ForContext("Method", method)
                .ForContext("Nest", nest)
                .ForContext("OperationId", operationContext.OperationId);
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            logger.Information("{Method} started for nest {Nest}; operation {OperationId}",
                method, nest, operationContext.OperationId);
            var result = execute();
            var elapsedMilliseconds = System.Diagnostics.Stopwatch
                .GetElapsedTime(started).TotalMilliseconds;
            // Cancellation is checked first, so a cancelled step logs at Information even if
            // result.Result is false. Otherwise a false result logs an Error that prefers
            // FailureDetail over result.Details. Every branch returns the result unchanged, and
            // exceptions thrown by execute are not caught here.
            switch (operationContext.Failure)
            {
                case OperationCanceledException or FlasherOperationCanceledException:
                    logger.Information(
                        "{Method} cancelled for nest {Nest} in {ElapsedMilliseconds} ms",
                        method, nest, elapsedMilliseconds);
                    return result;
                case var _ when !result.Result:
                    logger.Error(
                        operationContext.Failure,
                        "{Method} failed for nest {Nest}: {FailureReason}; operation {OperationId} took {ElapsedMilliseconds} ms; inspect the failed result and correct configuration or recover the probe before retrying",
                        method, nest, operationContext.FailureDetail ?? result.Details,
                        operationContext.OperationId, elapsedMilliseconds);
                    return result;
                default:
                    logger.Information("{Method} succeeded for nest {Nest} in {ElapsedMilliseconds} ms",
                    method, nest, elapsedMilliseconds);
                    return result;
            }
        }
    }

    internal static ISeggerProgrammingService ResolveProgrammingService(
        int nest,
        ITestServiceProvider serviceProvider)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        // Keeps only DeviceServiceBase services that also implement ISeggerProgrammingService and
        // list at least one device whose NestIndexes contains nest. A device with null NestIndexes
        // never matches.
        var services = serviceProvider.GetServiceEnumerable()
            .OfType<DeviceServiceBase>()
            .Where(service => service is ISeggerProgrammingService)
            .Where(service => service.GetDeviceList()
                .Any(device => device.NestIndexes?.Contains(nest) == true))
            .Cast<ISeggerProgrammingService>()
            .ToArray();
        // Both zero and several matches throw; for example, two backends that both list nest 3
        // give "found 2".
        if (services.Length != 1)
        {
            throw new InvalidOperationException(
                    $"Expected one Segger programming service for nest {nest}; found {services.Length}.");
        }

        var selectedService = (DeviceServiceBase)services[0];
        // One service can still list several devices on the same nest, which is also ambiguous, so
        // exactly one device must match.
        var programmerCount = selectedService.GetDeviceList()
            .Count(device => device.NestIndexes?.Contains(nest) == true);
        if (programmerCount != 1)
        {
            throw new InvalidOperationException(
                $"Expected one Segger programmer for nest {nest}; found {programmerCount}.");
        }

        Log.Debug("Selected {ServiceType} for nest {Nest}; exactly one backend and programmer assigned",
            services[0].GetType().Name, nest);
        return services[0];
    }

    internal static string GetParamFilepath(StepParameter parameter, string columnName)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        if (string.IsNullOrEmpty(columnName))
        {
            throw new ArgumentException($"'{nameof(columnName)}' cannot be null or empty.", nameof(columnName));
        }

        // An empty or missing value throws with the column name. A relative path is checked by
        // File.Exists against the process's current directory.
        var value = parameter.GetDataValue(columnName);
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException($"Flasher filepath for column name '{columnName}' is empty");
        }

        if (!File.Exists(value))
        {
            throw new InvalidOperationException($"Flash source file with file path '{value}' does not exist.");
        }

        return value;
    }
}
