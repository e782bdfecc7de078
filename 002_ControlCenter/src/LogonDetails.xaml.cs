/*
 * Edits the lockout count, lockout time and antispoofing level of the logon; changed values go to the data source's settings, which the logon page saves, and IsDirty tells it.
 */
using System.Windows;

namespace ControlCenter
{
    public partial class LogonDetails : Window
    {
        /// <summary>
        /// This holds the DataSource's own SettingsStorage instance rather than a copy. OnOk
        /// therefore writes straight into the live settings, and the caller uses IsDirty to know
        /// whether they must be saved.
        /// </summary>
        private readonly SettingsStorage _settings;

        public LogonDetails()
        {
            InitializeComponent();
            Title = InfraTools.GetString("Caption");
            // The main window must already exist and have a DataSource as its DataContext before
            // this dialog is built, or the cast throws.
            _settings = ((DataSource)Application.Current.MainWindow.DataContext).Settings;
            lockoutCount.Text = _settings.LockoutCount.ToString();
            lockoutTime.Text = _settings.LockoutTime.ToString();
            antispoofing.IsChecked = _settings.IsAntispoofingSecureLevel;
        }

        /// <summary>
        /// IsDirty stays false when the dialog is cancelled, and also when OK is pressed with all
        /// values unchanged.
        /// </summary>
        public bool IsDirty { get; private set; }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            int count, time;
            // Both texts must parse as integers of zero or more. Input such as "-1" or "abc" shows
            // the error and keeps the dialog open. No setting changes, because this check runs
            // before any assignment.
            if (!int.TryParse(lockoutCount.Text, out count) || count < 0 || !int.TryParse(lockoutTime.Text, out time) || time < 0)
            {
                MessageBox.Show(this, InfraTools.GetString("InvalidNumber"), InfraTools.GetString("Caption"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (count != _settings.LockoutCount) { _settings.LockoutCount = count; IsDirty = true; }
            if (time != _settings.LockoutTime) { _settings.LockoutTime = time; IsDirty = true; }
            // IsChecked is a bool?, so an indeterminate null compares unequal to the stored bool
            // and is saved as false.
            if (antispoofing.IsChecked != _settings.IsAntispoofingSecureLevel) { _settings.IsAntispoofingSecureLevel = antispoofing.IsChecked == true; IsDirty = true; }
            DialogResult = true;
        }
    }
}
