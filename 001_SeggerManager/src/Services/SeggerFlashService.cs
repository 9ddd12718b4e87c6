/*
 * Keeps a set of Segger flash programmers loaded with the files and program selection of a flash
 * model, for one nest or for all nests, on top of a base programming service that opens, kills and
 * indexes the devices. Each device gets a FlasherUpdateData entry when all devices are opened. The
 * entry tracks a small state machine (Initialize or ModelChange, VerifyFiles, SelectModel, Ready,
 * Error) and the model last loaded. An update first checks that every programmer answers and is
 * connected. It then decides for each device whether to restart its state machine, and drives each
 * one toward Ready by uploading missing or differing files and selecting the program files,
 * running several nests concurrently. The update reports success only when every involved device
 * ends Ready with the requested model, and public reset and skip-verification methods let callers
 * force or avoid a reload.
 */
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.Extensions;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;
using IDEA.TestExecutive.CoreBO.Services;
using SeggerManager.Enums;
using SeggerManager.Helpers;
using SeggerManager.Models;
using SeggerManager.Models.Communication;
using SeggerManager.Settings;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SeggerManager.Devices;
using SeggerManager.Services.Interfaces;
using SeggerManager.Services.Models;
using Serilog;
using Serilog.Events;

namespace SeggerManager.Services
{
    /// <summary>
    /// Update state lives in _devUpdateData by device index and persists between update calls until
    /// one of the reset methods or KillDevice clears it.
    /// </summary>
    public class SeggerFlashService : SeggerProgrammingService<SeggerFlashProgrammer, SeggerFlashDescriptor>
    {
        /// <summary>
        /// Bundles a nest with its programmer and that programmer's state entry. The entry is the
        /// same object held in _devUpdateData, so state changes made through a set outlive the set.
        /// </summary>
        private record FlasherUpdateDataSet(int NestIndex, SeggerFlashProgrammer Programmer, FlasherUpdateData StateData);
        /// <summary>
        /// State advances only through ProgrammerUpdateTasks and SetModelChangeState. LoadedModel
        /// can stay set after a later move to Error, so IsFlasherReadyWith checks both the state
        /// and the model.
        /// </summary>
        private class FlasherUpdateData
        {
            /// <summary>
            /// When true, an unchanged model on a Ready device skips file checking and selection on
            /// the next update. Callers set it through SetVerificationSkipFlag or
            /// SetVerificationSkipFlags.
            /// </summary>
            public bool CanSkipVerification { get; private set; }
            public FlasherDeviceState State { get; private set; }
            public IFlashModel LoadedModel { get; private set; }
            /// <summary>
            /// Written when the device reaches Ready and read back by GetModelResultDetails; it is
            /// null after any reset.
            /// </summary>
            public string ResultDetails { get; set; }

            public FlasherUpdateData()
            {
                ResetData();
            }

            /// <summary>
            /// Full reset that also clears the skip-verification flag, so the next update walks
            /// every state from Initialize.
            /// </summary>
            public void ResetData()
            {
                CanSkipVerification = false;
                LoadedModel = null;
                ResultDetails = null;
                State = FlasherDeviceState.Initialize;
            }

            /// <summary>
            /// Unlike ResetData, this keeps CanSkipVerification, so it forces file checking and
            /// reselection while keeping the caller's skip preference.
            /// </summary>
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

            /// <summary>
            /// Enforces that a model is recorded only after SelectModel has completed;
            /// ProgrammerUpdateTasks calls it from its Ready case.
            /// </summary>
            public void SetLoadedModel(IFlashModel model)
            {
                if (State != FlasherDeviceState.Ready)
                {
                    throw new System.InvalidOperationException("Loaded model cannot be set on non-ready states.");
                }

                LoadedModel = model;
            }

            /// <summary>
            /// Needs State Ready and a matching type and id. A loaded model with the same id but
            /// another Type does not match.
            /// </summary>
            public bool IsFlasherReadyWith(IFlashModel model)
            {
                return IsFlasherLoadedWith(model.Type, model.Id);
            }

            public bool IsFlasherLoadedWith(SeggerManager.Services.Enums.FlashModelType type, int id)
            {
                if (!State.Equals(FlasherDeviceState.Ready))
                {
                    return false;
                }

                return HasModel(type, id);
            }

            /// <summary>
            /// Ignores State, so it still reports a match when the device has gone to Error after
            /// loading. UpdateModelChangeState uses it to tell whether the model changed.
            /// </summary>
            public bool HasFlashModel(IFlashModel model)
            {
                if (model == null)
                {
                    throw new System.ArgumentNullException(nameof(model));
                }

                if (LoadedModel == null)
                {
                    return false;
                }

                return HasModel(model.Type, model.Id);
            }

            public bool HasModel(SeggerManager.Services.Enums.FlashModelType type, int id)
            {
                if (LoadedModel == null)
                {
                    return false;
                }

                return LoadedModel.Type.Equals(type) && LoadedModel.Id.Equals(id);
            }

            /// <summary>
            /// Matches on id only, ignoring type and state.
            /// </summary>
            public bool HasScriptId(int id)
            {
                if (LoadedModel == null)
                {
                    return false;
                }

                return LoadedModel.Id.Equals(id);
            }

            public void SetVerificationSkipState(bool state)
            {
                CanSkipVerification = state;
            }
        }

        /// <summary>
        /// Entry i belongs to the device at base-class index i, the index that GetProgrammingDevice
        /// and GetIndexOf return.
        /// </summary>
        private readonly List<FlasherUpdateData> _devUpdateData;
        private bool _isCriticalErrorActive;

        /// <summary>
        /// For model id 7, configuration a.cfg and data a.dat, this gives "Model 7; configuration
        /// a.cfg; data a.dat". A PEX file p.pex appends "; PEX p.pex", while an empty or whitespace
        /// PEX path adds nothing.
        /// </summary>
        internal static string DescribeSelectedModel(IFlasherTasksInput input)
        {
            string pex = string.IsNullOrWhiteSpace(input.FlasherPexFile) ? "" : $"; PEX {input.FlasherPexFile}";
            return $"Model {input.Model.Id}; configuration {input.FlasherConfigFile}; data {input.FlasherDataFile}{pex}";
        }

        public SeggerFlashService()
        {
            _devUpdateData = new List<FlasherUpdateData>();
            _isCriticalErrorActive = false;
        }

        public override HardwareDeviceType DeviceType => HardwareDeviceType.SeggerFlashPro;

        public override event System.EventHandler OnDeviceConnected;
        /// <summary>
        /// The empty accessors drop any handler added here, so these events are never raised; the
        /// same holds for OnDeviceCloseError.
        /// </summary>
        public override event System.EventHandler OnDeviceDisconnected
        {
            add { }
            remove { }
        }

        public override event System.EventHandler OnDeviceOpenError;

        public override event System.EventHandler OnDeviceCloseError
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Appends one fresh entry per device after the base class has opened them, which lines
        /// entry i up with device index i.
        /// </summary>
        public override void OnAllDevicesOpened()
        {
            base.OnAllDevicesOpened();
            for (int i = 0; i < DevCount; i++)
            {
                _devUpdateData.Add(new FlasherUpdateData());
            }
        }

        /// <summary>
        /// Keeps all update state while the base class still counts any device, and empties the
        /// list only when DevCount is zero.
        /// </summary>
        public override void OnAllDevicesKilled()
        {
            if (DevCount > 0)
            {
                Log.Debug("Skipping Segger Clear Flags");
                return;
            }

            Log.Debug("Clearing Segger Flags");
            _devUpdateData.Clear();
        }

        /// <summary>
        /// An index outside the entry list is ignored here, whereas ResetDeviceUpdateForDevice
        /// would throw, so invalidating a device that has no entry yet does nothing.
        /// </summary>
        protected override void InvalidateDevice(SeggerFlashProgrammer device)
        {
            int index = GetIndexOf(device);
            if (index < 0)
            {
                return;
            }

            if (index >= _devUpdateData.Count)
            {
                return;
            }

            ResetDeviceUpdateForDevice(index);
        }

        /// <summary>
        /// These four operations pass straight to the programmer; they rely on files already
        /// selected by the update flow below.
        /// </summary>
        protected override void EraseDevice(SeggerFlashProgrammer device)
        {
            device.Erase();
        }

        protected override void ProgramDevice(SeggerFlashProgrammer device)
        {
            device.ProgramOnly();
        }

        protected override void VerifyDevice(SeggerFlashProgrammer device)
        {
            device.Verify();
        }

        protected override void EraseProgramVerifyDevice(SeggerFlashProgrammer device)
        {
            device.EPV();
        }

        /// <summary>
        /// Returns the programmer object even when setup or connection fails. Failures raise
        /// OnDeviceOpenError and are logged, not thrown. A disabled descriptor yields a configured
        /// programmer on which Connect was never called.
        /// </summary>
        protected override SeggerFlashProgrammer OpenDevice(SeggerFlashDescriptor devDesc)
        {
            SeggerFlashProgrammer seggerDevice = new SeggerFlashProgrammer
            {
                Name = devDesc.Name,
                SerialNumber = devDesc.SerialNumber,
            };

            try
            {
                FlasherProXLSettings.Load();
                switch (devDesc.ConnectionObj)
                {
                    case Rs232ConnectionDescriptor comDesc:
                        seggerDevice.SetConnectionProperties(comDesc.COMPort, comDesc.Baudrate);
                        break;
                    case TcpConnectionDescriptor tcpDesc:
                        // The descriptor's port only triggers this warning;
                        // SetConnectionProperties receives just the IP address.
                        if (tcpDesc.Port != SeggerTelnetHandler.TelnetPort)
                        {
                            Log.Warning("Device with name '{Name}' has a different port declared than telnet port. Telnet port ({Port}) will be used instead.", devDesc.Name, SeggerTelnetHandler.TelnetPort);
                        }
                        seggerDevice.SetConnectionProperties(tcpDesc.IPAddress);
                        break;
                    default:
                        // This exception is caught below like any other, so the device is still
                        // returned, unconnected.
                        throw new System.InvalidOperationException($"Device connection properties not recognized. Connection: '{devDesc.ConnectionStr}'.");
                }

                seggerDevice.SetLogCommunication(devDesc.LogCommunication);
                if (devDesc.LogCommunication)
                {
                    Log.Information("Communication log for segger device {ConnData} has been enabled.", seggerDevice.GetConnectionData());
                }

                // OnDeviceConnected is raised only after Connect returns without throwing.
                if (devDesc.Enabled)
                {
                    seggerDevice.Connect();
                    OnDeviceConnected?.Invoke(this, new DeviceOpenedEventArgs(seggerDevice));
                    Log.Information("Segger connected. Conn: {ConnectionData}", seggerDevice.GetConnectionData());
                }
            }
            catch (System.Exception ex)
            {
                OnDeviceOpenError?.Invoke(this, new IDEA.Hardware.Devices.DeviceErrorEventArgs("Segger device open error", ex));
                Log.Error(ex, "Unable to open Segger programmer device {@Device}", devDesc);
            }

            return seggerDevice;
        }

        protected override void KillDevice(SeggerFlashProgrammer device)
        {
            if (device is null)
            {
                return;
            }

            try
            {
                // The update data is reset before Kill, so even if Kill throws, a later update
                // restarts this device from Initialize.
                InvalidateDevice(device);
                device.Kill();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Could not kill device '{Name}'", device.Name);
            }
        }

        /// <summary>
        /// Null until the nest's device has reached Ready since its last reset. GetUpdatableDataSet
        /// throws when the device has no entry.
        /// </summary>
        internal string GetModelResultDetails(int nestIndex)
        {
            return GetUpdatableDataSet(nestIndex).StateData.ResultDetails;
        }

        /// <summary>
        /// Both loaders update a single nest. Unlike UpdateSeggerProgrammers they do not catch, so
        /// a ValidateDevices failure reaches the caller as an exception.
        /// </summary>
        public bool LoadSecurityModel(ITEModelDataProvider modelDataProvider, int nestIndex, FlashModelFileData securityFileData)
        {
            return UpdateModel(modelDataProvider, nestIndex, true, securityFileData);
        }

        public bool LoadDefaultModel(ITEModelDataProvider modelDataProvider, int nestIndex)
        {
            return UpdateModel(modelDataProvider, nestIndex, false, null);
        }

        private bool UpdateModel(ITEModelDataProvider modelDataProvider, int nestIndex, bool isSecurityModel, FlashModelFileData securityFileData)
        {
            var flasherUpdateSet = GetUpdatableDataSet(nestIndex);
            if (flasherUpdateSet is null)
            {
                throw new System.InvalidOperationException($"Could not get programmer data for nest {nestIndex + 1}.");
            }

            var programmingDevice = flasherUpdateSet.Programmer;
            if (programmingDevice is null)
            {
                throw new System.InvalidOperationException($"Programmer for nest {nestIndex + 1} is null.");
            }

            int timeout = 5000;
            // IsDeviceResponding records the not-responding detail on the context and logs it, at
            // Debug inside an owned operation and as a Warning otherwise.
            if (!IsDeviceResponding(programmingDevice, timeout))
            {
                return false;
            }

            // Either model type supplies the task input that ApplySeggerProgrammerModel builds
            // with GenerateFlasherTaskInput.
            IFlashModel flashModel;
            if (!isSecurityModel)
            {
                flashModel = new FlashDefaultModel(modelDataProvider);
            }
            else
            {
                flashModel = new FlashSecurityModel(modelDataProvider, securityFileData);
            }

            // The responding check runs again inside ApplySeggerProgrammerModel, and a device that
            // stops answering in between makes that call return false.
            return ApplySeggerProgrammerModel(new List<FlasherUpdateDataSet> { flasherUpdateSet }, flashModel);
        }

        public async Task<bool> UpdateSeggerProgrammersAsync(int nestCount, ITEModelDataProvider modelDataProvider)
        {
            // Runs the synchronous update on the thread pool; inside it, several nests may also
            // run concurrently.
            return await Task.Run(() => UpdateSeggerProgrammers(nestCount, modelDataProvider));
        }

        public bool UpdateSeggerProgrammers(int nestCount, ITEModelDataProvider modelDataProvider)
        {
            // Nests that share a programmer are dropped, so the list can be shorter than
            // nestCount. It is empty only when nestCount is zero or less.
            List<FlasherUpdateDataSet> updateSets = GetFlasherUpdateSets(nestCount);
            if (updateSets is null || !updateSets.Any())
            {
                throw new System.InvalidOperationException("No devices to update.");
            }

            // Any exception, including ValidateDevices rejecting a disconnected nest, is logged
            // and turned into false.
            try
            {
                IFlashModel flashModel = new FlashDefaultModel(modelDataProvider);
                return ApplySeggerProgrammerModel(updateSets, flashModel);
            }
            catch (System.Exception ex)
            {
                // The Message placeholder receives ": " plus the inner exception message, or an
                // empty string when there is no inner exception.
                Log.Error(ex, "Error updating Segger programmers: {Message}", (ex.InnerException == null ? string.Empty : ": " + ex.InnerException.Message));
                return false;
            }
        }

        /// <summary>
        /// The steps must run in this order: responding check, connection check, per-device restart
        /// decision, state machines, then the final Ready check. Skipping the restart decision
        /// would leave Ready devices Ready and hide a model change.
        /// </summary>
        private static bool ApplySeggerProgrammerModel(List<FlasherUpdateDataSet> updateSets, IFlashModel flashModel)
        {
            int timeout = 5000;
            if (!AreDevicesResponding(updateSets.Select(s => s.Programmer), timeout))
            {
                Log.Write(SeggerOperationContext.HasOwner ? LogEventLevel.Debug : LogEventLevel.Warning, "Aborting segger programmers update...");
                return false;
            }

            ValidateDevices(updateSets);
            UpdateModelChangeState(updateSets, flashModel);
            RunUpdateTasks(updateSets, flashModel, flashModel.GenerateFlasherTaskInput());
            // Any nest left in Error makes this false. For example, with two nests where the
            // second nest's data upload fails, nest one ends Ready and nest two ends in Error, so
            // the result is false even though nest one was updated.
            return AreAllFlashersReadyWith(updateSets, flashModel);
        }

        /// <summary>
        /// Every involved device either keeps Ready or is moved to ModelChange before any task
        /// runs.
        /// </summary>
        private static void UpdateModelChangeState(List<FlasherUpdateDataSet> updateSets, IFlashModel flashModel)
        {
            foreach (var updateSet in updateSets)
            {
                bool modelChanged = !updateSet.StateData.HasFlashModel(flashModel);
                SetModelChangeState(updateSet, modelChanged);
            }
        }

        private static void RunUpdateTasks(List<FlasherUpdateDataSet> updateSets, IFlashModel flashModel, IFlasherTasksInput input)
        {
            if (updateSets == null)
            {
                throw new System.ArgumentNullException(nameof(updateSets));
            }

            if (flashModel == null)
            {
                throw new System.ArgumentNullException(nameof(flashModel));
            }

            if (input == null)
            {
                throw new System.ArgumentNullException(nameof(input));
            }

            // One set runs on the calling thread, and several run concurrently, one task per set.
            // Each task writes only its own set's state entry.
            if (updateSets.Count == 1)
            {
                ProgrammerUpdateTasks(updateSets.First(), flashModel, input);
            }
            else
            {
                Parallel.For(0, updateSets.Count, index =>
                {
                    ProgrammerUpdateTasks(updateSets[index], flashModel, input);
                });
            }
        }

        /// <summary>
        /// For nestCount 3, where nests 0 and 2 map to the same programmer, nest 3 is logged as
        /// sharing with nest 1 and skipped, and two sets are returned. Duplicates are found with
        /// Equals on the programmer.
        /// </summary>
        private List<FlasherUpdateDataSet> GetFlasherUpdateSets(int nestCount)
        {
            List<FlasherUpdateDataSet> updateSets = new List<FlasherUpdateDataSet>();
            for (int nestIndex = 0; nestIndex < nestCount; nestIndex++)
            {
                FlasherUpdateDataSet updatableData = GetUpdatableDataSet(nestIndex);
                FlasherUpdateDataSet alreadyUpdating = updateSets.FirstOrDefault(s => s.Programmer.Equals(updatableData.Programmer));
                if (alreadyUpdating != null)
                {
                    Log.Error("Nest {Nest} has a common device with nest {SecondNest}", nestIndex + 1, alreadyUpdating.NestIndex + 1);
                }
                else
                {
                    updateSets.Add(updatableData);
                }
            }

            return updateSets;
        }

        /// <summary>
        /// Nests served by the same device get the same state entry, because the entry is picked by
        /// device index, not nest index.
        /// </summary>
        private FlasherUpdateDataSet GetUpdatableDataSet(int nestIndex)
        {
            var flasherDevice = GetProgrammingDevice(nestIndex, out int deviceIndex);
            if (deviceIndex >= _devUpdateData.Count)
            {
                throw new System.InvalidOperationException($"Device update data collection has no element for device with index {nestIndex}.");
            }

            return new FlasherUpdateDataSet(nestIndex, flasherDevice, _devUpdateData[deviceIndex]);
        }

        /// <summary>
        /// Stops at the first programmer that does not answer, so later ones are not probed. A null
        /// or empty sequence counts as responding.
        /// </summary>
        private static bool AreDevicesResponding(IEnumerable<SeggerFlashProgrammer> programmers, int timeoutInMillis = 5000)
        {
            if (programmers == null || !programmers.Any())
            {
                return true;
            }

            foreach (var programmer in programmers)
            {
                if (!IsDeviceResponding(programmer, timeoutInMillis))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null programmer throws instead of being reported as not responding.
        /// </summary>
        private static bool IsDeviceResponding(SeggerFlashProgrammer programmer, int timeoutInMillis = 5000)
        {
            if (programmer is null)
            {
                throw new System.ArgumentNullException(nameof(programmer));
            }

            if (!programmer.IsDeviceResponding(timeoutInMillis))
            {
                SeggerOperationContext.RecordFailureDetail($"Flasher programmer at {programmer.GetConnectionData()} is not responding.");
                Log.Write(SeggerOperationContext.HasOwner ? LogEventLevel.Debug : LogEventLevel.Warning, "Programmer with @ {ConnData} is not responding.", programmer.GetConnectionData());
                return false;
            }

            return true;
        }

        private static bool AreAllFlashersReadyWith(List<FlasherUpdateDataSet> updateSets, IFlashModel model)
        {
            return updateSets.All(s => s.StateData.IsFlasherReadyWith(model));
        }

        /// <summary>
        /// The restart is skipped only when the model is unchanged, the device is already Ready,
        /// and either its own flag or the per-run setting allows skipping; the device then stays
        /// Ready and its task only re-records the model. Every other case, including an Error
        /// device with the same model, moves to ModelChange, which clears LoadedModel and forces
        /// verification and reselection.
        /// </summary>
        private static void SetModelChangeState(FlasherUpdateDataSet updateSet, bool modelChanged)
        {
            if (updateSet is null)
            {
                throw new System.ArgumentNullException(nameof(updateSet));
            }

            var stateData = updateSet.StateData;
            if (!modelChanged && stateData.State is FlasherDeviceState.Ready)
            {
                FlasherProXLSettings settings = FlasherProXLSettings.Load();
                if (updateSet.StateData.CanSkipVerification || settings.SkipVerificationPerRun)
                {
                    Log.Debug("Skipping segger flasher verification...");
                    return;
                }
            }

            stateData.SetModelChangeState();
        }

        /// <summary>
        /// Creates the PEX directory first when the flasher's file list lacks it, then uploads the
        /// PEX file the same way as the other files. It does nothing when the input has no PEX
        /// file.
        /// </summary>
        private static void UpdatePexIfNecessary(SeggerFlashProgrammer programmer, FlasherFileInfoList flasherFiles, IFlasherTasksInput input, int nest)
        {
            if (!input.HasPexFile)
            {
                return;
            }

            if (!flasherFiles.ContainsFileOrDirectory(input.FlasherPexDir))
            {
                programmer.CreateDirectory(input.FlasherPexDir);
            }

            Log.Debug("Flasher PEX file {Filepath} is needed for model {ModelName}; checking updates", input.FlasherPexFile, input.Model.Name);
            UpdateFileIfNecessary(programmer, flasherFiles, input.SourcePexFile, input.FlasherPexFile, nest);
        }

        /// <summary>
        /// Advances one state per loop pass until the Ready case returns or an exception ends the
        /// loop. From a restart the path is ModelChange, VerifyFiles, SelectModel, Ready. After an
        /// exception the device stays in Error for this run, and the next update's
        /// SetModelChangeState moves it to ModelChange.
        /// </summary>
        private static void ProgrammerUpdateTasks(FlasherUpdateDataSet updateSet, IFlashModel flashModel, IFlasherTasksInput input)
        {
            if (updateSet is null)
            {
                throw new System.ArgumentNullException(nameof(updateSet));
            }

            if (flashModel is null)
            {
                throw new System.ArgumentNullException(nameof(flashModel));
            }

            if (input is null)
            {
                throw new System.ArgumentNullException(nameof(input));
            }

            int nest = updateSet.NestIndex;
            SeggerFlashProgrammer programmer = updateSet.Programmer;
            FlasherUpdateData stateData = updateSet.StateData;
            // A break in the switch leaves only the switch and the loop goes on; the break in the
            // catch leaves the loop.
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
                            // The file list is read once per pass. Directories and uploads made
                            // below do not refresh it, so every check in this pass uses this
                            // snapshot.
                            FlasherFileInfoList fileList = programmer.GetFileList();
                            // check if the flasher folder exists:
                            FlasherProXLSettings settings = FlasherProXLSettings.Load();
                            if (!string.IsNullOrEmpty(settings.FlasherFolderName) && !fileList.ContainsFileOrDirectory(settings.FlasherFolderName))
                            {
                                programmer.CreateDirectory(settings.FlasherFolderName);
                            }
                            // Files are handled in the order configuration, data, then PEX. A
                            // failure in one skips the remaining files and the selection.
                            UpdateFileIfNecessary(programmer, fileList, input.SourceConfigFile, input.FlasherConfigFile, nest);
                            UpdateFileIfNecessary(programmer, fileList, input.SourceDataFile, input.FlasherDataFile, nest);
                            UpdatePexIfNecessary(programmer, fileList, input, nest);

                            MoveToState(stateData, FlasherDeviceState.SelectModel);
                            break;

                        case FlasherDeviceState.SelectModel:
                            // Reached only after every needed file has been matched or uploaded in
                            // this pass.
                            programmer.SelectProgramFiles(input.SelectFilename);
                            Log.Debug("Selected programming files for model: {Filename}.", input.SelectFilename);
                            MoveToState(stateData, FlasherDeviceState.Ready);
                            break;
                        case FlasherDeviceState.Ready:
                            // SetLoadedModel requires State Ready, which the previous pass set or
                            // which SetModelChangeState left in place when verification was
                            // skipped.
                            stateData.SetLoadedModel(flashModel);
                            stateData.ResultDetails = DescribeSelectedModel(input);
                            Log.Debug("Segger programmer nest {Nest} is ready.", nest + 1);
                            return;
                        case FlasherDeviceState.Error:
                            Log.Warning("Attempting to recover from error in flasher programmer with nest {Nest}...", nest + 1);
                            MoveToState(stateData, FlasherDeviceState.Initialize);
                            break;
                        default:
                            // Thrown inside the try, so the catch below turns it into the Error
                            // state.
                            throw new System.InvalidOperationException($"Unknown state: '{state}' for segger flasher update tasks. Sending state to error.");
                    }
                }
                catch (System.Exception ex)
                {
                    // Records the failure on the operation context; the context's owner decides
                    // whether this logs at Debug or Warning level.
                    MoveToState(stateData, FlasherDeviceState.Error);
                    SeggerOperationContext.RecordFailure(ex);
                    Log.Write(SeggerOperationContext.HasOwner ? LogEventLevel.Debug : LogEventLevel.Warning, ex, "Error while updating segger flasher on zero-based nest {Nest}", nest);
                    break;
                }
            }
        }

        private static void MoveToState(FlasherUpdateData stateData, FlasherDeviceState state)
        {
            if (stateData is null)
            {
                throw new System.ArgumentNullException(nameof(stateData));
            }

            stateData.SetState(state);
        }

        /// <summary>
        /// Handles three cases: a file missing on the flasher is uploaded, a file equal to the
        /// source is left alone, and a differing file is deleted and uploaded again. Null or blank
        /// paths throw before the flasher is contacted.
        /// </summary>
        private static void UpdateFileIfNecessary(SeggerFlashProgrammer programmer, FlasherFileInfoList flasherFiles,
            string sourceFilepath, string flasherFilepath, int nestIndex)
        {
            if (programmer is null)
            {
                throw new System.ArgumentNullException(nameof(programmer));
            }

            if (flasherFiles is null)
            {
                throw new System.ArgumentNullException(nameof(flasherFiles));
            }

            if (string.IsNullOrWhiteSpace(sourceFilepath))
            {
                throw new System.ArgumentException($"'{nameof(sourceFilepath)}' cannot be null or whitespace.", nameof(sourceFilepath));
            }

            if (string.IsNullOrWhiteSpace(flasherFilepath))
            {
                throw new System.ArgumentException($"'{nameof(flasherFilepath)}' cannot be null or whitespace.", nameof(flasherFilepath));
            }

            if (!flasherFiles.ContainsFileOrDirectory(flasherFilepath))
            {
                Log.Information("Creating file '{FlasherFilepath}' for flasher programmer in nest {Nest}...", sourceFilepath, nestIndex+1);
                programmer.UploadFile(sourceFilepath, flasherFilepath, out uint fileSize);
                Log.Information("Created file '{FlasherFilepath}' for flasher programmer in nest {Nest}...", sourceFilepath, nestIndex+1);
                return;
            }

            if (programmer.AreFilesEqual(sourceFilepath, flasherFilepath))
            {
                Log.Debug("Flash file with path '{FlashFile}' is already updated and loaded.", sourceFilepath);
                return;
            }

            Log.Information("Updating file '{FlasherFilepath}' for flasher programmer in nest {Nest}...", sourceFilepath, nestIndex+1);
            // The delete must succeed before the upload. A failed delete throws, which
            // ProgrammerUpdateTasks turns into Error, and the old file stays on the flasher.
            if (!programmer.TryDeleteFile(flasherFilepath, logError:false))
            {
                throw new System.InvalidOperationException($"Could not delete file with path '{flasherFilepath}'.");
            }
            programmer.UploadFile(sourceFilepath, flasherFilepath, out uint uploadFileSize);
            Log.Information("Updated file '{FlasherFilepath}' for flasher programmer in nest {Nest}.", sourceFilepath, nestIndex+1);
        }

        /// <summary>
        /// Throws on the first set whose programmer reports not connected; later sets are not
        /// checked.
        /// </summary>
        private static void ValidateDevices(List<FlasherUpdateDataSet> updateSets)
        {
            if (!updateSets.Any())
            {
                return;
            }

            foreach (var updateSet in updateSets)
            {
                if (!HasValidDevice(updateSet))
                {
                    throw new System.InvalidOperationException($"Could not find a valid, connected segger device for nest {updateSet.NestIndex+ 1}.");
                }
            }
        }

        private static bool HasValidDevice(FlasherUpdateDataSet updateSet)
        {
            if (!updateSet.Programmer.IsConnected)
            {
                Log.Write(SeggerOperationContext.HasOwner ? LogEventLevel.Debug : LogEventLevel.Warning, "Segger zero-based nest {Nest} is not connected", updateSet.NestIndex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets the device serving this nest, which also resets every nest that shares that
        /// device, because they share one entry.
        /// </summary>
        public void ResetDeviceUpdateDataForNest(int nestIndex)
        {
            var device = GetDeviceByNest(nestIndex);
            if (device is null)
            {
                throw new System.InvalidOperationException($"Could not find a valid flasher update data set for nest {nestIndex + 1}.");
            }

            int deviceIndx = GetIndexOf(device);
            ResetDeviceUpdateForDevice(deviceIndx);
        }

        /// <summary>
        /// Out-of-range indices throw, and the message shows the index plus one.
        /// </summary>
        public void ResetDeviceUpdateForDevice(int deviceIndex)
        {
            if (deviceIndex < 0 || deviceIndex >= _devUpdateData.Count)
            {
                throw new System.InvalidOperationException($"Could not find a valid flasher update data set for device index {deviceIndex + 1}.");
            }

            _devUpdateData[deviceIndex].ResetData();
        }

        /// <summary>
        /// Resets every entry, which also clears every skip-verification flag. It does nothing
        /// before OnAllDevicesOpened has created entries.
        /// </summary>
        public void ResetDeviceUpdateData()
        {
            if (_devUpdateData == null || !_devUpdateData.Any())
            {
                return;
            }

            foreach (var data in _devUpdateData)
            {
                data.ResetData();
            }
        }

        /// <summary>
        /// The flag goes on the device serving the nest, so it applies to every nest sharing that
        /// device. It stays set until it is changed or ResetData runs.
        /// </summary>
        public void SetVerificationSkipFlag(int nestIndex, bool state)
        {
            if (_devUpdateData == null || !_devUpdateData.Any())
            {
                throw new System.InvalidOperationException("Device update data has no elements.");
            }

            var device = GetDeviceByNest(nestIndex);
            int deviceIndex = GetIndexOf(device);
            if (deviceIndex >= _devUpdateData.Count)
            {
                throw new System.InvalidOperationException($"Index {deviceIndex} is not valid. Device data collection count: {_devUpdateData.Count}");
            }

            _devUpdateData[deviceIndex].SetVerificationSkipState(state);
        }

        /// <summary>
        /// Sets the flag on every existing entry; it does nothing when the list is empty.
        /// </summary>
        public void SetVerificationSkipFlags(bool state)
        {
            foreach(var data in _devUpdateData)
            {
                data.SetVerificationSkipState(state);
            }
        }

        /// <summary>
        /// The flag is set only by callers; ResetData and OnAllDevicesKilled do not clear it.
        /// </summary>
        public void SetCriticalError(bool state)
        {
            _isCriticalErrorActive = state;
        }

        /// <summary>
        /// Takes a device index, not a nest index. Matches the loaded model's id regardless of type
        /// or state, and returns false when no model has been loaded.
        /// </summary>
        public bool HasModelId(int deviceIndex, int scriptId)
        {
            if (deviceIndex >= _devUpdateData.Count)
            {
                throw new System.InvalidOperationException($"Could not get programmer with device index: {(deviceIndex)+1}. Device count: {_devUpdateData.Count}.");
            }

            return _devUpdateData[deviceIndex].HasScriptId(scriptId);
        }

        public bool IsCriticalErrorActive()
        {
            return _isCriticalErrorActive;
        }
    }
}
