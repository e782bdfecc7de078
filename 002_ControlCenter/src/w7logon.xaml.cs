/*
 * Shows and edits the Windows logon options: password sync, password bypass, two pre-boot options
 * and single sign-on. The page keeps a working copy in private fields, fills it from
 * DataSource.Settings in OnRefresh, and writes it back only in Apply. The property setters depend
 * on each other, so sync or bypass always stays on and sign-on is cleared when its needs lapse.
 * The checkbox handlers set IsDirty, which enables Apply and makes IsChangePossible ask before the
 * user leaves. Without a valid license, the pre-boot options are switched off on load and rejected
 * when the user turns them on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using ControlCenter.Infrastructure.Tools;
using ControlCenter.Controls;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Security.Principal;
using static ControlCenter.SettingsStorage;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for W7Logon.xaml
    /// </summary>
    public partial class W7Logon : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Unsaved-edit flag; CanApply and IsChangePossible both read it.
        /// </summary>
        bool _dirty = false;
        /// <summary>
        /// Working copy of the settings; ds.Settings is changed only when Apply runs.
        /// </summary>
        bool _passwordSyncEnabled = false;
        bool _bypassEnabled = false;
        bool _tbxEnabled = false;
        bool _poaEnabled = false;
        bool _ssoEnabled = false;

        /// <summary>
        /// Static so the XAML can bind the buttons through x:Static; RegisterCommands attaches the
        /// handlers.
        /// </summary>
        public static readonly ICommand EditCmd = new RoutedCommand("Edit", typeof(W7Logon));
        public static readonly ICommand ApplyCmd = new RoutedCommand("Apply", typeof(W7Logon));
        public static readonly ICommand RefreshCmd = new RoutedCommand("Refresh", typeof(W7Logon));

        //Use to determin initializing the controls, due to don't get the wrong license message 
        private bool _isInitializing = false;

        public bool NeedsUserVerified()
        {
            return true;
        }
        
        public W7Logon()
        {
            // The flag covers tree construction so that OnPoaChange and OnPbaChange return early
            // if a checkbox fires before Initialize has set DataContext, which their license check
            // reads.
            _isInitializing = true;
            InitializeComponent();
            RegisterCommands();
            _isInitializing = false;
        }

        /// <summary>
        /// Starting with an empty delegate lets OnPropertyChanged raise the event without a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public void OnPropertyChanged(string name)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #region IPage implementation

        public void LinkFired(byte number)
        {
        }

        /// <summary>
        /// Returns whether the user may leave the page. No discards the edits, and the next
        /// OnActivated reloads them through OnRefresh. Yes saves the edits, and leaving is allowed
        /// only if the save worked. Cancel, or closing the box, keeps the user on the page.
        /// </summary>
        public bool IsChangePossible(ref object page)
        {
            if (IsDirty)
            {
                switch (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel))
                {
                case MessageBoxResult.No:
                    IsDirty = false;
                    return true;
                case MessageBoxResult.Yes:
                    // Apply returns false only after it has shown an error, so the page stays
                    // dirty and the user stays on it.
                    IsDirty = !Apply();
                    return !IsDirty;
                case MessageBoxResult.Cancel:
                    return false;
                default:
                    return false;
                }
            }
            return true;
        }

        public string GetName()
        {
            return InfraTools.GetString("Logon");
        }

        public string  GetDescription()
        {
            return InfraTools.GetString("LogonDesc");
        }

        public Array GetLinks()
        {
            String[] sa = new String[10];
            return sa;
        }

        /// <summary>
        /// A SimpleView policy value of 1 picks the settings icon; any other value picks the logon
        /// icon.
        /// </summary>
        public BitmapSource GetIcon()
        {
            BitmapImage b = new BitmapImage();
            b.BeginInit();

            // Simple view uses the settings icon
            if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
                b.UriSource = new Uri(Skin.GetSkinPath() + "/csetting.png", UriKind.RelativeOrAbsolute);
            else
                b.UriSource = new Uri(Skin.GetSkinPath() + "/cslogon.png", UriKind.RelativeOrAbsolute);

            b.EndInit();

            return b;
        }

        /// <summary>
        /// A second icon exists only in simple view; otherwise this returns null.
        /// </summary>
        public BitmapSource GetIcon2()
        {
            if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
            {
                BitmapImage b = new BitmapImage();
                b.BeginInit();

                // Simple view uses the settings icon
                if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
                    b.UriSource = new Uri(Skin.GetSkinPath() + "/csettiga.png", UriKind.RelativeOrAbsolute);
                else
                    b.UriSource = new Uri(Skin.GetSkinPath() + "/cslogon.png", UriKind.RelativeOrAbsolute);

                b.EndInit();

                return b;
            }
            else
            {
                return null;
            }
        }

        public PagePresenter GetPresenter()
        {
            return new PagePresenter() { ChildPage = this };
        }

        /// <summary>
        /// DataContext must be set first, because every other member reads the DataSource from it.
        /// Without a valid license, each pre-boot option is cleared in both ds.BioFrame and ds.
        /// IsDomainUser is raised because its getter depends on DataContext.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            DataContext = ds;

            if (!ds.IsValidLicense)
            {
                if (ds.IsTBXEnabled)
                {
                    ds.BioFrame.IsTBXEnabled = false;
                    ds.IsTBXEnabled = false;
                }

                if (ds.IsPOAEnabled)
                {
                    ds.BioFrame.IsPOAEnabled = false;
                    ds.IsPOAEnabled = false;
                }
            }

            OnPropertyChanged("IsDomainUser");
        }

        /// <summary>
        /// Measuring against an infinite size yields the content's natural size, unconstrained by
        /// the window.
        /// </summary>
        public virtual double GetMaxHeight()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Height;
        }

        public virtual double GetMaxWidth()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Width;
        }

        public virtual string GetId()
        {
            return "W7Logon";
        }

        /// <summary>
        /// Runs on every visit: it clears the dirty flag, repeats the license enforcement done in
        /// Initialize, and rebuilds the side links. Each link has the form "/name|PageId/", and
        /// links are separated by \r. The Applications link is added only when that page will
        /// activate.
        /// </summary>
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)DataContext;
            IsDirty = false;
            if (!ds.IsValidLicense)
            {
                if (ds.IsTBXEnabled)
                {
                    ds.BioFrame.IsTBXEnabled = false;
                    ds.IsTBXEnabled = false;
                }

                if (ds.IsPOAEnabled)
                {
                    ds.BioFrame.IsPOAEnabled = false;
                    ds.IsPOAEnabled = false;
                }
            }

            ds.Instructions = string.Format(InfraTools.GetString("LogonInstr"), "HandsPage");
            ds.Links =
                "/" + ds.GetPage("StartPage").GetName() + "|StartPage/";
            ds.Links +=
                "\r\r/" + ds.GetPage("Identity").GetName() + "|Identity/" +
                "\r/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/" + "\r/" : "") +
                ds.GetPage("Settings").GetName() + "|Settings/" +
                "\r/" + ds.GetPage("Help").GetName() + "|Help/";

            // Reloading the settings changes the bound checkboxes, whose Checked and Unchecked
            // events call OnChange. IsDirty is therefore cleared again after the reload.
            OnRefresh(this, null);
            IsDirty = false;

            // When the user can elevate and the warning control reports logon available, focus
            // goes to Edit; otherwise it goes to the first option.
            if (ds.IsElevationPossible && w7Warning.IsW7LogonAvailable)
                FocusHelper.Focus(btnEdit);
            else
                FocusHelper.Focus(chbSync);
        }

        public virtual bool WillActivate()
        {
            return true;
        }

        public virtual void CustomAction(string param)
        {
        }

        /// <summary>
        /// The page is offered only when Win7Tools.IsWinBio() is true.
        /// </summary>
        public virtual bool IsAvailable()
        {
            return Win7Tools.IsWinBio();
        }
            
        #endregion

        private void OnReplay(object sender, RoutedEventArgs e)
        {
            DataSource ds = DataContext as DataSource;
            // this is the only way to launch logon animation page.
            ds.CurrentPage = ds.GetPage("LogonAnimation");
        }

        #region commands

        private void RegisterCommands()
        {
            CommandBindings.Add(new CommandBinding(EditCmd, OnEdit));
            CommandBindings.Add(new CommandBinding(ApplyCmd, OnApply, CanApply));
            CommandBindings.Add(new CommandBinding(RefreshCmd, OnRefresh));

            // F5 and Ctrl+R both run the same refresh.
            InputBindings.Add(new InputBinding(RefreshCmd, new KeyGesture(Key.F5)));
            InputBindings.Add(new InputBinding(RefreshCmd, new KeyGesture(Key.R, ModifierKeys.Control)));
        }

        /// <summary>
        /// After ds.Elevate, IsElevated is raised so that bound controls read the new state, and
        /// focus moves to the first option.
        /// </summary>
        private void OnEdit(object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)DataContext;
            ds.Elevate();

            OnPropertyChanged("IsElevated");

            FocusHelper.Focus(chbSync);
        }

        /// <summary>
        /// IsDirty stays true on failure, so Apply remains enabled and the user can retry.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            IsDirty = !Apply();
            FocusHelper.Focus(applyButton);
        }

        /// <summary>
        /// The Apply button is enabled exactly while the page is dirty.
        /// </summary>
        private void CanApply(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = IsDirty;
        }

        /// <summary>
        /// The order matters because the setters cascade. For example, if the stored logon type is
        /// PASSWORD and bypass is false, sync is set false, which forces bypass true. Setting
        /// bypass false then forces sync true, so both end up on.
        /// </summary>
        private void OnRefresh(object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)DataContext;

            IsPasswordSyncEnabled = ds.Settings.LogonType == TLogonType.FINGEPRINT;
            IsBypassEnabled = ds.Settings.LogonBypass;
            // The flag suppresses the license check and the info dialog in OnPoaChange while
            // stored values are loaded.
            _isInitializing = true;
            IsTBXEnabled = ds.Settings.IsTBXEnabled;
            IsPOAEnabled = ds.Settings.IsPOAEnabled;
            _isInitializing = false;
            // Sign-on is set last so that the earlier setters, which can clear it, don't override
            // the stored value.
            IsSSOEnabled = ds.Settings.PBASSOEnabled;

            OnPropertyChanged("IsElevated");
            OnPropertyChanged("IsDomainUser");

            w7Warning.Refresh();
        }

        public bool IsDirty
        {
            get { return _dirty;}
            set
            {
                _dirty = value;
                OnPropertyChanged("IsDirty");
            }
        }
        #endregion

        /// <summary>
        /// True when the process runs as administrator or the settings report elevation. Any
        /// exception, such as a DataContext that isn't a DataSource, yields false.
        /// </summary>
        public bool IsElevated
        {
            get
            {
                try
                {
                    DataSource ds = (DataSource)DataContext;
                    return InfraTools.IsAdministrator || (ds != null && ds.Settings.IsElevated);
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Turning sync off forces bypass on, so at least one logon method remains, and it clears
        /// sign-on, which needs sync. The derived properties are raised because they read this
        /// value.
        /// </summary>
        public bool IsPasswordSyncEnabled
        {
            get { return _passwordSyncEnabled; }
            set 
            {
                _passwordSyncEnabled = value;

                if (!value) 
                {
                    if(!IsBypassEnabled)
                        IsBypassEnabled = true; //At least switch one on!
                    
                    if (IsSSOEnabled)
                        IsSSOEnabled = false;
                }

                OnPropertyChanged("IsPasswordSyncEnabled");
                OnPropertyChanged("IsBralazoProviderRequired");
                OnPropertyChanged("IsSSOPossible");
            }
        }

        /// <summary>
        /// Turning bypass off while sync is off forces sync on. That call passes true, so the sync
        /// setter doesn't cascade back, and the recursion ends.
        /// </summary>
        public bool IsBypassEnabled
        {
            get { return _bypassEnabled; }
            set 
            { 
                _bypassEnabled = value;

                if (!value && !IsPasswordSyncEnabled)
                    IsPasswordSyncEnabled = true;

                OnPropertyChanged("IsBypassEnabled");
                OnPropertyChanged("IsBralazoProviderRequired");
            }
        }

        /// <summary>
        /// Sign-on needs at least one pre-boot option, so clearing this while POA is also off
        /// clears sign-on. Both pre-boot properties are raised together.
        /// </summary>
        public bool IsTBXEnabled
        {
            get { return _tbxEnabled; }
            set 
            {
                _tbxEnabled = value;

                if (!value && !IsPOAEnabled)
                {
                    if (IsSSOEnabled)
                        IsSSOEnabled = false;
                }

                OnPropertyChanged("IsTBXEnabled");
                OnPropertyChanged("IsPOAEnabled");
                OnPropertyChanged("IsSSOPossible");
            }
        }

        /// <summary>
        /// Mirrors IsTBXEnabled: clearing this while TBX is also off clears sign-on.
        /// </summary>
        public bool IsPOAEnabled
        {
            get { return _poaEnabled; }
            set 
            {
                _poaEnabled = value;

                if(!value && !IsTBXEnabled)
                {
                    if(IsSSOEnabled)
                        IsSSOEnabled = false;
                }

                OnPropertyChanged("IsTBXEnabled");
                OnPropertyChanged("IsPOAEnabled");
                OnPropertyChanged("IsSSOPossible");
            }
        }

        /// <summary>
        /// True only when the SimpleView policy equals 1; a failed policy read gives false.
        /// </summary>
        public bool IsSimple
        {
            get 
            {
                try
                {
                    return InfraTools.GetPolicy<int>("SimpleView", 0) == 1;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Turning sign-on on forces sync on, because sign-on is valid only with sync.
        /// </summary>
        public bool IsSSOEnabled
        {
            get { return _ssoEnabled; }
            set
            {
                _ssoEnabled = value;

                if (value && !IsPasswordSyncEnabled)
                    IsPasswordSyncEnabled = true;

                OnPropertyChanged("IsSSOEnabled");
                OnPropertyChanged("IsBralazoProviderRequired");
            }
        }

        /// <summary>
        /// A local account's domain equals the machine name. The two are compared in upper case, so
        /// domain "PC01" on machine "pc01" gives false. The current user from DataSource is
        /// preferred; the process user's domain is the fallback.
        /// </summary>
        public bool IsDomainUser
        {
            get 
            {
                string domain;
                DataSource ds = (DataSource)DataContext;
                if (ds != null && ds.CurrentUserId != null)
                    domain = ds.CurrentUserId.DomainName;
                else
                    domain = System.Environment.UserDomainName;

                return domain.ToUpper() != System.Environment.MachineName.ToUpper();
            }
        }

        /// <summary>
        /// Because the setters keep sync or bypass on, this is false only when bypass is on and
        /// both sync and sign-on are off. Apply maps true to FINGEPRINT and false to PASSWORD.
        /// </summary>
        public bool IsBralazoProviderRequired
        {
            get
            {
                return (IsPasswordSyncEnabled || IsSSOEnabled) || !IsBypassEnabled;
            }
        }

        /// <summary>
        /// Sign-on can be offered only with sync on plus at least one pre-boot option.
        /// </summary>
        public bool IsSSOPossible
        {
            get
            {
                return IsPasswordSyncEnabled && (IsTBXEnabled || IsPOAEnabled);
            }
        }

        /// <summary>
        /// Without a valid license the option is switched back off. The earlier dirty flag is then
        /// restored so the forced revert doesn't count as an edit, and the NotAvailable dialog
        /// explains why.
        /// </summary>
        private void OnPbaChange(object sender, RoutedEventArgs e)
        {
            //licenser
            //In the case, the forbise of invoke of the events when initailize controls. 
            if (_isInitializing)
                return;

            DataSource ds = (DataSource)DataContext;
            if (!ds.IsValidLicense)
            {
                bool isDirty = IsDirty;
                IsTBXEnabled = false;
                IsDirty = isDirty;
                new NotAvailable(ds) { Owner = Application.Current.MainWindow }.ShowDialog();
            }
            else
                IsDirty = true;
        }

        /// <summary>
        /// In the XAML this is wired only to checking the box; unchecking goes to OnChange. Without
        /// a valid license it reverts just as OnPbaChange does.
        /// </summary>
        private void OnPoaChange(object sender, RoutedEventArgs e)
        {
            //licenser
            //In the case, the forbise of invoke of the events when initailize controls. 
            if (_isInitializing)
                return;

            DataSource ds = (DataSource)DataContext;
            if (!ds.IsValidLicense)
            {
                bool isDirty = IsDirty;
                IsPOAEnabled = false;
                IsDirty = isDirty;
                new NotAvailable(ds) { Owner = Application.Current.MainWindow }.ShowDialog();
            }
            else
            {
                //Promt the messagebox only no one has choosed the opposite option.
                if (InfraTools.GetPolicy<int>("DoNotShowPOAInfo", 0) == 0)            
                {
                    var key = Registry.CurrentUser;
                    // OpenSubKey opens the key read-only and returns null when it doesn't exist.
                    key = key.OpenSubKey(@"Software\Protector Suite QL\1.0\settings");
                    if (key == null || (int)key.GetValue("DoNotShowPOAInfo", 0) == 0)
                    {
                        POAInfo pi = new POAInfo();
                        pi.ShowDialog();
                    }
                    if (key != null) key.Close();
                }

                IsDirty = true;
            }

        }

        /// <summary>
        /// Handler for plain option changes; any toggle marks the page dirty.
        /// </summary>
        private void OnChange(object sender, RoutedEventArgs e)
        {
            IsDirty = true;
        }

        /// <summary>
        /// Each show or hide moves focus to the Apply button.
        /// </summary>
        private void OnIsVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(applyButton);
        }

        /// <summary>
        /// Copies the working copy into ds.Settings and saves it. The reboot question is asked only
        /// when Save reports success, and Yes restarts Windows through DoExitWin. Only a thrown
        /// exception, which is shown to the user, makes this return false; a Save that returns
        /// false still leads to true.
        /// </summary>
        private bool Apply()
        {
            try
            {
                DataSource ds = (DataSource)DataContext;

                SettingsStorage.IStorage s = ds.Settings;
                s.LogonType = IsBralazoProviderRequired ? TLogonType.FINGEPRINT : TLogonType.PASSWORD;
                s.LogonBypass = IsBypassEnabled;
                s.IsPOAEnabled = IsPOAEnabled;
                s.IsTBXEnabled = IsTBXEnabled;
                s.PBASSOEnabled = IsSSOEnabled;
                if (s.Save())
                {
                    if (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SuccessReboot"), InfraTools.GetString("Caption"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        UnmanagedUtils.DoExitWin((int)UnmanagedUtils.ExitWindows.EWX_REBOOT);
                    }
                }
            }
            catch (Exception e)
            {
                InfraTools.ShowError(Application.Current.MainWindow, e);
                return false;
            }

            return true;
        }
    }
}
