namespace SeggerManager.Devices
{
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Threading;
    using System.Runtime.InteropServices;
    using Serilog;
    using Serilog.Context;
    using SeggerManager.Enums;
    using IDEA.CommonModels;
    using IDEA.Hardware.Devices;
    using SeggerManager.Helpers;
    using SeggerManager.Models;
    using SeggerManager.Settings;

    /// <summary>
    /// Native SEGGER J-Link PRO adapter for Cypress TRAVEO II OpenOCD operations.
    /// </summary>
    public class SeggerJLinkProbe : Device
    {
        /// <summary>
        /// Static, so every adapter in this process shares one gate and only one probe operation
        /// runs at a time. Access across processes is taken separately through
        /// AcquireMachineProbeAccessAsync.
        /// </summary>
        private static readonly SemaphoreSlim _probeAccess = new(1, 1);
        private const string ConnectionUsbPreparationPhase = "ConnectionUsbPreparation";
        private const string OperationUsbPreflightPhase = "OperationUsbPreflight";
        private const string EraseMainFlashPhase = "EraseMainFlash";
        private const string EraseWorkFlashPhase = "EraseWorkFlash";
        private const string ApplyWritePolicyPhase = "ApplyWritePolicy";
        private const string GeneratedImageName = "firmware.hex";
        private const string MergeLockSuffix = ".merge.lock";
        private const string GeneratedDirectoryPrefix = "segger-firmware-";
        private readonly SeggerJLinkDescriptor _descriptor;
        private readonly JLinkProSettings _settings;
        private readonly object _lifecycleLock = new();
        private readonly List<string> _retiredDirectories = [];
        private CancellationTokenSource? _lifetime;
        private string? _firmwarePath;
        private string? _fingerprint;
        private long _modelVersion;
        private string? _ownedDirectory;
        private bool _artifactInUse;

        /// <summary>Most recent bounded OpenOCD output available for action-specific diagnostics.</summary>
        public string LastOutput { get; private set; } = "";
        /// <summary>Most recent USB/WinUSB setup evidence captured before connection or hardware access. It may be an empty string before the first probe.</summary>
        public string LastDriverSetup { get; private set; } = "";
        /// <inheritdoc />
        public override HardwareDeviceType DeviceType => HardwareDeviceType.SEGGER_JLINK_DEVICE;
        /// <summary>Database model identifier loaded in this probe instance, or null when no validated model is loaded.</summary>
        public int? LoadedModelId { get; private set; }
        /// <summary>Validated Intel HEX image file accepted by OpenOCD for the loaded model.</summary>
        public string? FirmwarePath => this._firmwarePath;
        /// <summary>Firmware reload is required while this value is null.</summary>
        internal string? ImageSha256 => this._fingerprint;
        /// <summary>Original approved output configuration, or null for a temporary merge. Forget only this value for a new merge.</summary>
        public string? ConfiguredFirmwarePath { get; private set; }
        /// <summary>Unpublished merged image that must remain readable while programming with it.</summary>
        public MergedHexArtifact? MergedFirmware { get; private set; }
        /// <summary>True when connected and a consistent hardware model is currently loaded for a programming operation.</summary>
        public bool IsReady => this.IsConnected && this.LoadedModelId is not null;
        /// <inheritdoc />
        /// <remarks>Disconnecting the USB probe invalidates all prior target/model readiness.</remarks>
        public override bool IsConnected
        {
            get => base.IsConnected;
            // Setting this to false always invalidates the loaded model. Any failure that
            // disconnects also forces a reload.
            set { base.IsConnected = value; if (!value) this.InvalidateModel(); }
        }

        /// <summary>True after Verify or an erase/program/verify operation succeeds for the current model; model loading resets it.</summary>
        public bool IsVerified { get; private set; }
        /// <summary>Unpublished owned backup workspace preserved after a failed operation, or published output directory after success.</summary>
        public string? LastBackupDirectory { get; private set; }
        /// <summary>Consecutive main/work/SFlash0/SFlash1 backup regions completed in the current operation.</summary>
        public int CompletedBackupRanges { get; private set; }
        /// <summary>Consecutive native operation phases completed; phase names remain in the OpenOCD evidence.</summary>
        public int CompletedOperationSteps { get; private set; }
        /// <summary>Initializes a J-Link probe adapter for the selected TRAVEO II target without opening hardware access.</summary>
        /// <param name="descriptor">Selected PRO probe serial and target selection settings.</param>
        /// <param name="settings">Local OpenOCD executable and configuration settings.</param>
        public SeggerJLinkProbe(SeggerJLinkDescriptor descriptor, JLinkProSettings settings)
        { ArgumentNullException.ThrowIfNull(descriptor); ArgumentNullException.ThrowIfNull(settings);
            descriptor.Validate();
            // The descriptor is validated and then copied, so changes the caller makes afterwards
            // cannot alter the serial, target or speed used for commands.
            this._descriptor = new(descriptor.SerialNumber,descriptor.TargetConfiguration,descriptor.InterfaceSpeedKhz) {TargetInterface=descriptor.TargetInterface, UsbInstanceId=descriptor.UsbInstanceId, ReplaceUsbDriver=descriptor.ReplaceUsbDriver};
            // The settings are copied for the same reason. Paths are checked again against the
            // file system each time a start info is built.
            this._settings=new(){OpenOcdExePath=settings.OpenOcdExePath,ScriptsPath=settings.ScriptsPath,DriverInfPath=settings.DriverInfPath,
                DriverInfSha256=settings.DriverInfSha256,SRecordExePath=settings.SRecordExePath};
        }

        private static async Task WaitForProbeAsync(CancellationToken token = default)
        {
            // CurrentCount is read only to choose the log message. It can change before WaitAsync
            // runs, and the waiting still follows the semaphore.
            if (_probeAccess.CurrentCount == 0) Log.Warning("J-Link probe access is busy; waiting for the active operation");
            await _probeAccess.WaitAsync(token).ConfigureAwait(false);
            Log.Debug("Acquired in-process J-Link probe access");
        }

        /// <summary>
        /// This blocks the calling thread until the async operation completes and rethrows its
        /// exception without wrapping it.
        /// </summary>
        private static void RunSynchronous(Func<Task> operation) => operation().GetAwaiter().GetResult();

        /// <summary>Confirms the selected OpenOCD executable, target configuration, and probe serial can be used.</summary>
        /// <remarks>OpenOCD connection is confirmed during each operation; no model is loaded or target changed.</remarks>
        public void Connect() => RunSynchronous(() => this.ConnectAsync());

        /// <summary>Marks this probe adapter disconnected and requires a new Connect() before further operations.</summary>
        /// <remarks>No external OpenOCD process persists between operations; this invalidates the local model state.</remarks>
        public void Kill() => RunSynchronous(this.KillAsync);

        /// <summary>Validates the firmware image and stores the loaded model for later programming operations.</summary>
        public void LoadFirmware(int modelId, string firmwarePath) => RunSynchronous(() => this.LoadFirmwareAsync(modelId, firmwarePath));
        /// <summary>Merges approved regions, records the generated image identity, and loads it for programming.</summary>
        /// <remarks>Optional local SRecord tool settings select the S-Record executable. The generated image is unpublished.</remarks>
        public MergedHexArtifact MergeAndLoadFirmware(int modelId,string mainSourcePath,string workSourcePath,string outputPath)
            => this.MergeAndLoadFirmwareAsync(modelId,mainSourcePath,workSourcePath,outputPath).GetAwaiter().GetResult();
        /// <summary>Merges approved regions into a per-adapter owned temporary image and loads it; the artifact remains alive while loaded.</summary>
        public MergedHexArtifact MergeAndLoadFirmware(int modelId,string mainSourcePath,string workSourcePath)
            => this.MergeAndLoadFirmware(modelId,mainSourcePath,workSourcePath,null);

        /// <summary>Erases the selected TRAVEO II target without programming or changing the loaded model.</summary>
        /// <remarks>Asserts nSRST internally and restores operational output. Limited SPCIF ERASE_* requests are not exposed.</remarks>
        public void Erase() => RunSynchronous(() => this.EraseAsync());

        /// <summary>Programs the loaded firmware without erasing; use Verify or EPV to confirm target contents.</summary>
        /// <remarks>SPCIF ERASE_* commands are intentionally unused.</remarks>
        public void ProgramOnly() => RunSynchronous(() => this.ProgramOnlyAsync());

        /// <summary>Verifies the current target against the loaded firmware.</summary>
        /// <remarks>Asserts nSRST internally and restores operational output. Limited SPCIF ERASE_* requests are not exposed.</remarks>
        public void Verify() => RunSynchronous(() => this.VerifyAsync());

        /// <summary>Erases, programs, and verifies the target using the currently loaded firmware and reset selection.</summary>
        /// <remarks>Asserts nSRST internally and restores operational output. Limited SPCIF ERASE_* requests are not exposed.</remarks>
        public void EPV() => RunSynchronous(() => this.EPVAsync());

        /// <summary>Checks selected native adapter, scripts, and OpenOCD determinism without opening target hardware access.</summary>
        public Task ConnectAsync(CancellationToken cancellationToken = default)
            => this.TraceOperationAsync(nameof(this.ConnectAsync), async () =>
            {
                await this.ConnectAsyncCore(cancellationToken).ConfigureAwait(false);
                return true;
            });

        private async Task ConnectAsyncCore(CancellationToken cancellationToken = default)
        {
            await WaitForProbeAsync(cancellationToken).ConfigureAwait(false);
            // CompleteArtifactUse runs before the gate is released, so cleanup of retired
            // directories never overlaps another operation.
            try { await this.OpenConnectionAsync(cancellationToken).ConfigureAwait(false); }
            finally { this.CompleteArtifactUse(); _probeAccess.Release(); Log.Debug("Released in-process J-Link probe access for {ProbeSerial}", this._descriptor.SerialNumber); }
        }

        private async Task OpenConnectionAsync(CancellationToken cancellationToken)
        {
            // The adapter is marked disconnected first, which also invalidates the model. If any
            // later step throws, the adapter stays disconnected.
            this.IsConnected = false;
            // The previous lifetime token is replaced, so cancellations from an earlier Kill do
            // not affect this connection.
            lock (this._lifecycleLock) { this._lifetime?.Dispose(); this._lifetime = new(); }
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this._lifetime.Token);
            using var machineAccess = await this.AcquireMachineProbeAccessAsync(linked.Token).ConfigureAwait(false);
            // The start info is built only for its checks: the descriptor, the OpenOCD executable,
            // the scripts path and the target script must all be valid before the adapter counts
            // as connected.
            _ = this.CreateStartInfo("shutdown");
            this.LastOutput = "";
            this.LastDriverSetup="";
            // USB driver replacement is allowed only while connecting. Preflights before later
            // operations pass false.
            await this.EnsureUsbDriverAsync(true,linked.Token).ConfigureAwait(false);
            linked.Token.ThrowIfCancellationRequested();
            this.IsConnected = true;
            Log.Debug("J-Link USB probe {ProbeSerial} prepared; target accessibility is checked only by hardware operations", this._descriptor.SerialNumber);
        }

        /// <summary>
        /// If already connected, only a USB preflight without driver replacement runs. Otherwise
        /// the full connection sequence runs.
        /// </summary>
        private async Task EnsureConnectionCoreAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!this.IsConnected)
            {
                await this.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            using var machineAccess = await this.AcquireMachineProbeAccessAsync(cancellationToken).ConfigureAwait(false);
            await this.EnsureUsbDriverAsync(false,cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Ensures process-wide probe access before checking this adapter's external connection state.</summary>
        /// <remarks>Inline operations use this to avoid waiting on one probe while holding another probe's access.</remarks>
        public Task EnsureConnectionAsync(CancellationToken cancellationToken = default)
            => this.TraceOperationAsync(nameof(this.EnsureConnectionAsync), async () =>
            {
                await WaitForProbeAsync(cancellationToken).ConfigureAwait(false);
                try { await this.EnsureConnectionCoreAsync(cancellationToken).ConfigureAwait(false); return true; }
                finally { _probeAccess.Release(); }
            });

        /// <summary>Synchronizes runtime state to no active process; no external server persists between operations.</summary>
        /// <remarks>Cancels outstanding operations through the lifecycle token. No probe access is required.</remarks>
        public Task KillAsync()
            => this.TraceOperationAsync(nameof(this.KillAsync), async () =>
            {
                await this.KillAsyncCore().ConfigureAwait(false);
                return true;
            });

        private async Task KillAsyncCore()
        {
            this.IsConnected = false;
            // Cancel the lifetime token before waiting for the gate. A running operation that
            // holds the gate then stops, instead of Kill waiting for it to finish or for the
            // OpenOCD process to time out.
            lock (this._lifecycleLock) { this._lifetime?.Cancel(); }
            await WaitForProbeAsync().ConfigureAwait(false);
            // The token is disposed and cleared only while the gate is held, so no operation still
            // links to it. A Connect that held the gate meanwhile may have marked the adapter
            // connected again, so it is marked disconnected here too; a later operation then
            // connects again, which creates a new token.
            try { this.IsConnected = false; lock (this._lifecycleLock) { this._lifetime?.Dispose(); this._lifetime = null; } }
            finally { this.CompleteArtifactUse(); _probeAccess.Release(); Log.Debug("Released in-process J-Link probe access for {ProbeSerial}", this._descriptor.SerialNumber); }
        }

        /// <summary>Validates a reusable Intel HEX image and marks it as the current model for later operations.</summary>
        public Task LoadFirmwareAsync(int modelId, string firmwarePath, CancellationToken cancellationToken = default)
            => this.LoadFirmwareWithEvidenceAsync(modelId, firmwarePath, cancellationToken);

        /// <summary>Loads approved firmware and returns redacted native-guard evidence; path-based callers retain the IDEA facade.</summary>
        /// <remarks>nSRST is asserted internally by Verify and restored. Limited SPCIF ERASE_* requests are not exposed.</remarks>
        internal Task<string> LoadFirmwareWithEvidenceAsync(int modelId, string firmwarePath, CancellationToken cancellationToken = default)
            => this.TraceOperationAsync(nameof(this.LoadFirmwareAsync), () => this.LoadFirmwareAsyncCore(modelId,firmwarePath,cancellationToken));

        private async Task<string> LoadFirmwareAsyncCore(int modelId, string firmwarePath, CancellationToken cancellationToken = default)
        {
            await WaitForProbeAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await this.EnsureConnectionCoreAsync(cancellationToken).ConfigureAwait(false);
                // Invalidate first, then capture the version. Any later invalidation, such as Kill
                // or a disconnect, raises the version, and RequireModelVersion inside
                // LoadFirmwareCore then rejects the stale load.
                this.InvalidateModel(); var version=Interlocked.Read(ref this._modelVersion); return this.LoadFirmwareCore(modelId,firmwarePath,null,version,cancellationToken);
            }
            finally { this.CompleteArtifactUse(); _probeAccess.Release(); Log.Debug("Released in-process J-Link probe access for {ProbeSerial}", this._descriptor.SerialNumber); }
        }

        /// <summary>Merges approved regions into an owned Intel HEX image and loads it after all source checks pass.</summary>
        /// <remarks>Optional local SRecord tool settings select the S-Record executable. The generated image is unpublished.</remarks>
        public Task<MergedHexArtifact> MergeAndLoadFirmwareAsync(
            int modelId, string mainSourcePath, string workSourcePath, string outputPath,
            CancellationToken cancellationToken = default)
            => this.TraceOperationAsync(nameof(this.MergeAndLoadFirmwareAsync), () => this.MergeAndLoadFirmwareAsyncCore(modelId,mainSourcePath,workSourcePath,outputPath,cancellationToken));

        /// <summary>Merges approved regions into a per-adapter owned temporary image and loads it; the artifact remains alive while loaded.</summary>
        public Task<MergedHexArtifact> MergeAndLoadFirmwareAsync(int modelId, string mainSourcePath, string workSourcePath, CancellationToken cancellationToken = default)
            => this.MergeAndLoadFirmwareAsync(modelId,mainSourcePath,workSourcePath,null,cancellationToken);

        private async Task<MergedHexArtifact> MergeAndLoadFirmwareAsyncCore(
            int modelId, string mainSourcePath, string workSourcePath, string? outputPath,
            CancellationToken cancellationToken = default)
        {
            await WaitForProbeAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await this.EnsureConnectionCoreAsync(cancellationToken).ConfigureAwait(false);
                // This captures the version after invalidating the model, as in
                // LoadFirmwareAsyncCore, so a concurrent invalidation during the merge is
                // detected.
                this.InvalidateModel(); var version=Interlocked.Read(ref this._modelVersion); this.RequireConnection();
                using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,this._lifetime!.Token);
                // A blank output path selects an owned temporary directory. Otherwise the caller's
                // path is made absolute and reported as ConfiguredFirmwarePath.
                string? configuredPath = string.IsNullOrWhiteSpace(outputPath) ? null : Path.GetFullPath(outputPath);
                outputPath = ResolveMergeOutput(configuredPath, version);
                var artifact=await FirmwareHexMerger.MergeAsync(this._settings.SRecordExePath,mainSourcePath,workSourcePath,outputPath,linked.Token).ConfigureAwait(false);
                // The token passed here is linked to the lifetime token, so Kill can also cancel a
                // load that is in progress.
                _=this.LoadFirmwareCore(modelId,artifact.FilePath!,artifact,version,linked.Token,configuredPath); return artifact;
            }
            catch { this.InvalidateModel(); throw; }
            finally { this.CompleteArtifactUse(); _probeAccess.Release(); Log.Debug("Released in-process J-Link probe access for {ProbeSerial}", this._descriptor.SerialNumber); }
        }

        private string LoadFirmwareCore(int modelId, string firmwarePath, MergedHexArtifact? artifact, long version, CancellationToken token, string? configuredPath = null)
        {
            this.RequireConnection();
            ArgumentException.ThrowIfNullOrWhiteSpace(firmwarePath);
            // Quoting is called only to reject control characters early. The result is discarded.
            var normalized=Path.GetFullPath(firmwarePath); _=QuoteTclPath(normalized);
            Log.Debug("Validating firmware {FirmwarePath} for model {ModelId} on probe {ProbeSerial}; generated artifact {IsGenerated}", normalized, modelId, this._descriptor.SerialNumber, artifact is not null);
            using var sources=artifact?.LockSources(); using var image=JLinkFirmware.Open(normalized);
            var fingerprint=JLinkFirmware.Validate(image,true);
            // The merger's recorded hash must match the file as it reads now, with the sources
            // locked. A change in between aborts the load rather than loading an image that
            // differs from the recorded one.
            if(artifact is not null && artifact.Sha256!=fingerprint) throw new InvalidOperationException("Merged output changed before loading; explicitly merge and load again.");
            token.ThrowIfCancellationRequested();
            // The model fields are written under the lifecycle lock and only if no invalidation
            // happened since the version was captured, so readers never see a mix of old and new
            // model data.
            lock (this._lifecycleLock)
            {
                this.RequireModelVersion(version);
                this._firmwarePath=normalized;
                // For a temporary merge, configuredPath is null, so ConfiguredFirmwarePath stays
                // null. For a plain load, it is the loaded file itself.
                this.ConfiguredFirmwarePath=artifact is null ? normalized : configuredPath;
                this._fingerprint=fingerprint; this.MergedFirmware=artifact;
                this.LoadedModelId=modelId;
                Log.Debug("Loaded firmware {FirmwarePath} for model {ModelId} on probe {ProbeSerial}", normalized, modelId, this._descriptor.SerialNumber);
                return "Image: " + normalized + "; SHA-256: " + fingerprint;
            }
        }

        /// <summary>Executes one mutating target operation without silently chaining erase to programming or invalidating the model.</summary>
        /// <remarks>Asserts nSRST internally and restores operational output. Limited SPCIF ERASE_* requests are not exposed.</remarks>
        public Task EraseAsync(CancellationToken cancellationToken = default) => this.OperateAsync(SeggerProgrammingOperation.Erase,cancellationToken);

        /// <summary>Programs the loaded image without erasing; use Verify or EPV to confirm target contents.</summary>
        /// <remarks>nSRST is asserted internally and restored after operation. SPCIF ERASE_* remains unused.</remarks>
        public Task ProgramOnlyAsync(CancellationToken cancellationToken = default) => this.OperateAsync(SeggerProgrammingOperation.ProgramOnly,cancellationToken);

        /// <summary>Verifies target contents against the loaded image, resets, and leaves the core halted for later steps.</summary>
        /// <remarks>nSRST is asserted internally and restored after operation. SPCIF ERASE_* remains unused.</remarks>
        public Task VerifyAsync(CancellationToken cancellationToken = default) => this.OperateAsync(SeggerProgrammingOperation.Verify,cancellationToken);

        /// <summary>Erases, programs, and verifies with the already loaded model and current reset selection.</summary>
        /// <remarks>nSRST is asserted internally and restored after operation. SPCIF ERASE_* remains unused.</remarks>
        public Task EPVAsync(CancellationToken cancellationToken = default) => this.OperateAsync(SeggerProgrammingOperation.EraseProgramVerify,cancellationToken);

        /// <summary>Recovery-only Flash operation; keep the default settings unless security recovery procedure is explicitly applied.</summary>
        /// <remarks>External erase changes security until a successful write completes. Normal programming uses EPV.</remarks>
        public Task FlashAsync(CancellationToken cancellationToken = default) => this.OperateAsync(SeggerProgrammingOperation.Flash,cancellationToken);
        /// <summary>Publishes S-Record-compatible read output atomically; merge failure cannot replace an existing output.</summary>
        /// <remarks>Optional local SRecord tool settings select the S-Record executable. Output is published atomically.</remarks>
        public Task MergeBackupAsync(string mainPath,string work1Path,string work2Path,string work3Path,string outputPath,CancellationToken cancellationToken=default)
            => JLinkBackup.MergeAsync(this._settings.SRecordExePath,mainPath,work1Path,work2Path,work3Path,outputPath,cancellationToken);

        /// <summary>Reads all visible target FLASH areas into one Intel HEX file; the operation is non-mutating and never-loaded backups remain valid.</summary>
        /// <remarks>Asserts nSRST internally and restores operational output. Limited SPCIF ERASE_* requests are not exposed.</remarks>
        public Task BackupAsync(string outputPath,CancellationToken cancellationToken=default)
            => this.BackupWithEvidenceAsync(outputPath,cancellationToken);

        /// <summary>Reads all visible target FLASH areas and returns redacted native-guard evidence; the operation remains non-mutating.</summary>
        /// <remarks>Asserts nSRST internally and restores operational output. Limited SPCIF ERASE_* requests are not exposed.</remarks>
        internal Task<string> BackupWithEvidenceAsync(string outputPath,CancellationToken cancellationToken=default)
            => this.TraceOperationAsync(nameof(this.BackupAsync),()=>this.BackupAsyncCore(outputPath,cancellationToken));

        internal Task<string> MergeBackupWithEvidenceAsync(string mainPath,string work1Path,string work2Path,string work3Path,string outputPath,CancellationToken cancellationToken=default)
            => JLinkBackup.MergeWithEvidenceAsync(this._settings.SRecordExePath,mainPath,work1Path,work2Path,work3Path,outputPath,cancellationToken);

        /// <remarks>Asserts nSRST internally and restores operational output. Limited SPCIF ERASE_* requests are not exposed.</remarks>
        private async Task<string> BackupAsyncCore(string outputPath,CancellationToken cancellationToken=default)
        {
            var output=FirmwareHexMerger.RequirePath(outputPath);
            // Only a .hex output name is accepted. The check runs before the gate is taken, so a
            // bad path never waits for the probe.
            if(!Path.GetExtension(output).Equals(".hex",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Backup output must use the .hex extension.",nameof(outputPath));
            await WaitForProbeAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await this.EnsureConnectionCoreAsync(cancellationToken).ConfigureAwait(false);
                this.RequireConnection();
                // Reading the target invalidates the loaded model, so a reload is needed before
                // programming again.
                this.InvalidateModel();
                this.CompletedBackupRanges=0;
                // A randomly named recovery directory is created beside the output, which keeps
                // the partial reads on the same volume as the output.
                this.LastBackupDirectory=Path.Combine(Path.GetDirectoryName(output)!,".segger-read-"+Guid.NewGuid().ToString("N"));
                using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,this._lifetime!.Token);
                using var machineAccess=await this.AcquireMachineProbeAccessAsync(linked.Token).ConfigureAwait(false);
                await this.EnsureUsbDriverAsync(false,linked.Token).ConfigureAwait(false);
                Directory.CreateDirectory(this.LastBackupDirectory);
                var files=new List<string>();
                foreach(var range in JLinkBackup.Ranges)
                {
                    var backupPath=Path.Combine(this.LastBackupDirectory,range.File);
                    files.Add(backupPath);
                    Log.Debug("Reading backup range {RangeName} at {Address} for {LengthBytes} bytes into {BackupPath}", range.File, range.Start, range.Length, backupPath);
                    // Addresses use 8 hex digits and lengths use minimal hex. For example, address
                    // 4096 with length 256 gives "0x00001000 0x100".
                    var command=string.Create(CultureInfo.InvariantCulture,$"init; reset init; dump_image {QuoteTclPath(backupPath)} 0x{range.Start:X8} 0x{range.Length:X}");
                    SeggerOperationContext.OpenOcdEvidence?.BeginPhase("Backup " + range.File);
                    // A file whose size differs from the range length counts as an incomplete read
                    // and stops the backup.
                    await this.ExecuteAsync(command,linked.Token).ConfigureAwait(false); if(new FileInfo(backupPath).Length!=range.Length) throw new InvalidDataException("Incomplete backup: "+backupPath);
                    this.CompletedBackupRanges=this.CompletedBackupRanges+1; SeggerOperationContext.OpenOcdEvidence?.CompletePhase();Log.Debug("Completed {CompletedBackupRanges} backup ranges; recovery directory {RecoveryDirectory}", this.CompletedBackupRanges, this.LastBackupDirectory);
                }
                // The merge takes exactly four range files in JLinkBackup.Ranges order: main,
                // work, SFlash0, SFlash1.
                SeggerOperationContext.OpenOcdEvidence?.BeginPhase("BackupMerge");var result=await JLinkBackup.MergeWithEvidenceAsync(this._settings.SRecordExePath,files[0],files[1],files[2],files[3],output,linked.Token).ConfigureAwait(false);
                // The range files are deleted only after the merged output has been written. A
                // failed merge leaves them in the recovery directory.
                foreach(var file in files) File.Delete(file);Directory.Delete(this.LastBackupDirectory);Log.Debug("Backup published at {OutputPath}; owned recovery files removed from {RecoveryDirectory}", output, this.LastBackupDirectory);
                return result;
            }
            catch
            { Log.Warning("Backup stopped; {CompletedBackupRanges} ranges completed; retain and inspect recovery directory {RecoveryDirectory}", this.CompletedBackupRanges, this.LastBackupDirectory); this.IsConnected=false; throw; }
            finally { this.CompleteArtifactUse(); _probeAccess.Release(); Log.Debug("Released in-process J-Link probe access for {ProbeSerial}", this._descriptor.SerialNumber); }
        }

        /// <summary>Discards the current target/image workflow state after an unexpected runtime failure.</summary>
        /// <remarks>Procedure state is reset; this does not connect, halt, or otherwise access target hardware.</remarks>
        public void InvalidateModel()
        {
            Log.Debug("Invalidating J-Link model {LoadedModelId} on probe {ProbeSerial}", this.LoadedModelId, this._descriptor.SerialNumber);
            lock (this._lifecycleLock)
            {
                // The version is raised before the fields are cleared. Any operation that captured
                // the old version fails at its next RequireModelVersion check.
                Interlocked.Increment(ref this._modelVersion); this.LoadedModelId = null; this._firmwarePath = null; this._fingerprint = null;
                // The owned merge directory is only queued here. It is deleted by
                // CleanupUnusedArtifacts once no operation is using the artifact.
                this.MergedFirmware = null; this.ConfiguredFirmwarePath = null; this.RetireOwnedDirectory(); this.IsVerified = false;
                this.CleanupUnusedArtifacts();
            }
        }

        private string ResolveMergeOutput(string? configuredPath, long version)
        {
            if (configuredPath is not null) return configuredPath;
            lock (this._lifecycleLock)
            {
                // This flag keeps the new directory from being cleaned up before the load
                // finishes. CompleteArtifactUse clears it in every finally block.
                this.RequireModelVersion(version); this._artifactInUse=true; this._ownedDirectory = Directory.CreateTempSubdirectory(GeneratedDirectoryPrefix).FullName;
                return Path.Combine(this._ownedDirectory, GeneratedImageName);
            }
        }

        private void RetireOwnedDirectory()
        {
            if(this._ownedDirectory is null) return; this._retiredDirectories.Add(this._ownedDirectory); this._ownedDirectory=null;
        }

        private void CompleteArtifactUse()
        { lock(this._lifecycleLock) { this._artifactInUse=false; this.CleanupUnusedArtifacts(); } }

        private void CleanupUnusedArtifacts()
        {
            if(this._artifactInUse) return;
            // RemoveAll drops only the directories that were removed or already gone. Directories
            // that failed to delete stay queued and are retried at the next cleanup.
            this._retiredDirectories.RemoveAll(TryCleanupOwnedDirectory);
        }

        private static string QuoteTclPath(string path)
        {
            // Control characters cannot be escaped safely inside the Tcl command string, so they
            // are rejected.
            if (path.Any(char.IsControl)) throw new ArgumentException("OpenOCD paths cannot contain control characters.", nameof(path));
            // Backslashes become forward slashes, and quote, dollar and bracket characters are
            // escaped. For example, C:\a$b becomes "C:/a\$b".
            var tclPath=path.Replace('\\','/').Replace("\"","\\\"").Replace("$","\\$").Replace("[","\\[").Replace("]","\\]"); return "\"" + tclPath + "\"";
        }

        private static string RequireFile(string? path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            // Only absolute paths are accepted, because OpenOCD runs with its own directory as the
            // working directory.
            if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("OpenOCD paths must be absolute.", nameof(path));
            if (!File.Exists(path)) throw new FileNotFoundException("Required OpenOCD file does not exist.", path);
            return Path.GetFullPath(path);
        }

        private static bool TryCleanupOwnedDirectory(string directory)
        {
            if(!Directory.Exists(directory)) return true;
            // Only the image and its merge lock file are deleted. Any other file makes
            // Directory.Delete throw, so the directory is kept and a warning is logged.
            try { File.Delete(Path.Combine(directory,GeneratedImageName)); File.Delete(Path.Combine(directory,GeneratedImageName+MergeLockSuffix)); Directory.Delete(directory); return true; }
            catch(Exception e) when(e is IOException or UnauthorizedAccessException)
            { Log.Warning(e, "Could not remove owned firmware directory {RecoveryDirectory}; inspect retained files", directory); return false; }
        }

        private async Task<T> TraceOperationAsync<T>(string operation, Func<Task<T>> execute)
        {
            // Only the outermost traced operation owns the context. Nested calls log at Debug to
            // avoid duplicate Information and Error entries.
            using var context=new SeggerOperationContext();
            using var probeScope=LogContext.PushProperty("ProbeSerial",this._descriptor.SerialNumber);
            using var interfaceScope=LogContext.PushProperty("TargetInterface",this._descriptor.TargetInterface);
            var logger=Log.ForContext("Operation",operation).ForContext("ProbeSerial",this._descriptor.SerialNumber).ForContext("TargetInterface",this._descriptor.TargetInterface).ForContext("OperationId",context.OperationId);
            var level=context.IsOwner ? Serilog.Events.LogEventLevel.Information : Serilog.Events.LogEventLevel.Debug;
            var start=Stopwatch.GetTimestamp();
            logger.Write(level,"J-Link {Operation} started on probe {ProbeSerial}; operation {OperationId}",operation,this._descriptor.SerialNumber,context.OperationId);
            try
            {
                var result=await execute().ConfigureAwait(false);
                logger.Write(level,"J-Link {Operation} succeeded on probe {ProbeSerial} in {ElapsedMilliseconds} ms",operation,this._descriptor.SerialNumber,Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                return result;
            }
            catch(OperationCanceledException ex)
            {
                // On cancellation, only the recovery directory is attached to the exception data
                // for callers.
                ex.Data["LastBackupDirectory"]=this.LastBackupDirectory;
                SeggerOperationContext.WithProbeFailure(logger,ex).Write(level,ex,"J-Link {Operation} cancelled on probe {ProbeSerial} in {ElapsedMilliseconds} ms",operation,this._descriptor.SerialNumber,Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                throw;
            }
            catch(Exception ex)
            {
                // The step counters and the recovery directory are attached to the exception so
                // callers can tell how far the operation got.
                ex.Data["CompletedOperationSteps"]=this.CompletedOperationSteps;ex.Data["CompletedBackupRanges"]=this.CompletedBackupRanges;ex.Data["LastBackupDirectory"]=this.LastBackupDirectory;
                var failureLevel=context.IsOwner ? Serilog.Events.LogEventLevel.Error : Serilog.Events.LogEventLevel.Debug;
                SeggerOperationContext.WithProbeFailure(logger,ex).ForContext("IsConnected",this.IsConnected).Write(failureLevel,ex,"J-Link {Operation} failed on probe {ProbeSerial}: {FailureReason}; elapsed {ElapsedMilliseconds} ms; last recorded FLASH phases {CompletedOperationSteps}, backup ranges {CompletedBackupRanges}, recovery directory {RecoveryDirectory}; inspect diagnostics and retained files before reconnecting and reloading",operation,this._descriptor.SerialNumber,SeggerOperationContext.DescribeFailure(ex),Stopwatch.GetElapsedTime(start).TotalMilliseconds,this.CompletedOperationSteps,this.CompletedBackupRanges,this.LastBackupDirectory);
                throw;
            }
        }

        protected virtual Task<string> RunProcessAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken)
            => OpenOcdProcess.RunAsync(startInfo, TimeSpan.FromMinutes(5), cancellationToken);

        protected virtual Task<IDisposable> AcquireMachineProbeAccessAsync(CancellationToken cancellationToken)
            => JLinkProbeLock.AcquireAsync(cancellationToken);

        [UnconditionalSuppressMessage("Interoperability","CA1416",Justification="The explicit IsWindows comparison guards the native implementation.")]
        protected virtual Task<string> PrepareUsbDriverAsync(bool allowReplacement,CancellationToken cancellationToken)
            => OperatingSystem.IsWindows() ? new JLinkUsbDriver(new WindowsJLinkUsbDriverApi()).EnsureAsync(this._descriptor,this._settings,cancellationToken,allowReplacement) : throw new PlatformNotSupportedException("J-Link USB driver inspection requires Windows.");

        private void RequireConnection()
        {
            if (!this.IsConnected) throw new InvalidOperationException("J-Link is disconnected. Connect and reload the model before programming.");
        }

        private async Task EnsureUsbDriverAsync(bool allowReplacement,CancellationToken cancellationToken)
        {
            try
            {
                Log.Debug("Inspecting USB driver for probe {ProbeSerial}; replacement permitted {AllowReplacement}", this._descriptor.SerialNumber, allowReplacement);
                this.LastDriverSetup=await this.PrepareUsbDriverAsync(allowReplacement,cancellationToken).ConfigureAwait(false);
                Log.Debug("USB preparation complete for probe {ProbeSerial}: {DriverDiagnostics}", this._descriptor.SerialNumber, this.LastDriverSetup);
            }
            catch(Exception ex)
            {
                // A USB failure disconnects the adapter, which also invalidates the model. The
                // full exception text is kept in LastDriverSetup.
                this.LastDriverSetup=ex.ToString(); this.IsConnected=false;
                ex.Data["IsConnected"]=this.IsConnected; ex.Data["ProbeSerial"]=this._descriptor.SerialNumber;ex.Data["ProbePhase"]=allowReplacement?ConnectionUsbPreparationPhase:OperationUsbPreflightPhase;
                Log.Debug("USB preparation failed for probe {ProbeSerial}; connected {IsConnected}; reconnect and explicitly reload the model before retrying", this._descriptor.SerialNumber, this.IsConnected);
                throw;
            }
        }

        private void RequireModelVersion(long version)
        { if(Interlocked.Read(ref this._modelVersion)!=version) throw new InvalidOperationException("J-Link model was invalidated during the operation."); }

        private ProcessStartInfo CreateStartInfo(string command)
        {
            this._descriptor.Validate();
            var openocd=RequireFile(this._settings.OpenOcdExePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(this._settings.ScriptsPath);
            if (!Path.IsPathFullyQualified(this._settings.ScriptsPath)) throw new ArgumentException("OpenOCD scripts path must be absolute.");
            var targetConfiguration=this._descriptor.TargetConfiguration.Replace('\\','/');
            // Only the two TRAVEO II 6M target scripts are accepted. Any other configuration is
            // refused before OpenOCD starts.
            if(targetConfiguration!="target/traveo2_6m.cfg" && targetConfiguration!="target/traveo2_6m_b1.cfg") throw new NotSupportedException("Only the selected TRAVEO II 6M A/B1 target scripts are supported.");
            var scripts=Path.GetFullPath(this._settings.ScriptsPath);
            _=RequireFile(Path.Combine(scripts,"interface/jlink.cfg"));
            _=RequireFile(Path.Combine(scripts,targetConfiguration));
            var info=new ProcessStartInfo(openocd)
            {
                UseShellExecute=false,
                CreateNoWindow=true,
                RedirectStandardOutput=true,
                RedirectStandardError=true,
                WorkingDirectory=Path.GetDirectoryName(openocd)!,
            };
            // The arguments are ordered: interface script, then serial and transport, then the
            // target script, then speed. All server ports are disabled, and the command ends with
            // a completion marker and shutdown so the process exits after one command.
            foreach (var argument in new[]{"-s",scripts,"-f","interface/jlink.cfg","-c","adapter serial "+this._descriptor.SerialNumber,"-c","transport select "+this._descriptor.TargetInterface,"-f",targetConfiguration,"-c",
                "adapter speed "+this._descriptor.InterfaceSpeedKhz.ToString(CultureInfo.InvariantCulture),"-c","gdb_port disabled; tcl_port disabled; telnet_port disabled","-c",
                command+"; echo __SEGGER_OPERATION_COMPLETE__; shutdown"}) info.ArgumentList.Add(argument);
            return info;
        }

        private async Task ExecuteAsync(string command,CancellationToken cancellationToken)
        {
            // Output is cleared first so a failed start never shows output from an earlier run.
            this.LastOutput = "";
            try { this.LastOutput = await this.RunProcessAsync(this.CreateStartInfo(command), cancellationToken).ConfigureAwait(false); }
            catch(Exception ex) { this.LastOutput = ex + Environment.NewLine + OpenOcdProcess.GetCapturedOutput(ex); throw; }
        }

        private Task OperateAsync(SeggerProgrammingOperation operation,CancellationToken cancellationToken)
            => this.OperateWithEvidenceAsync(operation,cancellationToken);

        /// <summary>Executes one mutating target operation and returns native-computed, redacted artifact provenance.</summary>
        /// <remarks>Asserts nSRST internally and restores operational output. Limited SPCIF ERASE_* requests are not exposed.</remarks>
        internal Task<string> OperateWithEvidenceAsync(SeggerProgrammingOperation operation,CancellationToken cancellationToken=default)
            => this.TraceOperationAsync(operation.ToString(),()=>this.OperateCoreAsync(operation,cancellationToken));

        private async Task<string> OperateCoreAsync(SeggerProgrammingOperation operation,CancellationToken cancellationToken)
        {
            Log.Debug("Waiting for J-Link probe access for {Operation} on probe {ProbeSerial}", operation, this._descriptor.SerialNumber);
            await WaitForProbeAsync(cancellationToken).ConfigureAwait(false);
            // This flag marks whether OpenOCD was reached. Failures before that point keep the
            // connection, and failures after it force a disconnect.
            var deviceCommandStarted = false;
            try
            {
                await this.EnsureConnectionCoreAsync(cancellationToken).ConfigureAwait(false);
                this.RequireConnection();
                // Verification state and phase count are reset before any check that can throw, so
                // a failed operation never reports the previous result.
                this.IsVerified=false; this.CompletedOperationSteps=0;
                if (!this.LoadedModelId.HasValue) throw new InvalidOperationException("Load the current model from approved main/work sources or a premerged Intel HEX first.");
                // The merged artifact is marked in use so its directory survives the whole
                // operation.
                lock(this._lifecycleLock) this._artifactInUse=true;
                Log.Debug("Starting J-Link {Operation} on probe {ProbeSerial} with model {ModelId}", operation, this._descriptor.SerialNumber, this.LoadedModelId);
                using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,this._lifetime!.Token);
                using var machineAccess=await this.AcquireMachineProbeAccessAsync(linked.Token).ConfigureAwait(false);
                await this.EnsureUsbDriverAsync(false,linked.Token).ConfigureAwait(false);
                var version=Interlocked.Read(ref this._modelVersion);
                using var sources=this.MergedFirmware?.LockSources();
                using var image=JLinkFirmware.Open(this._firmwarePath);
                // The image is hashed again while its sources are locked. Programming a file
                // changed since load is refused.
                if (JLinkFirmware.Validate(image,true) != this._fingerprint) throw new InvalidOperationException("Firmware changed after model loading; reload and approve the model input.");
                var evidence=operation==SeggerProgrammingOperation.Erase ? "Model "+this.LoadedModelId+"; main/work flash regions erased" : "Model "+this.LoadedModelId+"; image "+this._firmwarePath+"; Image file SHA-256: "+this._fingerprint;
                var path=QuoteTclPath(this._firmwarePath!);
                // Configuration is checked before deviceCommandStarted is set, so a bad path does
                // not disconnect the adapter.
                _=this.CreateStartInfo("shutdown");
                deviceCommandStarted=true;
                await this.RunOperationAsync(operation, path, version, linked.Token).ConfigureAwait(false);
                SeggerOperationContext.OpenOcdEvidence?.BeginPhase("FinalizeOperation");
                linked.Token.ThrowIfCancellationRequested();
                lock (this._lifecycleLock)
                {
                    this.RequireModelVersion(version);
                    // Only operations that include a verify pass set IsVerified. Erase and
                    // ProgramOnly leave it false.
                    this.IsVerified = operation == SeggerProgrammingOperation.Verify || operation == SeggerProgrammingOperation.EraseProgramVerify || operation == SeggerProgrammingOperation.Flash;
                }
                Log.Debug("J-Link {Operation} completed on probe {ProbeSerial}; {CompletedOperationSteps} phases completed", operation, this._descriptor.SerialNumber, this.CompletedOperationSteps);
                return evidence;
            }
            catch
            {
                this.InvalidateModel();
                this.DisconnectAfterCommandFailure(deviceCommandStarted);
                Log.Debug("J-Link {Operation} stopped on probe {ProbeSerial}; {CompletedOperationSteps} phases completed; connected {IsConnected}; model invalidated", operation, this._descriptor.SerialNumber, this.CompletedOperationSteps, this.IsConnected);
                throw;
            }
            finally { this.CompleteArtifactUse(); _probeAccess.Release(); Log.Debug("Released in-process J-Link probe access for {ProbeSerial}", this._descriptor.SerialNumber); }
        }

        private void DisconnectAfterCommandFailure(bool deviceCommandStarted)
        {
            if(deviceCommandStarted) this.IsConnected=false;
        }

        private async Task ExecuteModelCommandAsync(string command, long version, CancellationToken cancellationToken, string phaseName)
        {
            using var phaseScope=LogContext.PushProperty("PhaseName",phaseName);
            Log.Debug("Starting J-Link phase {Phase}: {PhaseName} on probe {ProbeSerial}", this.CompletedOperationSteps + 1, phaseName, this._descriptor.SerialNumber);
            this.RequireModelVersion(version);
            SeggerOperationContext.OpenOcdEvidence?.BeginPhase(phaseName);
            // The version is checked before and after the OpenOCD run. The phase counts only if
            // the model was not invalidated while the process ran.
            await this.ExecuteAsync(command,cancellationToken).ConfigureAwait(false);this.RequireModelVersion(version);this.CompletedOperationSteps=this.CompletedOperationSteps+1;SeggerOperationContext.OpenOcdEvidence?.CompletePhase();Log.Debug("Completed J-Link phase {Phase} on probe {ProbeSerial}", this.CompletedOperationSteps, this._descriptor.SerialNumber);
        }

        private async Task RunOperationAsync(SeggerProgrammingOperation operation,string path,long version,CancellationToken cancellationToken)
        {
            // Main flash (bank 0) is erased before work flash (bank 1). Each erase is a separate
            // phase and process run.
            if(operation is SeggerProgrammingOperation.Erase or SeggerProgrammingOperation.EraseProgramVerify or SeggerProgrammingOperation.Flash)
            {
                await this.ExecuteModelCommandAsync("init; reset init; flash erase_sector 0 0 last",version,cancellationToken,EraseMainFlashPhase).ConfigureAwait(false);
                await this.ExecuteModelCommandAsync("init; reset init; flash erase_sector 1 0 last",version,cancellationToken,EraseWorkFlashPhase).ConfigureAwait(false);
            }
            if(operation==SeggerProgrammingOperation.Erase) return;
            // Flash applies the write policy after erasing and before programming.
            if(operation==SeggerProgrammingOperation.Flash) await this.ExecuteModelCommandAsync("init; reset init; traveo2 sflash_restrictions 2",version,cancellationToken,ApplyWritePolicyPhase).ConfigureAwait(false);
            var command=operation switch
            {
                SeggerProgrammingOperation.ProgramOnly=>"init; reset init; flash write_image "+path+" 0 ihex",
                SeggerProgrammingOperation.Verify=>"init; reset init; verify_image "+path+" 0 ihex",
                SeggerProgrammingOperation.EraseProgramVerify=>"program "+path+" verify",
                SeggerProgrammingOperation.Flash=>"program "+path+" verify",
                _=>throw new NotSupportedException($"Unsupported J-Link operation: {operation}")
            };
            await this.ExecuteModelCommandAsync(command,version,cancellationToken,operation.ToString()).ConfigureAwait(false);
        }
    }
}
