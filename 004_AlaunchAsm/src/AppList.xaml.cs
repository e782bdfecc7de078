/*
 * Lets the user edit the records one launcher entry opens, shown in a list box bound to
 * AppRecords. Six routed commands, bound in the launcher constructor, add a typed entry, a
 * start-menu pick or a predefined web login, delete the selection, or move it up or down. The
 * CanExecute handlers and the Show properties apply the same count cap and single-record rule, and
 * every list change raises PropertyChanged so the bindings read them again. The start-menu path
 * borrows the launcher's shared menu by swapping its Closed handler and a flag while the menu is
 * open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Globalization;
using System.ComponentModel;

using QlClr;
using ControlCenter;

namespace AlaunchAsm
{
    /// <summary>
    /// Interaction logic for AppList.xaml
    /// </summary>

    public partial class AppList : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Commands owned by this window type; each is bound only in the launcher constructor,
        /// along with its handlers.
        /// </summary>
        public static readonly ICommand OnAddPwbCmd = new RoutedCommand("OnAddPwb", typeof(AppList));
        public static readonly ICommand OnAddStmCmd = new RoutedCommand("OnAddStm", typeof(AppList));
        public static readonly ICommand OnAddManCmd = new RoutedCommand("OnAddMan", typeof(AppList));
        public static readonly ICommand OnDeleteCmd = new RoutedCommand("OnDelete", typeof(AppList));
        public static readonly ICommand OnMoveUpCmd = new RoutedCommand("OnMoveUp", typeof(AppList));
        public static readonly ICommand OnMoveDownCmd = new RoutedCommand("OnMoveDown", typeof(AppList));

        /// <summary>
        /// Gives the data source, the record cap, the web registration type and the shared
        /// start-menu state used by every add path.
        /// </summary>
        private AppLauncher _appLauncher; // Launcher chain for conveniency

        /// <summary>
        /// False disables every add path: ShowAddButton hides, the constructor skips the initial
        /// blank entry, and OnOk reports false.
        /// </summary>
        private bool _isFullFunction;
        public bool IsFullFunction
        { get
            { return _isFullFunction; }
         set
            { _isFullFunction = value;
                OnPropertyChanged("IsFullFunction"); }
        }

        /// <summary>
        /// Hidden in limited mode, once the record count reaches _maxAssignedApps, or when the only
        /// record is of a type other than Application, WebRegistration or WelcomePage; with a cap
        /// of 4 and 4 records, 4 &gt;= 4 hides it.
        /// </summary>
        public Visibility ShowAddButton
        {
            get
            {
                if (!IsFullFunction)
                    return Visibility.Hidden;

                if (appList.Items.Count >= _appLauncher._maxAssignedApps)
                    return Visibility.Hidden;

                // Hide the new apps button when a single application is currently assigned
                // and it is not an application, a web registration or a welcome page
                if (appList.Items.Count == 1 && ((appList.Items[0] as AppRecord).Type != ApplicationRecordType.Application &&
                                                 (appList.Items[0] as AppRecord).Type != ApplicationRecordType.WebRegistration &&
                                                 (appList.Items[0] as AppRecord).Type != ApplicationRecordType.WelcomePage) )
                    return Visibility.Hidden;

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Collapsed rather than hidden, so the predefined-web choice takes no layout space when
        /// the launcher has no web registration support.
        /// </summary>
        public Visibility ShowPwbDropDown
        {
            get
            {
                if (!_appLauncher.IsWebRegistration)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }
        public Visibility ShowStmDropDown
        {
            get
            {
                return Visibility.Visible;
            }
        }
        public Visibility ShowManDropDown
        {
            get
            {
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Reordering needs at least two records; with 0 or 1 record the buttons are hidden.
        /// </summary>
        public Visibility ShowMoveButtons
        {
            get
            {
                if (appList.Items.Count <= 1)
                    return Visibility.Hidden;
                return Visibility.Visible;
            }
        }

        private AppRecordsList _appRecords;
        /// <summary>
        /// The list box binds to this by ElementName because DataContext is the data source;
        /// raising PropertyChanged on set lets a replaced list reach the list box.
        /// </summary>
        public AppRecordsList AppRecords
        {
            set
            {
                _appRecords = value;
                OnPropertyChanged("AppRecords");
            }
            get
            { return _appRecords; }
        }

        /// <summary>
        /// Leaves _appLauncher unset and binds no commands; the upgrade link is always wired
        /// because IsFullFunction is forced to false.
        /// </summary>
        public AppList(ControlCenter.DataSource ds)
        {
            InitializeComponent();
            this.DataContext = ds;
            IsFullFunction = false;
            bralazoLink.Click += new RoutedEventHandler((object e, RoutedEventArgs o) => OnBralazoLink());

            InfraTools.PrepareForDragging(this);
        }

        /// <summary>
        /// The bAdding flag, when set, appends one blank Application record right away, unless the
        /// license check below turns adding off.
        /// </summary>
        public AppList(AppLauncher appLauncher, AppRecordsList records, bool bAdding)
        {
            InitializeComponent();
            _appLauncher = appLauncher;

            // DataContext serves the data source to the rest of the window, while AppRecords
            // reaches the list box through its ElementName binding.
            this.DataContext = _appLauncher._dataSource;
            AppRecords = records;

            InfraTools.PrepareForDragging(this);

            this.CommandBindings.Add(new CommandBinding(OnAddPwbCmd, OnAddPwb, CanAddPwb));
            this.CommandBindings.Add(new CommandBinding(OnAddStmCmd, OnAddStm, CanAddStm));
            this.CommandBindings.Add(new CommandBinding(OnAddManCmd, OnAddMan, CanAddMan));
            this.CommandBindings.Add(new CommandBinding(OnDeleteCmd, OnDelete, CanDelete));
            this.CommandBindings.Add(new CommandBinding(OnMoveUpCmd, OnMoveUp, CanMoveUp));
            this.CommandBindings.Add(new CommandBinding(OnMoveDownCmd, OnMoveDown, CanMoveDown));

            // Adding
            // Check license limitations for number of apps configured
            bool bIsFullFunction = true;
            // Only checked when adding in a non-full version; for example, if GetLimitationNumber
            // yields 1 and the user already has 1 application, 1 >= 1 turns adding off and wires
            // the upgrade link.
            if (bAdding && !_appLauncher._dataSource.IsFullVersion)
            {
                var biorunt = BioFrame.GetBioFrame();
                uint dwMaxApps = biorunt.GetLimitationNumber("AppLauncher", "MaxApps", 1);
                var apps = _appLauncher._dataSource.IdentifiedUser.Applications;
                if (apps.Count >= dwMaxApps)
                {
                    bIsFullFunction = false;
                    bralazoLink.Click += new RoutedEventHandler((object e, RoutedEventArgs o) => OnBralazoLink());
                }
            }
            IsFullFunction = bIsFullFunction;

            // Reads IsFullFunction after the check above, so a capped user gets no blank entry.
            if (bAdding && IsFullFunction)
                AddFileItem();
        }

        /// <summary>
        /// Builds the upgrade URL from a policy value, with a default, and appends the UI language
        /// as a specific culture name; CreateSpecificCulture turns a neutral culture such as "fr"
        /// into one with a region, such as "fr-FR".
        /// </summary>
        private void OnBralazoLink()
        {
            // Collect locale information
            // Getting culture from installer function in UI thread. Otherwise, an ArgumentException is thrown.
            CultureInfo mCurCulture = new CultureInfo(UnmanagedUtils.InfraGetLangId());
            string strURL = InfraTools.GetPolicy<string>(Constants.UpgradeWebPage, Constants.UpgradeWebPageDefault);
            System.Diagnostics.Process.Start(new ProcessStartInfo(strURL + string.Format("?lang={0}", CultureInfo.CreateSpecificCulture(
                mCurCulture.Name).Name)) { UseShellExecute = true });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region OnPropertyChanged
        /// <summary>
        /// Raised after each list change so the bound Show properties and command states are read
        /// again.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Add Buttons

        #region Add Predefined Web Button
        void OnAddPwb(object sender, RoutedEventArgs e)
        {
            AddReg();
        }

        void AddReg()
        {
            // The registration picker is owned by the main window and shown modally; only an
            // explicit false result abandons the add.
            WebRegList regList = new WebRegList(_appLauncher);
            regList.Owner = Application.Current.MainWindow;

            // Show the registration Dialog
            if (regList.ShowDialog() == false)
                return;

            AppRecord record = new AppRecord(_appLauncher);
            record.Type = ApplicationRecordType.WebRegistration;
            Object content = regList._selected._content; // reg object

            // The name and GUID are read by reflection from fields on the selected registration
            // object; the name is also copied into AppFile.
            record.AppTitle = _appLauncher._webRegistrationType.InvokeMember("mName", BindingFlags.GetField, null, content, new object[] { }) as string;
            record.AppParameters = _appLauncher._webRegistrationType.InvokeMember("mGuid", BindingFlags.GetField, null, content, new object[] { }) as string;
            record.AppFile = record.AppTitle;

            AppRecords.Add(record);

            // Selects and focuses the new last record; focusing its title field is queued at Input
            // priority, which runs after pending layout and render work, so the item's field
            // exists when it is focused.
            appList.SelectedIndex = appList.Items.Count - 1;
            appList.Focus();
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(() =>
            {
                (appList.SelectedItem as AppRecord).titleField.Focus();
            }));

            // Reevaluate
            OnPropertyChanged("CanAddRecord");
            OnPropertyChanged("ShowMoveButtons");
            OnPropertyChanged("ShowAddButton");
            OnPropertyChanged("ShowPwbDropDown");
        }

        /// <summary>
        /// Same rule as ShowAddButton minus the limited-mode test: a lone record of another type
        /// blocks adding, otherwise the count must stay below _maxAssignedApps.
        /// </summary>
        void CanAddPwb(object sender, CanExecuteRoutedEventArgs e)
        {
            // Don't show add button when entries with a type that doesn't allow more entries is the first
            if (appList.Items.Count == 1 && ((appList.Items[0] as AppRecord).Type != ApplicationRecordType.Application &&
                                              (appList.Items[0] as AppRecord).Type != ApplicationRecordType.WebRegistration &&
                                              (appList.Items[0] as AppRecord).Type != ApplicationRecordType.WelcomePage))
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = appList.Items.Count < _appLauncher._maxAssignedApps;

        }
        #endregion

        void OnAddStm(object sender, RoutedEventArgs e)
        {
            try
            {
                // If menu hasn't been built yet, build it
                if (_appLauncher._appsMenu.Items.Count == 0)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(() =>
                    {
                        _appLauncher.FillStartMenu(_appLauncher._appsMenu.Items, _appLauncher._menuPaths, true);
                    }));
                }
            }
            catch (IOException)
            {
                Console.WriteLine("Error building start menu selector");
                return;
            }

            // Replaces the launcher's Closed handler with this window's, so the next close adds a
            // record here; OnMenuClosed swaps them back.
            _appLauncher._appsMenu.Closed -= new RoutedEventHandler(_appLauncher.OnMenuClosed);
            _appLauncher._appsMenu.Closed += new RoutedEventHandler(OnMenuClosed);

            // Flag on the launcher marking that its menu is open for this window; OnMenuClosed
            // clears it.
            _appLauncher._menuInsideAppList = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(() =>
            {
                // Opens the menu 10 units right of and below this window's corner, and keeps it
                // open until a close is requested.
                _appLauncher._appsMenu.PlacementTarget = this;
                _appLauncher._appsMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                _appLauncher._appsMenu.HorizontalOffset = 10;
                _appLauncher._appsMenu.VerticalOffset = 10;
                _appLauncher._appsMenu.StaysOpen = true;

                _appLauncher._appsMenu.IsOpen = true;
            }));
        }
        void OnMenuClosed(object sender, RoutedEventArgs e)
        {
            // Only add a record when an application was picked from the menu
            if (_appLauncher._startMenuApplication.Length != 0)
            {
                AppRecord record = new AppRecord(_appLauncher);
                record.Type = ApplicationRecordType.Application;
                record.AppTitle = _appLauncher._startMenuTitle;
                record.AppFile = _appLauncher._startMenuApplication;
                _appLauncher._startMenuTitle = "";
                _appLauncher._startMenuApplication = "";

                AppRecords.Add(record);

                appList.SelectedIndex = appList.Items.Count - 1;
                appList.Focus();

                Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(() =>
                {
                    (appList.SelectedItem as AppRecord).titleField.Focus();
                }));

                // Reevaluate
                OnPropertyChanged("CanAddRecord");
                OnPropertyChanged("ShowMoveButtons");
                OnPropertyChanged("ShowAddButton");
                OnPropertyChanged("ShowPwbDropDown");
            }

            // Runs whether or not a program was picked, so the launcher always gets its own Closed
            // handler and flag back.
            _appLauncher._appsMenu.Closed -= new RoutedEventHandler(OnMenuClosed);
            _appLauncher._appsMenu.Closed += new RoutedEventHandler(_appLauncher.OnMenuClosed);

            _appLauncher._menuInsideAppList = false;
        }
        /// <summary>
        /// Same enablement rule as CanAddPwb.
        /// </summary>
        void CanAddStm(object sender, CanExecuteRoutedEventArgs e)
        {
            // Don't show add button when entries with a type that doesn't allow more entries is the first
            if (appList.Items.Count == 1 && ((appList.Items[0] as AppRecord).Type != ApplicationRecordType.Application &&
                                              (appList.Items[0] as AppRecord).Type != ApplicationRecordType.WebRegistration &&
                                              (appList.Items[0] as AppRecord).Type != ApplicationRecordType.WelcomePage))
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = appList.Items.Count < _appLauncher._maxAssignedApps;
        }

        /// <summary>
        /// Appends a blank Application record for the user to type in, then focuses its title field
        /// the same deferred way as AddReg.
        /// </summary>
        private void AddFileItem()
        {
            AppRecord record = new AppRecord(_appLauncher);
            record.Type = ApplicationRecordType.Application;
            AppRecords.Add(record);

            appList.SelectedIndex = appList.Items.Count - 1;
            appList.Focus();
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(() =>
            {
                (appList.SelectedItem as AppRecord).titleField.Focus();

            }));

            // Reevaluate
            OnPropertyChanged("CanAddRecord");
            OnPropertyChanged("ShowMoveButtons");
            OnPropertyChanged("ShowAddButton");
            OnPropertyChanged("ShowPwbDropDown");
        }

        void OnAddMan(object sender, RoutedEventArgs e)
        {
            AddFileItem();
        }
        /// <summary>
        /// Same enablement rule as CanAddPwb.
        /// </summary>
        void CanAddMan(object sender, CanExecuteRoutedEventArgs e)
        {
            // Don't show add button when entries with a type that doesn't allow more entries is the first
            if (appList.Items.Count == 1 && ((appList.Items[0] as AppRecord).Type != ApplicationRecordType.Application &&
                                              (appList.Items[0] as AppRecord).Type != ApplicationRecordType.WebRegistration &&
                                              (appList.Items[0] as AppRecord).Type != ApplicationRecordType.WelcomePage))
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = appList.Items.Count < _appLauncher._maxAssignedApps;
        }

        #endregion

        /// <summary>
        /// Deletes the selected record after a Yes/No confirmation; No returns focus to the list.
        /// </summary>
        void OnDelete(object sender, RoutedEventArgs e)
        {
            MessageBoxResult dr = MessageBox.Show(this, InfraTools.GetString("DeleteApplication"),
                InfraTools.GetString("Caption"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (dr == MessageBoxResult.Yes)
            {
                Thread.Sleep(100);

                // Removes by the list box's selected index, which matches the position in
                // AppRecords because the list box shows that collection in order.
                AppRecords.RemoveAt(appList.SelectedIndex);

                // Reevaluate
                OnPropertyChanged("CanAddRecord");
                OnPropertyChanged("ShowMoveButtons");
                OnPropertyChanged("ShowAddButton");
                OnPropertyChanged("ShowPwbDropDown");

                // Emptying the list ends the dialog with a true result, as a confirmed change.
                if (appList.Items.Count == 0)
                {
                    this.DialogResult = true;
                    Close();
                }
            }
            else
            {
                appList.Focus();
            }
        }

        void CanDelete(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (appList.SelectedIndex >= 0);
        }

        void OnMoveUp(object sender, RoutedEventArgs e)
        {
            // Swaps the selection with its neighbour; CanMoveUp keeps the target index at 0 or
            // above.
            AppRecords.Move(appList.SelectedIndex, appList.SelectedIndex - 1);
        }
        void CanMoveUp(object sender, CanExecuteRoutedEventArgs e)
        {
            // For example, with the first record selected, index 0 fails the test and Move Up is
            // disabled.
            e.CanExecute = (appList.SelectedIndex > 0);
        }
        void OnMoveDown(object sender, RoutedEventArgs e)
        {
            AppRecords.Move(appList.SelectedIndex, appList.SelectedIndex + 1);
        }
        void CanMoveDown(object sender, CanExecuteRoutedEventArgs e)
        {
            // With 3 records and the last one selected, 2 < 2 is false, so Move Down is disabled;
            // with none selected (-1) it is disabled too.
            e.CanExecute = (appList.SelectedIndex >= 0 && appList.SelectedIndex < (appList.Items.Count - 1));
        }

        void OnOk(object sender, RoutedEventArgs e)
        {
            // In limited mode OK reports false, the same as Cancel.
            this.DialogResult = IsFullFunction;
            Close();
        }

        void OnCancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        /// <summary>
        /// Refreshes the bindings once the window is loaded; a single record is preselected and
        /// focused so it can be edited or deleted at once.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Reevaluate
            OnPropertyChanged("CanAddRecord");
            OnPropertyChanged("ShowAddButton");
            OnPropertyChanged("ShowPwbDropDown");

            if (appList.Items.Count == 1)
            {
                // focus on first item
                appList.SelectedIndex = 0;
                appList.Focus();
            }
        }

        /// <summary>
        /// The OK button gets focus whenever visibility changes.
        /// </summary>
        void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(okButton);
        }
    }
}
