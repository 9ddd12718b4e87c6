/*
 * Keeps an ambient operation scope in an AsyncLocal so that code further down the same async flow
 * can find the current operation's id, its shared OpenOcd evidence and a slot for the failure. A
 * nested context reuses the outer context's OperationId and Evidence, so only the outermost one
 * creates them and counts as owner. Each context pushes OperationId onto the Serilog LogContext
 * for its lifetime. Contexts must be disposed in reverse order of creation, because Dispose
 * restores whatever context was current when this one was built.
 */
using Serilog;
using Serilog.Context;

namespace SeggerManager.Helpers
{
    internal sealed class SeggerOperationContext : IDisposable
    {
        internal const string CompletedOperationStepsProperty = "CompletedOperationSteps";
        internal const string CompletedBackupRangesProperty = "CompletedBackupRanges";
        internal const string RecoveryDirectoryProperty = "LastBackupDirectory";
        internal const string ValidationReasonProperty = "ValidationReason";
        internal const string ParameterNameProperty = "ParameterName";
        internal const string ExpectedModelIdProperty = "ExpectedModelId";
        internal const string LoadedModelIdProperty = "LoadedModelId";
        internal const string LoadedFirmwarePathProperty = "LoadedFirmwarePath";
        internal const string IsReadyProperty = "IsReady";
        internal const string ProbeSerialProperty = "ProbeSerial";
        internal const string IsConnectedProperty = "IsConnected";
        internal const string ProbePhaseProperty = "ProbePhase";

        /// <summary>
        /// AsyncLocal makes the value follow the async flow, so a value set inside an awaited
        /// callee does not leak back to its caller.
        /// </summary>
        private static readonly AsyncLocal<SeggerOperationContext?> Current = new();
        private readonly SeggerOperationContext? _parent;
        private readonly IDisposable _operationScope;
        internal static bool HasOwner => Current.Value is not null;
        internal static OpenOcdStepEvidence? OpenOcdEvidence => Current.Value?.Evidence;
        internal static Guid? CurrentOperationId => Current.Value?.OperationId;
        /// <summary>
        /// Only a context created while none was current is the owner; nested ones share its id and
        /// evidence.
        /// </summary>
        internal bool IsOwner => _parent is null;
        internal Guid OperationId { get; }
        internal Exception? Failure { get; private set; }
        internal string? FailureDetail { get; private set; }
        internal OpenOcdStepEvidence Evidence { get; }

        /// <summary>
        /// Probe details are appended only when the exception's Data holds a probe serial;
        /// otherwise the plain message is returned.
        /// </summary>
        internal static string DescribeFailure(Exception exception)
        {
            if (!exception.Data.Contains(ProbeSerialProperty))
                return exception.Message;
            return $"{exception.Message} Probe {exception.Data[ProbeSerialProperty]}; phase {exception.Data[ProbePhaseProperty]}; connected {exception.Data[IsConnectedProperty]}. Reconnect and explicitly reload the model before retrying.";
        }

        /// <summary>
        /// Always applies the OpenOcd diagnostics first, then adds the probe fields as
        /// non-destructured properties when a probe serial is present.
        /// </summary>
        internal static ILogger WithProbeFailure(ILogger logger, Exception exception)
        {
            logger = OpenOcdProcess.WithDiagnostics(logger, exception);
            if (!exception.Data.Contains(ProbeSerialProperty))
                return logger;
            return logger.ForContext(ProbeSerialProperty, exception.Data[ProbeSerialProperty], false).ForContext(IsConnectedProperty, exception.Data[IsConnectedProperty], false).ForContext(ProbePhaseProperty, exception.Data[ProbePhaseProperty], false).ForContext("ProbeAbsent", exception.Data["ProbeAbsent"], false);
        }

        /// <summary>
        /// Does nothing when no context is current, so callers outside an operation may call it
        /// freely; a later call overwrites an earlier detail.
        /// </summary>
        internal static void RecordFailureDetail(string detail)
        {
            if (Current.Value is not null)
                Current.Value.FailureDetail = detail;
        }

        internal static void RecordFailure(Exception exception)
        {
            if (Current.Value is not null)
                Current.Value.Failure = exception;
        }

        /// <summary>
        /// The parent must be captured before Current is replaced, since Dispose relies on it to
        /// restore the chain.
        /// </summary>
        internal SeggerOperationContext()
        {
            _parent = Current.Value;
            OperationId = _parent?.OperationId ?? Guid.NewGuid();
            Evidence = _parent?.Evidence ?? new OpenOcdStepEvidence();
            _operationScope = LogContext.PushProperty("OperationId", OperationId);
            Current.Value = this;
        }

        /// <summary>
        /// Restores the parent before popping the log property, mirroring the constructor's order
        /// in reverse.
        /// </summary>
        public void Dispose()
        {
            Current.Value = _parent;
            _operationScope.Dispose();
        }
    }
}
