using IDEA.CommonModels;
using IDEA.Extensions;
using IDEA.Hardware.Devices;
using IDEA.Utilities;
using Newtonsoft.Json;
using SeggerManager.Enums;
using SeggerManager.Exceptions;
using SeggerManager.Helpers;
using SeggerManager.Interfaces;
using SeggerManager.Models;
using SeggerManager.Models.Communication;
using Serilog;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace SeggerManager.Devices
{
    public class SeggerFlashProgrammer : Device
    {
        #region Private Properties
        /// <summary>
        /// Lock for the PC file CRC computation.
        /// </summary>
        static readonly Lock _lock = new();

        /// <summary>
        /// Suffix that the flasher adds to directory entries in the file list.
        /// </summary>
        private const string _dirSuffix = "(DIR)";

        /// <summary>
        /// Separator that the flasher adds to determine the size of a respective file.
        /// </summary>
        private const string _fileGroupSeparator = " Size: ";

        /// <summary>
        /// Regex patters for NACK error responses.
        /// </summary>
        private static readonly Regex _nackResponseRegex = new("(?<=NACK\\:ERR)(\\d{3})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Regex pattern for generic error responses.
        /// </summary>
        private static readonly Regex _errorResponseRegex = new("(?:ERR)(\\d{3})(?:\\s*\\:\\s*)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Serial baudrates tried when the programmer does not respond at the target baudrate.
        /// </summary>
        private static readonly IReadOnlyList<int> _typicalSerialBaudrates = new List<int>() { 9600, 14400, 19200, 38400, 57600, 115200, 230400, 460800 };

        /// <summary>
        /// Number of retries when attempting to write a data chunk.
        /// </summary>
        private const int _writeReadChunkRetries = 5;

        /// <summary>
        /// Standard upload file retries count.
        /// </summary>
        private const int _uploadFileRetries = 3;

        /// <summary>
        /// Max string length to avoid heavy payload string logging and sending.
        /// </summary>
        private const int _maxPresentableResponseLength = 500;

        /// <summary>
        /// Standard waiting time in milliseconds for programmer response - five minutes.
        /// </summary>
        private const int _defaultWaitingTimeMs = 5 * 60 * 1000;

        /// <summary>
        /// Standard waiting time in milliseconds for programmer response when device is not ready.
        /// </summary>
        private const int _deviceNotReadyTimeMs = 3000;

        /// <summary>
        /// Max block size in the write operation.
        /// This is due to the programmer buffer size.
        /// </summary>
        private const int _maxWriteBlockSize = 512;

        /// <summary>
        /// Write size is the max write block size, block size are the ranges from the source file.
        /// </summary>
        private const int _writeBlockSize = _maxWriteBlockSize;

        /// <summary>
        /// Read block size, can be of any size and is limited by the PC.
        /// </summary>
        private const int _readBlockSize = 4 * _maxWriteBlockSize;

        /// <summary>
        /// Max number of patches to be sent in the EPV command.
        /// </summary>
        private const int _maxPatchesCountPerEPV = 4;

        /// <summary>
        /// Maximum 'data' length of a patch in a EPV command.
        /// </summary>
        private const int _maxDataPatchSize = 32;

        /// <summary>
        /// Character that the programmer uses to indicate the start of a command.
        /// </summary>
        private const char _commandPreffix = '#';

        /// <summary>
        /// Array separator character that the programmer uses to delimit array properties.
        /// </summary>
        private const char _dataArraySeparator = ':';
        #endregion
        
        #region Public Properties
        /// <summary>
        /// Carriage return character that the programmer uses to determine the end of a command.
        /// </summary>
        public const char CommandDelimiter = '\r';

        /// <summary>
        /// Command to run Erase, Program and Verify.
        /// </summary>
        public const string _autoCommand = "AUTO";

        /// <summary>
        /// Starts Erase, Program and Verify operations with a set of binary values patches.
        /// </summary>
        public const string _autoPatchCommand = "AUTO PATCH";

        /// <summary>
        /// Reserved for custom protocol. Same as AUTO command, but it doesn't send the info packet with the device metadata.
        /// </summary>
        public const string _autoNoInfoCommand = "AUTO NOINFO";

        /// <summary>
        /// Sets the Baudrate of the serial communication.
        /// </summary>
        public const string _baudrateCommand = "BAUDRATE";

        /// <summary>
        /// Cancels the current operation.
        /// </summary>
        public const string _cancelCommand = "CANCEL";

        /// <summary>
        /// Erases.
        /// </summary>
        public const string _eraseCommand = "ERASE";

        /// <summary>
        /// Programs only.
        /// </summary>
        public const string _programCommand = "PROGRAM";

        /// <summary>
        /// Requests the result of the last operation.
        /// </summary>
        public const string _resultCommand = "RESULT";

        /// <summary>
        /// Selects the file to be programmed.
        /// </summary>
        public const string _selectCommand = "SELECT";

        /// <summary>
        /// Starts the target device application.
        /// </summary>
        public const string _startCommand = "START";

        /// <summary>
        /// Requests the device status.
        /// </summary>
        public const string _statusCommand = "STATUS";

        /// <summary>
        /// Verifies.
        /// </summary>
        public const string _verifyCommand = "VERIFY";

        /// <summary>
        /// Closes the current file.
        /// </summary>
        public const string _fileCloseCommand = "FCLOSE";

        /// <summary>
        /// Gets the CRC32 of the current file.
        /// </summary>
        public const string _fileCrcCommand = "FCRC";

        /// <summary>
        /// Deletes a file or an empty directory.
        /// </summary>
        public const string _fileDeleteCommand = "FDELETE";

        /// <summary>
        /// Opens a file for writing.
        /// </summary>
        public const string _fileOpenCommand = "FOPEN";

        /// <summary>
        /// Reads data from the current file.
        /// </summary>
        public const string _fileReadCommand = "FREAD";

        /// <summary>
        /// Gets the current file size.
        /// </summary>
        public const string _fileSizeCommand = "FSIZE";

        /// <summary>
        /// Writes data to the current file.
        /// </summary>
        public const string _fileWriteCommand = "FWRITE";

        /// <summary>
        /// Gets the list of files in the current directory.
        /// </summary>
        public const string _fileListCommand = "FLIST";

        /// <summary>
        /// Makes a directory.
        /// </summary>
        public const string _makeFolderCommand = "MKDIR";
        #endregion

        #region Command Response Constants
        /// <summary>
        /// The programmer has successfully executed the requested operation.
        /// </summary>
        public const string _ackResponse = "ACK";

        /// <summary>
        /// The programmer has failed the requested operation.
        /// </summary>
        public const string _nackResponse = "NACK";

        /// <summary>
        /// Error message prefix.
        /// </summary>
        public const string _errorResponse = "ERR";
        #endregion

        #region Current state stamps.
        /// <summary>
        /// The programmer is idle and ready to accept commands.
        /// </summary>
        const string _readyStatus = "READY";

        /// <summary>
        /// The programmer is connecting with the target device.
        /// </summary>
        const string _connectingStatus = "CONNECTING";

        /// <summary>
        /// The programmer is initializing the target device programming.
        /// </summary>
        const string _initializingStatus = "INITIALIZING";

        /// <summary>
        /// The programmer is doing the unlocking of the target device.
        /// </summary>
        const string _unlockingStatus = "UNLOCKING";

        /// <summary>
        /// The programmer is erasing the target device.
        /// </summary>
        const string _erasingStatus = "ERASING";

        /// <summary>
        /// The programmer is programming the target device.
        /// </summary>
        const string _programmingStatus = "PROGRAMMING";

        /// <summary>
        /// The programmer is verifying the target device.
        /// </summary>
        const string _verifyingStatus = "VERIFYING";
        #endregion

        #region Auxiliar Programming Methods
        /// <summary>
        /// Converts the operation type to its corresponding Segger Flasher Pro XL command.
        /// </summary>
        /// <param name="operation">Segger Flasher Pro XL operation.</param>
        /// <returns>Segger Flasher Pro XL command.</returns>
        /// <exception cref="NotSupportedException">When the request operation is not supported.</exception>
        internal static string GetOperationCommand(SeggerProgrammingOperation operation)
        {
            return operation switch
            {
                SeggerProgrammingOperation.Erase => _eraseCommand,
                SeggerProgrammingOperation.ProgramOnly => _programCommand,
                SeggerProgrammingOperation.Verify => _verifyCommand,
                SeggerProgrammingOperation.EraseProgramVerify => _autoCommand,
                _ => throw new NotSupportedException($"Unsupported Flasher Pro XL operation: {operation}")
            };
        }


        /// <summary>
        /// Runs a EPV process. Only runs when the command is valid.
        /// </summary>
        /// <param name="operation">Desired operation.</param>
        private void RunOperation(SeggerProgrammingOperation operation)
        {
            // The plain operations expect only an OK reply, with the five-minute default timeout.
            // A long erase or program must finish within that window.
            SendOnlyOkCommand(GetOperationCommand(operation));
        }
        #endregion

        #region Device states
        /// <summary>
        /// Gets the device type.
        /// </summary>
        public override HardwareDeviceType DeviceType => HardwareDeviceType.SeggerFlashProgrammer;

        /// <summary>
        /// Communication handler that will be used in communication to the device.
        /// </summary>
        protected ISeggerCommunicationHandler? CommHandler { get; private set; }

        /// <summary>
        /// Gets whether communication through programmer is being logged.
        /// </summary>
        public bool LogCommunication { get; private set; } = false;

        /// <summary>
        /// Gets the type of communication with programmer.
        /// </summary>
        public SeggerCommunicationType? CommunicationType => CommHandler?.Type;

        /// <summary>
        /// Gets the serial number of the flashed device.
        /// </summary>
        public string SerialNumber { get; set; }
        #endregion

        #region Initialization Methods
        /// <summary>
        /// Constructs an instance of a Segger Flash Programmer.
        /// </summary>
        public SeggerFlashProgrammer()
        {
            SerialNumber = string.Empty;
        }

        /// <summary>
        /// Sets the connection data for the COM port connection with the flasher.
        /// </summary>
        /// <param name="COMPort">COM Port to use.</param>
        /// <param name="baudrate">Serial baudrate.</param>
        public void SetConnectionProperties(string COMPort, int baudrate)
        {
            // Connection properties can be set only once per handler. Kill clears the handler so a
            // different transport can be configured afterwards.
            if (IsConnected)
            {
                throw new InvalidOperationException($"Device is already connected through '{CommunicationType}'.");
            }

            if (CommHandler != null)
            {
                throw new InvalidProgramException("Connection properties are already set.");
            }

            if (string.IsNullOrWhiteSpace(COMPort))
            {
                throw new ArgumentException($"'{nameof(COMPort)}' cannot be null or whitespace.", nameof(COMPort));
            }

            CommHandler = new SeggerSerialHandler(COMPort, baudrate);
            CommHandler.OnConnected += OnSeggerConnected;
            CommHandler.OnDisconnected += OnSeggerDisconnected;
        }

        /// <summary>
        /// Sets the connection data for the Ethernet connection with the flasher.
        /// </summary>
        /// <param name="ip">IP Adress to use for communicating with the flasher.</param>
        public void SetConnectionProperties(string ip)
        {
            if (IsConnected)
            {
                throw new InvalidOperationException($"Device is already connected through '{CommunicationType}'.");
            }

            if (CommHandler != null)
            {
                throw new InvalidProgramException("Connection properties are already set.");
            }

            if (string.IsNullOrWhiteSpace(ip))
            {
                throw new ArgumentException($"'{nameof(ip)}' cannot be null or whitespace.", nameof(ip));
            }

            CommHandler = new SeggerTelnetHandler(ip);
            CommHandler.OnConnected += OnSeggerConnected;
            CommHandler.OnDisconnected += OnSeggerDisconnected;
        }

        private void OnSeggerConnected(object? sender, SeggerConnectionEventArgs e)
        {
            IsConnected = true;
            Log.Debug("Connected to segger flash programmer @ {Conn}.", e.ConnectionName);
        }

        private void OnSeggerDisconnected(object? sender, SeggerConnectionEventArgs e)
        {
            IsConnected = false;
            Log.Debug("Disconnected from segger flash programmer @ {Conn}.", e.ConnectionName);
        }
        #endregion

        #region Connect & Disconnect
        /// <summary>
        /// Tries to connect to the flasher.
        /// </summary>
        /// <exception cref="InvalidOperationException">When already connected, connection properties are missing or the connection fails.</exception>
        public void Connect()
        {
            if (IsConnected)
            {
                throw new InvalidOperationException($"Device is already connected through '{CommunicationType}'.");
            }

            if (CommHandler == null)
            {
                throw new InvalidOperationException("Connection properties not set.");
            }

            CommHandler.Connect();
            if (!CommHandler.Connected)
            {
                throw new InvalidOperationException("Could not connect to segger flash programming.");
            }

            // A programmer that cannot be reached is killed, so the port is closed and the
            // connection properties can be set again.
            try { VerifyConnection(); }
            catch { Kill(); throw; }
            IsConnected = true;
        }

        /// <summary>
        /// Only RS232 links can hold a mismatched speed. Other transports are accepted once the
        /// handler reports connected.
        /// </summary>
        private void VerifyConnection()
        {
            // This runs before IsConnected is set, but the connected event from the handler may
            // already have set it. The status query depends on that, because TryOpenFile and the
            // send path check the handler, not IsConnected.
            if (CommunicationType is not SeggerCommunicationType.Serial)
            {
                return;
            }

            if (IsDeviceResponding(5000))
            {
                return;
            }

            SendTargetBaudrate();
        }

        /// <summary>
        /// Recovers a programmer whose serial speed differs from the configured one. Each typical
        /// baudrate is tried locally, a BAUDRATE command asks the programmer for the target speed,
        /// and on acceptance the port switches back to the target. If no candidate gets an
        /// acknowledgement, the method throws.
        /// </summary>
        private void SendTargetBaudrate()
        {
            var serialHandler = CommHandler as SeggerSerialHandler;
            if (serialHandler == null)
            {
                throw new InvalidOperationException($"Could not set baudrate. Invalid communication handler.");
            }
            var targetBaudrare = serialHandler.Baudrate;

            Log.Warning("Programmer is not responding using baudrate '{TargetBaudrate}'. Adjusting...", targetBaudrare);
            foreach (var baudrate in _typicalSerialBaudrates)
            {
                serialHandler.SetNewBaudrate(baudrate);
                if (TrySetBaudrate(targetBaudrare, 5000))
                {
                    // A short pause after the acknowledgement, before the local port changes
                    // speed, so the reply is not cut off by the switch.
                    Thread.Sleep(5);
                    serialHandler.SetNewBaudrate(targetBaudrare);
                    return;
                }
            }

            throw new InvalidOperationException("Could not ensure communication with the flasher device. Verify connection properties.");
        }

        /// <summary>
        /// Kills the device connection.
        /// </summary>
        public void Kill()
        {
            if (CommHandler == null)
            {
                return;
            }

            // The handler is disposed and dropped, so a later Connect needs
            // SetConnectionProperties first.
            CommHandler.Kill();
            CommHandler.Dispose();
            CommHandler = null;
            IsConnected = false;
        }

        /// <summary>
        /// A unique identifier set to the communication handler for easy logging.
        /// </summary>
        /// <returns>Device string identifier.</returns>
        public string? GetConnectionData()
        {
            return CommHandler?.GetConnectionData();
        }

        /// <summary>
        /// Attempts to set a new serial baudrate.
        /// </summary>
        /// <param name="baudrate">New baudrate to set.</param>
        /// <param name="timeoutInMillis">Timeout in ms to wait for addapter response.</param>
        /// <returns>True if succeeded. False otherwise.</returns>
        private bool TrySetBaudrate(int baudrate, int timeoutInMillis)
        {
            try
            {
                SendOnlyOkCommand(_baudrateCommand, SeggerCommandArgs.WithSingleArgument(baudrate), timeoutInMillis);
                return true;
            }
            catch (Exception e)
            {
                Log.Debug(e, "Could not set Flasher baudrate to {Baudrate}.", baudrate);
                return false;
            }
        }

        /// <summary>
        /// Sets whether the communication traffic log is on or off.
        /// </summary>
        /// <param name="log">True to log communication. False otherwise.</param>
        public void SetLogCommunication(bool log)
        {
            LogCommunication = log;
        }

        /// <summary>
        /// Returns whether the programmer responds to a communication attempt.
        /// </summary>
        /// <param name="timeoutInMillis">Maximum amount of time, in milliseconds, to wait for a response.</param>
        /// <returns>True if it responds. False otherwise.</returns>
        public bool IsDeviceResponding(int timeoutInMillis = 5000)
        {
            try
            {
                GetStatus(timeoutInMillis);
                return true;
            }
            catch(Exception e)
            {
                Log.Debug(e, "Flasher did not respond to status query.");
                return false;
            }
        }

        /// <summary>
        /// Gets the current device status.
        /// </summary>
        /// <param name="timeoutInMillis">Timeout in ms to wait for flasher response.</param>
        /// <exception cref="InvalidOperationException">When the programmer replies with an unknown status.</exception>
        public SeggerStatus GetStatus(int timeoutInMillis = 1000)
        {
            // throwImmediately makes any ERR line fail the query right away. This keeps the status
            // poll inside ReadTo from waiting on itself.
            var response = SendReceiveCommandString(_statusCommand,
                                                    expectedResponseType: SeggerResponseType.Status,
                                                    dataLocation: ResponseDataLocation.GroupedInLastMessage,
                                                    timeoutInMillis: timeoutInMillis,
                                                    throwImmediately: true);

            return response switch
            {
                _readyStatus => SeggerStatus.Ready,
                _connectingStatus => SeggerStatus.Connecting,
                _initializingStatus => SeggerStatus.Initializing,
                _unlockingStatus => SeggerStatus.Unlocking,
                _erasingStatus => SeggerStatus.Erasing,
                _programmingStatus => SeggerStatus.Programming,
                _verifyingStatus => SeggerStatus.Verifying,
                _ => throw new InvalidOperationException($"Unknown command received. Response : '{response}'.")
            };
        }

        /// <summary>
        /// Get result of the last successful operation.
        /// </summary>
        /// <returns>Last programmer result.</returns>
        public string GetLastResultString()
        {
            return SendReceiveCommandString(_resultCommand, dataLocation: ResponseDataLocation.GroupedInLastMessage);
        }
        #endregion

        #region Programming Operations
        /// <summary>
        /// Runs Erase, Program and Verify procedure.
        /// This method blocks program thread execution until finished.
        /// </summary>
        public void EPV()
        {
            RunOperation(SeggerProgrammingOperation.EraseProgramVerify);
        }

        /// <summary>
        /// Erase, Program and Verify process with a set of data patches sent.
        /// </summary>
        /// <param name="patches">Data patches to apply.</param>
        public void EPVpatched(IEnumerable<SeggerFlasherPatch> patches)
        {
            // The patches are enumerated twice, once for the count and once for building the
            // arguments, so a lazy sequence must yield the same items both times.
            ArgumentNullException.ThrowIfNull(patches);

            var patchCount = patches.Count();
            if (patchCount > _maxPatchesCountPerEPV)
            {
                throw new InvalidOperationException($"Max patches in EPV command is {_maxPatchesCountPerEPV}, but {patchCount} were passed.");
            }
            var args = new SeggerCommandArgs();
            // Argument layout: the patch count, then for each patch its address, length and data
            // bytes in hex, with the data bytes separated by colons. At most four patches of 32
            // bytes each are allowed.
            args.Add(patchCount, ',');
            var index = 0;
            foreach (var patch in patches)
            {
                var dataLength = patch.Data.Length;
                if (dataLength > _maxDataPatchSize)
                {
                    throw new InvalidOperationException($"Data patch (index: {index}) length is not lower or equal than {_maxDataPatchSize} bytes. Length: {dataLength}.");
                }
                args.AddHex(patch.Address);
                args.AddHex(dataLength);
                args.AddHex(patch.Data, _dataArraySeparator);
                index++;
            }

            // Unlike the plain operations, this waits for the response with the default data
            // location. Only ERR lines or the timeout make it fail.
            SendReceiveCommand(_autoPatchCommand, args);
        }

        /// <summary>
        /// Cancels any ongoing operation.
        /// </summary>
        public void CancelProgram()
        {
            SendOnlyOkCommand(_cancelCommand);
        }

        /// <summary>
        /// Erases memory.
        /// This method blocks program thread execution until finished.
        /// </summary>
        public void Erase()
        {
            RunOperation(SeggerProgrammingOperation.Erase);
        }

        /// <summary>
        /// Programs file.
        /// This method blocks program thread execution until finished.
        /// </summary>
        public void ProgramOnly()
        {
            RunOperation(SeggerProgrammingOperation.ProgramOnly);
        }

        /// <summary>
        /// Verifies current flashed content.
        /// This method blocks program thread execution until finished.
        /// </summary>
        public void Verify()
        {
            RunOperation(SeggerProgrammingOperation.Verify);
        }


        /// <summary>
        /// Starts application in device. This is the application that was being tested or
        /// the last programmed file before the current programming.
        /// </summary>
        public void StartApplication()
        {
            SendOnlyOkCommand(_startCommand);
        }
        #endregion

        #region File Managing Methods
        /// <summary>
        /// Tries to delete a file from the device.
        /// </summary>
        /// <param name="filepath">Path of the file to delete.</param>
        /// <returns>True if file was deleted. False otherwise.</returns>
        public bool TryDeleteFile(string filepath, bool logError = false)
        {
            try
            {
                DeleteFile(filepath);
                return true;
            }
            catch (Exception e)
            {
                if (logError)
                {
                    Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                              e,
                              "An error occurred deleting file with path {Filepath}.",
                              filepath);
                }
                return false;
            }
        }

        /// <summary>
        /// Tries to delete a file from the device.
        /// </summary>
        /// <param name="filepath">Path of the file to delete.</param>
        public void DeleteFile(string filepath)
        {
            if (string.IsNullOrWhiteSpace(filepath))
            {
                throw new ArgumentException($"'{nameof(filepath)}' cannot be null or whitespace.", nameof(filepath));
            }

            SendOnlyOkCommand(_fileDeleteCommand, SeggerCommandArgs.WithSingleArgument(filepath));
        }

        /// <summary>
        /// Returns whether a PC file and a device file are equal.
        /// </summary>
        /// <param name="pcFilepath">Path of the file in the computer.</param>
        /// <param name="devicepath">Path of the file in the device.</param>
        /// <returns>True if files are equal. False otherwise.</returns>
        /// <exception cref="InvalidOperationException">When the PC file don't exist.</exception>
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
                throw new InvalidOperationException($"File with path in PC '{pcFilepath}' does not exist.");
            }

            // Size check.
            if (!TryGetFileSizeBase(devicepath, out var expectedSize))
            {
                throw new InvalidOperationException($"Could not get a valid byte size for device file with path: '{devicepath}'.");
            }

            uint PCFileCRC;
            int PCFileSize;
            // The lock is static, so CRC computation over PC files is serialized across every
            // programmer instance in the process.
            lock (_lock)
            {
                PCFileCRC = FlasherCrc32Algorithm.GetCrc32(pcFilepath, out PCFileSize);
            }

            if (!PCFileSize.Equals(expectedSize))
            {
                return false;
            }

            // Content check.
            return GetFileCRC(devicepath).Equals(PCFileCRC);
        }

        /// <summary>
        /// Tries to get the file size in bytes for the file in the specified path.
        /// </summary>
        /// <param name="filepath">Path of the file on the device to get the size from.</param>
        /// <param name="fileSize">File size in the flasher.</param>
        /// <returns>True if succeeded. False otherwise.</returns>
        public bool TryGetFileSize(string filepath, out int fileSize)
        {
            return TryGetFileSizeBase(filepath, out fileSize);
        }

        /// <summary>
        /// Always attempts to close the file after opening it, even when the size read fails. A
        /// failed close is only logged and does not change the result.
        /// </summary>
        private bool TryGetFileSizeBase(string filepath, out int fileSize, bool tryCloseFileFirst = true)
        {
            fileSize = 0;
            if (string.IsNullOrWhiteSpace(filepath))
            {
                throw new ArgumentException($"'{nameof(filepath)}' cannot be null or whitespace.", nameof(filepath));
            }

            if (!TryOpenFile(filepath, tryCloseFileFirst))
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          "Could not get byte size from file with path '{FromPath}'. Failed opening file.",
                          filepath);
                return false;
            }

            var readFileSize = true;
            try
            {
                fileSize = GetCurrentFileSize();
            }
            catch (Exception e)
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          e,
                          "Could not write file '{Filepath}'.",
                          filepath);

                readFileSize = false;
            }

            if (!TryCloseFile())
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          "Could not close file with path '{PreviouslyOpenedPath}' after reading file byte size.",
                          filepath);
            }

            return readFileSize;
        }

        /// <summary>
        /// Gets the current file CRC32 checksum.
        /// </summary>
        /// <param name="filepath">File path in the device.</param>
        /// <returns>File CRC32.</returns>
        public uint GetFileCRC(string filepath)
        {
            // FCRC takes the path as an argument, so any open file is closed first. The result of
            // that close is ignored.
            TryCloseFile();
            // The reply is parsed as a signed 32-bit hex value and reinterpreted, so "FFFFFFFF"
            // becomes 4294967295 and not an overflow.
            return (uint)Convert.ToInt32(SendReceiveCommandString(_fileCrcCommand, SeggerCommandArgs.WithSingleArgument(filepath)), 16);
        }
        #endregion

        #region Upload File Methods
        /// <summary>
        /// Uploads a file from the PC to the device.
        /// </summary>
        /// <param name="filepath">Path of the file in the PC.</param>
        /// <param name="toPath">File path to save the file in the device.</param>
        /// <param name="fileCRC">Uploaded file CRC32.</param>
        /// <returns>True if the file is successfully uploaded. False otherwise.</returns>
        /// <exception cref="InvalidOperationException">When the PC file does not exist.</exception>
        public bool UploadFile(string filepath, string toPath, out uint fileCRC)
        {
            fileCRC = 0;

            if (string.IsNullOrWhiteSpace(filepath))
            {
                throw new ArgumentException($"'{nameof(filepath)}' cannot be null or whitespace.", nameof(filepath));
            }

            if (!File.Exists(filepath))
            {
                throw new InvalidOperationException($"Could not upload file to device. File '{filepath}' does not exist.");
            }

            // A null destination falls back to the PC file name. An explicit empty string is
            // rejected below.
            toPath ??= Path.GetFileName(filepath);
            if (string.IsNullOrEmpty(toPath))
            {
                throw new ArgumentException($"'{nameof(toPath)}' cannot be null or empty.", nameof(toPath));
            }

            var operationOk = true;
            try
            {
                UploadFileRetried(filepath, toPath, out fileCRC);
            }
            catch (Exception e)
            {
                SeggerOperationContext.RecordFailure(e);
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          e,
                          "An error occurred uploading file.");
                operationOk = false;
            }

            // On any failure the open handle is closed and the partial device file is deleted, so
            // a failed upload leaves nothing behind. The failure is also recorded on the operation
            // context.
            if (!operationOk)
            {
                TryCloseFile(false);
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          "Could not upload file, attempting to delete existing content in device...");
                TryDeleteFile(toPath, true);
            }

            return operationOk;
        }

        /// <summary>
        /// Deletes any existing destination first, then tries open, chunked write, close and
        /// size-plus-CRC verification up to three times. Each failed verification closes and
        /// deletes the partial file before the next attempt. Failures to open or close throw
        /// immediately and are not retried here.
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

            // FOPEN for writing is preceded by a delete so the new content does not merge with an
            // older, longer file.
            TryDeleteFile(devDestPath);

            Exception? lastException = null;
            var currentRetry = 0;

            Log.Debug("Closing any previously opened file before uploading...");
            TryCloseFile();

            do
            {
                if (currentRetry > 0)
                {
                    Log.Debug("Retrying file upload...");
                }

                // Any previous file was already closed before the loop, and each failed attempt
                // closes again, so another close here is skipped.
                if (!TryOpenFile(devDestPath, tryCloseFileFirst: false))
                {
                    throw new InvalidOperationException($"Could not download file with path '{fromPath}'. Failed opening file.");
                }

                var totalWrittenBytes = WriteFileByChunks(fromPath, out var computedCRC);

                if (!TryCloseFile())
                {
                    throw new InvalidOperationException($"Could not close file with path '{devDestPath}' after uploading file.");
                }
                Log.Information("All bytes were sent from file with path '{FromPath}' into '{DestPath}'", fromPath, devDestPath);

                // Verification
                Log.Debug("Verifying file upload with byte size and CRC comparisons. Size = 0x{ComputedSize:X2} bytes and CRC32 = 0x{ComputedCRC:X2}", totalWrittenBytes, computedCRC);
                try
                {
                    VerifySentFileIntegrity(devDestPath, totalWrittenBytes, computedCRC);
                    fileCRC = computedCRC;
                    Log.Information("Byte size value 0x{Size:X2} and CRC32 value 0x{CRC:X2} verification for uploaded file '{DestPath}' passed.", totalWrittenBytes, computedCRC, devDestPath);
                    return;
                }
                catch (Exception e)
                {
                    lastException = e;

                    Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                              "Error uploading file at attempt {Attempt}. Deleting & closing file if exists...", currentRetry);
                    TryCloseFile();
                    TryDeleteFile(devDestPath);
                }
            }
            while (++currentRetry < retries);

            throw new InvalidOperationException($"Could not write file '{fromPath}' to the device path {devDestPath} for {retries} retries.", lastException);
        }

        /// <summary>
        /// The file is reopened to read its size, but without closing first, since the caller just
        /// closed it. The CRC comes from the programmer's own FCRC, compared against the CRC
        /// accumulated while sending.
        /// </summary>
        private void VerifySentFileIntegrity(string devDestPath, int totalWrittenBytes, uint computedCRC)
        {
            if (!TryGetFileSizeBase(devDestPath, out var writtenFileSize, false))
            {
                throw new InvalidOperationException($"Could not get file size of written file with path '{devDestPath}'.");
            }

            if (!totalWrittenBytes.Equals(writtenFileSize))
            {
                throw new InvalidOperationException($"Written file with path '{devDestPath}' has {writtenFileSize} bytes but {totalWrittenBytes} were sent.");
            }

            var deviceFileCRC = GetFileCRC(devDestPath);
            if (!deviceFileCRC.Equals(computedCRC))
            {
                throw new InvalidOperationException($"Calculated CRC is 0x{computedCRC:X2}, but device returned 0x{deviceFileCRC:X2}.");
            }
        }

        /// <summary>
        /// Writes a file from the PC to the device.
        /// </summary>
        /// <param name="flashFilepath">PC flash file.</param>
        /// <param name="crc">Output uploaded file CRC32 value.</param>
        /// <returns>Uploaded file size.</returns>
        private int WriteFileByChunks(string flashFilepath, out uint crc)
        {
            var fileSize = 0;
            crc = 0;

            using var crc32Algorithm = new FlasherCrc32Algorithm();
            using var stream = new FileStream(flashFilepath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream, Encoding.ASCII);
            while (true)
            {
                var chunk = reader.ReadBytes(_writeBlockSize);
                if (chunk.Length == 0)
                {
                    break;
                }

                WriteFileChunkRetried(fileSize, chunk);
                crc32Algorithm.Append(chunk);
                fileSize += chunk.Length;
            }

            crc = crc32Algorithm.Crc32;
            return fileSize;
        }

        /// <summary>
        /// The chunk is validated once before the loop, so a bad offset or size fails without
        /// sending. Send failures are retried until the count runs out, and the last one becomes
        /// the inner exception.
        /// </summary>
        private void WriteFileChunkRetried(int offset, byte[] data, int retries = _writeReadChunkRetries)
        {
            var totalRetries = retries;

            ValidateChunkWriting(offset, data, data.Length);

            Exception? retryException = null;
            do
            {
                try
                {
                    WriteFileChunk(offset, data);
                }
                catch (Exception e)
                {
                    retryException = e;
                    continue;
                }
                return;
            }
            while (--retries > 0);

            throw new InvalidOperationException($"Could not get chunk with offset {offset} and length {data.Length} after {totalRetries} retries.", retryException);
        }

        private void WriteFileChunk(int offset, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var args = new SeggerCommandArgs();
            args.AddHex(offset);
            args.AddHex(data.Length);
            // FWRITE arguments: the offset and length in hex, then the bytes as hex separated by
            // colons.
            args.AddHex(data, _dataArraySeparator);

            SendReceiveCommand(_fileWriteCommand, args);
        }

        private static void ValidateChunkWriting(int offset, byte[] data, int byteSize)
        {
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), "Offset must be positive or zero.");
            }

            ArgumentNullException.ThrowIfNull(data);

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
        #endregion

        #region Download File Methods
        /// <summary>
        /// Tries to read the file as a byte array from the specififed device path.
        /// </summary>
        /// <param name="fromPath">File path in the device to download from.</param>
        /// <param name="data">File byte array data.</param>
        /// <returns>True if succeeded. False otherwise.</returns>
        public bool TryReadFile(string fromPath, out byte[]? data)
        {
            if (string.IsNullOrWhiteSpace(fromPath))
            {
                throw new ArgumentException($"'{nameof(fromPath)}' cannot be null or whitespace.", nameof(fromPath));
            }

            data = null;
            if (!TryOpenFile(fromPath, true))
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          "Could not read file with path '{FromPath}'. Failed opening file.",
                          fromPath);
                return false;
            }

            var readSuccess = true;
            try
            {
                data = ReadCurrentFile();
            }
            catch (Exception e)
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          e,
                          "Could not read file from path '{DevicePath}'",
                          fromPath);

                readSuccess = false;
            }

            if (!TryCloseFile())
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          "Could not close file with path '{PreviouslyOpenedPath}' after reading file.",
                          fromPath);
            }

            return readSuccess;
        }

        /// <summary>
        /// Tries do download a file from the specified downpath to the filepath.
        /// </summary>
        /// <param name="fromPath">File path in the device to download from.</param>
        /// <param name="saveFilepath">Local file path to save the file.</param>
        /// <returns>True if the file is successfully downloaded. False otherwise.</returns>
        public bool TryDownloadFile(string fromPath, string saveFilepath)
        {
            if (!TryOpenFile(fromPath, true))
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          "Could not download file with path '{FromPath}'. Failed opening file.",
                          fromPath);
                return false;
            }

            var operationOk = true;
            try
            {
                DownloadCurrentFile(saveFilepath);
            }
            catch (Exception e)
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          e,
                          "Could not read file from path '{DevicePath}'",
                          fromPath);

                operationOk = false;
            }

            if (!TryCloseFile())
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          "Could not close file with path '{PreviouslyOpenedPath}' after downloading file.",
                          fromPath);
            }

            return operationOk;
        }

        private void DownloadCurrentFile(string saveFilepath)
        {
            // Doesn't verify CRC when the file is being download entirely, since it might run new commands
            // while reading the file.
            DownloadContentIntoFile(ReadCurrentFile(), saveFilepath);
        }

        private static void DownloadContentIntoFile(byte[] allBytes, string pathToSave)
        {
            if (string.IsNullOrWhiteSpace(pathToSave))
            {
                throw new ArgumentException($"'{nameof(pathToSave)}' cannot be null or whitespace.", nameof(pathToSave));
            }

            // CreateNew fails if the local file already exists, so a download never overwrites an
            // existing file.
            using var fs = new FileStream(pathToSave, FileMode.CreateNew);
            fs.Write(allBytes, 0, allBytes.Length);
            fs.Close();
        }

        /// <summary>
        /// FREAD is issued in blocks of up to 2048 bytes. For example, a 5000-byte file reads 2048
        /// at 0, 2048 at 2048 and 904 at 4096. A zero-size file returns an empty array without any
        /// read.
        /// </summary>
        private byte[] ReadCurrentFile()
        {
            var size = GetCurrentFileSize();
            var data = new byte[size];

            var offset = 0;
            while (offset < size)
            {
                var byteSize = Math.Min(_readBlockSize, size - offset);
                ReadFileChunkRetried(ref data, offset, byteSize);
                offset += byteSize;
            }            
            return data;
        }

        /// <summary>
        /// Up to five attempts per block. Each attempt writes only its own slice of the shared
        /// buffer, so a failed attempt leaves no partial data at that offset.
        /// </summary>
        private void ReadFileChunkRetried(ref byte[] data, int offset, int bytesToRead, int retries = _writeReadChunkRetries)
        {
            var totalRetries = retries;

            Exception? retryException = null;
            do
            {
                try
                {
                    ReadFileChunk(ref data, offset, bytesToRead);
                }
                catch (Exception e)
                {
                    retryException = e;
                    continue;
                }
                return;
            }
            while (--retries > 0);

            throw new InvalidOperationException($"Could not get chunk with offset {offset} and length {bytesToRead} after {totalRetries} retries.", retryException);
        }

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

            var args = new SeggerCommandArgs();
            args.AddHex(offset);
            args.AddHex(bytesToRead);

            // The reply must be exactly two fields: the byte count in hex and the data in hex.
            // Both must match the requested length before the block is copied in.
            var responseData = SendReceiveCommand(_fileReadCommand, args).ResponseData;
            if (responseData.Count != 2)
            {
                throw new InvalidOperationException($"More or less than parameters received. Expected: 2, Received: {responseData.Count}.");
            }

            var byteSizeHex = responseData[0];
            if (string.IsNullOrWhiteSpace(byteSizeHex))
            {
                throw new InvalidOperationException("Byte array length is empty.");
            }

            var receivedByteSize = Convert.ToInt32(byteSizeHex, 16);
            if (receivedByteSize != bytesToRead)
            {
                throw new InvalidOperationException($"More or less bytes read than expected. Expected: {bytesToRead}. Received: {receivedByteSize}.");
            }

            var byteArrayHex = responseData[1];
            if (string.IsNullOrWhiteSpace(byteArrayHex))
            {
                throw new InvalidOperationException("Byte array data is empty.");
            }

            var newData = StringUtilities.HexStringToByteArray(byteArrayHex);
            if (newData.Length != bytesToRead)
            {
                throw new InvalidOperationException($"More or less byte array length than expected. Expected: {bytesToRead}; Actual Length: {newData.Length}");
            }

            newData.CopyTo(data, offset);
        }
        #endregion

        #region Directory & File List
        /// <summary>
        /// Indicates which file to program.
        /// </summary>
        /// <param name="commonFilepath">FLASH file path and EEPROM file path separated by a semicolon.</param>
        public void SelectProgramFiles(string commonFilepath)
        {
            SendOnlyOkCommand(_selectCommand, SeggerCommandArgs.WithSingleArgument(commonFilepath));
        }

        /// <summary>
        /// Lists file inside folders directly below (one level) the current directory.
        /// </summary>
        /// <returns>List of contents of tested device.</returns>
        public FlasherFileInfoList GetFileList()
        {
            // FLIST lines are either "name(DIR)" for folders or "name Size: n" for files. Names
            // are uppercased and any other shape throws.
            var response = SendReceiveCommand(_fileListCommand, dataLocation: ResponseDataLocation.FirstLines);

            var fileList = new FlasherFileInfoList();
            if (response.ResponseData is null || !response.ResponseData.Any())
            {
                Log.Information("No data files found.");
                return fileList;
            }

            foreach (var line in response.ResponseData)
            {
                var presentedLine = line.Trim();
                if (presentedLine.EndsWith(_dirSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    var dirName = presentedLine[..^_dirSuffix.Length].ToUpper().Trim();
                    fileList.AddFile(new FlasherDirInfo(dirName));
                    continue;
                }

                // A file name that itself contains " Size: " splits into more than two parts and
                // is rejected.
                var fileLineData = presentedLine.Split(_fileGroupSeparator);
                if (fileLineData.Length != 2)
                {
                    throw new InvalidOperationException($"Could not decode information in file description: '{presentedLine}'.");
                }

                var name = fileLineData[0].ToUpper().Trim();
                var size = fileLineData[1].Parse<int>();

                fileList.AddFile(new FlasherFileInfo(name, size));
            }
            return fileList;
        }

        /// <summary>
        /// Creates a directory in flasher.
        /// </summary>
        /// <param name="directoryPath">Path of the directory to create.</param>
        /// <exception cref="ArgumentException">When the directory path is null or whitespace.</exception>
        public void CreateDirectory(string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                throw new ArgumentException($"'{nameof(directoryPath)}' cannot be null or whitespace.", nameof(directoryPath));
            }

            SendOnlyOkCommand(_makeFolderCommand, SeggerCommandArgs.WithSingleArgument(directoryPath));
        }
        #endregion

        #region Open / Close
        /// <summary>
        /// Gets the size from the current file.
        /// </summary>
        /// <returns>Size of the current file.</returns>
        private int GetCurrentFileSize()
        {
            var fileSizeHex = SendReceiveCommandString(_fileSizeCommand);
            if (string.IsNullOrWhiteSpace(fileSizeHex))
            {
                throw new InvalidOperationException("File size is empty.");
            }

            // FSIZE answers in hex, so "200" means 512 bytes.
            return Convert.ToInt32(fileSizeHex, 16);
        }

        /// <summary>
        /// Returns false only when FOPEN fails. A disconnected device throws, as does a failure in
        /// the optional pre-close.
        /// </summary>
        private bool TryOpenFile(string filepath, bool tryCloseFileFirst)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            if (tryCloseFileFirst)
            {
                Log.Debug("Closing any previously opened file before opening file...");
                TryCloseFile();
            }

            try
            {
                OpenFile(filepath);
                return true;
            }
            catch (Exception e)
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          e,
                          "An error occurred opening file with path {Filepath}.",
                          filepath);
                return false;
            }
        }

        /// <summary>
        /// A failed close is normal when no file is open, so errors are logged only on request.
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
            catch (Exception e)
            {
                if (logError)
                {
                    Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                              e,
                              "An error occurred closing current file.");
                }
                return false;
            }
        }

        private void OpenFile(string filepath)
        {
            if (string.IsNullOrWhiteSpace(filepath))
            {
                throw new ArgumentException($"'{nameof(filepath)}' cannot be null or whitespace.", nameof(filepath));
            }

            SendOnlyOkCommand(_fileOpenCommand, SeggerCommandArgs.WithSingleArgument(filepath));
        }

        private void CloseFile()
        {
            SendOnlyOkCommand(_fileCloseCommand);
        }
        #endregion

        #region Low Level Programming Methods
        private void SendOnlyOkCommand(string command, SeggerCommandArgs? args = null, int timeoutInMillis = _defaultWaitingTimeMs, bool throwImmediately = false)
        {
            SendReceiveCommand(command, args, SeggerResponseType.OK, ResponseDataLocation.None, timeoutInMillis, throwImmediately);
        }

        private string SendReceiveCommandString(string command,
                                                SeggerCommandArgs? args = null,
                                                SeggerResponseType expectedResponseType = SeggerResponseType.OK,
                                                ResponseDataLocation dataLocation = ResponseDataLocation.GroupedInLastMessage,
                                                int timeoutInMillis = _defaultWaitingTimeMs,
                                                bool throwImmediately = false)
        {
            var response = SendReceiveCommand(command, args, expectedResponseType, dataLocation, timeoutInMillis, throwImmediately);
            if (!response.HasResponseData)
            {
                throw new InvalidOperationException($"No data was found in message with the needed response type.");
            }

            if (response.ResponseData.Count != 1)
            {
                throw new InvalidOperationException($"Expected single response in message but '{response.ResponseData.Count}' were received.");
            }

            return response.ResponseData.FirstOrDefault()!;
        }

        private SeggerFlasherResponse SendReceiveCommand(string command,
                                                         SeggerCommandArgs? args = null,
                                                         SeggerResponseType expectedResponseType = SeggerResponseType.OK,
                                                         ResponseDataLocation dataLocation = ResponseDataLocation.GroupedInLastMessage,
                                                         int timeoutInMillis = _defaultWaitingTimeMs,
                                                         bool throwImmediately = false)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException($"'{nameof(command)}' cannot be null or whitespace.", nameof(command));
            }

            SendCommandAndGetAck(command, timeoutInMillis, args);

            return ReadTo(expectedResponseType, command, dataLocation, timeoutInMillis, throwImmediately: throwImmediately);
        }

        /// <summary>
        /// Collects the lines that follow the ACK until the line that ends the expected response
        /// type. An error line is not thrown at once unless throwImmediately is set: the loop then
        /// polls STATUS every 50 ms and throws once the programmer reports READY or the timeout
        /// passes. This lets a long operation settle before the caller sees the error.
        /// </summary>
        private SeggerFlasherResponse ReadTo(SeggerResponseType expectedResponseType,
                                             string commandSent,
                                             ResponseDataLocation dataLocation = ResponseDataLocation.GroupedInLastMessage,
                                             int timeoutInMillis = _defaultWaitingTimeMs,
                                             bool throwImmediately = false)
        {
            if (string.IsNullOrWhiteSpace(commandSent))
            {
                throw new ArgumentException($"'{nameof(commandSent)}' cannot be null or whitespace.", nameof(commandSent));
            }

            var controlTime = Stopwatch.StartNew();
            var responses = new List<string>();
            FlasherOperationException? resultError = null;
            while (true)
            {
                if (resultError != null)
                {
                    // GetStatus itself goes through ReadTo with throwImmediately set, so this
                    // nested query can never re-enter this waiting branch.
                    var deviceReady = TryGetDeviceReady();
                    var timeoutHasFinished = IsTimeoutFinished(controlTime, timeoutInMillis);
                    if (throwImmediately || deviceReady || timeoutHasFinished)
                    {
                        throw resultError;
                    }
                    Thread.Sleep(50);
                    continue;
                }

                // The per-line read uses the full timeout, so one silent read can block for the
                // whole budget before the elapsed check runs.
                var response = ReadLineAndParse(CommHandler!, isCommandPreffixRequired: false, timeoutInMillis: timeoutInMillis);
                if (LogCommunication)
                {
                    Log.Debug("Received from flasher @ {CommData}: {Payload}", GetConnectionData(), response.TrimEnd());
                }

                // A line in the error format ("ERRnnn:text") is an error, even in the middle of
                // data lines; a data line that only contains "ERR", such as a file name, is not.
                if (_errorResponseRegex.IsMatch(response))
                {
                    // The builder throws directly for a cancel, so it skips the wait-for-ready
                    // path.
                    resultError = BuildAndThrowSeggerException(response, commandSent);
                    if (throwImmediately)
                    {
                        throw resultError;
                    }
                    continue;
                }

                if (SeggerFlasherResponse.IsLastLine(response, expectedResponseType))
                {
                    return new SeggerFlasherResponse(response, responses, expectedResponseType, dataLocation);
                }

                // The terminating line is not added here; it goes to the response object on its
                // own, and the data location decides where the payload is taken from.
                responses.Add(response);

                // The timeout is checked only after a non-terminal line, so a timeout is reported
                // only when lines keep arriving.
                if (IsTimeoutFinished(controlTime, timeoutInMillis))
                {
                    break;
                }

                Thread.Sleep(100);
            }

            if (resultError != null)
            {
                throw resultError;
            }

            throw new InvalidOperationException($"Operation timed out in command '{commandSent}'. Expected response '{expectedResponseType}' not sent.");
        }

        private static bool IsTimeoutFinished(Stopwatch timeControl, int timeoutInMillis)
        {
            return timeControl.Elapsed.TotalMilliseconds >= timeoutInMillis;
        }

        private bool TryGetDeviceReady()
        {
            try
            {
                return GetStatus(timeoutInMillis: 1000) == SeggerStatus.Ready;
            }
            catch (Exception e)
            {
                Log.Debug(e, "Could not determine whether Flasher is ready.");
                return false;
            }
        }

        /// <summary>
        /// Builds a programmer exception from an error response. A canceled operation is thrown right away.
        /// </summary>
        /// <param name="lastMessage">Response sentence.</param>
        /// <param name="command">Command that produced the response.</param>
        /// <returns>Exception describing the programmer error.</returns>
        /// <exception cref="ArgumentException">When the response sentence is null or whitespace.</exception>
        /// <exception cref="FlasherOperationCanceledException">When the programmer reports a canceled operation.</exception>
        /// <exception cref="InvalidOperationException">When the response does not match the error format.</exception>
        private static FlasherOperationException BuildAndThrowSeggerException(string lastMessage, string command)
        {
            if (string.IsNullOrWhiteSpace(lastMessage))
            {
                throw new ArgumentException($"'{nameof(lastMessage)}' cannot be null or whitespace.", nameof(lastMessage));
            }

            var errorMessageMatch = _errorResponseRegex.Match(lastMessage);
            if (!errorMessageMatch.Success)
            {
                Log.Write(SeggerOperationContext.HasOwner ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                          "Error during programmer command operation for command {Command}. Last sentence from command is '{Text}'",
                          command, lastMessage);
                throw new InvalidOperationException($"Error during programmer operation. Last sentence from {command} is '{lastMessage}'.");
            }

            var errorCode = errorMessageMatch.Groups[1].Value.Parse<SeggerErrorCode>();
            var text = errorMessageMatch.Groups[0].Value;
            if (errorCode == SeggerErrorCode.Canceled)
            {
                // Cancellation is thrown from inside the builder, so it escapes ReadTo without
                // waiting for the programmer to become ready.
                throw new FlasherOperationCanceledException(errorCode, text);
            }

            return new FlasherOperationException(errorCode, text);
        }

        private void SendCommandAndGetAck(string command, int timeoutInMillis, SeggerCommandArgs? args = null)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException($"'{nameof(command)}' cannot be null or whitespace.", nameof(command));
            }

            if (CommHandler == null)
            {
                throw new InvalidOperationException($"Programmer not initialized.");
            }

            var toSend = BuildCommandPayload(command, args);
            if (LogCommunication)
            {
                Log.Debug("Sending to flasher @ {CommData}: {Payload}", GetConnectionData(), toSend.TrimEnd());
            }
    
            SendReceiveCommandRetried(timeoutInMillis, toSend);
        }

        /// <summary>
        /// An undefined or non-busy NACK is retried up to three more times, so at most four sends.
        /// Each retry is preceded by a bare carriage return to flush whatever partial input the
        /// programmer may be holding.
        /// </summary>
        private void SendReceiveCommandRetried(int timeoutInMillis, string toSend)
        {
            var retriesLeft = 3;
            while (true)
            {
                try
                {
                    SendReceiveCommand(timeoutInMillis, toSend);
                }
                catch (UndefinedCommandException)
                {
                    // The post-decrement compares the old value, so retries run while the counter
                    // was 3, 2 and 1, and the fourth failure rethrows.
                    if (retriesLeft-- > 0)
                    {
                        SendClearCommand();
                        continue;
                    }

                    throw;
                }
                break;
            }
        }

        /// <summary>
        /// Failures here are only logged, because the retry that follows reports the real outcome.
        /// </summary>
        private void SendClearCommand()
        {
            try
            {
                CommHandler!.SendCommand($"{CommandDelimiter}");
                // Whatever line the programmer echoes after the lone delimiter is read and
                // discarded, so it cannot be taken as the next ACK.
                ReadLineAndParse(CommHandler, isCommandPreffixRequired: false, timeoutInMillis: 1000);
            }
            catch (Exception e)
            {
                Log.Debug(e, "Could not clear pending Flasher input before retrying command.");
            }
        }

        /// <summary>
        /// Sends a command and waits for its immediate ACK line. A busy NACK is retried every 50 ms
        /// until about 3000 ms have passed since the first attempt, then the busy exception escapes
        /// to the caller.
        /// </summary>
        private void SendReceiveCommand(int timeoutInMillis, string toSend)
        {
            var waitStopwatch = Stopwatch.StartNew();

            while (true)
            {
                try
                {
                    // Input is flushed before every send so a leftover line from an earlier
                    // exchange is not read as this command's ACK.
                    CommHandler!.Flush();
                    CommHandler.SendCommand(toSend);
                    // The ACK line must start with the command prefix, unlike the later result
                    // lines, which ReadTo reads without that requirement.
                    ValidateAckResponse(ReadLineAndParse(CommHandler, timeoutInMillis: timeoutInMillis));
                }
                catch (DeviceNotReadyException)
                {
                    if (waitStopwatch.Elapsed.TotalMilliseconds > _deviceNotReadyTimeMs)
                    {
                        throw;
                    }

                    Thread.Sleep(50);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Checks if the response is ACK, NACK or something else.
        /// </summary>
        /// <param name="response">Response received after sending a command.</param>
        private static void ValidateAckResponse(string response)
        {
            // Only a busy error code becomes DeviceNotReadyException, which the send loop waits
            // out. Every other NACK becomes UndefinedCommandException, which triggers the
            // clear-and-resend retry.
            if (response.StartsWith(_nackResponse))
            {
                // The lookbehind keeps only the three digits after "NACK:ERR", so group 0 is the
                // bare code.
                var errorMatch = _nackResponseRegex.Match(response);
                if (!errorMatch.Success)
                {
                    throw new UndefinedCommandException($"Undefined NACK command received: '{response}'.");
                }

                var errorCode = errorMatch.Groups[0].Value.Parse<SeggerErrorCode>();
                Exception nackException = errorCode == SeggerErrorCode.Busy ?
                                                   new DeviceNotReadyException("Segger is busy.") :
                                                   new UndefinedCommandException($"Response NACK received. Error code: '{(byte)errorCode:X4}'.");
                throw nackException;
            }

            // The comparison is exact and case sensitive on the prefix-stripped line, so trailing
            // text after ACK counts as an invalid response.
            if (!response.Equals(_ackResponse))
            {
                throw new InvalidOperationException($"Invalid response. Expected: '{_ackResponse}'. Actual: '{response}'.");
            }
        }

        /// <summary>
        /// The read timeout is set on the shared handler before each read, so it stays in effect
        /// for later reads until the next call changes it. A single leading command prefix is
        /// stripped, and lines without a prefix are rejected only when one is required.
        /// </summary>
        private static string ReadLineAndParse(ISeggerCommunicationHandler commHandler, bool isCommandPreffixRequired = true, int timeoutInMillis = _defaultWaitingTimeMs)
        {
            commHandler.SetReadTimeout(timeoutInMillis);

            var response = commHandler.ReadLine();

            if (string.IsNullOrWhiteSpace(response))
            {
                throw new InvalidOperationException("Raw response is empty.");
            }

            response = response.Trim();

            if (!response.StartsWith(_commandPreffix))
            {
                if (isCommandPreffixRequired)
                {
                    throw new InvalidOperationException($"Response does not start with format-required '{_commandPreffix}'. Response: {GetPresentableResponse(response)}.");
                }

                return response;
            }

            return response[1..];
        }

        /// <summary>
        /// Format command payload as defined in the Segger Flasher Pro XL User Manual.
        /// Command format: #COMMANDNAME(SPACE)ARGS\r
        /// </summary>
        /// <param name="command">Payload command.</param>
        /// <param name="args">Command arguments.</param>
        /// <returns>Formatted command payload.</returns>
        private static string BuildCommandPayload(string command, SeggerCommandArgs? args = null)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException($"'{nameof(command)}' cannot be null or whitespace.", nameof(command));
            }

            var builder = new StringBuilder();
            builder.Append(_commandPreffix);
            builder.Append(command);
            if (args == null)
            {
                builder.Append(CommandDelimiter);
                return builder.ToString();
            }

            builder.Append(' ');
            builder.Append(args);
            builder.Append(CommandDelimiter);
            return builder.ToString();
        }

        /// <summary>
        /// Gets response presentable in string format.
        /// </summary>
        /// <param name="response">Response that might be to long or wrongly formatted.</param>
        /// <returns>Response shortened to the maximum presentable length.</returns>
        public static string GetPresentableResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return String.Empty;
            }

            // Long responses are cut to 500 characters with "..." appended, so at most 503
            // characters are shown.
            if (response.Length > _maxPresentableResponseLength)
            {
                var result = new StringBuilder();
                result.Append(response, 0, _maxPresentableResponseLength);
                result.Append("...");
                return result.ToString();
            }

            return response;
        }
        #endregion
    }
}
