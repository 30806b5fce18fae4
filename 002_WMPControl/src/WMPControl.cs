/*
 * Wraps a Windows Media Player ActiveX control in a WinForms user control that hides the player's
 * own interface and exposes playback, looping, volume and three events. InitializeComponent builds
 * and docks the player. The constructor then sets Repeat, turns off the built-in UI and hooks
 * handlers that pass the player's end-of-media, error and click notifications on through this
 * control's events. Playback starts when Source is assigned to the player's URL, and Stop and
 * Dispose act on that same player.
 */
using AxWMPLib;
using System;
using System.ComponentModel;
using System.Windows.Forms;
using WMPLib;

namespace WMPControl
{
    /// <summary>
    /// A user control wrapper for AxWindowsMediaPlayer.
    /// Add to a form, call Play(filePath) to play a file.
    /// </summary>
    public class WMPControl : UserControl
    {
        /// <summary>
        /// Created in InitializeComponent, and every property, method and handler goes through it,
        /// so nothing may touch it before the constructor has run.
        /// </summary>
        private AxWindowsMediaPlayer axWindowsMediaPlayer1;
        private IContainer components;
        /// <summary>
        /// Backing field for Repeat, so the getter returns the last value set rather than reading
        /// the player's settings.
        /// </summary>
        private bool _repeat;

        // ── Properties ────────────────────────────────────────────────────────
        public string Source { get; set; }

        [DefaultValue(true)]
        public bool StretchToFit
        {
            // StretchToFit stores nothing itself and reads and writes straight through to the
            // player.
            get => axWindowsMediaPlayer1.stretchToFit;
            set => axWindowsMediaPlayer1.stretchToFit = value;
        }

        [DefaultValue(true)]
        public bool Repeat
        {
            get => _repeat;
            set
            {
                _repeat = value;
                // Loop mode and playCount are set together so that both follow Repeat. The player
                // takes a count of at least 1, which is a single playback.
                axWindowsMediaPlayer1.settings.setMode("loop", value);
                axWindowsMediaPlayer1.settings.playCount = value ? 9999 : 1;
            }
        }

        [DefaultValue(100)]
        public int Volume
        {
            get => axWindowsMediaPlayer1.settings.volume;
            set
            {
                axWindowsMediaPlayer1.settings.volume = value;
                // Zero also mutes and any other value unmutes: Volume = 0 sets mute to true, and
                // Volume = 30 sets it back to false.
                axWindowsMediaPlayer1.settings.mute = (value == 0);
            }
        }

        // ── Events ────────────────────────────────────────────────────────────
        public new event EventHandler Click;
        public event EventHandler MediaEnded;
        /// <summary>
        /// Carries a message string rather than an exception, built by either of the two player
        /// error handlers.
        /// </summary>
        public event Action<string> ErrorOccurred;

        // ── Constructor / Dispose ─────────────────────────────────────────────
        public WMPControl()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the Repeat setter writes to the player's
            // settings.
            Repeat = true;

            axWindowsMediaPlayer1.uiMode             = "none";
            axWindowsMediaPlayer1.enableContextMenu  = false;
            axWindowsMediaPlayer1.Ctlenabled         = false;

            axWindowsMediaPlayer1.PlayStateChange += axWindowsMediaPlayer1_PlayStateChange;
            axWindowsMediaPlayer1.MediaError      += axWindowsMediaPlayer1_MediaError;
            axWindowsMediaPlayer1.ErrorEvent      += axWindowsMediaPlayer1_ErrorEvent;
            axWindowsMediaPlayer1.ClickEvent      += axWindowsMediaPlayer1_ClickEvent;
        }

        // ── Public methods ────────────────────────────────────────────────────
        public void Play(string filePath)
        {
            Source = filePath;
            // Storing the path lets a later Play() with no argument replay the same file.
            Play();
        }

        public void Play()
        {
            axWindowsMediaPlayer1.URL = Source;
        }

        public void Stop()
        {
            axWindowsMediaPlayer1.Ctlcontrols.stop();
        }

        // ── Player event handlers ─────────────────────────────────────────────
        private void axWindowsMediaPlayer1_PlayStateChange(object sender, _WMPOCXEvents_PlayStateChangeEvent e)
        {
            if (e.newState == 8) // MediaEnded
                MediaEnded?.Invoke(this, EventArgs.Empty);
        }

        private void axWindowsMediaPlayer1_ErrorEvent(object sender, EventArgs e)
        {
            ErrorOccurred?.Invoke("Unspecified media error.");
        }

        private void axWindowsMediaPlayer1_MediaError(object sender, _WMPOCXEvents_MediaErrorEvent e)
        {
            try
            {
                // If the media object does not implement IWMPMedia2, this cast throws and the
                // catch reports the generic message instead.
                var media = (IWMPMedia2)e.pMediaObject;
                IWMPErrorItem error = media.Error;
                // The code is printed in hexadecimal, so an errorCode of 255 appears as "Error FF
                // in" followed by the source URL.
                ErrorOccurred?.Invoke($"Error {error.errorCode:X} in {media.sourceURL}");
            }
            catch (InvalidCastException)
            {
                ErrorOccurred?.Invoke("Unspecified media error.");
            }
        }

        private void axWindowsMediaPlayer1_ClickEvent(object sender, _WMPOCXEvents_ClickEvent e)
        {
            // Click hides UserControl.Click with new, so handlers attached through a base-typed
            // reference do not receive this event.
            Click?.Invoke(this, EventArgs.Empty);
        }

        // ── InitializeComponent  ──────────────────────────────────────────────
        protected override void Dispose(bool disposing)
        {
            // The player is closed here, on the thread that owns it, and not from the finalizer
            // thread.
            if (disposing)
                axWindowsMediaPlayer1.close();
            // InitializeComponent never assigns components, so the null check is what prevents an
            // exception here.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(WMPControl));

            this.axWindowsMediaPlayer1 = new AxWMPLib.AxWindowsMediaPlayer();
            ((System.ComponentModel.ISupportInitialize)(this.axWindowsMediaPlayer1)).BeginInit();
            this.SuspendLayout();

            this.axWindowsMediaPlayer1.Dock     = DockStyle.Fill;
            this.axWindowsMediaPlayer1.Enabled  = true;
            this.axWindowsMediaPlayer1.Location = new System.Drawing.Point(0, 0);
            this.axWindowsMediaPlayer1.Name     = "axWindowsMediaPlayer1";
            this.axWindowsMediaPlayer1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axWindowsMediaPlayer1.OcxState")));
            this.axWindowsMediaPlayer1.Size     = new System.Drawing.Size(150, 150);
            this.axWindowsMediaPlayer1.TabIndex = 0;

            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode       = AutoScaleMode.Font;
            this.Controls.Add(this.axWindowsMediaPlayer1);
            this.Name = nameof(WMPControl);

            ((System.ComponentModel.ISupportInitialize)(this.axWindowsMediaPlayer1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
