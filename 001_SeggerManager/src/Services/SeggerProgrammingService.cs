/*
 * Provides the nest-addressed erase, program, verify and combined erase-program-verify calls
 * shared by Segger programming services. Each call goes through Execute, which runs inside
 * ExecuteLogged, picks the one device serving the nest and calls the subclass hook; if the hook
 * throws, InvalidateDevice runs before the rethrow. Added devices get a PropertyChanged handler
 * that also calls InvalidateDevice when IsConnected turns false. ExecuteLogged and
 * ExecuteLoggedAsync give each operation an operation id, a nest and an operation name in its
 * logs, plus elapsed time and recovery details on failure.
 */
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using IDEA.CommonModels.Interfaces;
using Serilog;
using SeggerManager.Helpers;
using System;
using System.Linq;
using System.Threading.Tasks;
using SeggerManager.Services.Interfaces;

namespace SeggerManager.Services
{
    /// <summary>
    /// TDevice must derive from Device, which provides the IsConnected, NestIndexes, DeviceType and
    /// PropertyChanged members used here. TDescriptor must be a class implementing
    /// IEditableHardwareDescriptor.
    /// </summary>
    public abstract class SeggerProgrammingService<TDevice, TDescriptor> : DeviceService<TDevice, TDescriptor>, ISeggerProgrammingService
        where TDevice : Device
        where TDescriptor : class, IEditableHardwareDescriptor
    {
        /// <summary>
        /// Executes erase operations for this programming or probe service.
        /// </summary>
        /// <param name="device">The managed device instance.</param>
        protected abstract void EraseDevice(TDevice device);
        /// <summary>
        /// Executes program only for this programming or probe service.
        /// </summary>
        /// <param name="device">The managed device instance.</param>
        protected abstract void ProgramDevice(TDevice device);
        /// <summary>
        /// Executes verify for this programming or probe service.
        /// </summary>
        /// <param name="device">The managed device instance.</param>
        protected abstract void VerifyDevice(TDevice device);
        /// <summary>
        /// Executes erase, program and verify for this programming or probe service.
        /// </summary>
        /// <param name="device">The managed device instance.</param>
        protected abstract void EraseProgramVerifyDevice(TDevice device);

        /// <inheritdoc/>
        public void Erase(int nestIndex) => Execute(nestIndex, EraseDevice);

        /// <inheritdoc/>
        public void ProgramOnly(int nestIndex) => Execute(nestIndex, ProgramDevice);

        /// <inheritdoc/>
        public void Verify(int nestIndex) => Execute(nestIndex, VerifyDevice);

        /// <inheritdoc/>
        public void EPV(int nestIndex) => Execute(nestIndex, EraseProgramVerifyDevice);

        /// <inheritdoc/>
        public override void OnDeviceAdded(TDevice device)
        {
            // Removing the handler first keeps the subscription single: a device added twice still
            // has the handler attached once, because removing a handler that is not attached does
            // nothing.
            base.OnDeviceAdded(device);
            device.PropertyChanged -= HandleDevicePropertyChanged;
            device.PropertyChanged += HandleDevicePropertyChanged;
        }

        /// <inheritdoc/>
        public override void OnKillingAllDevices()
        {
            // Handlers are detached before the base class kills the devices, so IsConnected
            // changes raised during the kill no longer reach HandleDevicePropertyChanged.
            foreach (TDevice device in DevCollection)
            {
                device.PropertyChanged -= HandleDevicePropertyChanged;
            }
            base.OnKillingAllDevices();
        }

        /// <summary>
        /// Invalidates the loaded state of the supplied device.
        /// </summary>
        /// <param name="device">The managed device instance.</param>
        protected virtual void InvalidateDevice(TDevice device)
        {
        }

        private void HandleDevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Acts only when IsConnected changes on a TDevice and its new value is false. Other
            // properties, other sender types and reconnects are ignored.
            if (args.PropertyName != nameof(Device.IsConnected)
                || sender is not TDevice device
                || device.IsConnected)
            {
                return;
            }
            InvalidateDevice(device);
        }

        /// <summary>
        /// Logs probe-scoped operations with timing and failure details.
        /// </summary>
        /// <returns>The original operation result.</returns>
        protected T ExecuteLogged<T>(int nestIndex, Func<T> execute, [System.Runtime.CompilerServices.CallerMemberName] string operation = "")
        {
            using SeggerOperationContext context = new();
            using IDisposable nestScope = Serilog.Context.LogContext.PushProperty("Nest", nestIndex);
            // The operation name comes from CallerMemberName unless passed in. Execute forwards
            // its own caller's name, so Erase is logged as Erase. Nest is attached to this logger
            // directly and also pushed onto LogContext, where events logged inside execute pick it
            // up if the logger is enriched from LogContext.
            ILogger logger = Log.ForContext("Nest", nestIndex).ForContext("Operation", operation).ForContext("OperationId", context.OperationId);
            // When the context is the owner, start, success and cancellation are logged at
            // Information and failure at Error; otherwise everything is logged at Debug.
            var level = context.IsOwner ? Serilog.Events.LogEventLevel.Information : Serilog.Events.LogEventLevel.Debug;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            logger.Write(level, "{Operation} started for nest {Nest}; operation {OperationId}", operation, nestIndex, context.OperationId);
            try
            {
                T result = execute();
                logger.Write(level, "{Operation} succeeded for nest {Nest} in {ElapsedMilliseconds} ms", operation, nestIndex, System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at the normal level rather than as a failure, then
                // rethrown unchanged.
                logger.Write(level, "{Operation} cancelled for nest {Nest} in {ElapsedMilliseconds} ms", operation, nestIndex, System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                throw;
            }
            catch (Exception ex)
            {
                var severity = context.IsOwner ? Serilog.Events.LogEventLevel.Error : Serilog.Events.LogEventLevel.Debug;
                // Recovery details come from Exception.Data keys that the failing code may set; a
                // missing key gives null in the log. The RecoveryDirectory slot in the template is
                // filled with the LastBackupDirectory value.
                SeggerOperationContext.WithProbeFailure(logger, ex)
                    .ForContext("CompletedOperationSteps", ex.Data["CompletedOperationSteps"])
                    .ForContext("CompletedBackupRanges", ex.Data["CompletedBackupRanges"])
                    .ForContext("LastBackupDirectory", ex.Data["LastBackupDirectory"])
                    .Write(severity, ex, "{Operation} failed for nest {Nest}: {FailureReason}; elapsed {ElapsedMilliseconds} ms; last recorded FLASH phases {CompletedOperationSteps}, backup ranges {CompletedBackupRanges}, recovery directory {RecoveryDirectory}; inspect diagnostics and retained files before retrying", operation, nestIndex, SeggerOperationContext.DescribeFailure(ex), System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds, ex.Data["CompletedOperationSteps"], ex.Data["CompletedBackupRanges"], ex.Data["LastBackupDirectory"]);
                throw;
            }
        }

        /// <summary>
        /// Logs asynchronous probe-scoped operations, including cancellation.
        /// </summary>
        protected async Task ExecuteLoggedAsync(int nestIndex, Func<Task> execute, [System.Runtime.CompilerServices.CallerMemberName] string operation = "")
        {
            using SeggerOperationContext context = new();
            using IDisposable nestScope = Serilog.Context.LogContext.PushProperty("Nest", nestIndex);
            // Uses the same logging as ExecuteLogged, but the using scopes stay open across the
            // await, so the operation id and the LogContext property cover the whole asynchronous
            // operation.
            ILogger logger = Log.ForContext("Nest", nestIndex).ForContext("Operation", operation).ForContext("OperationId", context.OperationId);
            var level = context.IsOwner ? Serilog.Events.LogEventLevel.Information : Serilog.Events.LogEventLevel.Debug;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            logger.Write(level, "{Operation} started for nest {Nest}; operation {OperationId}", operation, nestIndex, context.OperationId);
            try
            {
                // A delegate that throws before returning its task is caught by the same handlers
                // as a faulted task. Because of ConfigureAwait(false), the success log may run on
                // a thread-pool thread.
                await execute().ConfigureAwait(false);
                logger.Write(level, "{Operation} succeeded for nest {Nest} in {ElapsedMilliseconds} ms", operation, nestIndex, System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }
            catch (OperationCanceledException)
            {
                logger.Write(level, "{Operation} cancelled for nest {Nest} in {ElapsedMilliseconds} ms", operation, nestIndex, System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                throw;
            }
            catch (Exception ex)
            {
                var severity = context.IsOwner ? Serilog.Events.LogEventLevel.Error : Serilog.Events.LogEventLevel.Debug;
                SeggerOperationContext.WithProbeFailure(logger, ex)
                    .ForContext("CompletedOperationSteps", ex.Data["CompletedOperationSteps"])
                    .ForContext("CompletedBackupRanges", ex.Data["CompletedBackupRanges"])
                    .ForContext("LastBackupDirectory", ex.Data["LastBackupDirectory"])
                    .Write(severity, ex, "{Operation} failed for nest {Nest}: {FailureReason}; elapsed {ElapsedMilliseconds} ms; last recorded FLASH phases {CompletedOperationSteps}, backup ranges {CompletedBackupRanges}, recovery directory {RecoveryDirectory}; inspect diagnostics and retained files before retrying", operation, nestIndex, SeggerOperationContext.DescribeFailure(ex), System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds, ex.Data["CompletedOperationSteps"], ex.Data["CompletedBackupRanges"], ex.Data["LastBackupDirectory"]);
                throw;
            }
        }

        /// <summary>
        /// Executes operation using the configured operation flow.
        /// </summary>
        /// <param name="nestIndex">The 0-based nest index.</param>
        /// <param name="operation">The operation delegate.</param>
        private void Execute(int nestIndex, Action<TDevice> operation, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
        {
            // The true result only satisfies ExecuteLogged's Func<T>. The method argument carries
            // the public caller's name into the logs.
            _ = ExecuteLogged(nestIndex, () =>
            {
                // The device lookup is outside the inner try, so a nest without exactly one device
                // throws without invalidating anything.
                TDevice device = GetProgrammingDevice(nestIndex, out _);
                try
                {
                    operation(device);
                    return true;
                }
                catch
                {
                    // A failed operation invalidates the device before rethrowing, so a partly
                    // completed erase or program leaves the device invalidated.
                    InvalidateDevice(device);
                    throw;
                }
            }, method);
        }

        /// <summary>
        /// Gets probe device selected for the specified nest.
        /// </summary>
        /// <param name="nestIndex">The 0-based nest index.</param>
        /// <returns>The selected probe device.</returns>
        protected TDevice GetProgrammingDevice(int nestIndex, out int deviceIndex)
        {
            // A device matches when its NestIndexes contains the nest. Null NestIndexes gives
            // null, which is not true, so such a device never matches. Exactly one match is
            // required: two probes that both list nest 2 throw with found 2, and no match throws
            // with found 0.
            TDevice[] matchingDevices = [.. DevCollection.Where(device => device.NestIndexes?.Contains(nestIndex) == true)];
            if (matchingDevices.Length != 1)
            {
                throw new InvalidOperationException($"Expected one Segger probe for nest {nestIndex}; found {matchingDevices.Length}.");
            }
            TDevice device = matchingDevices[0];
            // The index from GetIndexOf must fall in the range 0 to DevCount minus one; a negative
            // or larger value throws even when the nest match succeeded.
            deviceIndex = GetIndexOf(device);
            if (deviceIndex < 0 || deviceIndex >= DevCount)
            {
                throw new InvalidOperationException($"Segger probe index is not valid. Device index: {deviceIndex}. Dev count: {DevCount}.");
            }

            Log.Debug("Selected probe {DeviceType} at index {DeviceIndex} for nest {Nest}", device.DeviceType, deviceIndex, nestIndex);
            return device;
        }
    }
}
