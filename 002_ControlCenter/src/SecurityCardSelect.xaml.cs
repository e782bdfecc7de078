/*
 * Chooses the smart card's cryptographic service provider and PIN for the smart-card multifactor. InitScContainer gives the PIN the card container is used with.
 */
using System;
using System.Windows;

namespace ControlCenter
{
    public partial class SecurityCardSelect : Window, IDisposable
    {
        private readonly bool _noPin;
        private string _pin;

        public SecurityCardSelect(string user, string domain, bool noPin, string cspName, string pin, byte[] hash, byte[] salt)
        {
            InitializeComponent();
            Title = InfraTools.GetString("Caption");
            userLabel.Text = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
            csp.Text = cspName;
            this.pin.Password = pin ?? "";
            _noPin = noPin;
            if (noPin)
            {
                pinLabel.Visibility = Visibility.Collapsed;
                this.pin.Visibility = Visibility.Collapsed;
            }
        }

        public string CspName { get; private set; }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (csp.Text.Length == 0 || (!_noPin && pin.Password.Length == 0))
                return;
            CspName = csp.Text;
            _pin = _noPin ? "" : pin.Password;
            DialogResult = true;
        }

        /// <summary>The PIN the card container is used with (empty for a card without PIN).</summary>
        public string InitScContainer()
        {
            return _pin;
        }

        public void Dispose()
        {
            _pin = null;
        }
    }
}
