/*
 * Shown when a licensed feature is switched on without a valid licence; the link opens the upgrade web page.
 */
using System.Diagnostics;
using System.Windows;

namespace ControlCenter
{
    public partial class NotAvailable : Window
    {
        public NotAvailable(DataSource ds)
        {
            InitializeComponent();
            DataContext = ds;
            Title = InfraTools.GetString("Caption");
        }

        private void OnUpgrade(object sender, RoutedEventArgs e)
        {
            InfraTools.OpenUpgradePage();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
