// Stand-in for the Windows Media Player ActiveX control (AxWMPLib), which needs Windows and COM.
// It renders nothing: a file that exists "plays" for a short timer, a missing file or a folder
// raises the player's errors, and it paints the file name and the play state.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using WMPLib;

namespace AxWMPLib
{
    public class _WMPOCXEvents_PlayStateChangeEvent
    {
        public _WMPOCXEvents_PlayStateChangeEvent(int newState)
        {
            this.newState = newState;
        }

        public int newState;
    }

    public class _WMPOCXEvents_MediaErrorEvent
    {
        public _WMPOCXEvents_MediaErrorEvent(object pMediaObject)
        {
            this.pMediaObject = pMediaObject;
        }

        public object pMediaObject;
    }

    public class _WMPOCXEvents_ClickEvent
    {
    }

    public class AxWindowsMediaPlayer : Control, ISupportInitialize
    {
        private const int CK_Stopped = 1;
        private const int CK_Playing = 3;
        private const int CK_MediaEnded = 8;

        /// <summary>
        /// How long a file "plays" (ms).
        /// </summary>
        private const int CK_PlayTime = 500;

        private readonly Settings _settings = new Settings();
        /// <summary>
        /// Every file ends after this fixed interval whatever its length, while the real control
        /// plays the media to its end.
        /// </summary>
        private readonly Timer _playTimer = new Timer { Interval = CK_PlayTime };
        private string _url;
        private int _playState;

        public event EventHandler<_WMPOCXEvents_PlayStateChangeEvent> PlayStateChange;
        public event EventHandler<_WMPOCXEvents_MediaErrorEvent> MediaError;
        public event EventHandler ErrorEvent;
        public event EventHandler<_WMPOCXEvents_ClickEvent> ClickEvent;

        public AxWindowsMediaPlayer()
        {
            Ctlcontrols = new PlayerControls(this);
            _playTimer.Tick += (s, e) => EndOfMedia();
        }

        /// <summary>
        /// These settings are only stored here, unlike the real control, where they set the shown
        /// interface, context menu and scaling.
        /// </summary>
        public string uiMode { get; set; }

        public bool enableContextMenu { get; set; }

        public bool Ctlenabled { get; set; }

        public bool stretchToFit { get; set; }

        public IWMPSettings settings => _settings;

        public IWMPControls Ctlcontrols { get; private set; }

        public AxHost.State OcxState { get; set; }

        /// <summary>
        /// Setting it loads and plays the file: a missing file raises MediaError, a folder
        /// ErrorEvent.
        /// </summary>
        public string URL
        {
            get
            {
                return _url;
            }
            set
            {
                close();
                _url = value;

                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                if (Directory.Exists(value))
                {
                    ErrorEvent?.Invoke(this, EventArgs.Empty);
                }
                else if (!File.Exists(value))
                {
                    MediaError?.Invoke(this, new _WMPOCXEvents_MediaErrorEvent(new Media(value, new FileNotFoundException().HResult)));
                }
                else
                {
                    SetPlayState(CK_Playing);
                    _playTimer.Start();
                }
            }
        }

        public void close()
        {
            _playTimer.Stop();
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        private void EndOfMedia()
        {
            _playTimer.Stop();
            SetPlayState(CK_MediaEnded);

            // Only the loop mode repeats play here; playCount is never read, unlike the real
            // player, which plays the file that many times.
            if (_settings.Loop)
            {
                SetPlayState(CK_Playing);
                _playTimer.Start();
            }
        }

        private void SetPlayState(int state)
        {
            _playState = state;
            Invalidate();
            PlayStateChange?.Invoke(this, new _WMPOCXEvents_PlayStateChangeEvent(state));
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            ClickEvent?.Invoke(this, new _WMPOCXEvents_ClickEvent());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var state = _playState == CK_Playing ? "playing" : _playState == CK_MediaEnded ? "media ended" : _playState == CK_Stopped ? "stopped" : string.Empty;
            e.Graphics.DrawString(Path.GetFileName(_url ?? string.Empty) + " " + state, Font, Brushes.Black, ClientRectangle);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _playTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private class Settings : IWMPSettings
        {
            private readonly Dictionary<string, bool> _modes = new Dictionary<string, bool>();

            public bool Loop => _modes.TryGetValue("loop", out var loop) && loop;

            public void setMode(string mode, bool value)
            {
                _modes[mode] = value;
            }

            private int _playCount = 1;

            /// <summary>
            /// At least 1, as in the player, which refuses a smaller count.
            /// </summary>
            public int playCount
            {
                get
                {
                    return _playCount;
                }
                set
                {
                    if (value < 1)
                    {
                        throw new ArgumentException("playCount must be at least 1.");
                    }
                    _playCount = value;
                }
            }

            /// <summary>
            /// Volume and mute are only stored here; in the real player they change the sound.
            /// </summary>
            public int volume { get; set; }

            public bool mute { get; set; }
        }

        /// <summary>
        /// Only stop is offered here; the real controls also play, pause and seek.
        /// </summary>
        private class PlayerControls : IWMPControls
        {
            private readonly AxWindowsMediaPlayer _player;

            public PlayerControls(AxWindowsMediaPlayer player)
            {
                _player = player;
            }

            public void stop()
            {
                _player.close();
                _player.SetPlayState(CK_Stopped);
            }
        }

        private class Media : IWMPMedia2, IWMPErrorItem
        {
            public Media(string sourceURL, int errorCode)
            {
                this.sourceURL = sourceURL;
                this.errorCode = errorCode;
            }

            public IWMPErrorItem Error => this;

            public string sourceURL { get; private set; }

            public int errorCode { get; private set; }
        }
    }
}
