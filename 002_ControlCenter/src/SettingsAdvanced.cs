/*
 * The advanced settings ("SettingsAdvanced"): the device's LED, the device lock, and the security
 * levels of administrators and users.
 */
namespace ControlCenter
{
    public class SettingsAdvanced : SettingsPage
    {
        private readonly PolicyControledCheckBox _led, _deviceLock;
        private readonly PolicyControledTextBox _adminSecurity, _userSecurity;

        public SettingsAdvanced() : base("SettingsAdvanced", "SettingsAdvancedInstr", "csadvanc.png")
        {
            _led = AddCheckBox("LedEnabled", Constants.IsLedEnabled);
            _deviceLock = AddCheckBox("DeviceLock", Constants.DeviceLock);
            _adminSecurity = AddNumberBox("AdminSecurity", Constants.AdminSecurity);
            _userSecurity = AddNumberBox("UserSecurity", Constants.UserSecurity);
            AddApply();
        }

        protected override void Load(SettingsStorage settings)
        {
            _led.IsChecked = settings.IsLedEnabled;
            // DeviceLock is stored as a number, and any non-zero value shows as checked.
            _deviceLock.IsChecked = settings.DeviceLock != 0;
            _adminSecurity.Text = settings.AdminSecurity.ToString();
            _userSecurity.Text = settings.UserSecurity.ToString();
        }

        protected override bool Store(SettingsStorage settings)
        {
            int admin, user;
            // Both levels are parsed before anything is written, so a bad number leaves all four
            // settings unchanged. ReadNumber rejects negatives, so the uint casts below keep each
            // value as typed.
            if (!ReadNumber(_adminSecurity, out admin) || !ReadNumber(_userSecurity, out user)) return false;
            // IsChecked is a nullable bool and only true counts, so an indeterminate box stores
            // false.
            settings.IsLedEnabled = _led.IsChecked == true;
            // The box writes only 1 or 0, so a stored 2 becomes 1 once a checked box is saved.
            settings.DeviceLock = _deviceLock.IsChecked == true ? 1 : 0;
            // Save sets both levels together.
            settings.AdminSecurity = (uint)admin;
            settings.UserSecurity = (uint)user;
            return true;
        }
    }
}
