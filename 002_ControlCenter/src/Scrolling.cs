/*
 * The scrolling settings ("Scrolling"): the speed and acceleration of scrolling with a finger on
 * the sensor, and its hotkey.
 */
namespace ControlCenter
{
    public class Scrolling : SettingsPage
    {
        /// <summary>
        /// Load fills these three boxes as text and Store parses them back, so each box keeps the
        /// policy tie that AddNumberBox gave it.
        /// </summary>
        private readonly PolicyControledTextBox _speed, _accel, _hotkey;

        public Scrolling() : base("Scrolling", "ScrollingInstr", "cscroll.png")
        {
            // The policy name comes from Constants, and a box whose value that policy sets is
            // shown disabled.
            _speed = AddNumberBox("ScrollSpeed", Constants.ScrollSpeed);
            _accel = AddNumberBox("ScrollAccel", Constants.ScrollAccel);
            _hotkey = AddNumberBox("ScrollHotkey", Constants.ScrollHotkey);
            AddApply();
        }

        protected override void Load(SettingsStorage settings)
        {
            _speed.Text = settings.ScrollSpeed.ToString();
            _accel.Text = settings.ScrollAccel.ToString();
            _hotkey.Text = settings.ScrollHotkey.ToString();
        }

        protected override bool Store(SettingsStorage settings)
        {
            int speed, accel, hotkey;
            // Because || stops at the first invalid box, ReadNumber warns and focuses that box and
            // nothing is written. Store then returns false, so Apply fails and the page stays
            // dirty.
            if (!ReadNumber(_speed, out speed) || !ReadNumber(_accel, out accel) || !ReadNumber(_hotkey, out hotkey)) return false;
            settings.ScrollSpeed = speed;
            settings.ScrollAccel = accel;
            settings.ScrollHotkey = hotkey;
            return true;
        }
    }
}
