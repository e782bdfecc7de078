/*
 * Explains power-on security; "Do not show this again" sets the per-user DoNotShowPOAInfo value that the logon pages read.
 */
using System.Windows;
using Microsoft.Win32;

namespace ControlCenter
{
    public partial class POAInfo : Window
    {
        public POAInfo()
        {
            InitializeComponent();
            Title = InfraTools.GetString("Caption");
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (doNotShow.IsChecked == true)
                Registry.CurrentUser.CreateSubKey(@"Software\Protector Suite QL\1.0\settings").SetValue("DoNotShowPOAInfo", 1);
            Close();
        }
    }
}
