// Stand-in for the Windows Media Player ActiveX wrapper (AxWMPLib): a plain Windows Forms
// control that plays .wav files through System.Media.SoundPlayer and raises ErrorEvent
// for anything it cannot play.
using System;
using System.Media;
using System.Windows.Forms;

namespace AxWMPLib
{
    public class AxWindowsMediaPlayer : Control
    {
        public class PlayerSettings { public bool autoStart { get; set; } = true; }

        public class PlayerControls
        {
            private readonly AxWindowsMediaPlayer _owner;
            private SoundPlayer _player;
            internal PlayerControls(AxWindowsMediaPlayer owner) { _owner = owner; }

            public void play()
            {
                stop();
                try
                {
                    _player = new SoundPlayer(_owner.URL);
                    _player.Play();
                }
                catch (Exception)
                {
                    _owner.ErrorEvent?.Invoke(_owner, EventArgs.Empty);
                }
            }

            public void stop()
            {
                if (_player != null) _player.Stop();
                _player = null;
            }
        }

        public AxWindowsMediaPlayer()
        {
            Ctlcontrols = new PlayerControls(this);
            settings = new PlayerSettings();
        }

        /// <summary>
        /// Setting URL plays nothing and autoStart is never read here, unlike Windows Media Player,
        /// which starts a newly set URL when autoStart is true.
        /// </summary>
        public string URL { get; set; }
        public string uiMode { get; set; }
        public bool enableContextMenu { get; set; }
        public PlayerSettings settings { get; private set; }
        public PlayerControls Ctlcontrols { get; private set; }
        public event EventHandler ErrorEvent;
    }
}
