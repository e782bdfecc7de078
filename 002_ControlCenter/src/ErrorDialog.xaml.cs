/*
 * Shows an error's message, with its full text under Details.
 */
using System;
using System.Windows;

namespace ControlCenter
{
    public partial class ErrorDialog : Window
    {
        public ErrorDialog(Exception error)
        {
            InitializeComponent();
            Title = InfraTools.GetString("Caption");
            message.Text = error.Message;
            details.Text = error.ToString();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
