using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using BelbeTra.VendingMachines.Tagging.Utils;

namespace BelbeTra.CNC
{
    /// <summary>
    /// Controller's CNC. Once it's created, it take control of the serial port.
    /// </summary>
    public class CNCController
    {
        #region Events

        /// <summary>
        /// PositionChanged of CNC
        /// </summary>
        public event OnPositionChangedEventHandler PositionChanged;

        #region Delegates

        /// <summary>
        /// Event that warns when CNC position change
        /// </summary>
        /// <param name="machinePosition">Absolute position</param>
        /// <param name="workPosition">Relative position</param>
        public delegate void OnPositionChangedEventHandler(PointD3D machinePosition, PointD3D workPosition);

        #endregion Delegates

        #region Aswers

        /// <summary>
        /// Ok was recieved
        /// </summary>
        private event Action<string> AnswerOkReceived;

        /// <summary>
        /// Error was recieved
        /// </summary>
        private event Action<string> AnswerErrorReceived;

        /// <summary>
        /// Status was recieved
        /// </summary>
        private event Action<string> AnswerStatusReceived;

        /// <summary>
        /// Connection was established
        /// </summary>
        private event Action<string> AnswerInitialStringReceived;

        /// <summary>
        /// CNC is connected.
        /// </summary>
        public event Action CNCConnected;

        /// <summary>
        /// The CNC doesn't send Firmware string or Hash String
        /// </summary>
        public event Action AttemptToConnectTimeout;

        #endregion Aswers

        #endregion Events

        #region Properties

        /// <summary>
        /// Filled from the firmware banner or the initial string. Null until one arrives.
        /// </summary>
        public string FirmwareVersion { get; private set; }

        public string SerialNumber { get; private set; }

        public string MachineFamily { get; private set; }

        /// <summary>
        /// The counters stay null until the machine reports them. A report that is not an integer
        /// throws during parsing.
        /// </summary>
        public int? EngravingsStarted { get; private set; }

        public int? EngravingsEnded { get; private set; }

        public int? JobsExecuted { get; private set; }

        /// <summary>
        /// Debug Mode;
        /// </summary>
        public bool Debug { get; private set; }

        /// <summary>
        /// Hash of calibration values in machine;
        /// </summary>
        public string MachineHash { get; private set; }

        /// <summary>
        /// Position of Zero in machines's coordinates;
        /// </summary>
        public PointD3D MachineZeroPosition { get; private set; }

        /// <summary>
        /// Machine current status
        /// </summary>
        public CurrentStatus Status { get; private set; }

        /// <summary>
        /// Current position of CNC, based on future position when it finishes all the buffer.
        /// </summary>
        public PointD3D WorkPosition
        {
            // Setting this raises PositionChanged with the machine position that was stored before
            // it. This is why status handling sets MachinePosition first.
            get
            {
                return _workPosition;
            }
            set
            {
                _workPosition = value;

                if (PositionChanged != null)
                {
                    PositionChanged(_machinePosition, _workPosition);
                }
            }
        }

        /// <summary>
        /// Current machine's position;
        /// </summary>
        public PointD3D MachinePosition
        {
            get
            {
                return _machinePosition;
            }
            set
            {
                _machinePosition = value;
            }
        }

        public bool IsPortOpen
        {
            get
            {
                return _port != null && _port.IsOpen;
            }
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// Guards _dataReceived, which the serial event appends to and ParseAnswers consumes line
        /// by line.
        /// </summary>
        private readonly object _dataReceivedLock = new object();
        private volatile string _dataReceived = string.Empty;

        private SerialPort _port;

        private List<CNCCommand> _commandQueue;

        private PointD3D _workPosition;
        private PointD3D _machinePosition;
        private PointD3D _expectedPosition;

        private bool _pausedMonitoringPosition;

        private Thread _tExecutor;
        private Thread _tMonitor;
        private static readonly ILog _logManager = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private bool _monitoringPosition = true;
        private bool _sendingCommands = true;
        private System.Timers.Timer _timeoutTimer;

        /// <summary>
        /// Characters sent but not yet acknowledged with ok. It goes down when a command is
        /// processed and is kept at or under CK_MaxCharsOnArduinoBuffer.
        /// </summary>
        private volatile int _charsOnBuffer;

        #region Constants

        /// <summary>
        /// Interval to monitor position of the machine, when the position is stopped.
        /// </summary>
        private const int CK_PositionMonitorInterval = 200;

        /// <summary>
        /// Interval to watch for command in queue
        /// </summary>
        private const int CK_ExecutorInterval = 10;

        /// <summary>
        /// Max char that a arduino buffer can contain.
        /// </summary>
        private const int CK_MaxCharsOnArduinoBuffer = 125;

        /// <summary>
        /// Serial read timeout (ms)
        /// </summary>
        private const int CK_ArduinoTimeout = 5000;

        /// <summary>
        /// Command expiration
        /// </summary>
        private const int CK_CommandExpiration = 15000;

        #endregion Constants

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Contructor for CNCController -> first contructor to be called.
        /// </summary>
        /// <param name="comPort">COM port to connect the CNC</param>
        /// <param name="cncDebug">Turn debug mode on</param>
        public CNCController(string comPort, bool cncDebug = false)
            : this(comPort, 57600, cncDebug)
        {
        }

        /// <summary>
        /// Contructor for CNCController -> first contructor to be called.
        /// </summary>
        /// <param name="comPort">COM port to connect the CNC</param>
        /// <param name="baudRate">BaudRate to comunicate</param>
        /// <param name="cncDebug">Turn debug mode on</param>

        public CNCController(string comPort, int baudRate, bool cncDebug = false)
            : this(comPort, baudRate, 8, Parity.None, StopBits.One, true, cncDebug)
        {
        }

        /// <summary>
        /// Contructor for CNCController -> first contructor to be called.
        /// </summary>
        /// <param name="comPort">COM port to connect the CNC</param>
        /// <param name="baudRate">BaudRate to comunicate</param>
        /// <param name="dataBits">Data bits to comunicate</param>
        /// <param name="parity">Parity to comunicate</param>
        /// <param name="stopbits">Stop bits to comunicate</param>
        /// <param name="dtrEnable">Data terminal enable to comunicate</param>
        /// <param name="cncDebug">Turn debug mode on</param>
        public CNCController(string comPort, int baudrate, int databits, Parity parity, StopBits stopbits, bool dtrEnable, bool cncDebug)
        {
            // Debug has to be set before the first Log call, because Log does nothing while it is
            // false.
            Debug = cncDebug;

            Log("CNCController - Constructor");

            // Handlers are attached before the port exists, so no parsed line can fire before
            // anything listens.
            AddEventHandlers();
            CreateSerial(comPort, baudrate, databits, stopbits, parity, dtrEnable);
            // The timer is only created here. Start begins it, and only a grbl or hash line stops
            // it.
            CreateTimer();

            Status = CurrentStatus.none;
            _workPosition = new PointD3D(0, 0, 0);
            _expectedPosition = new PointD3D();

            _commandQueue = new List<CNCCommand>();
        }

        private void AddEventHandlers()
        {
            AnswerOkReceived += CNC_AnswerOkReceived;
            AnswerStatusReceived += CNC_AnswerStatusReceived;
            AnswerInitialStringReceived += CNC_AnswerInitialStringReceived;
            AnswerErrorReceived += CNC_AnswerErrorReceived;
        }

        private void CreateSerial(string comPort, int baudrate, int databits, StopBits stopbits, Parity parity, bool dtrEnable)
        {
            _port = new SerialPort
            {
                PortName = comPort,
                BaudRate = baudrate,
                Parity = parity,
                DataBits = databits,
                StopBits = stopbits,
                DtrEnable = dtrEnable
            };

            _port.DataReceived += _port_DataReceived;
        }

        private void CreateTimer()
        {
            _timeoutTimer = new System.Timers.Timer(CK_ArduinoTimeout);
            _timeoutTimer.Elapsed += _timeoutTimer_Elapsed;
        }

        /// <summary>
        /// Takes complete CRLF-terminated lines out of the buffer. A partial line stays until more
        /// data arrives. Several background calls can run at the same time, and each takes distinct
        /// lines under the lock.
        /// </summary>
        private void ParseAnswers()
        {
            string answer = null;
            int indexOf = -1;

            lock (_dataReceivedLock)
            {
                indexOf = _dataReceived.IndexOf("\r\n");
                if (indexOf != -1)
                {
                    answer = _dataReceived.Substring(0, indexOf);
                    _dataReceived = _dataReceived.Substring(indexOf + 2);
                }
            }

            if (answer == null)
            {
                return;
            }

            do
            {
                // Matching works on lowercase, so the branches below compare against lowercase
                // text, and the values saved from an answer are lowercase unless upper-cased
                // again.
                answer = answer.ToLower();

                // Order matters: "ok" and "<" are checked by prefix first, so a status line that
                // contains words like "error" or "hash" still goes to status handling.
                if (answer.StartsWith("ok"))
                {
                    if (AnswerOkReceived != null)
                        AnswerOkReceived(answer);
                }
                else if (answer.StartsWith("<"))
                {
                    if (AnswerStatusReceived != null)
                        AnswerStatusReceived(answer);
                }
                else if (answer.Contains("error"))
                {
                    if (AnswerErrorReceived != null)
                        AnswerErrorReceived(answer);
                }
                else if (answer.Contains("grbl"))
                {
                    // The detach stops a timer tick that is already queued from calling
                    // RaiseTimeout after the connection is made.
                    _timeoutTimer.Stop();
                    _timeoutTimer.Elapsed -= _timeoutTimer_Elapsed;

                    if (AnswerInitialStringReceived != null)
                        AnswerInitialStringReceived(answer);
                }
                else if (answer.Contains("pet print lite"))
                {
                    // After the firmware banner, the machine is asked for its info report, and the
                    // serial number, counter and hash lines come back from that.
                    _port.Write("$@\n");
                    FirmwareVersion = CNCUtils.GetFirmwareVersion(answer);
                }
                else if (answer.Contains("serial number"))
                {
                    // The value is taken after the first colon, and a line without one throws
                    // IndexOutOfRange.
                    SerialNumber = answer.ToUpper().Split(':')[1].Trim();
                }
                else if (answer.Contains("engravings started"))
                {
                    EngravingsStarted = int.Parse(answer.Split(':')[1].Trim());
                }
                else if (answer.Contains("engravings ended"))
                {
                    EngravingsEnded = int.Parse(answer.Split(':')[1].Trim());
                }
                else if (answer.Contains("jobs executed"))
                {
                    JobsExecuted = int.Parse(answer.Split(':')[1].Trim());
                }
                else if (answer.Contains("calibration"))
                {
                    // Brackets take the place of parentheses to fit the form PointD3D.Parse reads.
                    // For example, "(1,2,3)" becomes "[1,2,3]".
                    MachineZeroPosition = PointD3D.Parse(answer.Split(':')[1].Trim().ToUpper().Replace('(', '[').Replace(')', ']'));
                }
                else if (answer.Contains("hash"))
                {
                    // A hash line also counts as a successful connection, just like the grbl
                    // banner, and starts the command threads.
                    MachineHash = answer.Split(':')[1].Trim().ToUpper();
                    _timeoutTimer.Stop();
                    _timeoutTimer.Elapsed -= _timeoutTimer_Elapsed;

                    if (AnswerInitialStringReceived != null)
                        AnswerInitialStringReceived(answer);
                }

                // Takes the next line for the loop. When no full line is left, indexOf is -1 and
                // the loop ends.
                lock (_dataReceivedLock)
                {
                    indexOf = _dataReceived.IndexOf("\r\n");
                    if (indexOf != -1)
                    {
                        answer = _dataReceived.Substring(0, indexOf);
                        _dataReceived = _dataReceived.Substring(indexOf + 2);
                    }
                }
            } while (indexOf != -1);
        }

        private void AddCommandToQueue(CNCCommand cmd)
        {
            Log("Adding command to queue: {0}", cmd.Text);

            lock (_commandQueue)
            {
                _commandQueue.Add(cmd);
            }
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Only the first call starts the threads. A second initial string, such as grbl followed
        /// by hash or a banner resent after a soft reset, finds them running and starts no others.
        /// </summary>
        private void StartCommandThreads()
        {
            var executor = new Thread(SendCommands) { Priority = ThreadPriority.Highest };
            if (Interlocked.CompareExchange(ref _tExecutor, executor, null) != null)
            {
                return;
            }
            _tExecutor.Start();

            _tMonitor = new Thread(VerifyPosition) { Priority = ThreadPriority.Normal };
            _tMonitor.Start();
        }

        private void SendCommands()
        {
            try
            {
                         while (_sendingCommands)
                         {
                             List<CNCCommand> toSend = null;

                             lock (_commandQueue)
                             {
                                 // Snapshot under the lock, so commands added while a batch is
                                 // being written are picked up on the next pass.
                                 toSend = _commandQueue.Where(cmd => !cmd.Sent).ToList();
                             }

                             foreach (var cmd in toSend)
                             {

                                 // The handler is attached just before sending. Processing gives
                                 // the buffer space back and takes the command out of the queue,
                                 // so entries that were sent and processed do not stay.
                                 cmd.OnProcessed += (o, e) =>
                                 {
                                     Interlocked.Add(ref _charsOnBuffer, -cmd.Text.Length);
                                     RemoveCommandFromQueue(cmd);
                                 };

                                 Log("==> Writing command: {0}", cmd.Text);

                                 // Waits until the controller has room and the OS write buffer is
                                 // empty, or until Stop. For example, with 110 chars pending and a
                                 // 20-char line, 130 > 125, so it waits for an ok.
                                 while (_sendingCommands &&
                                        ((_charsOnBuffer + cmd.Text.Length) > CK_MaxCharsOnArduinoBuffer || _port.BytesToWrite > 0))
                                 {
                                     Thread.Sleep(CK_ExecutorInterval);
                                 }

                                 if (cmd.Type == CommandType.GCode)
                                 {
                                    // The expected position moves at send time, not when the
                                    // command is processed, so WaitForPositioning compares against
                                    // the last target that was sent.
                                    UpdateExpectedPosition(cmd);
                                 }

                                 // Stop may have been called during the wait, and the port is
                                 // closed then, so writing would throw.
                                 if (!_sendingCommands)
                                 {
                                     break;
                                 }

                                 _port.Write(cmd.Text);
                                 // Marked sent only after a write that succeeded. This also starts
                                 // the expiry timer.
                                 cmd.Sent = true;
                                
                                 Interlocked.Add(ref _charsOnBuffer, cmd.Text.Length);


                                 Log("Command sent: {0}", cmd.Text);
                             }

                             Thread.Sleep(CK_ExecutorInterval);
                         }
            }
            catch (InvalidOperationException ex)
            {
                Log("InvalidOperationExcetion on SendingCommands: {0}", ex.ToString());
                throw ex;
            }
        }

        private void UpdateExpectedPosition(CNCCommand cmd)
        {
            Log(string.Format("Update Expected Position: {0}", cmd.GetTextCommand()));

            //Updating expected position
            _expectedPosition = new PointD3D((cmd.X != null) ? cmd.X : (_expectedPosition.X != null) ? _expectedPosition.X : _workPosition.X,
                                             (cmd.Y != null) ? cmd.Y : (_expectedPosition.Y != null) ? _expectedPosition.Y : _workPosition.Y,
                                             (cmd.Z != null) ? cmd.Z : (_expectedPosition.Z != null) ? _expectedPosition.Z : _workPosition.Z);

            Log(string.Format("Expected Position: {0}", _expectedPosition));
        }

        private void VerifyPosition()
        {
            while (_monitoringPosition)
            {
                if (!_pausedMonitoringPosition)
                {
                    // Real-time query. It skips the queue and the buffer accounting, and its
                    // answer comes back as a status line starting with "<".
                    ExecuteRTCommand("?");
                }
                Thread.Sleep(CK_PositionMonitorInterval);
            }
        }

        /// <summary>
        /// Called when neither a grbl nor a hash line came within CK_ArduinoTimeout ms of Start. It
        /// shuts down everything before raising the event.
        /// </summary>
        private void RaiseTimeout()
        {
            _timeoutTimer.Stop();
            Stop();

            if (AttemptToConnectTimeout != null)
            {
                AttemptToConnectTimeout();
            }
        }

        /// <summary>
        /// Returns the last command executed, it depends the value of the parameter waitForOk
        /// </summary>
        public string ExecuteCommand(CNCUtils.GCodeCommands gcode,
                                         double? x = null,
                                         double? y = null,
                                         double? z = null,
                                         bool waitForOk = true,
                                         bool waitForPosition = true,
                                         bool waitForOkAsync = false,
                                         CommandType type = CommandType.GCode)
        {
            var cmd = new CNCCommand(gcode, x, y, z)
            {
                WaitForOk = waitForOk,
                WaitForOkAsync = waitForOkAsync,
                WaitForPositioning = waitForPosition,
                Type = type
            };

            ExecuteCommand(cmd);
            return cmd.GetTextCommand();
        }

        /// <summary>
        /// Returns the last command executed, it depends the value of the parameter waitForOk
        /// </summary>
        public string ExecuteCommand(string commandText,
                                     bool waitForOk = true,
                                     bool waitForPosition = true,
                                     bool waitForOkAsync = false,
                                     CommandType type = CommandType.GCode)
        {
            var cmd = new CNCCommand(commandText)
            {
                WaitForOk = waitForOk,
                WaitForOkAsync = waitForOkAsync,
                WaitForPositioning = waitForPosition,
                Type = type
            };

            ExecuteCommand(cmd);
            return cmd.GetTextCommand();
        }

        public void ExecuteCommandUnmanaged(string commandText)
        {
            ExecuteCommandUnmanaged(new CNCCommand(commandText));
        }

        private void ExecuteCommandUnmanaged(CNCCommand command)
        {
            AddCommandToQueue(command);
        }

        private void ExecuteRTCommand(string commandText)
        {
            _port.Write(commandText);
        }

        /// <summary>
        /// With WaitForOk and no WaitForOkAsync, the caller blocks until the ok arrives or the
        /// command expires. Commands built here have no expiration, so a lost ok blocks for good.
        /// </summary>
        private void ExecuteCommand(CNCCommand command)
        {
            if (command.WaitForOk)
            {
                var wasProcessed = new ManualResetEvent(false);
                // The handler is attached before queueing so an ok that comes fast cannot be
                // missed.
                command.OnProcessed += (o, e) => { wasProcessed.Set(); };

                AddCommandToQueue(command);

                if (!command.WaitForOkAsync)
                {
                    wasProcessed.WaitOne();
                    wasProcessed.Dispose();
                }
            }
            else
            {
                AddCommandToQueue(command);
            }

            if (command.WaitForPositioning)
            {
                WaitForPositioning();
            }
        }

        private void RemoveCommandFromQueue(CNCCommand command)
        {
            lock (_commandQueue)
            {
                _commandQueue.Remove(command);
            }

            Log("Command removed from queue: {0}", command.Text);
        }

        #region Start/Stop

        /// <summary>
        /// Start all CNC comunications;
        /// </summary>
        public void Start()
        {
            Log("CNCController - OpenSerial");

            // The timeout is counted from opening the port. If Open throws, the timer never
            // starts.
            _port.Open();
            _timeoutTimer.Start();
        }

        /// <summary>
        /// Stop all communitacion with controller
        /// </summary>
        public void Stop()
        {
            // The flags end the threads' loops. The sender also checks the flag after waiting, so
            // it does not write to a closed port.
            _monitoringPosition = false;
            _sendingCommands = false;

            if (_port != null && _port.IsOpen)
            {
                Log("CNCController - CloseSerial");
                _port.Close();
                _port.Dispose();

                Log("CNCController - SerialClosed");
            }

            if (_timeoutTimer != null)
            {
                _timeoutTimer.Stop();
                _timeoutTimer.Dispose();
            }
        }
        #endregion

        #region WaitFor

        /// <summary>
        /// Wait until the current position is equals to Machine Position (+-1);
        /// </summary>
        public void WaitForPositioning()
        {
            //Wait for position approximation
            while (!(_workPosition.NearPosition(_expectedPosition)))
            {
                Thread.Sleep(CK_ExecutorInterval);
            }
        }

        /// <summary>
        /// Wait for machine come back to Idle
        /// </summary>
        public void WaitForIdle()
        {
            // Relies on status polling. While monitoring is paused, or before the first status
            // line, this waits.
            while (Status != CurrentStatus.idle)
            {
                Thread.Sleep(CK_ExecutorInterval);
            }
        }

        #endregion WaitFor

        #region Commands

        /// <summary>
        /// Execute the kill alarm lock command
        /// </summary>
        public void KillAlarmLock()
        {
            // Waits for ok but not for a position, since $X does not move the machine.
            ExecuteCommand("$X\n", true, false, false, CommandType.Control);
            Log("KillAlarmLock.");
        }

        /// <summary>
        /// Hold Feed
        /// </summary>
        public void FeedHold()
        {
            ExecuteRTCommand("!");
            Log("FeedHold.");
        }

        /// <summary>
        /// Resume Cycle
        /// </summary>
        public void CycleStart()
        {
            ExecuteRTCommand("~");
            Log("ResumeCycle.");
        }

        /// <summary>
        /// Restart controller immediatly
        /// </summary>
        public void Restart()
        {
            // Sent directly, not queued. The controller drops the lines in its buffer without an
            // ok, so the commands in flight are marked processed: that gives their room back,
            // takes them out of the queue and lets their waiters go on.
            ExecuteRTCommand("\x18");

            List<CNCCommand> inFlight;
            lock (_commandQueue)
            {
                inFlight = _commandQueue.Where(c => c.Sent && !c.Processed).ToList();
            }
            inFlight.ForEach(c => c.Processed = true);
            Log("Restarting.");
        }

        /// <summary>
        /// Execute $H command
        /// </summary>
        public void RunHomeCycle()
        {
            Log("Running home cycle");

            ExecuteCommand("$H\n", true, false, false, CommandType.Control);

            WaitForIdle();

            Log("HomeCycle Finished.");
        }

        #endregion Commands

        /// <summary>
        /// Return a string of k=v pairs of current CNC settings
        /// </summary>
        public string GetStatus()
        {
            // Throws if any axis of either position has no value, and MachinePosition is null
            // until the first status.
            return "WP: " + WorkPosition.X.Value.ToString(CNCUtils.FIRMWARE_CULTURE) + ", " + WorkPosition.Y.Value.ToString(CNCUtils.FIRMWARE_CULTURE) + ", " + WorkPosition.Z.Value.ToString(CNCUtils.FIRMWARE_CULTURE) + " | " +
                   "MP: " + MachinePosition.X.Value.ToString(CNCUtils.FIRMWARE_CULTURE) + ", " + MachinePosition.Y.Value.ToString(CNCUtils.FIRMWARE_CULTURE) + ", " + MachinePosition.Z.Value.ToString(CNCUtils.FIRMWARE_CULTURE);
        }

        public void RefWorkPosition()
        {
            var text = this.ExecuteCommand(CNCUtils.GCodeCommands.Set_Position,
                                           MachinePosition.X.Value,
                                           MachinePosition.Y.Value,
                                           MachinePosition.Z.Value);

            Log("RefWorkPosition: {0}", text);
        }

        public void RefPosition(double x, double y, double z)
        {
            var text = this.ExecuteCommand(CNCUtils.GCodeCommands.Set_Position, x, y, z);
            Log("RefPosition: {0}", text);
        }

        public void RefHomePosition()
        {
            var text = this.ExecuteCommand(CNCUtils.GCodeCommands.Set_Position, 0, 0, 0);
            Log("RefHomePosition: {0}", text);
        }

        public void ExecuteBatch(List<PointD3D> pointList)
        {
            try
            {
                // Polling stops during a batch. WaitForPositioning then relies on the status
                // updates that come after the finally block turns it back on.
                _pausedMonitoringPosition = true;

                ManualResetEvent lastExecuted = new ManualResetEvent(false);

                CNCCommand lastCmd = null;
                foreach (var point in pointList)
                {
                    // Each move expires 15 s after it is sent, so one lost ok cannot stall the
                    // batch.
                    var cmd = new CNCCommand(CNCUtils.GCodeCommands.Linear_Move, point.X, point.Y, point.Z)
                    {
                        Type = CommandType.GCode,
                        CommandExpiration = CK_CommandExpiration
                    };

                    lastCmd = cmd;

                    ExecuteCommandUnmanaged(cmd);
                }

                if (lastCmd != null)
                {
                    // The handler is attached after queueing, so a last command that is already
                    // processed by then sets the event here instead.
                    lastCmd.OnProcessed += (s, e) => { lastExecuted.Set(); };
                    if (lastCmd.Processed) lastExecuted.Set();

                    lastExecuted.WaitOne();
                }

            }
            finally
            {
                _pausedMonitoringPosition = false;
            }

            // Runs only after polling resumes, because it needs fresh work positions to match the
            // expected one.
            WaitForPositioning();
        }

        public void IncrementStartCounter()
        {
            //Solo con el comando directo al CNC.
            this.ExecuteCommand(new CNCCommand("G70\n")
                                    {
                                        WaitForPositioning = false, Type = CommandType.Statistics
                                    });
        }

        public void IncrementEndCounter()
        {
            //Solo con el comando directo al CNC.
            this.ExecuteCommand(new CNCCommand("G71\n")
                                    {
                                        WaitForPositioning = false, Type = CommandType.Statistics
                                    });
        }

        #endregion Methods

        #region Serial/Timer Events

        private void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Read on the serial thread. Parsing is handed to a background delegate, so the serial
            // event returns fast.
            string newData = _port.ReadExisting();
            lock (_dataReceivedLock)
            {
                _dataReceived += newData;
            }

            new Action(() =>
            {
           
                Log("Data received: {0}", newData);
                
                ParseAnswers();

            }).BeginInvoke(null,null);
        }

        #endregion Serial/Timer Events

        #region Answers Events

        private void CNC_AnswerErrorReceived(string answer)
        {
            Log("Error received: {0}", answer);
        }

        private void CNC_AnswerInitialStringReceived(string answer)
        {
            if (CNCConnected != null)
            {
                CNCConnected();
            }

            // Command threads start only after the machine answers, so nothing is written before
            // it is ready.
            StartCommandThreads();

            Log("Initial string received: {0}", answer);

            // Keeps an earlier firmware version if this line holds none.
            if (!String.IsNullOrEmpty(CNCUtils.GetFirmwareVersion(answer)))
            {
                FirmwareVersion = CNCUtils.GetFirmwareVersion(answer);
            }
        }

        private void CNC_AnswerStatusReceived(string answer)
        {
            PointD3D machinePos, workPos;

            Status = CNCUtils.GetStatus(answer, out machinePos, out workPos);

            // Machine position is set first, because the WorkPosition setter raises
            // PositionChanged with both values.
            MachinePosition = machinePos;
            WorkPosition = workPos;
        }

        private void CNC_AnswerOkReceived(string answer)
        {
            CNCCommand cmd = null;
            Log("Ok received: {0}", answer);

            //This could cause error, if any other answer comes in reverse order.
            lock (_commandQueue)
            {
                // Each ok is matched to the oldest sent and unprocessed entry in the queue, so this
                // assumes the controller answers in the order lines were sent. The entry is taken
                // out here, so an ok parsed at the same time on another thread matches the next one.
                cmd = _commandQueue.FirstOrDefault((c) => c.Sent && !c.Processed);
                _commandQueue.Remove(cmd);
            }

            if (cmd != null)
            {
                cmd.Processed = true;
                return;
            }

            Log("No command found...");
        }

        private void _timeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            RaiseTimeout();
        }

        #endregion Answers Events

        private void Log(string description, params object[] parameters)
        {
            if (Debug)
            {
                _logManager.CNCFormat(description, parameters);
            }
        }
    }
}
