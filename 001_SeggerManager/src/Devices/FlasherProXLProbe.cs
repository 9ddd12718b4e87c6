/*
 * Drives a flash programming probe over a serial or Telnet link by sending text commands and
 * parsing its line-based replies. Every command passes through the same pipeline:
 * BuildCommandPayload frames it, SendReceiveCommand(int, string) waits for an ACK, and ReadTo
 * collects lines until the expected final line or an error line arrives. On top of that pipeline
 * sit status queries, the programming operations (erase, program, verify, the combined run and its
 * patched variant), and a file layer on the probe. In the file layer, a file must be opened before
 * FSIZE, FREAD or FWRITE and closed afterwards. Connect must follow exactly one
 * SetConnectionProperties call, and Kill releases the handler so the properties can be set again.
 */
using IDEA.CommonModels;
using IDEA.Extensions;
using IDEA.Hardware.Devices;
using IDEA.Utilities;
using Serilog;
using SeggerManager.Enums;
using SeggerManager.Exceptions;
using SeggerManager.Helpers;
using SeggerManager.Interfaces;
using SeggerManager.Models;
using SeggerManager.Models.Communication;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SeggerManager.Devices
{
    /// <summary>
    /// Holds the single communication handler and the connection flag. Every public operation here
    /// sends its command through that shared handler, so commands reach the probe one after another
    /// over one link.
    /// </summary>
    public class FlasherProXLProbe : Device
    {
        /// <summary>
        /// Static, so it is shared by all probe instances; it only guards the local CRC computation
        /// in AreFilesEqual.
        /// </summary>
        private static readonly Lock _lock = new();
        private const string _dirSuffix = "(DIR)";
        private const string _fileGroupSeparator = " Size: ";
        /// <summary>
        /// Total attempts per FWRITE or FREAD chunk, counting the first try, not extra retries
        /// after it.
        /// </summary>
        private const int _writeReadChunkRetries = 5;
        /// <summary>
        /// Total upload attempts per file in UploadFileRetried; only a failed size or CRC
        /// verification leads to another attempt.
        /// </summary>
        private const int _uploadFileRetries = 3;
        private const int _maxPresentableResponseLength = 500;
        /// <summary>
        /// 300 * 1000 ms is five minutes, the default wait for an ACK line and for the final
        /// response line.
        /// </summary>
        private const int _defaultWaitingTimeMs = 300 * 1000;
        /// <summary>
        /// Total time, measured from the first send, during which a busy NACK makes the ACK step
        /// send the same command again.
        /// </summary>
        private const int _deviceNotReadyTimeMs = 3 * 1000;

        //Memory organization
        private const int _maxWriteBlockSize = 512;
        /// <summary>
        /// Equal to the maximum, so full chunks read by WriteFileByChunks always pass the size
        /// check in ValidateChunkWriting.
        /// </summary>
        private const int _writeBlockSize = _maxWriteBlockSize;
        /// <summary>
        /// Largest span requested per FREAD; the last chunk of a file is shorter when the size is
        /// not a multiple of 2048.
        /// </summary>
        private const int _readBlockSize = 2048;
        /// <summary>
        /// Upper limit on patch entries accepted by EPVpatched.
        /// </summary>
        private const int _maxPatchesCountPerEPV = 4;
        /// <summary>
        /// Upper limit, in bytes, on the data of one patch entry in EPVpatched.
        /// </summary>
        private const int _maxDataPatchSize = 32;

        /// <summary>
        /// Starts every outgoing command, and is required at the start of each ACK or NACK line
        /// read back.
        /// </summary>
        private const char _commandPreffix = '#';
        /// <summary>
        /// Ends every outgoing command; sent on its own, it also serves as the clearing input in
        /// SendClearCommand.
        /// </summary>
        public const char CommandDelimiter = '\r';
        private const char _dataArraySeparator = ':';

        //COMMANDS
        public const string _autoCommand = "AUTO";
        public const string _autoPatchCommand = "AUTO PATCH";
        public const string _autoNoInfoCommand = "AUTO NOINFO";
        public const string _baudrateCommand = "BAUDRATE";
        public const string _cancelCommand = "CANCEL";
        public const string _eraseCommand = "ERASE";
        public const string _programCommand = "PROGRAM";
        public const string _resultCommand = "RESULT";
        public const string _selectCommand = "SELECT";
        public const string _startCommand = "START";
        public const string _statusCommand = "STATUS";
        public const string _verifyCommand = "VERIFY";

        public const string _fileCloseCommand = "FCLOSE";
        public const string _fileCrcCommand = "FCRC";
        public const string _fileDeleteCommand = "FDELETE";
        public const string _fileOpenCommand = "FOPEN";
        public const string _fileReadCommand = "FREAD";
        public const string _fileSizeCommand = "FSIZE";
        public const string _fileWriteCommand = "FWRITE";
        public const string _fileListCommand = "FLIST";

        //DIR COMMANDS
        public const string _makeFolderCommand = "MKDIR";

        //Responses
        public const string _ackResponse = "ACK";
        public const string _nackResponse = "NACK";
        public const string _errorResponse = "ERR";

        /// <summary>
        /// The lookbehind leaves only the three digits in the whole match, so ThrowNackError reads
        /// Groups[0]: for "NACK:ERR007" the match is "007".
        /// </summary>
        private static readonly Regex _nackResponseRegex = new(@"(?<=NACK\:ERR)(\d{3})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Group 1 holds the three-digit code and group 0 the text from ERR to the end of the line.
        /// For "ERR012 : text" the groups are "012" and "ERR012 : text". The pattern has no start
        /// anchor, so ERR may appear later in the line.
        /// </summary>
        private static readonly Regex _errorResponseRegex = new(@"(?:ERR)(\d{3})(?:\s*\:\s*)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private const string _readyStatus = "READY";
        private const string _connectingStatus = "CONNECTING";
        private const string _initializingStatus = "INITIALIZING";
        private const string _unlockingStatus = "UNLOCKING";
        private const string _erasingStatus = "ERASING";
        private const string _programmingStatus = "PROGRAMMING";
        private const string _verifyingStatus = "VERIFYING";

        /// <summary>
        /// Candidate rates tried in this order, from the lowest up, when the probe does not answer
        /// at the configured serial rate.
        /// </summary>
        private static readonly IReadOnlyList<int> _typicalSerialBaudrates =
            [
                9600,
                14_400,
                19200,
                38400,
                57600,
                115_200,
                230_400,
                460_800
            ];

        /// <summary>
        /// Maps an operation to its command word. The combined erase-program-verify operation uses
        /// AUTO, and any other enum value throws NotSupportedException.
        /// </summary>
        internal static string GetOperationCommand(SeggerProgrammingOperation operation) => operation switch
        {
            SeggerProgrammingOperation.Erase => _eraseCommand,
            SeggerProgrammingOperation.ProgramOnly => _programCommand,
            SeggerProgrammingOperation.Verify => _verifyCommand,
            SeggerProgrammingOperation.EraseProgramVerify => _autoCommand,
            _ => throw new NotSupportedException($"Unsupported Flasher Pro XL operation: {operation}"),
        };

        /// <summary>
        /// Checks run before any FWRITE is sent. The offset must be zero or more, data non-null and
        /// non-empty, and the size between 1 and 512 bytes but no larger than the array.
        /// </summary>
        private static void ValidateChunkWriting(
            int offset,
            byte[] data,
            int byteSize)
        {
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), "Offset must be positive or zero.");
            }

            ArgumentNullException.ThrowIfNull(data, nameof(data));

            if (data.Length == 0)
            {
                throw new InvalidOperationException("Data to write is empty.");
            }

            if (byteSize <= 0)
            {
                throw new InvalidOperationException("Write block size should be greater than zero.");
            }

            if (byteSize > _maxWriteBlockSize)
            {
                throw new InvalidOperationException($"Write block size cannot be greater than {_maxWriteBlockSize}. Input size : {byteSize}");
            }

            if (byteSize > data.Length)
            {
                throw new InvalidOperationException($"Byte requested length is greater than the current data array length. Write size: {byteSize}; Array length: {data.Length}.");
            }
        }

        /// <summary>
        /// FileMode.CreateNew makes the download fail if a file already exists at pathToSave, so an
        /// earlier local file is never overwritten.
        /// </summary>
        private static void DownloadContentIntoFile(byte[] allBytes, string pathToSave)
        {
            if (string.IsNullOrWhiteSpace(pathToSave))
            {
                throw new ArgumentException($"'{nameof(pathToSave)}' cannot be null or whitespace.", nameof(pathToSave));
            }

            // Create the file and write the data
            using (FileStream fs = new(pathToSave, FileMode.CreateNew))
            {
                fs.Write(allBytes, 0, allBytes.Length);
                fs.Close();
            }
        }

        /// <summary>
        /// True once the stopwatch reaches the limit; with a zero limit it is true at the first
        /// check.
        /// </summary>
        private static bool IsTimeoutFinished(Stopwatch timeControl, int timeoutInMillis) =>
            timeControl.Elapsed.TotalMilliseconds >= timeoutInMillis;

        /// <summary>
        /// Lets callers compute the throw condition once and pass it in, as ReadTo and
        /// ThrowWhenDeviceReady do.
        /// </summary>
        private static void ThrowIfRequested(FlasherProXLOperationException exception, bool shouldThrow)
        {
            if (shouldThrow)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Has three outcomes. A line that does not fit the error pattern throws
        /// InvalidOperationException. A Canceled code throws the cancel exception. Every other code
        /// is returned, not thrown, so ReadTo can keep polling before it throws.
        /// </summary>
        private static FlasherProXLOperationException BuildAndThrowFlasherProXLException(string lastMessage, string command)
        {
            if (string.IsNullOrWhiteSpace(lastMessage))
            {
                throw new ArgumentException($"'{nameof(lastMessage)}' cannot be null or whitespace.", nameof(lastMessage));
            }

            Match match = _errorResponseRegex.Match(lastMessage);

            if (!match.Success)
            {
                // The log level falls to Warning when SeggerOperationContext has an owner;
                // otherwise the failure is logged as Error.
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    messageTemplate: "Error during probe command operation for command {Command}. Last sentence from command is '{Text}'",
                    propertyValue0: command,
                    propertyValue1: lastMessage
                    );

                throw new InvalidOperationException($"Error during probe operation. Last sentence from {command} is '{lastMessage}'.");
            }

            // Group 1 holds only the three digits, parsed into the error code enum.
            FlasherProXLErrorCode errorCode = match.Groups[1].Value.Parse<FlasherProXLErrorCode>();
            string fullErrorString = match.Groups[0].Value;

            // Cancellation is thrown at once, so ReadTo never polls for readiness after a Canceled
            // code.
            if (errorCode == FlasherProXLErrorCode.Canceled)
            {
                throw new FlasherProXLOperationCanceledException(errorCode, fullErrorString);
            }

            return new FlasherProXLOperationException(errorCode, fullErrorString);
        }

        /// <summary>
        /// Takes a line with the '#' already removed. Any line starting with NACK goes to
        /// ThrowNackError; anything other than exactly "ACK", case-sensitive, is rejected.
        /// </summary>
        private static void ValidateAckResponse(string response)
        {
            if (response.StartsWith(_nackResponse))
            {
                ThrowNackError(response);
            }

            if(!response.Equals(_ackResponse))
            {
                throw new InvalidOperationException($"Invalid response. Expected: '{_ackResponse}'. Actual: '{response}'.");
            }
        }

        /// <summary>
        /// Every path here throws. A Busy code becomes FlasherProXLDeviceNotReadyException, which
        /// SendReceiveCommand(int, string) retries for up to three seconds. Any other code, or a
        /// NACK with no code, becomes FlasherProXLUndefinedCommandException, which
        /// SendReceiveCommandRetried answers by clearing the probe's input and sending again.
        /// </summary>
        private static void ThrowNackError(string response)
        {
            Match match = _nackResponseRegex.Match(response);

            if (!match.Success)
            {
                throw new FlasherProXLUndefinedCommandException("Undefined NACK command received: '" + response + "'.");
            }

            FlasherProXLErrorCode errorCode = match.Groups[0].Value.Parse<FlasherProXLErrorCode>();

            Exception ex = errorCode == FlasherProXLErrorCode.Busy
                ? new FlasherProXLDeviceNotReadyException("FlasherProXL probe is busy.")
                : new FlasherProXLUndefinedCommandException($"Response NACK received. Error code: '{(byte)errorCode:X4}'.");

            throw ex;

        }

        /// <summary>
        /// Reads one line with the given timeout and strips one leading '#'. For "#ACK" the result
        /// is "ACK". When the flag is set, a line without '#' throws; the ACK step sets it, and
        /// ReadTo does not.
        /// </summary>
        private static string ReadLineAndParse(IFlasherProXLCommunicationHandler commHandler, bool isCommandPreffixRequired, int timeoutInMillis)
        {
            // The timeout is set again before every read, because ACK reads, response reads and
            // clearing reads each use a different limit.
            commHandler.SetReadTimeout(timeoutInMillis);
            string rawLine = commHandler.ReadLine();

            if (string.IsNullOrWhiteSpace(rawLine))
            {
                throw new InvalidOperationException("Raw response is empty.");
            }

            // Surrounding whitespace is removed before the prefix test, so a line such as " #ACK"
            // still counts as prefixed.
            rawLine = rawLine.Trim();

            if (rawLine.StartsWith(_commandPreffix))
            {
                return rawLine[1..];
            }

            if (isCommandPreffixRequired)
            {
                throw new InvalidOperationException($"Response does not start with format-required '{_commandPreffix}'. Response: {GetPresentableResponse(rawLine)}.");
            }

            return rawLine;

        }

        /// <summary>
        /// Frames a command as '#', the word, an optional space plus the arguments' string form,
        /// and a carriage return. STATUS with no arguments becomes "#STATUS\r".
        /// </summary>
        private static string BuildCommandPayload(string command, FlasherProXLCommandArgs? args = null)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException($"'{nameof(command)}' cannot be null or whitespace.", nameof(command));
            }

            StringBuilder sb = new();
            sb.Append(_commandPreffix);
            sb.Append(command);

            if (args == null)
            {
                sb.Append(CommandDelimiter);
                return sb.ToString();
            }

            // A single space separates the command word from its arguments.
            sb.Append(' ');
            sb.Append(args.ToString());
            sb.Append(CommandDelimiter);

            return sb.ToString();
        }

        /// <summary>
        /// Shortens long replies for exception messages. A 600-character reply becomes its first
        /// 500 characters plus "...", 503 in all, and a null or blank reply becomes an empty
        /// string.
        /// </summary>
        public static string GetPresentableResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return string.Empty;
            }

            if (response.Length > _maxPresentableResponseLength)
            {
                StringBuilder sb = new();
                sb.Append(response, 0, _maxPresentableResponseLength);
                sb.Append("...");
                return sb.ToString();
            }

            return response;
        }

        /// <summary>
        /// Every operation command waits up to the five-minute default for its OK line, with the
        /// default throwImmediately of false.
        /// </summary>
        private void RunOperation(SeggerProgrammingOperation operation)
        {
            SendOnlyOkCommand(GetOperationCommand(operation), waitingTimeMs: _defaultWaitingTimeMs);
        }

        public override HardwareDeviceType DeviceType => HardwareDeviceType.FlasherProXL;

        /// <summary>
        /// Null until SetConnectionProperties runs, and null again after Kill; its OnConnected and
        /// OnDisconnected events drive IsConnected.
        /// </summary>
        protected IFlasherProXLCommunicationHandler? CommHandler { get; private set; } = null;
        public bool LogCommunication { get; private set; } = false;
        public FlasherProXLCommunicationType? CommunicationType => CommHandler?.Type;
        public string SerialNumber { get; set; } = string.Empty;

        /// <summary>
        /// May run only once per handler lifetime. A second call throws, even when the device is
        /// not connected, until Kill clears the handler.
        /// </summary>
        public void SetConnectionProperties(string COMPort, int baudrate)
        {
            if (IsConnected)
            {
                throw new InvalidOperationException($"Device is already connected through '{CommunicationType}'.");
            }

            // Fires when a handler already exists but is not connected, for example after an
            // earlier Connect failed before Kill existed.
            if (CommHandler != null)
            {
                throw new InvalidProgramException($"Connection properties are already set.");
            }

            if (string.IsNullOrWhiteSpace(COMPort))
            {
                throw new ArgumentException($"'{nameof(COMPort)}' cannot be null or whitespace.", nameof(COMPort));
            }

            // Only builds the handler; nothing is opened until Connect.
            CommHandler = new FlasherProXLSerialHandler(COMPort, baudrate);
            // Subscribed before Connect, so the handler's connect and disconnect events keep
            // IsConnected in step from the first connection on.
            CommHandler.OnConnected += OnFlasherProXLConnected;
            CommHandler.OnDisconnected += OnFlasherProXLDisconnected;
        }

        /// <summary>
        /// Telnet counterpart of the serial overload, with the same one-time rule; the baudrate
        /// checks in VerifyConnection are skipped for this link type.
        /// </summary>
        public void SetConnectionProperties(string ip)
        {
            if (IsConnected)
            {
                throw new InvalidOperationException($"Device is already connected through '{CommunicationType}'.");
            }

            if (CommHandler != null)
            {
                throw new InvalidProgramException($"Connection properties are already set.");
            }

            if (string.IsNullOrWhiteSpace(ip))
            {
                throw new ArgumentException($"'{nameof(ip)}' cannot be null or whitespace.", nameof(ip));
            }

            CommHandler = new FlasherProXLTelnetHandler(ip);
            CommHandler.OnConnected += OnFlasherProXLConnected;
            CommHandler.OnDisconnected += OnFlasherProXLDisconnected;
        }

        /// <summary>
        /// Raised by the handler; this is one of the places IsConnected changes, the others being
        /// Connect and Kill.
        /// </summary>
        private void OnFlasherProXLConnected(object? sender, FlasherProXLConnectionEventArgs e)
        {
            IsConnected = true;
            Log.Debug("Connected to FlasherProXL probe @ {Conn}.", e.ConnectionName);
        }

        private void OnFlasherProXLDisconnected(object? sender, FlasherProXLConnectionEventArgs e)
        {
            IsConnected = false;
            Log.Debug("Disconnected from FlasherProXL probe @ {Conn}.", e.ConnectionName);
        }

        /// <summary>
        /// Order: SetConnectionProperties, then Connect. A handler that reports itself not
        /// connected after Connect throws here, before any probe traffic.
        /// </summary>
        public void Connect()
        {
            if (IsConnected)
            {
                throw new InvalidOperationException($"Device is already connected through '{CommunicationType}'.");
            }

            if (CommHandler == null)
            {
                throw new InvalidOperationException($"Connection properties not set.");
            }

            // The handler may raise OnConnected during this call.
            CommHandler.Connect();

            if (!CommHandler.Connected)
            {
                throw new InvalidOperationException($"Could not connect to FlasherProXL probe.");
            }

            // The handler's OnConnected event may already have set IsConnected. Verification runs
            // first, so a serial probe at the wrong baudrate is corrected or rejected before the
            // device is marked as connected. A probe that cannot be reached is killed, so the port
            // is closed and the connection properties can be set again.
            try { VerifyConnection(); }
            catch { Kill(); throw; }
            IsConnected = true;
        }

        /// <summary>
        /// Only serial links are checked. If STATUS gets a valid answer within five seconds, the
        /// configured rate is kept; otherwise SendTargetBaudrate searches for the probe's current
        /// rate.
        /// </summary>
        private void VerifyConnection()
        {
            if (CommunicationType != FlasherProXLCommunicationType.Serial)
            {
                return;
            }

            // IsDeviceResponding swallows every failure, so a timeout or a garbled reply at the
            // wrong rate returns false instead of throwing.
            if (IsDeviceResponding())
            {
                return;
            }

            SendTargetBaudrate();
        }

        /// <summary>
        /// Finds the rate the probe is really using and tells it to switch to the configured one.
        /// For each candidate, the local port is set to that rate and a BAUDRATE command with the
        /// configured value is sent. Once an OK comes back, the local port returns to the
        /// configured rate.
        /// </summary>
        private void SendTargetBaudrate()
        {
            FlasherProXLSerialHandler? serialHandler = CommHandler as FlasherProXLSerialHandler;

            if (serialHandler == null)
            {
                throw new InvalidOperationException("Could not set baudrate. Invalid communication handler.");
            }

            // The configured rate from SetConnectionProperties is the rate the probe is asked to
            // adopt.
            int targetBaudrate = serialHandler.Baudrate;

            Log.Warning("Probe is not responding using baudrate '{TargetBaudrate}'. Adjusting...", targetBaudrate);

            foreach (int candidateBaudrate in _typicalSerialBaudrates)
            {
                // Only the local side changes here; the probe is still at its unknown rate until a
                // BAUDRATE command succeeds.
                serialHandler.SetNewBaudrate(candidateBaudrate);

                // Each candidate gets up to five seconds. With a configured rate of 115200 and a
                // probe at 9600, the first candidate gets an OK, and the port is then switched
                // back to 115200.
                if (TrySetBaudrate(targetBaudrate, 5000))
                {
                    // A short pause before the local port changes rate after the probe has
                    // answered at the old rate.
                    Thread.Sleep(5);
                    serialHandler.SetNewBaudrate(targetBaudrate);

                    return;
                }
            }

            // Reached when no candidate rate gives an OK reply; Connect then calls Kill and
            // rethrows.
            throw new InvalidOperationException("Could not ensure communication with the flasher device. Verify connection properties.");
        }

        /// <summary>
        /// Tears the link down and forgets it. Afterwards IsConnected is false and
        /// SetConnectionProperties may be called again; with no handler, the call does nothing.
        /// </summary>
        public void Kill()
        {
            if (CommHandler == null)
            {
                return;
            }

            // The handler is killed and disposed before the reference is dropped, so its port or
            // socket is released first.
            CommHandler.Kill();
            CommHandler.Dispose();
            CommHandler = null;
            IsConnected = false;
        }

        public string? GetConnectionData() => CommHandler?.GetConnectionData();

        /// <summary>
        /// Wraps the BAUDRATE command and turns every failure into false, with the exception logged
        /// at Debug. throwImmediately is false, so an error reply is only thrown once the probe
        /// reports Ready or the timeout has passed.
        /// </summary>
        private bool TrySetBaudrate(int baudrate, int timeoutInMillis)
        {
            try
            {
                SendOnlyOkCommand(_baudrateCommand, commandArgs: FlasherProXLCommandArgs.WithSingleArgument(baudrate), waitingTimeMs: timeoutInMillis, throwImmediately: false);

                return true;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not set Flasher baudrate to {Baudrate}.", baudrate);
                return false;
            }
        }

        public void SetLogCommunication(bool log)
        {
            LogCommunication = log;
        }

        /// <summary>
        /// A liveness probe: any exception from GetStatus, including an unknown status word, counts
        /// as not responding.
        /// </summary>
        public bool IsDeviceResponding(int timeoutInMillis = 5000)
        {
            try
            {
                GetStatus(timeoutInMillis);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Flasher did not respond to status query.");
                return false;
            }
        }

        /// <summary>
        /// Sends STATUS and maps the single data value to the enum. throwImmediately is true, so an
        /// error line throws at once instead of polling, which ReadTo itself relies on while
        /// checking readiness.
        /// </summary>
        public FlasherProXLStatus GetStatus(int timeoutInMillis = 1000)
        {
            string status = SendReceiveCommandString(
                _statusCommand,
                expectedResponseType: FlasherProXLResponseType.Status,
                waitingTimeMs: timeoutInMillis,
                dataLocation: FlasherProXLResponseDataLocation.GroupedInLastMessage,
                throwImmediately: true);

            // The match is exact and case-sensitive; any other word, such as a lowercase "ready",
            // throws.
            return status switch
            {
                _readyStatus => FlasherProXLStatus.Ready,
                _connectingStatus => FlasherProXLStatus.Connecting,
                _initializingStatus => FlasherProXLStatus.Initializing,
                _unlockingStatus => FlasherProXLStatus.Unlocking,
                _erasingStatus => FlasherProXLStatus.Erasing,
                _programmingStatus => FlasherProXLStatus.Programming,
                _verifyingStatus => FlasherProXLStatus.Verifying,
                _ => throw new InvalidOperationException("Unknown command received. Response : '" + status + "'.")
            };
        }

        public string GetLastResultString()
        {
            return SendReceiveCommandString(_resultCommand);
        }

        /// <summary>
        /// Runs AUTO, the combined erase, program and verify, waiting up to five minutes.
        /// </summary>
        public void EPV()
        {
            RunOperation(SeggerProgrammingOperation.EraseProgramVerify);
        }

        /// <summary>
        /// Sends AUTO PATCH with the patch count first, then address, length and data for each
        /// patch. For two patches the arguments are the count, then two address, length and data
        /// groups. An empty sequence is allowed and sends a count of zero.
        /// </summary>
        public void EPVpatched(IEnumerable<FlasherProXLPatch> patches)
        {
            ArgumentNullException.ThrowIfNull(patches);

            // The sequence is walked twice, here and in the loop below, so it must give the same
            // items each time it is enumerated.
            int patchesCount = patches.Count();

            if (patchesCount > _maxPatchesCountPerEPV)
            {
                throw new InvalidOperationException($"Max patches in EPV command is {_maxPatchesCountPerEPV}, but {patchesCount} were passed.");
            }

            FlasherProXLCommandArgs commandArgs = new();
            // The count is added without AddHex, unlike the address, length and data of each
            // patch.
            commandArgs.Add(patchesCount, ',');

            int patchIndex = 0;

            foreach (FlasherProXLPatch patch in patches)
            {
                int patchDataLength = patch.Data.Length;

                if (patchDataLength > _maxDataPatchSize)
                {
                    throw new InvalidOperationException($"Data patch (index: {patchIndex}) length is not lower or equal than {_maxDataPatchSize} bytes. Length: {patchDataLength}.");
                }

                // Address and length go in hex form separated by commas, and the data bytes use
                // the ':' separator.
                commandArgs.AddHex(patch.Address, ',');
                commandArgs.AddHex(patchDataLength, ',');
                commandArgs.AddHex(patch.Data, _dataArraySeparator);

                patchIndex++;
            }

            // Any data lines in the reply are discarded; only success or failure matters.
            _ = SendReceiveCommand(_autoPatchCommand, commandArgs, waitingTimeMs: _defaultWaitingTimeMs);
        }

        public void CancelProgram()
        {
            SendOnlyOkCommand(_cancelCommand, waitingTimeMs: _defaultWaitingTimeMs);
        }

        public void Erase()
        {
            RunOperation(SeggerProgrammingOperation.Erase);
        }

        public void ProgramOnly()
        {
            RunOperation(SeggerProgrammingOperation.ProgramOnly);
        }

        public void Verify()
        {
            RunOperation(SeggerProgrammingOperation.Verify);
        }

        public void StartApplication()
        {
            SendOnlyOkCommand(_startCommand, waitingTimeMs: _defaultWaitingTimeMs);
        }

        /// <summary>
        /// Wraps DeleteFile and turns every failure, including a blank path, into false; logging
        /// happens only when logError is true.
        /// </summary>
        public bool TryDeleteFile(string filepath, bool logError = false)
        {
            try
            {
                DeleteFile(filepath);
                return true;
            }
            catch (Exception ex)
            {
                if (logError)
                {
                    Log.Write(
                        level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                        exception: ex,
                        messageTemplate: "An error occurred deleting file with path {Filepath}.",
                        propertyValue: filepath);
                }
                return false;
            }
        }

        /// <summary>
        /// Sends FDELETE for the path on the probe, waiting up to five minutes for OK.
        /// </summary>
        public void DeleteFile(string filepath)
        {
            if (string.IsNullOrWhiteSpace(filepath))
            {
                throw new ArgumentException($"'{nameof(filepath)}' cannot be null or whitespace.", nameof(filepath));
            }

            SendOnlyOkCommand(_fileDeleteCommand, FlasherProXLCommandArgs.WithSingleArgument(filepath), waitingTimeMs: _defaultWaitingTimeMs);
        }

        /// <summary>
        /// Compares a local file with a probe file, first by size, then by CRC32. A size mismatch
        /// returns false without asking the probe for a CRC. A missing local file, or a probe file
        /// whose size cannot be read, throws instead of returning false.
        /// </summary>
        public bool AreFilesEqual(string pcFilepath, string devicepath)
        {
            if (string.IsNullOrWhiteSpace(pcFilepath))
            {
                throw new ArgumentException($"'{nameof(pcFilepath)}' cannot be null or whitespace.", nameof(pcFilepath));
            }

            if (string.IsNullOrWhiteSpace(devicepath))
            {
                throw new ArgumentException($"'{nameof(devicepath)}' cannot be null or whitespace.", nameof(devicepath));
            }

            if (!File.Exists(pcFilepath))
            {
                throw new InvalidOperationException("File with path in PC '" + pcFilepath + "' does not exist.");
            }

            // The true argument closes any open file on the probe before FOPEN.
            if (!TryGetFileSizeBase(devicepath, out int devSize, true))
            {
                throw new InvalidOperationException("Could not get a valid byte size for device file with path: '" + devicepath + "'.");
            }

            uint computedCrc32;
            int fileSize;

            // The static lock lets only one instance at a time compute a local CRC.
            using (_lock.EnterScope())
            {
                computedCrc32 = FlasherCrc32Algorithm.GetCrc32(pcFilepath, out fileSize, 9600);
            }

            // Sizes are compared first because it is cheaper than a probe-side CRC pass.
            if (!fileSize.Equals(devSize))
            {
                return false;
            }

            // GetFileCRC closes any open file before sending FCRC, so the file opened for the size
            // query is not left open.
            uint devCrc32 = GetFileCRC(devicepath);

            return devCrc32.Equals(computedCrc32);
        }

        public bool TryGetFileSize(string filepath, out int fileSize) =>
            TryGetFileSizeBase(filepath, out fileSize, true);

        /// <summary>
        /// Runs FOPEN, FSIZE and FCLOSE in that order and reports whether the size was read. A
        /// failed open or size read returns false with fileSize 0. A failed close is only logged,
        /// so a size already read is still returned as true.
        /// </summary>
        private bool TryGetFileSizeBase(string filepath, out int fileSize, bool tryCloseFileFirst)
        {
            fileSize = 0;
            if (string.IsNullOrWhiteSpace(filepath))
            {
                throw new ArgumentException($"'{nameof(filepath)}' cannot be null or whitespace.", nameof(filepath));
            }

            // With tryCloseFileFirst false, as in VerifySentFileIntegrity, FOPEN is sent without
            // closing first, because the upload path has just closed the file itself.
            if (!TryOpenFile(filepath, tryCloseFileFirst))
            {
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    messageTemplate: "Could not get byte size from file with path '{FromPath}'. Failed opening file.",
                    propertyValue: filepath);
                return false;
            }

            bool fileSizeResult = true;
            try
            {
                fileSize = GetCurrentFileSize();
            }
            catch (Exception ex)
            {
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    exception: ex,
                    messageTemplate: "Could not write file '{Filepath}'.",
                    propertyValue: filepath);
                fileSizeResult = false;
            }

            // The close is attempted even when FSIZE failed, so the probe is not left with the
            // file open.
            if (!TryCloseFile())
            {
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    messageTemplate: "Could not close file with path '{PreviouslyOpenedPath}' after reading file byte size.",
                    propertyValue: filepath);
            }

            return fileSizeResult;
        }

        /// <summary>
        /// Closes any open file first, then sends FCRC for the path and reads the single reply as a
        /// hex number. A reply of "1A2B3C4D" gives 0x1A2B3C4D.
        /// </summary>
        public uint GetFileCRC(string filepath)
        {
            _ = TryCloseFile();

            // Convert.ToUInt32 with base 16 throws on a reply that is not valid hex.
            return Convert.ToUInt32(SendReceiveCommandString(_fileCrcCommand, FlasherProXLCommandArgs.WithSingleArgument(filepath), waitingTimeMs: _defaultWaitingTimeMs), 16);
        }

        /// <summary>
        /// Uploads a local file to the probe and reports success as a bool; only a blank path or a
        /// missing local file throw. On success fileCRC holds the CRC32 computed while sending; on
        /// failure it stays 0.
        /// </summary>
        public bool UploadFile(string filepath, string? toPath, out uint fileCRC)
        {
            fileCRC = 0;

            if (string.IsNullOrWhiteSpace(filepath))
            {
                throw new ArgumentException($"'{nameof(filepath)}' cannot be null or whitespace.", nameof(filepath));
            }

            if (!File.Exists(filepath))
            {
                throw new InvalidOperationException("Could not upload file to device. File '" + filepath + "' does not exist.");
            }

            // A null destination uses the local file name, so "C:\fw\app.dat" is stored as
            // "app.dat".
            if (toPath == null)
            {
                toPath = Path.GetFileName(filepath);
            }

            // Catches a local path ending in a separator, where Path.GetFileName returns an empty
            // string.
            if (string.IsNullOrEmpty(toPath))
            {
                throw new ArgumentException($"'{nameof(toPath)}' cannot be null or empty.", nameof(toPath));
            }

            bool retValue;

            try
            {
                UploadFileRetried(filepath, toPath, out fileCRC, _uploadFileRetries);
                retValue = true;
            }
            catch (Exception ex)
            {
                // The failure is recorded in SeggerOperationContext before it is logged, so the
                // caller can learn the cause even though it only sees false.
                SeggerOperationContext.RecordFailure(ex);

                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    exception: ex,
                    messageTemplate: "An error occurred uploading file.");
                retValue = false;
            }

            // After any failure the open file is closed and the partial destination deleted, with
            // deletion errors logged because logError is true.
            if (!retValue)
            {
                _ = TryCloseFile();

                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    messageTemplate: "Could not upload file, attempting to delete existing content in device...");

                // The probe file is deleted on failure, so it is not left half written.
                _ = TryDeleteFile(toPath, true);
            }

            return retValue;
        }

        /// <summary>
        /// Deletes any old destination, closes any open file, then for each attempt opens, writes
        /// every chunk, closes and checks size and CRC. Only a failed verification starts another
        /// attempt. Failures to open, write or close throw at once and do not use the remaining
        /// attempts.
        /// </summary>
        private void UploadFileRetried(string fromPath, string devDestPath, out uint fileCRC, int retries = _uploadFileRetries)
        {
            if (string.IsNullOrEmpty(fromPath))
            {
                throw new ArgumentException($"'{nameof(fromPath)}' cannot be null or empty.", nameof(fromPath));
            }

            if (string.IsNullOrEmpty(devDestPath))
            {
                throw new ArgumentException($"'{nameof(devDestPath)}' cannot be null or empty.", nameof(devDestPath));
            }

            // Any earlier file at the destination is removed first. A failed delete, for example
            // when no such file exists, is ignored.
            _ = TryDeleteFile(devDestPath);

            Exception? fileException = null;
            int attempts = 0;

            Log.Debug("Closing any previously opened file before uploading...");
            // Closed once here so that TryOpenFile inside the loop can be called without its own
            // close step.
            _ = TryCloseFile();

            // With retries of 3, attempts takes the values 0, 1 and 2, and the loop ends when
            // ++attempts reaches 3.
            do
            {
                if (attempts > 0)
                {
                    Log.Debug("Retrying file upload...");
                }

                // False skips the extra close; after the first pass, the file was already closed
                // by the verification cleanup below.
                if (!TryOpenFile(devDestPath, false))
                {
                    throw new InvalidOperationException("Could not download file with path '" + fromPath + "'. Failed opening file.");
                }

                // The local CRC32 is computed from the same bytes that are sent, so it matches
                // what the probe should hold.
                int totalWrittenBytes = WriteFileByChunks(fromPath, out uint computedCRC);

                // The file must be closed before verification, because TryGetFileSizeBase opens it
                // again.
                if (!TryCloseFile())
                {
                    throw new InvalidOperationException("Could not close file with path '" + devDestPath + "' after uploading file.");
                }

                Log.Information("All bytes were sent from file with path '{FromPath}' into '{DestPath}'", fromPath, devDestPath);
                Log.Debug("Verifying file upload with byte size and CRC comparisons. Size = 0x{ComputedSize:X2} bytes and CRC32 = 0x{ComputedCRC:X2}", totalWrittenBytes, computedCRC);

                try
                {
                    // Reads the size and then the CRC back from the probe; any mismatch throws and
                    // is handled below.
                    VerifySentFileIntegrity(devDestPath, totalWrittenBytes, computedCRC);

                    fileCRC = computedCRC;
                    Log.Information("Byte size value 0x{Size:X2} and CRC32 value 0x{CRC:X2} verification for uploaded file '{DestPath}' passed.", totalWrittenBytes, computedCRC, devDestPath);

                    return; // Success!
                }
                catch (Exception ex)
                {
                    // Only the last verification failure is kept, as the inner exception of the
                    // final error.
                    fileException = ex;

                    Log.Write(
                        SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                        "Error uploading file at attempt {Attempt}. Deleting & closing file if exists...", attempts);

                    // Closing and deleting clears the destination, so the next attempt writes into
                    // a fresh file.
                    _ = TryCloseFile();
                    _ = TryDeleteFile(devDestPath);
                }
            } while (++attempts < retries);

            // The message counts retries, but the number is total attempts; three failed
            // verifications give "for 3 retries".
            throw new InvalidOperationException($"Could not write file '{fromPath}' to the device path {devDestPath} for {retries} retries.", fileException);
        }

        /// <summary>
        /// Throws unless the probe's size and CRC32 match the values counted and computed while
        /// sending; the size is checked first, so a size mismatch never asks for a CRC.
        /// </summary>
        private void VerifySentFileIntegrity(string devDestPath, int totalWrittenBytes, uint computedCRC)
        {
            // False skips the close before FOPEN, since the caller has just closed the file.
            if (!TryGetFileSizeBase(devDestPath, out int devTotalWrittenBytes, false))
            {
                throw new InvalidOperationException("Could not get file size of written file with path '" + devDestPath + "'.");
            }

            if (!totalWrittenBytes.Equals(devTotalWrittenBytes))
            {
                throw new InvalidOperationException($"Written file with path '{devDestPath}' has {devTotalWrittenBytes} bytes but {totalWrittenBytes} were sent.");
            }

            // GetFileCRC closes any open file before sending FCRC.
            uint destCRC = GetFileCRC(devDestPath);

            if (!destCRC.Equals(computedCRC))
            {
                throw new InvalidOperationException($"Calculated CRC is 0x{computedCRC:X2}, but device returned 0x{destCRC:X2}.");
            }
        }

        /// <summary>
        /// Streams the local file to the open probe file in 512-byte FWRITE chunks, feeding the
        /// same bytes into a CRC32 accumulator. A 1300-byte file goes out as 512, 512 and 276 bytes
        /// at offsets 0, 512 and 1024, and 1300 is returned. An empty file sends nothing and
        /// returns 0.
        /// </summary>
        private int WriteFileByChunks(
            string flashFilepath,
            out uint crc)
        {
            int totalWrittenBytes = 0;
            crc = 0;

            using (FlasherCrc32Algorithm algorithm = new())
            {
                using (FileStream fileStream = new(flashFilepath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (BinaryReader binReader = new(fileStream, Encoding.ASCII))
                    {
                        while (true)
                        {
                            // ReadBytes returns fewer bytes only at the end of the file, and an
                            // empty array once nothing is left.
                            byte[] currentData = binReader.ReadBytes(_writeBlockSize);

                            // An empty read is the only exit from the loop.
                            if (currentData.Length == 0)
                            {
                                break;
                            }

                            // The offset passed is the running total, so each chunk lands right
                            // after the previous one in the probe file.
                            WriteFileChunkRetried(totalWrittenBytes, currentData);
                            // The bytes are added to the CRC only after the chunk has been written
                            // successfully.
                            algorithm.Append(currentData);

                            totalWrittenBytes += currentData.Length;
                        }

                        // The CRC is read after the last chunk, while the accumulator is still
                        // open.
                        crc = algorithm.Crc32;

                        return totalWrittenBytes;
                    }
                }
            }
        }

        /// <summary>
        /// Sends one chunk with up to five attempts in total. --toTry goes 5, 4, 3, 2, 1, 0, so
        /// with retries 5 the write is tried five times before the last exception is wrapped and
        /// thrown. Validation happens once, before any attempt.
        /// </summary>
        private void WriteFileChunkRetried(int offset, byte[] data, int retries = _writeReadChunkRetries)
        {
            int toTry = retries;

            // The whole array is the chunk, so its size is data.Length and must be 512 bytes or
            // less.
            ValidateChunkWriting(offset, data, data.Length);

            Exception? innerEx;

            // Any exception leads to another attempt, not only communication errors.
            do
            {
                try
                {
                    WriteFileChunk(offset, data);
                    return; // If it succeeds, exit the loop
                }
                catch (Exception ex)
                {
                    innerEx = ex;
                }

            } while (--toTry > 0);

            // The message says "get" for a write chunk; the inner exception holds the cause of the
            // last attempt.
            throw new InvalidOperationException($"Could not get chunk with offset {offset} and length {data.Length} after {retries} retries.", innerEx);
        }

        /// <summary>
        /// Sends FWRITE with offset, length and bytes to the currently open probe file; the
        /// arguments match the patch layout in EPVpatched.
        /// </summary>
        private void WriteFileChunk(int offset, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Offset and length go in hex form separated by commas, and the data bytes use the ':'
            // separator.
            FlasherProXLCommandArgs args = new();
            args.AddHex(offset, ',');
            args.AddHex(data.Length, ',');
            args.AddHex(data, _dataArraySeparator);

            // The reply's data is ignored; success means ACK followed by the OK line.
            _ = SendReceiveCommand(_fileWriteCommand, args, waitingTimeMs: _defaultWaitingTimeMs);
        }

        /// <summary>
        /// Reads a whole probe file into memory with FOPEN, FSIZE, chunked FREAD and FCLOSE.
        /// Failures return false and leave data null. A failed close is only logged, so bytes
        /// already read are still returned.
        /// </summary>
        public bool TryReadFile(string fromPath, out byte[]? data)
        {
            if (string.IsNullOrWhiteSpace(fromPath))
            {
                throw new ArgumentException($"'{nameof(fromPath)}' cannot be null or whitespace.", nameof(fromPath));
            }

            data = null;

            // TryOpenFile closes any open file first by default.
            if (!TryOpenFile(fromPath))
            {
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    messageTemplate: "Could not read file with path '{FromPath}'. Failed opening file.",
                    propertyValue: fromPath);
                return false;
            }

            bool fileReadResult = true;
            try
            {
                data = ReadCurrentFile();
            }
            catch (Exception ex)
            {
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    exception: ex,
                    messageTemplate: "Could not read file from path '{DevicePath}'",
                    propertyValue: fromPath);
                fileReadResult = false;
            }

            // Closing runs whether or not the read succeeded.
            if (!TryCloseFile())
            {
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    messageTemplate: "Could not close file with path '{PreviouslyOpenedPath}' after reading file.",
                    propertyValue: fromPath);
            }

            return fileReadResult;
        }

        /// <summary>
        /// Same open, read and close sequence as TryReadFile, but the bytes are written to a new
        /// local file. A blank device path is not checked here; OpenFile rejects it and TryOpenFile
        /// turns that into false.
        /// </summary>
        public bool TryDownloadFile(string fromPath, string saveFilepath)
        {
            if (!TryOpenFile(fromPath))
            {
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    messageTemplate: "Could not download file with path '{FromPath}'. Failed opening file.",
                    propertyValue: fromPath);
                return false;
            }

            bool downloadResult = true;
            try
            {
                DownloadCurrentFile(saveFilepath);
            }
            catch (Exception ex)
            {
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    exception: ex,
                    messageTemplate: "Could not read file from path '{DevicePath}'",
                    propertyValue: fromPath);
                downloadResult = false;
            }

            if (!TryCloseFile())
            {
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    messageTemplate: "Could not close file with path '{PreviouslyOpenedPath}' after downloading file.",
                    propertyValue: fromPath);
            }

            return downloadResult;
        }

        /// <summary>
        /// Reads the whole open file into memory before anything is written locally, so a failed
        /// chunk read leaves no local file.
        /// </summary>
        private void DownloadCurrentFile(string saveFilepath)
        {
            byte[] allBytes = ReadCurrentFile();
            DownloadContentIntoFile(allBytes, saveFilepath);
        }

        /// <summary>
        /// Asks for the size of the open file, then fills a buffer of exactly that size in FREAD
        /// chunks of up to 2048 bytes. A 5000-byte file is read as 2048, 2048 and 904 bytes. A size
        /// of 0 returns an empty array without any FREAD.
        /// </summary>
        private byte[] ReadCurrentFile()
        {
            //We get the bytes count
            int totalReadBytes = GetCurrentFileSize();

            //Create byte buffer equal to the previous querry
            byte[] totalData = new byte[totalReadBytes];

            int saveOffset = 0;

            // The loop ends exactly at the reported size, because each chunk is capped at the
            // bytes that remain.
            while (saveOffset < totalReadBytes)
            {
                // With 904 bytes left, Math.Min(2048, 904) gives 904 for the last chunk.
                int chunkSize = Math.Min(_readBlockSize, totalReadBytes - saveOffset);
                ReadFileChunkRetried(ref totalData, saveOffset, chunkSize);

                saveOffset += chunkSize;
            }

            return totalData;
        }

        /// <summary>
        /// Same attempt counting as WriteFileChunkRetried: five tries in total with the default,
        /// then the last exception is wrapped. The array is passed by ref, but ReadFileChunk only
        /// copies into it.
        /// </summary>
        private void ReadFileChunkRetried(ref byte[] data, int offset, int bytesToRead, int retries = _writeReadChunkRetries)
        {
            int toTry = retries;

            Exception? innerEx;

            // Any exception triggers another attempt, including a byte-count mismatch.
            do
            {
                try
                {
                    ReadFileChunk(ref data, offset, bytesToRead);
                    return; // If it succeeds, exit the loop
                }
                catch (Exception ex)
                {
                    innerEx = ex;
                }

            } while (--toTry > 0);

            throw new InvalidOperationException($"Could not get chunk with offset {offset} and length {bytesToRead} after {retries} retries.", innerEx);
        }

        /// <summary>
        /// Sends FREAD for a range and copies the decoded bytes into data at offset. The reply must
        /// carry two data items: the byte count in hex and the bytes as a hex string. The count and
        /// the decoded length must both equal bytesToRead.
        /// </summary>
        private void ReadFileChunk(ref byte[] data, int offset, int bytesToRead)
        {
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), "Offset must be positive or zero.");
            }

            if (bytesToRead <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bytesToRead), "Number of bytes to read must be positive.");
            }

            FlasherProXLCommandArgs args = new();
            args.AddHex(offset, ',');
            args.AddHex(bytesToRead, ',');

            // The default data location (GroupedInLastMessage) is used; the two values are
            // expected to arrive as separate items.
            IReadOnlyList<string> filteredResponse = SendReceiveCommand(_fileReadCommand, args, waitingTimeMs: _defaultWaitingTimeMs).ResponseData;

            // Exactly two items are required: the count first, the bytes second.
            if (filteredResponse.Count != 2)
            {
                throw new InvalidOperationException($"More or less than parameters received. Expected: 2, Received: {filteredResponse.Count}.");
            }

            string byteCountStr = filteredResponse[0];
            if (string.IsNullOrWhiteSpace(byteCountStr))
            {
                throw new InvalidOperationException("Byte array length is empty.");
            }

            // The count is hex, so a reply of "800" means 2048 bytes.
            int byteReadCount = Convert.ToInt32(byteCountStr, 16);

            if (byteReadCount != bytesToRead)
            {
                throw new InvalidOperationException($"More or less bytes read than expected. Expected: {bytesToRead}. Received: {byteReadCount}.");
            }

            string byteStr = filteredResponse[1];
            if (string.IsNullOrWhiteSpace(byteStr))
            {
                throw new InvalidOperationException("Byte array data is empty.");
            }

            // Decodes the hex text into bytes; its length is checked against the request below.
            byte[] currentReadData = StringUtilities.HexStringToByteArray(byteStr, false);

            if (currentReadData.Length != bytesToRead)
            {
                throw new InvalidOperationException($"More or less byte array length than expected. Expected: {bytesToRead}; Actual Length: {currentReadData.Length}");
            }

            // CopyTo throws if offset plus length runs past the buffer; ReadCurrentFile sizes its
            // ranges to stay inside it.
            currentReadData.CopyTo(data, offset);
        }

        /// <summary>
        /// Sends SELECT with the path unchecked here; an empty path fails inside
        /// BuildCommandPayload only if the command word is blank, so the argument goes out as
        /// given.
        /// </summary>
        public void SelectProgramFiles(string commonFilepath)
        {
            SendOnlyOkCommand(_selectCommand, FlasherProXLCommandArgs.WithSingleArgument(commonFilepath), waitingTimeMs: _defaultWaitingTimeMs);
        }

        /// <summary>
        /// Sends FLIST and turns each data line into a directory or file entry. A line ending in
        /// "(DIR)", in any case, is a directory. Any other line must split into exactly a name and
        /// a size around " Size: ". Names are uppercased and trimmed.
        /// </summary>
        public FlasherFileInfoList GetFileList()
        {
            FlasherProXLResponse queryResponse = SendReceiveCommand(_fileListCommand, expectedResponseType: FlasherProXLResponseType.OK, dataLocation: FlasherProXLResponseDataLocation.FirstLines, waitingTimeMs: _defaultWaitingTimeMs);

            FlasherFileInfoList infoList = new();

            if (queryResponse.ResponseData == null || !queryResponse.ResponseData.Any())
            {
                Log.Information("No data files found.");
                return infoList;
            }

            foreach (string singleQuery in queryResponse.ResponseData)
            {
                string singleQueryTrimmed = singleQuery.Trim();

                // Lines are trimmed first, so trailing spaces after "(DIR)" still mark a
                // directory.
                if (singleQueryTrimmed.EndsWith(_dirSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    // For "Data(DIR)" the suffix is cut, giving "Data", which is then uppercased
                    // to "DATA".
                    string filenameDir = singleQueryTrimmed[..^_dirSuffix.Length].ToUpper().Trim();
                    infoList.AddFile(new FlasherDirInfo(filenameDir));

                    continue;
                }

                // "app.dat Size: 1024" splits into "app.dat" and "1024". A name that itself
                // contains " Size: " gives three parts and throws below.
                string[] splitFile = singleQueryTrimmed.Split(_fileGroupSeparator);

                if (splitFile.Length != 2)
                {
                    throw new InvalidOperationException("Could not decode information in file description: '" + singleQueryTrimmed + "'.");
                }

                string currentFilename = splitFile[0].ToUpper().Trim();
                // The text after the separator is parsed as the size through the Parse extension.
                int currentSize = splitFile[1].Parse<int>();

                infoList.AddFile(new FlasherFileInfo(currentFilename, currentSize));
            }

            return infoList;
        }

        public void CreateDirectory(string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                throw new ArgumentException($"'{nameof(directoryPath)}' cannot be null or whitespace.", nameof(directoryPath));
            }

            SendOnlyOkCommand(_makeFolderCommand, FlasherProXLCommandArgs.WithSingleArgument(directoryPath), waitingTimeMs: _defaultWaitingTimeMs);
        }

        /// <summary>
        /// Sends FSIZE for the currently open file; the single reply is a hex byte count.
        /// </summary>
        private int GetCurrentFileSize()
        {
            string res = SendReceiveCommandString(_fileSizeCommand, waitingTimeMs: _defaultWaitingTimeMs);

            if (string.IsNullOrWhiteSpace(res))
            {
                throw new InvalidOperationException("File size is empty.");
            }

            // A reply of "400" gives 1024 bytes.
            return Convert.ToInt32(res, fromBase: 16);
        }

        /// <summary>
        /// Opens a probe file and turns any failure of FOPEN into a logged false. Being
        /// disconnected is not treated as a failure to report: it throws.
        /// </summary>
        private bool TryOpenFile(string filepath, bool tryCloseFileFirst = true)
        {
            // Checked before anything is sent; every file helper here depends on this guard.
            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            // By default any open file is closed first, so FOPEN is not sent while a file is still
            // open.
            if (tryCloseFileFirst)
            {
                Log.Debug("Closing any previously opened file before opening file...");
                _ = TryCloseFile();
            }

            try
            {
                OpenFile(filepath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write(
                    level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                    exception: ex,
                    messageTemplate: "An error occurred opening file with path {Filepath}.",
                    propertyValue: filepath);
                return false;
            }
        }

        /// <summary>
        /// Sends FCLOSE and turns its failure into false, for example when no file is open. The
        /// callers here use it to make sure nothing is open, not to learn whether something was.
        /// </summary>
        private bool TryCloseFile(bool logError = false)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            try
            {
                CloseFile();
                return true;
            }
            catch (Exception ex)
            {
                if (logError)
                {
                    Log.Write(
                        level: SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error,
                        exception: ex,
                        messageTemplate: "An error occurred closing current file.");
                }
                return false;
            }
        }

        /// <summary>
        /// Sends FOPEN for the path. A blank path throws here, and TryOpenFile reports that as
        /// false.
        /// </summary>
        private void OpenFile(string filepath)
        {
            if (string.IsNullOrWhiteSpace(filepath))
            {
                throw new ArgumentException($"'{nameof(filepath)}' cannot be null or whitespace.", nameof(filepath));
            }

            SendOnlyOkCommand(_fileOpenCommand, FlasherProXLCommandArgs.WithSingleArgument(filepath), waitingTimeMs: _defaultWaitingTimeMs);
        }

        /// <summary>
        /// Sends FCLOSE with no arguments, waiting for OK.
        /// </summary>
        private void CloseFile()
        {
            SendOnlyOkCommand(_fileCloseCommand, waitingTimeMs: _defaultWaitingTimeMs);
        }

        /// <summary>
        /// For commands whose only useful reply is the final OK line; any data lines are collected
        /// but dropped.
        /// </summary>
        private void SendOnlyOkCommand(
            string command,
            FlasherProXLCommandArgs? commandArgs = null,
            int waitingTimeMs = _defaultWaitingTimeMs,
            bool throwImmediately = false)
        {
            _ = SendReceiveCommand(
                command,
                commandArgs,
                FlasherProXLResponseType.OK,
                FlasherProXLResponseDataLocation.None,
                waitingTimeMs,
                throwImmediately);
        }

        /// <summary>
        /// Runs a command and requires exactly one data value in the reply, returning it as text.
        /// No data, or more than one value, throws.
        /// </summary>
        private string SendReceiveCommandString(
            string command,
            FlasherProXLCommandArgs? commandArgs = null,
            FlasherProXLResponseType expectedResponseType = FlasherProXLResponseType.OK,
            FlasherProXLResponseDataLocation dataLocation = FlasherProXLResponseDataLocation.GroupedInLastMessage,
            int waitingTimeMs = _defaultWaitingTimeMs,
            bool throwImmediately = false)
        {
            FlasherProXLResponse response = SendReceiveCommand(
                command,
                commandArgs,
                expectedResponseType,
                dataLocation,
                waitingTimeMs,
                throwImmediately);

            if (!response.HasResponseData)
            {
                throw new InvalidOperationException("No data was found in message with the needed response type.");
            }

            // Exactly one value is required. With a count of 1, FirstOrDefault below always
            // returns that value.
            if (response.ResponseData.Count != 1)
            {
                throw new InvalidOperationException($"Expected single response in message but '{response.ResponseData.Count}' were received.");
            }

            return response.ResponseData.FirstOrDefault();
        }

        /// <summary>
        /// Two stages. First the framed command is sent until the probe ACKs it, with retries for
        /// busy and undefined NACKs. Then ReadTo reads lines until the final line of the expected
        /// type. Both stages use the same waitingTimeMs.
        /// </summary>
        private FlasherProXLResponse SendReceiveCommand(
            string command,
            FlasherProXLCommandArgs? commandArgs = null,
            FlasherProXLResponseType expectedResponseType = FlasherProXLResponseType.OK,
            FlasherProXLResponseDataLocation dataLocation = FlasherProXLResponseDataLocation.GroupedInLastMessage,
            int waitingTimeMs = _defaultWaitingTimeMs,
            bool throwImmediately = false)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException($"'{nameof(command)}' cannot be null or whitespace.", nameof(command));
            }

            // Returns only after an ACK line; a NACK or a line that is not ACK throws from here,
            // before any response line is read.
            SendCommandAndGetAck(command, waitingTimeMs, commandArgs);

            //Just wait for command OK to return
            return ReadTo(expectedResponseType, command, dataLocation, waitingTimeMs, throwImmediately);
        }

        /// <summary>
        /// Collects reply lines until the line that ends the expected response type, then builds
        /// the response from that line and the earlier ones. An error line either throws at once
        /// or, with throwImmediately false, leads to STATUS polling every 50 ms until the probe is
        /// Ready or the time has run out. Only then is the error thrown.
        /// </summary>
        private FlasherProXLResponse ReadTo(
            FlasherProXLResponseType expectedResponseType,
            string commandSent,
            FlasherProXLResponseDataLocation dataLocation = FlasherProXLResponseDataLocation.GroupedInLastMessage,
            int timeoutInMillis = _defaultWaitingTimeMs,
            bool throwImmediately = false)
        {

            if (string.IsNullOrWhiteSpace(commandSent))
            {
                throw new ArgumentException($"'{nameof(commandSent)}' cannot be null or whitespace.", nameof(commandSent));
            }

            // The timeout covers the whole response, not each line; each single read also gets the
            // full timeout.
            Stopwatch timeControl = Stopwatch.StartNew();

            List<string> respStrings = [];
            FlasherProXLOperationException? responseException = null;

            do
            {
                // Once an error has been seen, no further lines are read; each pass only checks
                // readiness.
                if (responseException != null)
                {
                    // Throws when throwImmediately is set, the probe reports Ready, or the timeout
                    // has passed; otherwise the loop keeps waiting.
                    ThrowWhenDeviceReady(responseException, throwImmediately, timeControl, timeoutInMillis);

                    //If we don't throw, apply some delay and we let the operation finish for a little more time
                    Thread.Sleep(50);
                    continue;
                }

                // The handler is not null here, because SendCommandAndGetAck has already checked
                // it. The prefix is optional, since response lines may lack '#'.
                string currentString = ReadLineAndParse(CommHandler!, false, timeoutInMillis);

                if (LogCommunication)
                {
                    Log.Debug("Received from FlasherProXL probe @ {CommData}: {Payload}", GetConnectionData(), currentString.TrimEnd());
                }

                //if Error was received, we stop reading.
                // Only a line in the error format counts; a data line that merely contains ERR,
                // such as a file name, does not.
                if (_errorResponseRegex.IsMatch(currentString))
                {
                    // A Canceled error code throws FlasherProXLOperationCanceledException right
                    // here, whatever throwImmediately says. Every other recognised code is
                    // returned and handled by the polling above.
                    responseException = BuildAndThrowFlasherProXLException(currentString, commandSent);

                    ThrowIfRequested(responseException, throwImmediately);
                    continue;
                }

                // What counts as the last line depends on the expected response type; that line is
                // kept separately from the collected lines.
                if (FlasherProXLResponse.IsLastLine(currentString, expectedResponseType))
                {
                    return new FlasherProXLResponse(currentString, respStrings, expectedResponseType, dataLocation);
                }

                // Lines before the final one are kept in order as candidate data for the response.
                respStrings.Add(currentString);

                // The time is checked only after a data line; a read that times out throws from
                // ReadLineAndParse instead.
                if (IsTimeoutFinished(timeControl, timeoutInMillis))
                {
                    break;
                }

                // A 100 ms pause between data lines, so a long listing takes at least 100 ms per
                // line to collect.
                Thread.Sleep(100);

            } while (true);

            if (responseException != null)
            {
                throw responseException;
            }

            // Reached when data lines kept arriving until the timeout without the final line.
            throw new InvalidOperationException($"Operation timed out in command '{commandSent}'. Expected response '{expectedResponseType}' not sent.");
        }

        /// <summary>
        /// Decides whether a stored error is thrown now. The STATUS query is sent on every call,
        /// even when throwImmediately or the timeout would already cause the throw.
        /// </summary>
        private void ThrowWhenDeviceReady(FlasherProXLOperationException exception, bool throwImmediately, Stopwatch timeControl, int timeoutInMillis)
        {
            bool isDeviceReady = TryGetDeviceReady();
            bool isWaitTimeFinished = IsTimeoutFinished(timeControl, timeoutInMillis);

            // With throwImmediately false, a probe that is still Erasing, for example, keeps the
            // error pending until Ready or the timeout.
            ThrowIfRequested(exception, throwImmediately || isDeviceReady || isWaitTimeFinished);
        }

        /// <summary>
        /// Any failure of the STATUS query, including an error line, counts as not ready.
        /// </summary>
        private bool TryGetDeviceReady()
        {
            try
            {
                return GetStatus(1000) == FlasherProXLStatus.Ready;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not determine whether Flasher is ready.");
                return false;
            }
        }

        /// <summary>
        /// Checks that a handler exists, frames the command, logs it if enabled, and sends it until
        /// it is ACKed.
        /// </summary>
        private void SendCommandAndGetAck(
            string command,
            int timeoutInMillis,
            FlasherProXLCommandArgs? commandArgs = null)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException($"'{nameof(command)}' cannot be null or whitespace.", nameof(command));
            }

            if (CommHandler == null)
            {
                throw new InvalidOperationException($"Probe not initialized.");
            }

            // Framing happens once; every retry sends the same text.
            string toSend = BuildCommandPayload(command, commandArgs);

            if (LogCommunication)
            {
                Log.Debug("Sending to FlasherProXL probe @ {CommData}: {Payload}", GetConnectionData(), toSend.TrimEnd());
            }

            SendReceiveCommandRetried(timeoutInMillis, toSend);
        }

        /// <summary>
        /// Sends the framed command with up to four tries. An undefined-command NACK on attempts 0
        /// to 2 sends a clearing input and tries again. On attempt 3 the exception propagates, as
        /// does any other exception at once.
        /// </summary>
        private void SendReceiveCommandRetried(
            int timeoutInMillis,
            string toSend)
        {
            // The loop has no end condition of its own: break follows a successful ACK, and the
            // exception filter limits how many times a NACK is retried.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    SendReceiveCommand(timeoutInMillis, toSend);
                }
                catch (FlasherProXLUndefinedCommandException) when (attempt < 3)
                {
                    // A carriage return on its own, plus one reply read, ends whatever input the
                    // probe had buffered before the command is sent again.
                    SendClearCommand();
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Sends a bare carriage return and reads one line within a second to drain the probe's
        /// reply; every failure is only logged, so a retry follows even when clearing fails.
        /// </summary>
        private void SendClearCommand()
        {
            try
            {
                // The handler is not null, since this is only reached from the send path after its
                // null check.
                CommHandler!.SendCommand(CommandDelimiter.ToString());
                // The line read is discarded; it only removes the reply to the clearing input from
                // the input.
                _ = ReadLineAndParse(CommHandler, false, 1000);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not clear pending Flasher input before retrying command.");
            }
        }

        /// <summary>
        /// The low-level send: flush, write the framed command, and require a '#'-prefixed ACK
        /// line. A busy NACK is retried every 50 ms until three seconds have passed since the first
        /// try. Other NACKs and malformed lines propagate to SendReceiveCommandRetried.
        /// </summary>
        private void SendReceiveCommand(
            int timeoutInMillis,
            string toSend)
        {
            // Started once, before the loop, so the three seconds cover all busy retries together.
            Stopwatch deviceNotReadyTimer = Stopwatch.StartNew();

            while (true)
            {
                try
                {
                    // Stale input is flushed before each send, so the ACK read next belongs to
                    // this command.
                    CommHandler!.Flush();
                    CommHandler.SendCommand(toSend);
                    // The ACK line must start with '#', unlike response lines in ReadTo.
                    ValidateAckResponse(ReadLineAndParse(CommHandler, true, timeoutInMillis));
                }
                catch (FlasherProXLDeviceNotReadyException)
                {
                    // After three seconds of busy replies the exception is rethrown;
                    // SendReceiveCommandRetried does not catch it.
                    if (deviceNotReadyTimer.Elapsed.TotalMilliseconds > _deviceNotReadyTimeMs)
                    {
                        throw;
                    }

                    // 50 ms pause between busy retries, about sixty sends in three seconds.
                    Thread.Sleep(50);
                    continue;
                }

                break;
            }
        }
    }
}
