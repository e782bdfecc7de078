/*
 * Asks for a password. With confirm set it asks twice and accepts only two equal, non-empty entries; an optional prompt replaces the default text.
 */
using System.Windows;

namespace ControlCenter
{
    public partial class PasswordDlg : Window
    {
        /// <summary>
        /// Set once in the constructor, this decides whether OnOk checks for an empty password and
        /// a second, matching entry.
        /// </summary>
        private readonly bool _confirm;

        public PasswordDlg(bool confirm)
        {
            InitializeComponent();
            _confirm = confirm;
            // Without confirm the second field is hidden, and OnOk never reads it.
            if (!confirm)
            {
                confirmLabel.Visibility = Visibility.Collapsed;
                password2.Visibility = Visibility.Collapsed;
            }
            // Focus is set on Loaded because the password box cannot take keyboard focus before
            // the window is shown.
            Loaded += delegate { FocusHelper.Focus(password); };
        }

        /// <summary>
        /// This chains to the first constructor, so InitializeComponent has created the prompt
        /// element before its text is replaced.
        /// </summary>
        public PasswordDlg(bool confirm, string prompt) : this(confirm)
        {
            this.prompt.Text = prompt;
        }

        /// <summary>
        /// Read this after ShowDialog returns true. Without confirm, the password may be empty.
        /// </summary>
        public string Password
        {
            get { return password.Password; }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // An empty first entry reports PasswordEmpty; "abc" against "abd" reports
            // PasswordNoMatch. In both cases the dialog stays open.
            if (_confirm && (password.Password.Length == 0 || password.Password != password2.Password))
            {
                MessageBox.Show(this, InfraTools.GetString(password.Password.Length == 0 ? "PasswordEmpty" : "PasswordNoMatch"), InfraTools.GetString("Caption"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Setting DialogResult closes the window, and ShowDialog returns true.
            DialogResult = true;
        }
    }
}
