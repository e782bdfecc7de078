/*
 * Shows the identified user's backup and Windows passwords once the user is verified; Show unmasks them.
 */
using System.Windows;

namespace ControlCenter
{
    public partial class RevealPassword : Window
    {
        public RevealPassword(DataSource ds)
        {
            InitializeComponent();
            Title = InfraTools.GetString("Caption");
            if (ds != null && ds.IsUserVerified && ds.IdentifiedUser != null)
            {
                backupPassword.Text = ds.IdentifiedUser.BackupPassword;
                windowsPassword.Text = ds.IdentifiedUser.WindowsPassword;
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
