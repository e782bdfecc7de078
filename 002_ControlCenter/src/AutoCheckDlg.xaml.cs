/*
 * Asks in automatic update mode whether to download the update found; DoNotShowUpdateAgain tells the caller not to report it again.
 */
using System.Windows;

namespace ControlCenter
{
    public partial class AutoCheckDlg : Window
    {
        public AutoCheckDlg()
        {
            InitializeComponent();
            Title = InfraTools.GetString("Caption");
        }

        public bool DoNotShowUpdateAgain
        {
            get { return doNotShow.IsChecked == true; }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
