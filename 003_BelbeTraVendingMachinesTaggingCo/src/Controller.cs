using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using BelbeTra.VendingMachines.Tagging.Objects;

namespace BelbeTra.VendingMachines.Tagging.Core
{
    /// <summary>
    /// The vending controller board: card reader, light, door lock, spindle and drawer stepper.
    /// Once started, it takes control of the serial port. Each command is one byte, the
    /// ControllerComand value. The board answers with status frames (ANSWER_STATUS, drawer
    /// position, door: 0 open, 1 closed) when it starts and when either changes, and with card
    /// frames (ANSWER_RFID, then "card code;product code\n" in ASCII).
    /// </summary>
    public class Controller : IDisposable
    {
        #region Events

        /// <summary>
        /// The first status frame arrived after Start.
        /// </summary>
        public event Action Connected;

        /// <summary>
        /// No status frame came within CK_ConnectionTimeout ms of Start.
        /// </summary>
        public event Action AttemptToConnectTimeout;

        /// <summary>
        /// A card was read.
        /// </summary>
        public event Action<CardInfo> RFIDDataReceived;

        #endregion Events

        #region Properties

        /// <summary>
        /// True from Start until Stop, except while paused.
        /// </summary>
        public bool Running { get; private set; }

        public bool IsPaused { get; private set; }

        public bool IsStepperPowerOn { get; private set; }

        /// <summary>
        /// The drawer position from the last status frame; Unknown until the first one.
        /// </summary>
        public StepperPosition StepperPosition { get; private set; }

        #endregion Properties

        #region Fields

        private readonly SerialPort _port;
        private readonly System.Timers.Timer _timeoutTimer;

        /// <summary>
        /// Bytes received and not yet taken as a whole frame.
        /// </summary>
        private readonly List<byte> _dataReceived = new List<byte>();

        private readonly ManualResetEvent _doorClosed = new ManualResetEvent(false);
        private readonly ManualResetEvent _doorOpen = new ManualResetEvent(false);

        private bool _connected;

        private static readonly ILog _logManager = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Constants

        /// <summary>
        /// Time for the first status frame after Start (ms).
        /// </summary>
        private const int CK_ConnectionTimeout = 5000;

        private const int CK_StatusFrameLength = 3;

        private const byte CK_DoorClosed = 1;

        private const byte CK_CardFrameEnd = (byte)'\n';

        #endregion Constants

        #endregion Fields

        #region Constructors

        /// <param name="commPort">COM port of the controller</param>
        /// <param name="baudRate">BaudRate to comunicate</param>
        public Controller(string commPort, int baudRate)
        {
            _logManager.Debug("Controller - Constructor");

            StepperPosition = StepperPosition.Unknown;

            _port = new SerialPort(commPort, baudRate, Parity.None, 8, StopBits.One)
            {
                DtrEnable = true
            };
            _port.DataReceived += _port_DataReceived;

            _timeoutTimer = new System.Timers.Timer(CK_ConnectionTimeout) { AutoReset = false };
            _timeoutTimer.Elapsed += _timeoutTimer_Elapsed;
        }

        #endregion Constructors

        #region Start/Stop

        /// <summary>
        /// Opens the port and starts counting the connection timeout. If Open throws, the timer
        /// never starts.
        /// </summary>
        public void Start()
        {
            _logManager.Debug("Controller - OpenSerial");

            _port.Open();
            _timeoutTimer.Start();
            Running = true;
        }

        public void Stop()
        {
            Running = false;
            IsPaused = false;

            _timeoutTimer.Stop();
            _timeoutTimer.Dispose();

            if (_port.IsOpen)
            {
                _logManager.Debug("Controller - CloseSerial");
                _port.Close();
            }
            _port.Dispose();
        }

        /// <summary>
        /// Frames received while paused are ignored.
        /// </summary>
        public void Pause()
        {
            IsPaused = true;
            Running = false;
        }

        public void Resume()
        {
            IsPaused = false;
            Running = true;
        }

        public void Dispose()
        {
            Stop();
        }

        #endregion Start/Stop

        #region Commands

        public void StartRFID()
        {
            SendCommand(ControllerComand.RFID_ENABLE);
        }

        public void DisableRFID()
        {
            SendCommand(ControllerComand.RFID_DISABLE);
        }

        public void DebitRFID()
        {
            SendCommand(ControllerComand.RFID_DEBT);
        }

        public void TurnLightOn()
        {
            SendCommand(ControllerComand.LIGHT_ON);
        }

        public void TurnLightOff()
        {
            SendCommand(ControllerComand.LIGHT_OFF);
        }

        public void LockDoor()
        {
            SendCommand(ControllerComand.SET_DOOR_LOCKER_ON);
        }

        public void UnlockDoor()
        {
            SendCommand(ControllerComand.SET_DOOR_LOCKER_OFF);
        }

        public void TurnSpindlePowerOn()
        {
            SendCommand(ControllerComand.SET_SPINDLE_POWER_ON);
        }

        public void TurnSpindlePowerOff()
        {
            SendCommand(ControllerComand.SET_SPINDLE_POWER_OFF);
        }

        public void TurnStepperPowerOn()
        {
            SendCommand(ControllerComand.SET_STEPPER_POWER_ON);
            IsStepperPowerOn = true;
        }

        public void TurnStepperPowerOff()
        {
            SendCommand(ControllerComand.SET_STEPPER_POWER_OFF);
            IsStepperPowerOn = false;
        }

        public void MoveMotorClockwiseHalfStep()
        {
            SendCommand(ControllerComand.MOVE_STEPPER_HALF_CLOCKWISE);
        }

        public void MoveMotorCounterClockwiseHalfStep()
        {
            SendCommand(ControllerComand.MOVE_STEPPER_HALF_COUNTERCLOCKWISE);
        }

        public void MoveMotorClockwiseFullStep()
        {
            SendCommand(ControllerComand.MOVE_STEPPER_CLOCKWISE);
        }

        public void MoveMotorCounterClockwiseFullStep()
        {
            SendCommand(ControllerComand.MOVE_STEPPER_COUNTERCLOCKWISE);
        }

        /// <summary>
        /// Tells the board where the drawer is without moving it: None, Front, Middle or Back.
        /// </summary>
        public void ForceDrawerPosition(StepperPosition position)
        {
            switch (position)
            {
                case StepperPosition.None:
                    SendCommand(ControllerComand.FORCE_DRAWER_POSITION_NONE);
                    break;
                case StepperPosition.Front:
                    SendCommand(ControllerComand.FORCE_DRAWER_POSITION_FRONT);
                    break;
                case StepperPosition.Middle:
                    SendCommand(ControllerComand.FORCE_DRAWER_POSITION_MIDDLE);
                    break;
                case StepperPosition.Back:
                    SendCommand(ControllerComand.FORCE_DRAWER_POSITION_BACK);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(position));
            }
        }

        private void SendCommand(ControllerComand command)
        {
            _logManager.DebugFormat("Controller - Sending {0}", command);
            _port.Write(new[] { (byte)command }, 0, 1);
        }

        #endregion Commands

        #region WaitFor

        /// <summary>
        /// Waits until the last status says the door is closed, or timeout ms pass (-1: no limit).
        /// </summary>
        public bool WaitDoorClose(int timeout = -1)
        {
            return _doorClosed.WaitOne(timeout);
        }

        public bool WaitDoorOpen(int timeout = -1)
        {
            return _doorOpen.WaitOne(timeout);
        }

        #endregion WaitFor

        #region Serial/Timer Events

        private void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var data = new byte[_port.BytesToRead];
            var read = _port.Read(data, 0, data.Length);

            if (IsPaused)
            {
                return;
            }

            // Frames may arrive split over several reads or several in one, so whole frames are
            // taken from the buffer and a partial one stays for the next read.
            lock (_dataReceived)
            {
                _dataReceived.AddRange(new ArraySegment<byte>(data, 0, read));

                while (_dataReceived.Count > 0)
                {
                    if (_dataReceived[0] == (byte)ControllerAnswer.ANSWER_STATUS)
                    {
                        if (_dataReceived.Count < CK_StatusFrameLength)
                        {
                            break;
                        }

                        StatusReceived((StepperPosition)_dataReceived[1], _dataReceived[2] == CK_DoorClosed);
                        _dataReceived.RemoveRange(0, CK_StatusFrameLength);
                    }
                    else if (_dataReceived[0] == (byte)ControllerAnswer.ANSWER_RFID)
                    {
                        var end = _dataReceived.IndexOf(CK_CardFrameEnd);
                        if (end == -1)
                        {
                            break;
                        }

                        CardReceived(Encoding.ASCII.GetString(_dataReceived.GetRange(1, end - 1).ToArray()));
                        _dataReceived.RemoveRange(0, end + 1);
                    }
                    else
                    {
                        // Not the start of a frame: dropped until one starts.
                        _logManager.DebugFormat("Controller - Unexpected byte {0:X2}", _dataReceived[0]);
                        _dataReceived.RemoveAt(0);
                    }
                }
            }
        }

        private void StatusReceived(StepperPosition position, bool doorClosed)
        {
            _logManager.DebugFormat("Controller - Status: drawer {0}, door closed {1}", position, doorClosed);

            StepperPosition = position;

            if (doorClosed)
            {
                _doorOpen.Reset();
                _doorClosed.Set();
            }
            else
            {
                _doorClosed.Reset();
                _doorOpen.Set();
            }

            if (!_connected)
            {
                // The detach stops a timer tick that is already queued from raising the timeout
                // after the connection is made.
                _connected = true;
                _timeoutTimer.Stop();
                _timeoutTimer.Elapsed -= _timeoutTimer_Elapsed;

                Connected?.Invoke();
            }
        }

        /// <summary>
        /// The handlers run on a pool thread, so one that waits for the drawer or the door does not
        /// hold up the status frames that end its wait.
        /// </summary>
        private void CardReceived(string text)
        {
            _logManager.DebugFormat("Controller - Card: {0}", text);

            var codes = text.Split(';');
            var info = new CardInfo
            {
                CardCode = codes[0],
                ProductCode = codes.Length > 1 ? codes[1] : null
            };

            ThreadPool.QueueUserWorkItem(state => RFIDDataReceived?.Invoke(info));
        }

        private void _timeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _logManager.Debug("Controller - Timeout");

            Stop();

            AttemptToConnectTimeout?.Invoke();
        }

        #endregion Serial/Timer Events
    }
}
