using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using BelbeTra.VendingMachines.Tagging.Utils;

namespace BelbeTra.CNC
{
    /// <summary>
    /// One queued line for the controller. Sent and Processed are one-way flags: each records its
    /// timestamp and raises its event only on the first true, and setting false does nothing.
    /// </summary>
    internal class CNCCommand
    {
        #region Events

        public event EventHandler OnProcessed;
        public event EventHandler OnSent;

        #endregion Events

        #region Fields

        private Timer _tmrExpires;
        private readonly object _processedLock = new object();
        private static readonly ILog _logManager = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion Fields

        #region Constructors

        public CNCCommand(string text)
        {
            ID = Guid.NewGuid();
            // Only the parsed G code and axes are kept. GetTextCommand rebuilds from them, so it
            // can differ from Text for input the parser does not fully capture.
            var parameters = CNCUtils.ParseGCodeCommand(text);

            if (parameters.GCode.HasValue)
            {
                this.GCode = parameters.GCode.Value;
            }

            if (parameters.X.HasValue)
            {
                this.X = parameters.X;
            }

            if (parameters.Y.HasValue)
            {
                this.Y = parameters.Y;
            }

            if (parameters.Z.HasValue)
            {
                this.Z = parameters.Z;
            }

            // Text always ends in a newline, because its length is what the controller counts
            // against the receive buffer.
            this.Text = text.EndsWith("\n") ? text : text + "\n";

            this.WaitForOk = true;
            this.WaitForOkAsync = false;
            this.WaitForPositioning = true;
        }

        public CNCCommand(CNCUtils.GCodeCommands gcode, double? x = null, double? y = null, double? z = null)
        {
            ID = Guid.NewGuid();

            this.GCode = gcode;

            if (x != null)
            {
                this.X = x;
            }

            if (y != null)
            {
                this.Y = y;
            }

            if (z != null)
            {
                this.Z = z;
            }

            // Text here is built, not given, so Text and GetTextCommand come from the same fields.
            this.Text = CNCUtils.CreateGCommand(gcode, x, y, z);

            this.WaitForOk = true;
            this.WaitForOkAsync = false;
            this.WaitForPositioning = true;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Timer callback for CommandExpiration. It marks the command processed so waiters and the
        /// queue go on even if no ok ever arrives. The timer is one-shot and is disposed here.
        /// </summary>
        private void CheckIfExpired(object state)
        {
            _logManager.InfoFormat("CheckIfExpired: Command={0} Processed? {1}", this.GetTextCommand(), this.Processed);

            if (!this.Processed)
            {
                this.Processed = true;
            }

            _tmrExpires.Dispose();
        }

        public string GetTextCommand()
        {
            return CNCUtils.CreateGCommand(GCode, X, Y, Z);
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Unique id of command
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// String of command
        /// </summary>
        public String Text { get; set; }

        /// <summary>
        /// Gcode type command
        /// </summary>
        public CommandType Type { get; set; }

        /// <summary>
        /// Command was sent
        /// </summary>
        public bool Sent
        {
            get
            {
                return SentAt != null;
            }
            set
            {
                // The expiry timer starts at the first send, not at creation, so CommandExpiration
                // counts milliseconds from the write to the port.
                if (value && SentAt == null)
                {
                    SentAt = DateTime.Now;

                    if (OnSent != null)
                    {
                        // Handlers run in parallel and through DynamicInvoke, so their order is
                        // not fixed and an exception from one comes back wrapped in an
                        // AggregateException.
                        Parallel.ForEach(OnSent.GetInvocationList(), d =>
                         {
                           d.DynamicInvoke(this, EventArgs.Empty);
                         });
                    }

                    // A null CommandExpiration means the command waits for its ok with no limit.
                    if (this.CommandExpiration != null && _tmrExpires == null)
                    {
                        _tmrExpires = new Timer(CheckIfExpired,
                                                null,
                                                this.CommandExpiration.Value,
                                                Timeout.Infinite);
                    }
                }
            }
        }

        /// <summary>
        /// When the snt was sent
        /// </summary>
        public DateTime? SentAt { get; private set; }

        /// <summary>
        /// Is command was proccessed by controller
        /// </summary>
        public bool Processed
        {
            get
            {
                return ProcessedAt != null;
            }
            set
            {
                // Under the lock, so the expiry timer and an ok that come at the same time run
                // the handlers once.
                lock (_processedLock)
                {
                    if (value && ProcessedAt == null)
                    {
                        ProcessedAt = DateTime.Now;

                        if (OnProcessed != null)
                        {
                            Parallel.ForEach(OnProcessed.GetInvocationList(), d =>
                            {
                               d.DynamicInvoke(this, EventArgs.Empty);
                            });
                        }

                        // The log runs off-thread. SentAt.Value throws if Processed is set before
                        // Sent, for example on an ok that arrives before the write is marked.
                        new Action(() =>
                        {
                            _logManager.InfoFormat("Processed! Command={0} Seconds={1}", this.GetTextCommand(), ProcessedAt.Value.Subtract(SentAt.Value).TotalSeconds);
                        }).BeginInvoke(null,null);
                    }
                }
            }
        }

        /// <summary>
        /// When the command is processed
        /// </summary>
        public DateTime? ProcessedAt { get; private set; }

        /// <summary>
        /// Time at command expires and the execution thread not wait for anwser
        /// </summary>
        public int? CommandExpiration { get; set; }

        /// <summary>
        /// Tell if the execution thread will wait for anwser
        /// </summary>
        public bool WaitForOk { get; set; }

        /// <summary>
        /// Wait ok, but in other thread
        /// </summary>
        public bool WaitForOkAsync { get; set; }

        /// <summary>
        /// Wait for want the position is updated
        /// </summary>
        public bool WaitForPositioning { get; set; }

        /// <summary>
        /// Command type
        /// </summary>
        public CNCUtils.GCodeCommands GCode { get; private set; }

        /// <summary>
        /// X axis parameter
        /// </summary>
        public double? X { get; private set; }

        /// <summary>
        /// Y axis parameter
        /// </summary>
        public double? Y { get; private set; }

        /// <summary>
        /// Z axis parameter
        /// </summary>
        public double? Z { get; private set; }

        #endregion Properties
    }
}
