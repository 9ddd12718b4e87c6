/*
 * Runs J-Link production steps for the test executive, each acting on the one J-Link service
 * assigned to the step's nest. Erase, program, verify and full flash go through
 * ExecuteJLinkOperation. That method resolves the service, validates the loaded model and then
 * runs the device call, tracking a phase name for its own logging. Backup, merge and model-load
 * steps run their Core method inside ProbeTestMethodUtilities.ExecuteProductionStep, which handles
 * the logging. Every failure path records the exception on SeggerOperationContext and converts it
 * to a failed result. JLinkFailure does that for device and backup work and LoadFailure for model
 * loading.
 */
using System.Runtime.CompilerServices;
using Serilog;
using Serilog.Context;
using IDEA.Hardware.Services;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.DB.Models;
using SeggerManager.Enums;
using SeggerManager.Exceptions;
using SeggerManager.Helpers;
using SeggerManager.Services;

namespace SeggerManager.Tests;

/// <summary>
/// Test methods that operate only through the J-Link service.
/// </summary>
public class JLinkTestMethods : TestMethodPackageBase
{
    /// <summary>
    /// Name of the step table parameter whose columns hold the output path and the four binary
    /// source paths used by the backup and merge steps.
    /// </summary>
    public const string SourceParamName = "Source";

    public const string OutputPathColumnName = "OutputPath";

    public const string MainBinaryColumnName = "MainBinaryPath";

    public const string Work1BinaryColumnName = "Work1BinaryPath";

    public const string Work2BinaryColumnName = "Work2BinaryPath";

    public const string Work3BinaryColumnName = "Work3BinaryPath";
    private const string OperationIdProperty = "OperationId";
    private const string MethodProperty = "Method";
    /// <summary>
    /// Replaces the exception text whenever the exception's Data marks the probe as absent, so a
    /// missing probe reads the same in every step.
    /// </summary>
    private const string ProbeAbsentMessage = "J-Link Pro is not connected";

    /// <summary>
    /// Used only by the model-load steps. Unlike JLinkFailure it never adds phase evidence. The `is
    /// true` pattern matches only a boxed true, so a missing ProbeAbsent key or a false value falls
    /// through to the raw exception message.
    /// </summary>
    private static StepExecutionResult LoadFailure(Exception exception) =>
        exception.Data["ProbeAbsent"] is true
            ? StepExecutionResult.CreateFailedResult(ProbeAbsentMessage)
            : StepExecutionResult.CreateFailedResult(exception.Message);

    public override ITestPackageDescriptor GetTestMethodPackageDescriptor()
    {
        return new TestPackageDescriptor(typeof(JLinkTestMethods), this);
    }

    /// <summary>
    /// The four device steps differ only in the SeggerProgrammingOperation they pass and their
    /// success text. ExecuteJLinkOperation supplies the resolved service and the nest to the lambda
    /// and takes the step name from the caller.
    /// </summary>
    public StepExecutionResult JLinkErase(StepExecutionInput paramList) =>
        ExecuteJLinkOperation((service, nest) => service.OperateWithEvidence(nest, SeggerProgrammingOperation.Erase),
            "J-Link main/work flash erased");

    public StepExecutionResult JLinkProgram(StepExecutionInput paramList) =>
        ExecuteJLinkOperation((service, nest) => service.OperateWithEvidence(nest, SeggerProgrammingOperation.ProgramOnly),
            "J-Link target programmed");

    public StepExecutionResult JLinkVerify(StepExecutionInput paramList) =>
        ExecuteJLinkOperation((service, nest) => service.OperateWithEvidence(nest, SeggerProgrammingOperation.Verify),
            "J-Link target verified");

    public StepExecutionResult JLinkEPV(StepExecutionInput paramList) =>
        ExecuteJLinkOperation((service, nest) => service.OperateWithEvidence(nest, SeggerProgrammingOperation.Flash),
            "J-Link target Erased Programmed and Verified");

    /// <summary>
    /// The outcome is logged by ExecuteProductionStep. JLinkBackupCore only builds the result.
    /// </summary>
    public StepExecutionResult JLinkBackup(StepExecutionInput paramList) =>
        ProbeTestMethodUtilities.ExecuteProductionStep(() => JLinkBackupCore(paramList), nameof(JLinkBackup), Nest);

    private StepExecutionResult JLinkBackupCore(StepExecutionInput paramList)
    {
        try
        {
            var service = GetJLinkService(Nest, ServiceManager);
            var source = GetSourceParameter(paramList);
            var path = GetOutputPath(source);
            var digest = service.BackupWithEvidence(Nest, path);
            var message = $"J-Link backup HEX saved: {path}; Output file SHA-256: {digest}; four main/work ranges; reload the model before programming. Manual power cycle required for application use.";
            // The success text goes through OpenOcdEvidence.AppendTo, so any recorded probe
            // evidence is attached after the path and the SHA-256 digest.
            return StepExecutionResult.CreatePassedResult(SeggerOperationContext.OpenOcdEvidence.AppendTo(message));
        }
        catch (Exception e)
        {
            SeggerOperationContext.RecordFailure(e);
            return JLinkFailure(e);
        }
    }

    /// <summary>
    /// Builds the failure result in three tiers. A probe-absent flag wins first. With no recorded
    /// evidence phase, the raw exception message is used. Otherwise the message names the phase,
    /// the outcome and the completed phases. For example, a TimeoutException during a phase named
    /// "Erase" gives "J-Link Erase timed out; completed phases: ...". The recovery advice and the
    /// appended evidence follow.
    /// </summary>
    private static StepExecutionResult JLinkFailure(Exception exception)
    {
        if (exception.Data["ProbeAbsent"] is true)
        {
            return StepExecutionResult.CreateFailedResult(ProbeAbsentMessage);
        }

        var evidence = SeggerOperationContext.OpenOcdEvidence;
        if (evidence?.Phase == null)
        {
            return StepExecutionResult.CreateFailedResult(exception.Message);
        }

        // A TaskCanceledException derives from OperationCanceledException, so it also reports as
        // "cancelled".
        var outcome = exception is OperationCanceledException ? "cancelled" :
            exception is TimeoutException ? "timed out" : "failed";
        var message = $"J-Link {evidence.Phase} {outcome}; completed phases: {evidence.CompletedPhases}. See operation log {SeggerOperationContext.CurrentOperationId}. {RecoveryDetails(exception)}";

        return StepExecutionResult.CreateFailedResult(evidence.AppendTo(message));
    }

    /// <summary>
    /// Called only from JLinkFailure after Phase has been checked as non-null. Only phases starting
    /// with "Backup" (ordinal, so case-sensitive) that also carry a string LastBackupDirectory in
    /// the exception Data point the operator at that directory. Every other case gets the generic
    /// advice.
    /// </summary>
    private static string RecoveryDetails(Exception exception)
    {
        if (!SeggerOperationContext.OpenOcdEvidence.Phase.StartsWith("Backup", StringComparison.Ordinal))
        {
            return "Inspect diagnostics before retrying; reconnect and reload the approved model.";
        }

        return exception.Data["LastBackupDirectory"] is string directory
            ? $"Inspect recovery files in {directory} before retrying; reconnect and reload the approved model."
            : "Inspect diagnostics before retrying; reconnect and reload the approved model.";
    }

    /// <summary>
    /// Combines four existing binaries named in the Source columns into the OutputPath file.
    /// </summary>
    public StepExecutionResult JLinkMergeBackup(StepExecutionInput paramList) =>
        ProbeTestMethodUtilities.ExecuteProductionStep(() => JLinkMergeBackupCore(paramList), nameof(JLinkMergeBackup), Nest);

    private StepExecutionResult JLinkMergeBackupCore(StepExecutionInput paramList)
    {
        try
        {
            var service = GetJLinkService(Nest, ServiceManager);
            var source = GetSourceParameter(paramList);
            var path = GetOutputPath(source);
            // Arguments are evaluated left to right, so a missing or nonexistent Main path is
            // reported before any Work path. Each path must name an existing file, or
            // GetParamFilepath throws before the service is called.
            var digest = service.MergeBackupWithEvidence(
                Nest,
                ProbeTestMethodUtilities.GetParamFilepath(source, MainBinaryColumnName),
                ProbeTestMethodUtilities.GetParamFilepath(source, Work1BinaryColumnName),
                ProbeTestMethodUtilities.GetParamFilepath(source, Work2BinaryColumnName),
                ProbeTestMethodUtilities.GetParamFilepath(source, Work3BinaryColumnName),
                path);
            // Unlike the backup step, this success text is returned without appending
            // OpenOcdEvidence.
            return StepExecutionResult.CreatePassedResult(
                $"J-Link binary backup merged: {path}; Output file SHA-256: {digest}");
        }
        catch (Exception e)
        {
            SeggerOperationContext.RecordFailure(e);
            return JLinkFailure(e);
        }
    }

    public StepExecutionResult JLinkMergeAndLoadModel(StepExecutionInput paramList) =>
        ProbeTestMethodUtilities.ExecuteProductionStep(() => JLinkMergeAndLoadModelCore(paramList),
            nameof(JLinkMergeAndLoadModel), Nest);

    private StepExecutionResult JLinkMergeAndLoadModelCore(StepExecutionInput paramList)
    {
        try
        {
            var service = GetJLinkService(Nest, ServiceManager);
            // The service merges and loads the model and returns both the prepared image (path and
            // digest) and the model id for the pass message.
            var (preparedImage, modelId) = service.MergeAndLoadModelWithEvidence(ModelProvider, Nest);
            return StepExecutionResult.CreatePassedResult(
                $"J-Link model {modelId} loaded; image {preparedImage.FilePath}; Image file SHA-256: {preparedImage.Sha256}");
        }
        catch (Exception e)
        {
            SeggerOperationContext.RecordFailure(e);
            // Model-load failures use LoadFailure, so the result carries no phase or recovery
            // text.
            return LoadFailure(e);
        }
    }

    public StepExecutionResult JLinkLoadDefaultModel(StepExecutionInput paramList) =>
        ProbeTestMethodUtilities.ExecuteProductionStep(() => JLinkLoadDefaultModelCore(paramList),
            nameof(JLinkLoadDefaultModel), Nest);

    private StepExecutionResult JLinkLoadDefaultModelCore(StepExecutionInput paramList)
    {
        try
        {
            var service = GetJLinkService(Nest, ServiceManager);
            // The service's returned text becomes the pass details as-is.
            return StepExecutionResult.CreatePassedResult(service.LoadModelWithEvidence(ModelProvider, Nest));
        }
        catch (Exception e)
        {
            SeggerOperationContext.RecordFailure(e);
            return LoadFailure(e);
        }
    }

    /// <summary>
    /// ResolveProgrammingService can return any ISeggerProgrammingService. If the nest's backend is
    /// not a SeggerJLinkService, the `as` cast yields null and the step fails here instead.
    /// </summary>
    private static SeggerJLinkService GetJLinkService(int nest, ITestServiceProvider serviceProvider) =>
        ProbeTestMethodUtilities.ResolveProgrammingService(nest, serviceProvider) as SeggerJLinkService
        ?? throw new InvalidOperationException("This method requires a J-Link service assigned to this nest; the configured backend does not support it.");

    private static StepParameter GetSourceParameter(StepExecutionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return input.GetStepParameter(SourceParamName, true) ?? throw new InvalidOperationException("Required table parameter 'Source' is missing.");
    }

    private static string GetOutputPath(StepParameter source)
    {
        // Whitespace-only values count as missing, just like null or empty ones.
        var path = source.GetDataValue(OutputPathColumnName);
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("Required 'OutputPath' is empty. Supply an absolute destination HEX path.");
        }
        return path;
    }

    /// <summary>
    /// The method argument comes from CallerMemberName, so it is the public step name such as
    /// "JLinkErase". It feeds both the log properties and the result switch below.
    /// </summary>
    private StepExecutionResult ExecuteJLinkOperation(
        Func<SeggerJLinkService, int, string> operation,
        string successMessage,
        [CallerMemberName] string method = "")
    {
        // This step creates its own operation context and pushes OperationId and Nest into the
        // Serilog log context. Both are disposed when the method returns, on success or failure
        // alike.
        using var operationContext = new SeggerOperationContext();
        var operationId = operationContext.OperationId;
        using var operationProperty = LogContext.PushProperty(OperationIdProperty, operationId);
        using var nestProperty = LogContext.PushProperty("Nest", Nest);
        var logger = Log.ForContext(MethodProperty, method).ForContext("Nest", Nest).ForContext(OperationIdProperty, operationId);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        logger.Information("Production step {Method} started for nest {Nest}; operation {OperationId}", method, Nest, operationId);
        SeggerJLinkService? service = null;
        // Phase and deviceDispatchStarted record how far the step got. A failure before dispatch
        // gets configuration advice. A failure after it gets probe-recovery advice.
        var phase = "ServiceResolution";
        var deviceDispatchStarted = false;

        try
        {
            service = GetJLinkService(Nest, ServiceManager);
            phase = "ModelValidation";
            // Validation runs before any device call. A model mismatch therefore fails with
            // deviceDispatchStarted still false.
            service.ValidateModel(ModelProvider, Nest);
            phase = "DeviceOperation";
            deviceDispatchStarted = true;
            var evidence = operation(service, Nest);
            logger.Information("Production step {Method} succeeded for nest {Nest} in {ElapsedMilliseconds} ms", method, Nest, System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            // Erase and Program return only the phase-specific result recorded in this context's
            // Evidence. Verify and Flash fall to the default arm. For example, JLinkVerify yields
            // "J-Link target verified; <evidence>" with the recorded evidence appended.
            var phaseResult = method switch
            {
                nameof(JLinkErase) => operationContext.Evidence.EraseResult,
                nameof(JLinkProgram) => operationContext.Evidence.ProgramResult,
                _ => operationContext.Evidence.AppendTo($"{successMessage}; {evidence}")
            };
            return StepExecutionResult.CreatePassedResult(phaseResult);
        }
        catch (OperationCanceledException e)
        {
            // Cancellation is logged at Information rather than Error and is not passed to
            // RecordFailure. The result is still a failed one, built by JLinkFailure.
            SeggerOperationContext.WithProbeFailure(logger, e).Information(e, "Production step {Method} cancelled for nest {Nest} in {ElapsedMilliseconds} ms", method, Nest, System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            return JLinkFailure(e);
        }
        catch (Exception e)
        {
            SeggerOperationContext.RecordFailure(e);
            var action = deviceDispatchStarted ? "Inspect diagnostics before retrying; failed probe work requires reconnect and approved-model reload." : "Correct the model or service configuration and explicitly load the current model before retrying.";
            // Each Data key is attached as its own log property. Keys an exception does not set
            // come through as null rather than failing.
            SeggerOperationContext.WithProbeFailure(logger, e)
                .ForContext("ValidationReason", e.Data["ValidationReason"])
                .ForContext("ExpectedModelId", e.Data["ExpectedModelId"])
                .ForContext("LoadedModelId", e.Data["LoadedModelId"])
                .ForContext("LoadedFirmwarePath", e.Data["LoadedFirmwarePath"])
                .ForContext("IsReady", e.Data["IsReady"])
                .ForContext("ParameterName", e.Data["ParameterName"])
                .ForContext("CompletedOperationSteps", e.Data["CompletedOperationSteps"])
                .ForContext("CompletedBackupRanges", e.Data["CompletedBackupRanges"])
                .ForContext("LastBackupDirectory", e.Data["LastBackupDirectory"])
                .Error(e, "{Method} failed for nest {Nest} during {Phase}: {FailureReason}; device dispatch started {DeviceDispatchStarted}; {Recovery} Operation {OperationId} took {ElapsedMilliseconds} ms; last recorded FLASH phases {CompletedOperationSteps}, backup ranges {CompletedBackupRanges}, recovery directory {RecoveryDirectory}", method, Nest, phase, SeggerOperationContext.DescribeFailure(e), deviceDispatchStarted, action, operationId, System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds, e.Data["CompletedOperationSteps"], e.Data["CompletedBackupRanges"], e.Data["LastBackupDirectory"]);
            return JLinkFailure(e);
        }
    }
}
