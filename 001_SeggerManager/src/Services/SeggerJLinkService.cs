/*
 * Runs a Segger J-Link probe as a programming service addressed by nest index. Every entry point
 * finds the one probe for a nest through GetProgrammingDevice and runs inside ExecuteLogged or
 * ExecuteLoggedAsync, which log timing and failures. Loading a model reads the merged, main and
 * work hex parameters from the model provider and invalidates the probe. It then loads an existing
 * merged file, or merges the sources and loads the result. Validation compares the probe's
 * readiness, loaded model id, firmware path and merge sources with the current model, and
 * invalidates the probe on any mismatch.
 */
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.DB;
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using SeggerManager.Devices;
using SeggerManager.Enums;
using SeggerManager.Helpers;
using SeggerManager.Models;
using SeggerManager.Services.Interfaces;
using SeggerManager.Services.Models;
using SeggerManager.Settings;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace SeggerManager.Services
{
    /// <summary>
    /// Each rejection stores ValidationReason, ParameterName and ExpectedModelId in Exception.Data.
    /// ValidateModelCore then adds the probe's loaded model id, firmware path and readiness, so
    /// failure details can be read from Data as well as from the message.
    /// </summary>
    public class SeggerJLinkService : SeggerProgrammingService<SeggerJLinkProbe, SeggerJLinkDescriptor>
    {
        /// <summary>
        /// These names are passed to ReadModelParameters. The first is the merged image path; the
        /// other two are the main and work hex paths that are merged into it.
        /// </summary>
        public const string MergedHexParameterName = "JLinkProMergedHexFilepath";
        public const string MainHexParameterName = "JLinkProMainHexFilepath";
        public const string WorkHexParameterName = "JLinkProWorkHexFilepath";

        /// <summary>
        /// A reason is stored by name in the ValidationReason Data entry. MissingProvider is set
        /// directly in ValidateModelCore; every other reason goes through RejectModel.
        /// </summary>
        private enum ModelValidationFailure
        {
            MissingProvider,
            MissingModel,
            ModelNotLoaded,
            LoadedModelMismatch,
            FirmwarePathMismatch,
            MergedSourceChanged
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers write throw RejectModel(...),
        /// which also works in a ?? throw expression. An omitted parameter name or model id is
        /// stored in Data as null.
        /// </summary>
        static InvalidOperationException RejectModel(ModelValidationFailure reason, string message, string parameter = null, int? expectedModelId = null)
        {
            InvalidOperationException exception = new(message);
            exception.Data["ValidationReason"] = reason.ToString();
            exception.Data["ParameterName"] = parameter;
            exception.Data["ExpectedModelId"] = expectedModelId;
            Log.Debug("J-Link validation check failed: {FailureReason}; parameter {ParameterName}; {FailureDetail}", reason, parameter, message);
            return exception;
        }

        /// <summary>
        /// A model with no merged-path column is treated like one with an empty value: null is
        /// returned. Callers turn null or whitespace into a null full path. Any other exception
        /// from the provider propagates.
        /// </summary>
        static string ReadMergedPath(ITEModelDataProvider modelProvider)
        {
            try
            {
                return modelProvider.ReadModelParameters(MergedHexParameterName);
            }
            catch (ColumnNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only current is normalized with Path.GetFullPath; expected is compared as given,
        /// ignoring case, so it matches only if it is already a full path. Example: current
        /// fw\main.hex, with C:\line as the working directory, becomes C:\line\fw\main.hex and
        /// passes only if the artifact holds that path. A null or empty current makes GetFullPath
        /// throw before the comparison.
        /// </summary>
        static void ValidateSourcePath(string parameter, string current, string expected)
        {
            Log.Debug("Checking merged source parameter {ParameterName}: current {SourcePath}, loaded {ExpectedSourcePath}", parameter, current, expected);
            string fullCurrent = Path.GetFullPath(current);
            if (!string.Equals(expected, fullCurrent, StringComparison.OrdinalIgnoreCase))
            {
                throw RejectModel(ModelValidationFailure.MergedSourceChanged, $"Model firmware source '{parameter}' changed from '{expected}' to '{current}'; explicitly merge and load again.", parameter);
            }
        }

        /// <summary>
        /// Skipped when the probe holds no merged artifact. Otherwise the main and work parameters
        /// must still resolve to the source paths the artifact records, and main is checked before
        /// work.
        /// </summary>
        static void ValidateMergedSources(ITEModelDataProvider modelProvider, SeggerJLinkProbe device)
        {
            MergedHexArtifact artifact = device.MergedFirmware;
            if (artifact == null)
            {
                return;
            }
            string main = modelProvider.ReadModelParameters(MainHexParameterName);
            string work = modelProvider.ReadModelParameters(WorkHexParameterName);
            ValidateSourcePath(MainHexParameterName, main, artifact.MainSourcePath);
            ValidateSourcePath(WorkHexParameterName, work, artifact.WorkSourcePath);

            Log.Debug("Checking merged source integrity for {MainSourcePath} and {WorkSourcePath}", artifact.MainSourcePath, artifact.WorkSourcePath);
            // The handle is disposed when this method returns, so nothing stays locked after
            // validation; a failure while taking it propagates to the caller.
            using var _ = artifact.LockSources();
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is thrown: current model present,
        /// probe ready, same model id loaded, same firmware path, then unchanged merge sources. A
        /// blank or missing merged parameter makes expectedPath null, which matches only a probe
        /// whose ConfiguredFirmwarePath is also null.
        /// </summary>
        static void ValidateModelInput(ITEModelDataProvider modelProvider, SeggerJLinkProbe device)
        {
            ITEReadableModel model = modelProvider.GetCurrentModel() ?? throw RejectModel(ModelValidationFailure.MissingModel, "Current model is missing.");
            Log.Debug("Reading model parameter {ParameterName} for current model {ExpectedModelId}", MergedHexParameterName, model.Id);
            string merged = ReadMergedPath(modelProvider);
            string expectedPath = string.IsNullOrWhiteSpace(merged) ? null : Path.GetFullPath(merged);
            Log.Debug("Checking J-Link model {ExpectedModelId} against loaded model {LoadedModelId}; ready {IsReady}; parameter {ParameterName} is {ConfiguredFirmwarePath}, loaded firmware {LoadedFirmwarePath}", model.Id, device.LoadedModelId, device.IsReady, MergedHexParameterName, merged, device.FirmwarePath);
            if (!device.IsReady)
            {
                throw RejectModel(ModelValidationFailure.ModelNotLoaded, $"ModelNotLoaded: J-Link is not ready; current model {model.Id}, loaded model {device.LoadedModelId}. Load the model again.", expectedModelId: model.Id);
            }
            if (device.LoadedModelId != model.Id)
            {
                throw RejectModel(ModelValidationFailure.LoadedModelMismatch, $"LoadedModelMismatch: current J-Link model {model.Id} differs from loaded model {device.LoadedModelId}. Load the model again.", expectedModelId: model.Id);
            }

            // The comparison ignores case, and two nulls compare equal, so a model with no merged
            // path passes this step when the probe also has none configured.
            if (!string.Equals(device.ConfiguredFirmwarePath, expectedPath, StringComparison.OrdinalIgnoreCase))
            {
                throw RejectModel(ModelValidationFailure.FirmwarePathMismatch, $"FirmwarePathMismatch: model parameter '{MergedHexParameterName}' is '{merged}', loaded firmware is '{device.FirmwarePath}'. Load the model again.", MergedHexParameterName, model.Id);
            }
            ValidateMergedSources(modelProvider, device);
        }

        /// <inheritdoc/>
        public override HardwareDeviceType DeviceType => HardwareDeviceType.SeggerJLinkProbe;
        /// <inheritdoc/>
        public override event EventHandler OnDeviceConnected;
        /// <inheritdoc/>
        public override event EventHandler OnDeviceDisconnected;
        /// <inheritdoc/>
        public override event EventHandler OnDeviceOpenError;
        /// <inheritdoc/>
        public override event EventHandler OnDeviceCloseError;

        /// <summary>
        /// The evidence variants block on the probe's async call and return its evidence string.
        /// ExecuteLogged logs them under the calling member's name, for example
        /// OperateWithEvidence.
        /// </summary>
        internal string OperateWithEvidence(int nestIndex, SeggerProgrammingOperation operation)
            => ExecuteLogged(nestIndex, () => GetProgrammingDevice(nestIndex, out _).OperateWithEvidenceAsync(operation).GetAwaiter().GetResult());

        internal string BackupWithEvidence(int nestIndex, string outputPath)
            => ExecuteLogged(nestIndex, () => GetProgrammingDevice(nestIndex, out _).BackupWithEvidenceAsync(outputPath).GetAwaiter().GetResult());

        internal string MergeBackupWithEvidence(int nestIndex, string main, string work1, string work2, string work3, string output)
            => ExecuteLogged(nestIndex, () => GetProgrammingDevice(nestIndex, out _).MergeBackupWithEvidenceAsync(main, work1, work2, work3, output).GetAwaiter().GetResult());

        /// <inheritdoc/>
        public Task BackupAsync(int nestIndex, string outputPath, CancellationToken cancellationToken = default)
            => ExecuteLoggedAsync(nestIndex, () => GetProgrammingDevice(nestIndex, out _).BackupAsync(outputPath, cancellationToken));

        /// <inheritdoc/>
        public Task FlashAsync(int nestIndex, CancellationToken cancellationToken = default)
            => ExecuteLoggedAsync(nestIndex, () => GetProgrammingDevice(nestIndex, out _).FlashAsync(cancellationToken));

        /// <inheritdoc/>
        public Task MergeBackupAsync(int nestIndex, string mainPath, string work1Path, string work2Path, string work3Path, string outputPath, CancellationToken cancellationToken = default)
            => ExecuteLoggedAsync(nestIndex, () => GetProgrammingDevice(nestIndex, out _).MergeBackupAsync(mainPath, work1Path, work2Path, work3Path, outputPath, cancellationToken));

        /// <inheritdoc/>
        public void LoadModel(ITEModelDataProvider modelProvider, int nestIndex)
        {
            // The evidence text describing what was loaded is discarded here;
            // LoadModelWithEvidence returns it.
            _ = LoadModelWithEvidence(modelProvider, nestIndex);
        }

        internal string LoadModelWithEvidence(ITEModelDataProvider modelProvider, int nestIndex)
        {
            // Because of CallerMemberName, the load is logged as LoadModelWithEvidence whether it
            // is entered here or through LoadModel.
            return ExecuteLogged(nestIndex, () => LoadModelCore(modelProvider, nestIndex));
        }

        private string LoadModelCore(ITEModelDataProvider modelProvider, int nestIndex)
        {
            ArgumentNullException.ThrowIfNull(modelProvider);
            SeggerJLinkProbe device = GetProgrammingDevice(nestIndex, out _);
            // The connection is ensured before the probe is changed. The loaded model is then
            // invalidated, so any later throw in this method leaves the probe invalidated rather
            // than holding the previous model.
            device.EnsureConnectionAsync().GetAwaiter().GetResult();
            device.InvalidateModel();
            ITEReadableModel model = modelProvider.GetCurrentModel();
            if (model == null)
            {
                throw RejectModel(ModelValidationFailure.MissingModel, "Current model is missing.");
            }
            Log.Debug("Loading J-Link model {ModelId} for nest {Nest}; merged firmware parameter {ParameterName}", model.Id, nestIndex, MergedHexParameterName);
            string mergedPath = ReadMergedPath(modelProvider);
            // A blank or missing parameter gives null. Otherwise the path is made absolute, the
            // same way ValidateModelInput later resolves this parameter.
            string finalHexFilePath = string.IsNullOrWhiteSpace(mergedPath) ? null : Path.GetFullPath(mergedPath);

            // An existing merged file is loaded as is, without re-merging; for example,
            // out\merged.hex present on disk is loaded directly. If the file is absent or the
            // parameter is blank, the main and work files are merged with finalHexFilePath as the
            // output, which is null in the blank case.
            if (finalHexFilePath is not null && Path.Exists(finalHexFilePath))
            {
                return device.LoadFirmwareWithEvidenceAsync(model.Id, finalHexFilePath).GetAwaiter().GetResult();
            }
            MergedHexArtifact artifact = device.MergeAndLoadFirmware(model.Id, modelProvider.ReadModelParameters(MainHexParameterName), modelProvider.ReadModelParameters(WorkHexParameterName), finalHexFilePath);
            // On the merge path the evidence is built here from the artifact's file path and its
            // SHA-256 hash.
            return $"Image: {artifact.FilePath}; SHA-256: {artifact.Sha256}";
        }

        /// <summary>
        /// Merges the model's hex files and loads the merged firmware into the J-Link hardware.
        /// </summary>
        /// <param name="modelProvider">The model data provider used to read the model parameters.</param>
        /// <param name="nestIndex">The index of the programming nest.</param>
        /// <returns>The merged artifact loaded into the J-Link.</returns>
        public MergedHexArtifact MergeAndLoadModel(ITEModelDataProvider modelProvider, int nestIndex)
            => MergeAndLoadModelWithEvidence(modelProvider, nestIndex).Artifact;

        /// <summary>
        /// Returns the current model id together with the artifact; MergeAndLoadModel keeps only
        /// the artifact.
        /// </summary>
        internal (MergedHexArtifact Artifact, int ModelId) MergeAndLoadModelWithEvidence(ITEModelDataProvider modelProvider, int nestIndex)
            => ExecuteLogged(nestIndex, () => MergeAndLoadModelCore(modelProvider, nestIndex));

        /// <summary>
        /// Unlike LoadModelCore, this always merges, even when the merged file already exists, and
        /// it passes the merged parameter as read rather than as a full path.
        /// </summary>
        private (MergedHexArtifact Artifact, int ModelId) MergeAndLoadModelCore(ITEModelDataProvider modelProvider, int nestIndex)
        {
            ArgumentNullException.ThrowIfNull(modelProvider);
            SeggerJLinkProbe device = GetProgrammingDevice(nestIndex, out _);
            device.EnsureConnectionAsync().GetAwaiter().GetResult();
            // The probe is invalidated before the model is read, so a missing model or a failed
            // merge throws with the probe already invalidated.
            device.InvalidateModel();
            ITEReadableModel model = modelProvider.GetCurrentModel() ?? throw RejectModel(ModelValidationFailure.MissingModel, "Current model is missing.");
            Log.Debug("Merging and loading J-Link model {ModelId} for nest {Nest}", model.Id, nestIndex);
            return (device.MergeAndLoadFirmware(
                model.Id,
                modelProvider.ReadModelParameters(MainHexParameterName),
                modelProvider.ReadModelParameters(WorkHexParameterName),
                ReadMergedPath(modelProvider)), model.Id);
        }

        /// <inheritdoc/>
        public void ValidateModel(ITEModelDataProvider modelProvider, int nestIndex)
        {
            // ExecuteLogged needs a result, so validation is wrapped in a delegate that returns
            // true and the value is discarded.
            _ = ExecuteLogged(nestIndex, () =>
            {
                ValidateModelCore(modelProvider, nestIndex);
                return true;
            });
        }

        private void ValidateModelCore(ITEModelDataProvider modelProvider, int nestIndex)
        {
            Log.Debug("Validating J-Link model for nest {Nest}", nestIndex);
            // The null check runs before the probe lookup and puts MissingProvider in Data,
            // matching the shape of RejectModel failures.
            if (modelProvider == null)
            {
                throw new ArgumentNullException(nameof(modelProvider)) { Data = { ["ValidationReason"] = ModelValidationFailure.MissingProvider.ToString() } };
            }

            // The probe lookup is outside the try, so when no single probe serves the nest there
            // is no device to annotate or invalidate.
            SeggerJLinkProbe device = GetProgrammingDevice(nestIndex, out _);
            try
            {
                device.EnsureConnectionAsync().GetAwaiter().GetResult();
                ValidateModelInput(modelProvider, device);
                Log.Debug("J-Link model {ModelId} validated for nest {Nest}", device.LoadedModelId, nestIndex);
            }
            catch (Exception exception)
            {
                // Any failure, including a failed connection, is annotated with the probe's loaded
                // model, firmware path and readiness. The model is then invalidated so the next
                // use needs a fresh load, and throw; keeps the original stack trace.
                Log.Debug(exception, "J-Link model validation rejected for nest {Nest}: {FailureReason}; ready {IsReady}, loaded model {LoadedModelId}, loaded firmware {LoadedFirmwarePath}; invalidating loaded model", nestIndex, exception.Message, device.IsReady, device.LoadedModelId, device.FirmwarePath);
                exception.Data["LoadedModelId"] = device.LoadedModelId;
                exception.Data["LoadedFirmwarePath"] = device.FirmwarePath;
                exception.Data["IsReady"] = device.IsReady;
                device.InvalidateModel();
                throw;
            }
        }

        /// <inheritdoc/>
        protected virtual SeggerJLinkProbe CreateProbe(SeggerJLinkDescriptor descriptor)
        {
            // Each new probe gets settings from JLinkProSettings.Load. OpenDevice creates probes
            // only through this virtual method, so a derived service can supply a different probe.
            return new SeggerJLinkProbe(descriptor, JLinkProSettings.Load());
        }

        /// <inheritdoc/>
        protected override SeggerJLinkProbe OpenDevice(SeggerJLinkDescriptor descriptor)
        {
            using SeggerOperationContext context = new();
            // Descriptor fields are read with ?. because logging happens before the null check
            // inside the try. A null descriptor still logs, then throws ArgumentNullException into
            // the catch.
            ILogger logger = Log.ForContext("OperationId", context.OperationId).ForContext("ProbeSerial", descriptor?.SerialNumber);
            // When the context is the owner, start and success are logged at Information and
            // failure at Error; otherwise they are logged only at Debug.
            Serilog.Events.LogEventLevel level = context.IsOwner ? Serilog.Events.LogEventLevel.Information : Serilog.Events.LogEventLevel.Debug;
            long started = Stopwatch.GetTimestamp();
            logger.Write(level, "Initializing J-Link service probe {ProbeSerial}; enabled {Enabled}; operation {OperationId}", descriptor?.SerialNumber, descriptor?.Enabled, context.OperationId);
            SeggerJLinkProbe device = null;
            try
            {
                ArgumentNullException.ThrowIfNull(descriptor);
                device = CreateProbe(descriptor);
                OpenDeviceCore(descriptor, device);
                logger.Write(level, "J-Link service probe {ProbeSerial} initialized; connected {IsConnected} reports USB probe preparation only; target accessibility unchecked; elapsed {ElapsedMilliseconds} ms", descriptor.SerialNumber, device.IsConnected, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                return device;
            }
            catch (Exception exception)
            {
                Serilog.Events.LogEventLevel severity = context.IsOwner ? Serilog.Events.LogEventLevel.Error : Serilog.Events.LogEventLevel.Debug;
                SeggerOperationContext.WithProbeFailure(logger, exception).Write(
                    severity,
                    exception, "J-Link service initialization failed for probe {ProbeSerial}: {FailureReason}; elapsed {ElapsedMilliseconds} ms; correct configuration or inspect driver/probe diagnostics, reconnect and explicitly reload the model before retrying", descriptor?.SerialNumber, SeggerOperationContext.DescribeFailure(exception), Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                // With no probe object, as after a null descriptor or a failed CreateProbe, the
                // exception propagates. Once a probe exists, an open failure returns it marked
                // IsConnected false instead of failing the open.
                if (device == null)
                {
                    throw;
                }
                device.IsConnected = false;
                return device;
            }
        }

        /// <summary>
        /// A disabled descriptor returns without connecting, so the probe is created but not
        /// connected and no event is raised. If connecting fails, the probe is killed and
        /// OnDeviceOpenError is raised before the exception is rethrown to OpenDevice.
        /// </summary>
        private void OpenDeviceCore(SeggerJLinkDescriptor descriptor, SeggerJLinkProbe device)
        {
            try
            {
                if (!descriptor.Enabled)
                {
                    return;
                }

                device.Connect();
                OnDeviceConnected?.Invoke(this, new DeviceOpenedEventArgs(device));
            }
            catch (Exception exception)
            {
                device.Kill();
                OnDeviceOpenError?.Invoke(this, new DeviceErrorEventArgs("J-Link open failed", exception));
                throw;
            }
        }

        /// <inheritdoc/>
        protected override void KillDevice(SeggerJLinkProbe device)
        {
            // OnDeviceDisconnected is raised only after Kill completes. A failed Kill raises
            // OnDeviceCloseError with the exception and then rethrows it.
            ArgumentNullException.ThrowIfNull(device);
            try
            {
                device.Kill();
                OnDeviceDisconnected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                OnDeviceCloseError?.Invoke(this, new DeviceErrorEventArgs("J-Link close failed", exception));
                throw;
            }
        }

        /// <inheritdoc/>
        protected override void EraseDevice(SeggerJLinkProbe device) => device.Erase();

        /// <inheritdoc/>
        protected override void InvalidateDevice(SeggerJLinkProbe device) => device.InvalidateModel();

        /// <inheritdoc/>
        protected override void ProgramDevice(SeggerJLinkProbe device) => device.ProgramOnly();

        /// <inheritdoc/>
        protected override void VerifyDevice(SeggerJLinkProbe device) => device.Verify();

        /// <inheritdoc/>
        protected override void EraseProgramVerifyDevice(SeggerJLinkProbe device) => device.EPV();
    }
}
