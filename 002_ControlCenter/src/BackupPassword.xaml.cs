/*
 * Lets the user enter and confirm a backup password. Apply checks the two entries: they must be
 * non-empty and equal, and a short password needs a Yes confirmation. It then stores the password
 * on the identified user, marks the data source as using it, refreshes the AccountOperations
 * links, runs the auto-export command when allowed, and clears the boxes. Key input and activation
 * from a parent page set a dirty flag. IsChangePossible uses that flag to ask whether to save,
 * discard or stay before the page is left. After a successful apply, OnApply returns to the parent
 * page, or goes back one page in simple view.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ControlCenter.Infrastructure.Tools;
using ControlCenter.CommonControls;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for BackupPassword.xaml
    /// </summary>
    public partial class BackupPassword : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// True while input is unsaved; IsChangePossible writes the field directly, so resetting it
        /// there raises no change notification.
        /// </summary>
        private bool _isDirty = false;
        public bool IsDirty { get { return _isDirty; } set { _isDirty = value; OnPropertyChanged(new PropertyChangedEventArgs("IsDirty")); } }
        public bool NeedsUserVerified() { return true; }

		/// <summary>
		/// Page to return to after a successful apply; it is set only from outside through
		/// ParentPage.
		/// </summary>
		private IPage _parent;


        public BackupPassword()
        {
            InitializeComponent();
        }

		public IPage ParentPage
		{
			set { _parent = value; }
		}

        /// <summary>
        /// Any key press in the boxes marks the page dirty, even one that leaves the text
        /// unchanged.
        /// </summary>
        private void OnChange(object sender, System.Windows.Input.KeyEventArgs e)
        {
            IsDirty = true;
        }
        private bool Apply()
        {
            DataSource ds = (DataSource)this.DataContext;
            // Checks run in order: empty, mismatch, then length. An empty or mismatched entry
            // fails at once, without a prompt.
            if (UserPassword.Password == String.Empty)
            {
                MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("PasswordEmpty"), InfraTools.GetString("Caption"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (UserPassword.Password != UserPassword2.Password)
            {
                MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("PasswordNoMatch"), InfraTools.GetString("Caption"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // Five characters triggers the warning and the password is kept only on Yes; six or
            // more passes without asking.
            if (UserPassword.Password.Length < 6)
            {
                if (MessageBoxResult.Yes != MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("PasswordShortWarn"), InfraTools.GetString("Caption"), MessageBoxButton.YesNo, MessageBoxImage.Error)) return false;
            }

            ds.IdentifiedUser.BackupPassword = UserPassword.Password;
            ds.IsUserUsingBackupPassword = true;

            // AccountOperations rebuilds its link names from the data source, so its list reflects
            // the new state; the cast assumes the page registered under that id is an
            // AccountOperations.
            if (ds.GetPage("AccountOperations") != null)
            {

                AccountOperations ao = (AccountOperations)ds.GetPage("AccountOperations");
                if (ao != null)
                {
                    ao.SetLinks();
                }
            }

			// Export runs only if the command reports it can execute; it runs after the password
			// has been stored.
			if (MainWindow.AutoExportUser.CanExecute(null)) MainWindow.AutoExportUser.Execute(null);
            // The boxes are cleared only on success; a failed check leaves the entries for
            // correction.
            UserPassword.Password = "";
            UserPassword2.Password = "";
            return true;
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)this.DataContext;

            // Dirty is the inverse of Apply's result, so a rejected or declined password keeps the
            // page dirty and blocks the navigation below.
            IsDirty = !Apply();


			// A parent page takes precedence over the simple-view back step; neither happens while
			// the page is still dirty.
			if (_parent != null && !IsDirty)
			{
				ds.CurrentPage = _parent;
			}
			else if (IsDirty == false && ds.SimpleView)
			{
				if (MainWindow.BackPageCmd.CanExecute(null)) MainWindow.BackPageCmd.Execute(null);
			}

            FocusHelper.Focus(applyButton);  //focus
        }

        public void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)this.DataContext;
            ds.Instructions = string.Empty;
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|" + "StartPage" + "/\r" +
                       "\r/" + ds.GetPage("Identity").GetName() + "|" + "Identity" + "/" +
                       "\r/" + ds.GetPage("Applications").GetName() + "|" + "Applications" + "/" +
                       "\r/" + ds.GetPage("Settings").GetName() + "|" + "Settings" + "/" +
                       "\r/" + ds.GetPage("Help").GetName() + "|" + "Help" + "/";

            // Each activation starts with empty boxes.
            this.UserPassword.Clear();
            this.UserPassword2.Clear();

			// When opened from a parent page, the page starts dirty, so leaving without applying
			// prompts the user.
			if (_parent != null)
				IsDirty = true;
			else
				IsDirty = false;
        }
        public bool IsChangePossible(ref object page)
        {
            if (_isDirty)
            {
                // No discards and allows the change, Yes allows it only if Apply succeeds, and
                // Cancel keeps the user on the page.
                switch (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.No:
                        _isDirty = false;
                        return true;
                    case MessageBoxResult.Yes:
                        _isDirty = !Apply();
                        return !_isDirty;
                    case MessageBoxResult.Cancel:
                        return false;
                }
                // Any other dialog result also blocks the change.
                return false;
            }
            return true;
        }
        #region IPage Members

        public bool WillActivate()
        {
            DataSource ds = (DataSource)this.DataContext;

            return true;
        }
        public string GetName()
        {
            DataSource ds = (DataSource)this.DataContext;
            return InfraTools.GetString("BackupPassword");
        }
        public string GetDescription()
        {
            DataSource ds = (DataSource)this.DataContext;
            return InfraTools.GetString("BackupPasswordDesc");
        }
        public Array GetLinks()
        {
            string[] links = new string[10];

            return links;
        }
        public BitmapSource GetIcon()
        {
			BitmapImage bi = new BitmapImage();
			bi.BeginInit();
			bi.UriSource = new Uri(Skin.GetSkinPath() + "/csstrins.png", UriKind.RelativeOrAbsolute);
			bi.EndInit();
			return bi;
        }
        public BitmapSource GetIcon2()
        { return null; }

        public void LinkFired(byte number)
        {
        }
        public PagePresenter GetPresenter()
        {
            return new PagePresenter() { ChildPage = this };
        }

        public void Initialize(DataSource ds)
        { this.DataContext = ds; }
        #endregion


        #region IPage Members


        public double GetMaxHeight()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return this.DesiredSize.Height;
        }

        public double GetMaxWidth()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return this.DesiredSize.Width;
        }

        public string GetId()
        {
            return "BackupPassword";
        }

        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        #endregion


        private void OnReveal(object sender, RoutedEventArgs e)
        {
            // Shows the reveal dialog modally over the main window and passes it the current data
            // source.
            new RevealPassword(this.DataContext as DataSource) { Owner = Application.Current.MainWindow }.ShowDialog();
        }




        #region IPage Members

        public virtual void CustomAction(string param)
        {
        }

        #endregion

        private void OnIsVisible(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(applyButton);
        }

        #region IPage Members


        public virtual bool IsAvailable()
        {
            return true;
        }

        #endregion
    }
}
