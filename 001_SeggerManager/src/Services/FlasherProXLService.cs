/*
 * Manages FlasherProXL programming probes. It opens each probe from its descriptor over serial or
 * telnet, passes erase, program and verify calls straight to the probe, and keeps one
 * FlasherUpdateData per opened device to track which flash model that probe holds. Loading a model
 * follows a fixed order: every probe must respond, every probe must be connected, each probe is
 * marked for a recheck or allowed to keep its model, and then a per-probe state machine uploads
 * changed files and selects the program files, in parallel when several probes are involved. The
 * state list is filled in OnAllDevicesOpened, so it must be populated before any load or reset
 * call.
 */
using SeggerManager.Enums;
using SeggerManager.Models;
using SeggerManager.Models.Communication;
using SeggerManager.Settings;
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using Serilog;
using Serilog.Events;
using SeggerManager.Devices;
using SeggerManager.Helpers;
using SeggerManager.Services.Enums;
using SeggerManager.Services.Interfaces;
using SeggerManager.Services.Models;

namespace SeggerManager.Services
{
    public class FlasherProXLService : SeggerProgrammingService<FlasherProXLProbe, FlasherProXLDescriptor>
    {
        /// <summary>
        /// Holds one entry per opened device, at the same position as the device index used by
        /// GetIndexOf and GetProgrammingDevice. GetUpdatableDataSet hands out the entry object
        /// itself, so state changes made during one load are still there on the next load.
        /// </summary>
        private readonly List<FlasherUpdateData> _devUpdateData;
        /// <summary>
        /// Only SetCriticalError writes this flag and only IsCriticalErrorActive reads it. Nothing
        /// else in this class acts on it.
        /// </summary>
        private bool _isCriticalErrorActive;

        public FlasherProXLService()
        {
            _devUpdateData = new();
            _isCriticalErrorActive = false;
        }

        public override HardwareDeviceType DeviceType => HardwareDeviceType.FlasherProXL;

        public override event EventHandler OnDeviceConnected;
        /// <summary>
        /// Both accessors are empty, so a handler added here is dropped and never runs.
        /// OnDeviceCloseError below behaves the same way.
        /// </summary>
        public override event EventHandler OnDeviceDisconnected
        {
            add { }
            remove { }
        }
        public override event EventHandler OnDeviceOpenError;
        public override event EventHandler OnDeviceCloseError
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Appends one fresh Initialize-state entry per device after the base handling has run. It
        /// appends rather than replaces, so the list matches the device count only if it was empty
        /// before this call.
        /// </summary>
        public override void OnAllDevicesOpened()
        {
            base.OnAllDevicesOpened();
            for (int i = 0; i < DevCount; i++)
            {
                _devUpdateData.Add(new());
            }
        }

        public override void OnAllDevicesKilled()
        {
            // The update state is kept while the base class still counts devices. The list is
            // cleared only once DevCount is zero.
            if (DevCount > 0)
            {
                Log.Debug("Skipping FlasherProXL probe clear flags");
                return;
            }

            Log.Debug("Clearing FlasherProXL probe flags");
            _devUpdateData.Clear();
        }

        protected override void InvalidateDevice(FlasherProXLProbe device)
        {
            int index = GetIndexOf(device);
            // An index that does not map to an entry is ignored without error, unlike
            // ResetDeviceUpdateForDevice, which throws in that case. This keeps KillDevice from
            // failing for a device that never got an entry.
            if (index < 0 || index >= _devUpdateData.Count)
            { return; }

            ResetDeviceUpdateForDevice(index);
        }

        protected override void EraseDevice(FlasherProXLProbe device)
            => device.Erase();

        protected override void ProgramDevice(FlasherProXLProbe device)
            => device.ProgramOnly();

        protected override void VerifyDevice(FlasherProXLProbe device)
            => device.Verify();

        protected override void EraseProgramVerifyDevice(FlasherProXLProbe device)
            => device.EPV();

        protected override FlasherProXLProbe OpenDevice(FlasherProXLDescriptor devDesc)
        {
            FlasherProXLProbe device = new()
            {
                Name = devDesc.Name,
                SerialNumber = devDesc.SerialNumber,
            };

            try
            {
                // The loaded settings are thrown away here. The call only matters because a
                // failure to load them is handled by the catch below, like any other open error.
                _ = FlasherProXLSettings.Load();
                switch (devDesc.ConnectionObj)
                {
                    case Rs232ConnectionDescriptor serialConn:
                        device.SetConnectionProperties(serialConn.COMPort, serialConn.Baudrate);
                        break;
                    case TcpConnectionDescriptor telnetConn:
                        // The telnet path passes only the IP address to the probe. Whatever port
                        // the descriptor declares is ignored, and this branch only warns when that
                        // port differs from the fixed telnet port.
                        if (telnetConn.Port != FlasherProXLTelnetHandler.TelnetPort)
                        {
                            Log.Warning("Device with name '{Name}' has a different port declared than telnet port. Telnet port ({Port}) will be used instead.",
                                devDesc.Name, FlasherProXLTelnetHandler.TelnetPort);
                        }
                        device.SetConnectionProperties(telnetConn.IPAddress);
                        break;
                    default:
                        throw new InvalidOperationException($"Device connection properties not recognized. Connection: '{devDesc.ConnectionStr}'.");
                }
                device.SetLogCommunication(devDesc.LogCommunication);
                if (devDesc.LogCommunication)
                {
                    Log.Information("Communication log for FlasherProXL probe {ConnData} has been enabled.",
                        device.GetConnectionData());
                }

                // A disabled descriptor still produces a configured probe object. It is just never
                // connected, and no connected event is raised for it.
                if (devDesc.Enabled)
                {
                    device.Connect();
                    OnDeviceConnected?.Invoke(this, new DeviceOpenedEventArgs(device));
                    Log.Information("FlasherProXL probe connected. Conn: {ConnectionData}", device.GetConnectionData());
                }
                return device;
            }
            catch (Exception ex)
            {
                OnDeviceOpenError?.Invoke(this, new DeviceErrorEventArgs("FlasherProXL probe open error", ex, null));
                Log.Error(ex, "Unable to open FlasherProXL probe {@Device}", devDesc);
                // The device object is returned even after a failure, partly configured and
                // probably not connected. Callers get an object either way and must rely on the
                // error event or a later connection check.
                return device;
            }
        }

        protected override void KillDevice(FlasherProXLProbe device)
        {
            if (device == null) { return; }

            try
            {
                // Invalidating first clears this device's update state before Kill runs, so the
                // stored model is forgotten even if Kill throws. Either exception is logged here
                // and not passed on.
                InvalidateDevice(device);
                device.Kill();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not kill device '{Name}'", device.Name);
            }
        }

        /// <summary>
        /// The text is set when the nest reaches Ready and is cleared back to null by a reset or a
        /// model change, so this can return null.
        /// </summary>
        internal string GetModelResultDetails(int nestIndex)
            => GetUpdatableDataSet(nestIndex).StateData.ResultDetails;

        public bool LoadSecurityModel(ITEModelDataProvider modelDataProvider, int nestIndex, FlashModelFileData securityFileData)
            => UpdateModel(modelDataProvider, nestIndex, isSecurityModel: true, securityFileData);

        public bool LoadDefaultModel(ITEModelDataProvider modelDataProvider, int nestIndex)
            => UpdateModel(modelDataProvider, nestIndex, isSecurityModel: false, securityFileData: null);

        /// <summary>
        /// Handles a single nest. Unlike UpdateFlasherProXLProbes, it has no catch, so a missing
        /// nest, a null probe, an unconnected probe or a delete failure reach the caller as
        /// exceptions. The nest index is zero-based, while messages show nestIndex + 1, so nest 0
        /// appears as "nest 1".
        /// </summary>
        private bool UpdateModel(ITEModelDataProvider modelDataProvider, int nestIndex, bool isSecurityModel, FlashModelFileData securityFileData)
        {
            FlasherUpdateDataSet updateSet = GetUpdatableDataSet(nestIndex)
                ?? throw new InvalidOperationException($"Could not get probe data for nest {nestIndex + 1}.");

            FlasherProXLProbe probe = updateSet.Probe;
            if (probe == null)
            {
                throw new InvalidOperationException($"Probe for nest {nestIndex + 1} is null.");
            }

            // This single-probe path checks responsiveness here, and ApplyFlasherProXLProbeModel
            // checks it again before updating. IsDeviceResponding records the failure on the
            // context and logs it, only at Debug inside an owned operation, whose owner reports it.
            if (!IsDeviceResponding(probe, 5000))
            {
                return false;
            }

            IFlashModel flashModel = isSecurityModel ?
                new FlashSecurityModel(modelDataProvider, securityFileData) :
                new FlashDefaultModel(modelDataProvider);

            return ApplyFlasherProXLProbeModel(new() { updateSet }, flashModel);
        }
        public async Task<bool> UpdateFlasherProXLProbesAsync(int nestCount, ITEModelDataProvider modelDataProvider)
            => await Task.Run(() => UpdateFlasherProXLProbes(nestCount, modelDataProvider));

        public bool UpdateFlasherProXLProbes(int nestCount, ITEModelDataProvider modelDataProvider)
        {
            List<FlasherUpdateDataSet> updateSets = GetFlasherUpdateSets(nestCount);
            if (updateSets is null || updateSets.Count == 0)
            {
                throw new InvalidOperationException($"No devices to update.");
            }

            // Exceptions from building the model or from ValidateDevices are logged here and
            // turned into a false result. Per-probe task failures never arrive here because
            // ProbeUpdateTasks catches them itself.
            try
            {
                IFlashModel flashModel = new FlashDefaultModel(modelDataProvider);

                return ApplyFlasherProXLProbeModel(updateSets, flashModel);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error updating FlasherProXL probes: {Message}", e.InnerException == null ? string.Empty : ": " + e.InnerException.Message);
                return false;
            }
        }

        /// <summary>
        /// The order matters. Responsiveness and connection are checked before any state is
        /// touched, so an abort leaves every probe's state as it was. UpdateModelChangeState must
        /// run before RunUpdateTasks because it chooses each probe's starting state, and the final
        /// check passes only if every set is Ready with the requested model.
        /// </summary>
        private static bool ApplyFlasherProXLProbeModel(List<FlasherUpdateDataSet> updateSets, IFlashModel flashModel)
        {
            if (!AreDevicesResponding(updateSets.Select(s => s.Probe), 5000))
            {
                Log.Write(
                    SeggerOperationContext.HasOwner ? LogEventLevel.Debug : LogEventLevel.Error,
                    "Aborting FlasherProXL probes update...");
                return false;
            }

            ValidateDevices(updateSets);
            UpdateModelChangeState(updateSets, flashModel);
            RunUpdateTasks(updateSets, flashModel, flashModel.GenerateFlasherTaskInput());
            return AreAllFlashersReadyWith(updateSets, flashModel);
        }

        private static void UpdateModelChangeState(List<FlasherUpdateDataSet> updateSets, IFlashModel flashModel)
        {
            foreach (FlasherUpdateDataSet updateSet in updateSets)
            {
                // The model counts as changed when no model is recorded or when the recorded one
                // differs in type or id.
                bool modelChanged = !updateSet.StateData.HasFlashModel(flashModel);
                SetModelChangeState(updateSet, modelChanged);
            }
        }

        private List<FlasherUpdateDataSet> GetFlasherUpdateSets(int nestCount)
        {
            // Walks nests 0 to nestCount - 1 and keeps only the first nest that maps to each
            // probe. For example, if nests 0 and 1 share one probe, only nest 0 is kept and "Nest
            // 2 has a common device with nest 1" is logged, so the shared probe is loaded once.
            List<FlasherUpdateDataSet> updateSets = new();
            for (int nestIndex = 0; nestIndex < nestCount; nestIndex++)
            {
                FlasherUpdateDataSet updatableData = GetUpdatableDataSet(nestIndex);

                FlasherUpdateDataSet alreadySet = updateSets.FirstOrDefault(s => s.Probe.Equals(updatableData.Probe));
                if (alreadySet != null)
                {
                    Log.Error("Nest {Nest} has a common device with nest {SecondNest}", nestIndex + 1, alreadySet.NestIndex + 1);
                    continue;
                }

                updateSets.Add(updatableData);
            }

            return updateSets;
        }

        private FlasherUpdateDataSet GetUpdatableDataSet(int nestIndex)
        {
            // The device index comes out of the base lookup and picks the matching state entry. An
            // index past the end of the list throws instead of returning a set.
            FlasherProXLProbe probe = GetProgrammingDevice(nestIndex, out int devIndex);
            if (devIndex >= _devUpdateData.Count)
            {
                throw new InvalidOperationException($"Device update data collection has no element for device with index {nestIndex}.");
            }

            return new FlasherUpdateDataSet(nestIndex, probe, _devUpdateData[devIndex]);
        }

        public void ResetDeviceUpdateDataForNest(int nestIndex)
        {
            FlasherProXLProbe probe = GetDeviceByNest(nestIndex);
            if (probe == null)
            { throw new InvalidOperationException($"Could not find a valid FlasherProXL probe update data set for nest {nestIndex + 1}."); }

            // Resets the entry of the probe that the base class maps to this nest. An index
            // without an entry makes ResetDeviceUpdateForDevice throw.
            int index = GetIndexOf(probe);
            ResetDeviceUpdateForDevice(index);
        }

        public void ResetDeviceUpdateForDevice(int deviceIndex)
        {
            if (deviceIndex < 0 || deviceIndex >= _devUpdateData.Count)
            { throw new InvalidOperationException($"Could not find a valid FlasherProXL probe update data set for device index {deviceIndex + 1}."); }

            // A reset also clears the verification skip flag and sends the entry back to
            // Initialize, so the next load uploads and checks every file again.
            _devUpdateData[deviceIndex].ResetData();
        }

        public void ResetDeviceUpdateData()
        {
            if (_devUpdateData is null || _devUpdateData.Count == 0)
            { return; }

            foreach (var data in _devUpdateData)
            {
                data.ResetData();
            }
        }

        /// <summary>
        /// The flag set here is read by SetModelChangeState and can let an unchanged model on a
        /// Ready probe skip the file check on the next load.
        /// </summary>
        public void SetVerificationSkipFlag(int nestIndex, bool state)
        {
            if (_devUpdateData is null || _devUpdateData.Count == 0)
            {
                throw new InvalidOperationException($"Device update data has no elements.");
            }

            FlasherProXLProbe probe = GetDeviceByNest(nestIndex);
            int devIndex = GetIndexOf(probe);
            // Only the upper bound is checked here. The entry is then found by the same device
            // index that GetIndexOf returns for this nest's probe.
            if (devIndex >= _devUpdateData.Count)
            { throw new InvalidOperationException($"Index {devIndex} is not valid. Device data collection count: {_devUpdateData.Count}"); }

            _devUpdateData[devIndex].SetVerificationSkipState(state);
        }

        public void SetVerificationSkipFlags(bool state)
        {
            foreach (var data in _devUpdateData)
            {
                data.SetVerificationSkipState(state);
            }
        }

        public void SetCriticalError(bool state)
        {
            _isCriticalErrorActive = state;
        }

        /// <summary>
        /// Compares only the stored model id, not its type. A model of another type with the same
        /// id also gives true.
        /// </summary>
        public bool HasModelId(int deviceIndex, int scriptId)
        {
            if (deviceIndex >= _devUpdateData.Count)
            { throw new InvalidOperationException($"Could not get probe with device index: {deviceIndex + 1}. Device count: {_devUpdateData.Count}."); }

            return _devUpdateData[deviceIndex].HasScriptId(scriptId);
        }

        public bool IsCriticalErrorActive() => _isCriticalErrorActive;

        /// <summary>
        /// Pairs a nest with its probe and that probe's shared state entry. The record holds a
        /// reference to the entry, so changes made through any set reach the list in
        /// _devUpdateData.
        /// </summary>
        private record FlasherUpdateDataSet(int NestIndex, FlasherProXLProbe Probe, FlasherUpdateData StateData);

        /// <summary>
        /// State of one probe during loading. State follows Initialize or ModelChange, then
        /// VerifyFiles, SelectModel and Ready, with Error after a failure. LoadedModel is filled
        /// only on reaching Ready.
        /// </summary>
        private class FlasherUpdateData
        {
            public bool CanSkipVerification { get; private set; }

            public FlasherDeviceState State { get; private set; }

            public IFlashModel LoadedModel { get; private set; }

            public string ResultDetails { get; set; }

            public FlasherUpdateData()
            {
                ResetData();
            }

            /// <summary>
            /// Differs from SetModelChangeState in two ways: it also clears the verification skip
            /// flag, and it returns to Initialize instead of ModelChange. Both states lead into the
            /// same file check.
            /// </summary>
            public void ResetData()
            {
                CanSkipVerification = false;
                LoadedModel = null;
                ResultDetails = null;
                State = FlasherDeviceState.Initialize;
            }

            public void SetModelChangeState()
            {
                LoadedModel = null;
                ResultDetails = null;
                State = FlasherDeviceState.ModelChange;
            }

            public void SetState(FlasherDeviceState state)
            {
                State = state;
            }

            public void SetLoadedModel(IFlashModel model)
            {
                // This guard makes ProbeUpdateTasks move the state to Ready before it records the
                // model.
                if (State != FlasherDeviceState.Ready)
                {
                    throw new InvalidOperationException("Loaded model cannot be set on non-ready states.");
                }

                LoadedModel = model;
            }

            /// <summary>
            /// Needs both the Ready state and a matching type and id. A model recorded on a probe
            /// that later went to Error therefore does not count.
            /// </summary>
            public bool IsFlasherReadyWith(IFlashModel model)
            {
                return IsFlasherLoadedWith(model.Type, model.Id);
            }

            public bool IsFlasherLoadedWith(FlashModelType type, int id)
            {
                if (!State.Equals(FlasherDeviceState.Ready)) { return false; }

                return HasModel(type, id);
            }

            public bool HasFlashModel(IFlashModel model)
            {
                // Unlike IsFlasherReadyWith, this ignores State and throws on a null model instead
                // of failing when the model is dereferenced.
                if (model == null) { throw new ArgumentNullException(nameof(model)); }
                if (LoadedModel == null) { return false; }

                return HasModel(model.Type, model.Id);
            }

            public bool HasModel(FlashModelType type, int id)
            {
                if (LoadedModel == null) { return false; }

                if (LoadedModel.Type.Equals(type))
                {
                    return LoadedModel.Id.Equals(id);
                }

                return false;
            }

            public bool HasScriptId(int id)
            {
                if (LoadedModel == null) { return false; }

                return LoadedModel.Id.Equals(id);
            }

            public void SetVerificationSkipState(bool state)
            {
                CanSkipVerification = state;
            }
        }

        internal static string DescribeSelectedModel(IFlasherTasksInput input)
        {
            // The PEX part appears only when a PEX path is given. For example, a model with id 7
            // and no PEX file gives "Model 7; configuration <config>; data <data>", and a PEX file
            // adds "; PEX <pex>" to the end.
            string pexDescription = string.IsNullOrWhiteSpace(input.FlasherPexFile)
                ? string.Empty
                : $"; PEX {input.FlasherPexFile}";

            return $"Model {input.Model.Id}; configuration {input.FlasherConfigFile}; data {input.FlasherDataFile}{pexDescription}";
        }

        private static void RunUpdateTasks(List<FlasherUpdateDataSet> updateSets, IFlashModel flashModel, IFlasherTasksInput input)
        {
            if (updateSets == null)
            {
                throw new ArgumentNullException(nameof(updateSets));
            }

            if (flashModel == null)
            {
                throw new ArgumentNullException(nameof(flashModel));
            }

            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            // A single set runs on the calling thread. Several sets run through Parallel.For,
            // which returns only after every probe's tasks have finished; each iteration writes
            // only its own state entry and reads the shared model and input.
            if (updateSets.Count == 1)
            {
                ProbeUpdateTasks(updateSets.First(), flashModel, input);
                return;
            }

            Parallel.For(0, updateSets.Count, index =>
            {
                ProbeUpdateTasks(updateSets[index], flashModel, input);
            });
        }

        private static bool AreDevicesResponding(IEnumerable<FlasherProXLProbe> probes, int timeoutInMillis = 5000)
        {
            // An empty or null sequence counts as responding. The loop stops at the first probe
            // that does not respond, so later probes are not checked, and each remaining probe is
            // checked in turn with its own timeout.
            if (probes == null || !probes.Any()) { return true; }

            foreach (FlasherProXLProbe probe in probes)
            {
                if (!IsDeviceResponding(probe, timeoutInMillis))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsDeviceResponding(FlasherProXLProbe probe, int timeoutInMillis = 5000)
        {
            if (probe == null)
            { throw new ArgumentNullException(nameof(probe)); }

            if (!probe.IsDeviceResponding(timeoutInMillis))
            {
                // The failure detail is recorded on the operation context before logging, so its
                // owner can report which probe failed.
                SeggerOperationContext.RecordFailureDetail($"FlasherProXL probe at {probe.GetConnectionData()} is not responding.");
                Log.Write(
                    SeggerOperationContext.HasOwner ? LogEventLevel.Debug : LogEventLevel.Error,
                    "Probe with @ {ConnData} is not responding.", probe.GetConnectionData());
                return false;
            }

            return true;
        }

        private static bool AreAllFlashersReadyWith(List<FlasherUpdateDataSet> updateSets, IFlashModel model)
            => updateSets.All(s => s.StateData.IsFlasherReadyWith(model));

        private static void SetModelChangeState(FlasherUpdateDataSet updateSet, bool modelChanged)
        {
            if (updateSet == null)
                throw new ArgumentNullException(nameof(updateSet));

            FlasherUpdateData stateData = updateSet.StateData;

            // Decides where the probe starts. For example, a probe that is Ready with model 5 and
            // asked for model 5 with skipping allowed stays Ready, so ProbeUpdateTasks only
            // records the model again and touches no files. With the same model but no skip
            // allowed, or any different model or non-Ready state, it goes to ModelChange and all
            // files are checked again.
            if (modelChanged || stateData.State != FlasherDeviceState.Ready)
            {
                stateData.SetModelChangeState();
                return;
            }

            FlasherProXLSettings settings = FlasherProXLSettings.Load();
            // Either the per-device flag or the global setting is enough to skip. The settings are
            // loaded again on each call.
            if (updateSet.StateData.CanSkipVerification || settings.SkipVerificationPerRun)
            {
                Log.Debug("Skipping FlasherProXL probe verification...");
                return;
            }

            stateData.SetModelChangeState();
        }

        private static void UpdatePexIfNecessary(FlasherProXLProbe probe, FlasherFileInfoList flasherFiles, IFlasherTasksInput input, int nest)
        {
            if (!input.HasPexFile)
            { return; }

            // The directory check uses the file list read at the start of VerifyFiles, so it
            // reflects the probe before this step changed anything.
            if (!flasherFiles.ContainsFileOrDirectory(input.FlasherPexDir))
            { probe.CreateDirectory(input.FlasherPexDir); }

            Log.Debug("Flasher PEX file {Filepath} is needed for model {ModelName}; checking updates", input.FlasherPexFile, input.Model.Name);
            UpdateFileIfNecessary(probe, flasherFiles, input.SourcePexFile, input.FlasherPexFile, nest);
        }

        private static void ProbeUpdateTasks(FlasherUpdateDataSet updateSet, IFlashModel flashModel, IFlasherTasksInput input)
        {
            if (updateSet == null)
            {
                throw new ArgumentNullException(nameof(updateSet));
            }

            if (flashModel == null)
            {
                throw new ArgumentNullException(nameof(flashModel));
            }

            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            int nest = updateSet.NestIndex;
            FlasherProXLProbe probe = updateSet.Probe;
            FlasherUpdateData stateData = updateSet.StateData;
            // Each pass of the loop handles the current state and moves to the next one. The loop
            // ends only by the return in Ready or by the break in the catch, which leaves the
            // while loop rather than the switch.
            while (true)
            {
                FlasherDeviceState state = stateData.State;
                try
                {
                    switch (state)
                    {
                        case FlasherDeviceState.Initialize:
                        case FlasherDeviceState.ModelChange:
                            MoveToState(stateData, FlasherDeviceState.VerifyFiles);
                            Log.Debug("Running update & loading tasks in nest {Nest}.", nest + 1);
                            break;
                        case FlasherDeviceState.VerifyFiles:
                            // The file list is read once and reused for every existence check in
                            // this step, so it does not show directories or files created later in
                            // the same step.
                            FlasherFileInfoList flasherFiles = probe.GetFileList();
                            var settings = FlasherProXLSettings.Load();
                            if (!string.IsNullOrEmpty(settings.FlasherFolderName) &&
                                !flasherFiles.ContainsFileOrDirectory(settings.FlasherFolderName))
                            {
                                probe.CreateDirectory(settings.FlasherFolderName);
                            }
                            // Configuration and data files are always checked, and the PEX file
                            // only when the input has one. Any upload or delete failure throws and
                            // sends the probe to Error before SelectModel runs.
                            UpdateFileIfNecessary(probe, flasherFiles, input.SourceConfigFile, input.FlasherConfigFile, nest);
                            UpdateFileIfNecessary(probe, flasherFiles, input.SourceDataFile, input.FlasherDataFile, nest);
                            UpdatePexIfNecessary(probe, flasherFiles, input, nest);
                            MoveToState(stateData, FlasherDeviceState.SelectModel);
                            break;
                        case FlasherDeviceState.SelectModel:
                            probe.SelectProgramFiles(input.SelectFilename);
                            Log.Debug("Selected programming files for model: {Filename}.", input.SelectFilename);
                            MoveToState(stateData, FlasherDeviceState.Ready);
                            break;
                        case FlasherDeviceState.Ready:
                            // Recording the model needs State to be Ready already, which the
                            // previous step guarantees. The result text is written only on this
                            // successful path.
                            stateData.SetLoadedModel(flashModel);
                            stateData.ResultDetails = DescribeSelectedModel(input);
                            Log.Debug("FlasherProXL probe nest {Nest} is ready.", nest + 1);
                            return;
                        case FlasherDeviceState.Error:
                            Log.Warning("Attempting to recover from error in FlasherProXL probe with nest {Nest}...", nest + 1);
                            // Recovery restarts at Initialize, so the probe goes through the full
                            // file check again.
                            MoveToState(stateData, FlasherDeviceState.Initialize);
                            break;
                        default:
                            throw new InvalidOperationException($"Unknown state: '{state}' for FlasherProXL probe update tasks. Sending state to error.");
                    }
                }
                catch (Exception e)
                {
                    // After a failure the state stays Error and the loop ends, so
                    // AreAllFlashersReadyWith reports false for this probe. The exception is
                    // recorded on the context rather than thrown, so one failing probe does not
                    // stop the parallel run of the others.
                    MoveToState(stateData, FlasherDeviceState.Error);
                    SeggerOperationContext.RecordFailure(e);
                    Log.Write(
                        SeggerOperationContext.HasOwner ? LogEventLevel.Debug : LogEventLevel.Error,
                        e,
                        "Error while updating FlasherProXL probe on zero-based nest {Nest}", nest);
                    break;
                }
            }
        }

        private static void MoveToState(FlasherUpdateData stateData, FlasherDeviceState state)
        {
            if (stateData == null)
            {
                throw new ArgumentNullException(nameof(stateData));
            }

            stateData.SetState(state);
        }

        private static void UpdateFileIfNecessary(FlasherProXLProbe probe, FlasherFileInfoList flasherFiles, string sourceFilepath, string flasherFilepath, int nestIndex)
        {
            if (probe == null)
            { throw new ArgumentNullException(nameof(probe)); }

            if (flasherFiles == null)
            { throw new ArgumentNullException(nameof(flasherFiles)); }

            if (string.IsNullOrWhiteSpace(sourceFilepath))
            { throw new ArgumentException($"'{nameof(sourceFilepath)}' cannot be null or whitespace.", nameof(sourceFilepath)); }

            if (string.IsNullOrWhiteSpace(flasherFilepath))
            { throw new ArgumentException($"'{nameof(flasherFilepath)}' cannot be null or whitespace.", nameof(flasherFilepath)); }

            // Three cases: a file missing on the probe is uploaded, a file equal to its source is
            // left alone, and any other file is deleted and uploaded again.
            if (!flasherFiles.ContainsFileOrDirectory(flasherFilepath))
            {
                Log.Information("Creating file '{FlasherFilepath}' for FlasherProXL probe in nest {Nest}...", sourceFilepath, nestIndex + 1);
                probe.UploadFile(sourceFilepath, flasherFilepath, out _);
                Log.Information("Created file '{FlasherFilepath}' for FlasherProXL probe in nest {Nest}...", sourceFilepath, nestIndex + 1);
                return;
            }

            if (probe.AreFilesEqual(sourceFilepath, flasherFilepath))
            {
                Log.Debug("Flash file with path '{FlashFile}' is already updated and loaded.", sourceFilepath);
                return;
            }

            Log.Information("Updating file '{FlasherFilepath}' for FlasherProXL probe in nest {Nest}...", sourceFilepath, nestIndex + 1);
            // The old file must be deleted before uploading. If deletion fails, this throws, no
            // upload is tried, and the probe goes to Error.
            if (!probe.TryDeleteFile(flasherFilepath, false))
            {
                throw new InvalidOperationException($"Could not delete file with path '{flasherFilepath}'.");
            }

            probe.UploadFile(sourceFilepath, flasherFilepath, out _);
            Log.Information("Updated file '{FlasherFilepath}' for FlasherProXL probe in nest {Nest}.", sourceFilepath, nestIndex + 1);
        }

        private static void ValidateDevices(List<FlasherUpdateDataSet> updateSets)
        {
            // Stops at the first probe that is not connected and throws, so later sets are not
            // checked. UpdateFlasherProXLProbes turns this exception into false, but UpdateModel
            // lets it reach the caller.
            if (!updateSets.Any()) { return; }

            foreach (FlasherUpdateDataSet updateSet in updateSets)
            {
                if (!HasValidDevice(updateSet))
                {
                    throw new InvalidOperationException($"Could not find a valid, connected FlasherProXL probe for nest {updateSet.NestIndex + 1}.");
                }
            }
        }

        private static bool HasValidDevice(FlasherUpdateDataSet updateSet)
        {
            // Only the connection flag is checked here. Whether the probe responds was already
            // checked earlier in ApplyFlasherProXLProbeModel.
            if (!updateSet.Probe.IsConnected)
            {
                Log.Write(
                    SeggerOperationContext.HasOwner ? LogEventLevel.Debug : LogEventLevel.Error,
                    "FlasherProXL probe zero-based nest {Nest} is not connected", updateSet.NestIndex);
                return false;
            }

            return true;
        }
    }
}
