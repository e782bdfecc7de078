/*
 * The sound settings ("Sound"): the sounds played when a finger is or is not recognized.
 */
namespace ControlCenter
{
    public class Sound : SettingsPage
    {
        /// <summary>
        /// There is one selector per sound, and each one's SoundFile is the path that Load and
        /// Store move.
        /// </summary>
        private readonly SoundSelector _success = new SoundSelector(), _failure = new SoundSelector();

        public Sound() : base("Sound", "SoundInstr", "csound.png")
        {
            AddText("SuccessSound");
            AddElement(_success);
            AddText("FailureSound");
            AddElement(_failure);
            AddApply();
            // The selectors do not come from AddNumberBox, so their text boxes are hooked here.
            // IsDirty's setter enables the Apply button, which exists only after AddApply.
            _success.textBox.TextChanged += (s, e) => IsDirty = true;
            _failure.textBox.TextChanged += (s, e) => IsDirty = true;
        }

        protected override void Load(SettingsStorage settings)
        {
            _success.SoundFile = settings.SuccessSound;
            _failure.SoundFile = settings.FailureSound;
        }

        protected override bool Store(SettingsStorage settings)
        {
            settings.SuccessSound = _success.SoundFile;
            settings.FailureSound = _failure.SoundFile;
            // There is no check here, so Store never fails and Apply always goes on to save.
            return true;
        }
    }
}
