/*
 * Edits the Windows logon settings and the SSO options. OnActivated copies ds.Settings into
 * private fields, which are exposed as notifying properties that the XAML binds to by element
 * name. User changes mark the page dirty through the change handlers. Apply writes the fields
 * back, saves them and offers a restart when Save reports a change. Without a valid licence, the
 * TBX and POA flags are cleared on both the DataSource and its BioFrame, and the checkbox handlers
 * undo any attempt to turn them on. _isInitializing makes those handlers return early while values
 * are being loaded.
 */
namespace ControlCenter
{
    using ControlCenter.Infrastructure.StaticData;
    using ControlCenter.Infrastructure.Tools;
    using Microsoft.Win32;
    using onlyconnect;
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Interaction logic for Logon.xaml
    /// </summary>

    public partial class Logon : UserControl, IPage, INotifyPropertyChanged {
        /// <summary>
        /// _isInitializing stays true while InitializeComponent runs, so checkbox events raised
        /// during XAML load return early. They would otherwise cast a DataContext that Initialize
        /// has not yet assigned.
        /// </summary>
        public Logon() {
            _isInitializing = true;
            _isDirty = false;
            InitializeComponent();
            _isInitializing = false;
        }

        public bool NeedsUserVerified() {
            return true;
        }

        public void LinkFired(byte number) {
        }

        /// <summary>
        /// Decides whether navigation away may proceed; a clean page always allows it. On a dirty
        /// page, No discards the edits, Yes allows leaving only if Apply succeeded, and Cancel or
        /// any other result keeps the user here.
        /// </summary>
        public bool IsChangePossible(ref Object page) {
            if (_isDirty) {
                switch (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel)) {
                    case MessageBoxResult.No:
                        IsDirty = false;
                        return true;
                    case MessageBoxResult.Yes:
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

        public string GetName() {
            return InfraTools.GetString("Logon");
        }

        public string GetDescription() {
            return InfraTools.GetString("LogonDesc");
        }

        public System.Array GetLinks() {
            string[] s = new string[10];

            return s;
        }

        /// <summary>
        /// In simple view (SimpleView policy equal to 1) the page shows the general settings image;
        /// otherwise it shows the logon image.
        /// </summary>
        public BitmapSource GetIcon() {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
                image.UriSource = new Uri(Skin.GetSkinPath() + "/csetting.png", UriKind.RelativeOrAbsolute);
            else
                image.UriSource = new Uri(Skin.GetSkinPath() + "/cslogon.png", UriKind.RelativeOrAbsolute);
            image.EndInit();

            return image;
        }

        /// <summary>
        /// A second icon exists only in simple view; callers get null otherwise.
        /// </summary>
        public BitmapSource GetIcon2() {
            if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
                    image.UriSource = new Uri(Skin.GetSkinPath() + "/csettiga.png", UriKind.RelativeOrAbsolute);
                else
                    image.UriSource = new Uri(Skin.GetSkinPath() + "/cslogon.png", UriKind.RelativeOrAbsolute);
                image.EndInit();
                return image;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Unlike the Settings hub, this presenter is not tracked or released by the page.
        /// </summary>
        public PagePresenter GetPresenter() {
            return new PagePresenter()
            {
                ChildPage = this,
            };
        }

        public new event PropertyChangedEventHandler PropertyChanged;
		public new void OnPropertyChanged(PropertyChangedEventArgs e) {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
		}

        /// <summary>
        /// The DataContext set here is what every handler and the IsElevated getter later cast back
        /// to DataSource. Without a valid licence, each flag that is set is cleared on the BioFrame
        /// and on the DataSource together, so the two stay in step.
        /// </summary>
        public void Initialize(DataSource ds) {
            DataContext = ds;

            if (!ds.IsValidLicense) {
                // access not allowed, disable SSO options
                if (ds.IsTBXEnabled) {
                    ds.BioFrame.IsTBXEnabled = false;
                    ds.IsTBXEnabled = false;
                }
                if (ds.IsPOAEnabled) {
                    ds.BioFrame.IsPOAEnabled = false;
                    ds.IsPOAEnabled = false;
                }
            }
        }

        public virtual double GetMaxHeight() {
            this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return this.DesiredSize.Height;
        }

        public virtual double GetMaxWidth() {
            this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return this.DesiredSize.Width;
        }

        public virtual string GetId() {
            return "Logon";
        }

        /// <summary>
        /// Runs on each activation and reloads every field from ds.Settings, then clears IsDirty.
        /// As a result, edits left unsaved on an earlier visit do not survive a return to the page.
        /// The licence check from Initialize is repeated here, before the values are read.
        /// </summary>
        public virtual void OnActivated(IPage lastPage) {
            DataSource ds = (DataSource)DataContext;

            if (!ds.IsValidLicense) {
                // access not allowed, disable SSO options
                if (ds.IsTBXEnabled) {
                    ds.BioFrame.IsTBXEnabled = false;
                    ds.IsTBXEnabled = false;
                }
                if (ds.IsPOAEnabled) {
                    ds.BioFrame.IsPOAEnabled = false;
                    ds.IsPOAEnabled = false;
                }
            }



            ds.Instructions = String.Format(InfraTools.GetString("LogonInstr"), "HandsPage");
            // Each entry has the form "/name|id/" and entries are separated by "\r"; the lone "\r"
            // after the start entry adds an empty line. The Applications entry and its separator
            // appear only when that page's WillActivate is true; otherwise the Identity entry is
            // followed directly by the Settings entry.
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/" +
        "\r" +
        "\r/" + ds.GetPage("Identity").GetName() + "|Identity/" +
        "\r/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/" + "\r/" : "") + ds.GetPage("Settings").GetName() + "|Settings/" +
        "\r/" + ds.GetPage("Help").GetName() + "|Help/";

            // Assigning the field bypasses the logon-type setters, so the notifications are raised
            // by hand. IsElevated is refreshed too, because it reads the DataContext, which is now
            // set.
            _logonType = ds.Settings.LogonType;
            OnPropertyChanged(new PropertyChangedEventArgs("IsFingerLogon"));
            OnPropertyChanged(new PropertyChangedEventArgs("IsWindowsLogon"));
            OnPropertyChanged(new PropertyChangedEventArgs("IsFUSLogon"));
            OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
            // These setters notify but do not mark the page dirty.
            AllowsLogonBypass = ds.Settings.LogonBypass;
            PBASSOEnabled = ds.Settings.PBASSOEnabled;


            // While the flag is set, the Checked events raised through the bound TBX and POA
            // checkboxes return early, without dialogs or dirtiness. IsDirty is cleared afterwards
            // so that loading does not count as an edit.
            _isInitializing = true;
            IsTBXEnabled = ds.Settings.IsTBXEnabled;
            IsPOAEnabled = ds.Settings.IsPOAEnabled;
            _isInitializing = false;
            IsDirty = false;
        }

        public virtual Boolean WillActivate() {
            return true;
        }

        public virtual void CustomAction(String param) {
        }

        public virtual Boolean IsAvailable() {
            return true;
        }

        private void OnReplay(object sender, RoutedEventArgs e) {
            DataSource ds = DataContext as DataSource;
            ds.CurrentPage = ds.GetPage("LogonAnimation");
        }

        /// <summary>
        /// The XAML binds the apply button's IsEnabled to this property, so raising the
        /// notification enables or disables saving.
        /// </summary>
        public bool IsDirty {
            get { return _isDirty; }
            set {
                _isDirty = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsDirty"));
            }
        }

        /// <summary>
        /// The three logon-type properties share _logonType, so only one can read true at a time.
        /// Each setter notifies all three so that every bound radio button refreshes.
        /// </summary>
        public bool IsFingerLogon {
            get { return _logonType == SettingsStorage.TLogonType.FINGEPRINT; }
            set {
                _logonType = SettingsStorage.TLogonType.FINGEPRINT;
                OnPropertyChanged(new PropertyChangedEventArgs("IsFingerLogon"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsWindowsLogon"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsFUSLogon"));
            }
        }


        public bool IsFUSLogon {
            get { return _logonType == SettingsStorage.TLogonType.FUS; }
            set {
                _logonType = SettingsStorage.TLogonType.FUS;
                OnPropertyChanged(new PropertyChangedEventArgs("IsFingerLogon"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsWindowsLogon"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsFUSLogon"));
            }
        }

        public bool IsWindowsLogon {
            get { return _logonType == SettingsStorage.TLogonType.WINDOWS; }
            set {
                _logonType = SettingsStorage.TLogonType.WINDOWS;
                OnPropertyChanged(new PropertyChangedEventArgs("IsFingerLogon"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsWindowsLogon"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsFUSLogon"));
            }
        }

        /// <summary>
        /// This property does not mark the page dirty itself; dirtiness comes only from the event
        /// handlers.
        /// </summary>
        public bool AllowsLogonBypass {
            get { return _LogonBypass; }
            set {
                _LogonBypass = value;
                OnPropertyChanged(new PropertyChangedEventArgs("AllowsLogonBypass"));
            }
        }

        public bool PBASSOEnabled {
            get { return _PBASSOEnabled; }
            set {
                _PBASSOEnabled = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PBASSOEnabled"));
            }
        }

        /// <summary>
        /// This value is derived and has no setter. The TBX and POA setters raise its notification
        /// whenever either input changes.
        /// </summary>
        public bool IsSSOEnabled {
            get {
                return IsTBXEnabled || IsPOAEnabled;
            }
        }

        /// <summary>
        /// Apply copies _tbxEnabled into both ds.Settings and the DataSource.
        /// </summary>
        public bool IsTBXEnabled {
            get { return _tbxEnabled; }
            set {
                _tbxEnabled = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsTBXEnabled"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsSSOEnabled"));
            }
        }

        public bool IsPOAEnabled {
            get { return _poaEnabled; }
            set {
                _poaEnabled = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsPOAEnabled"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsSSOEnabled"));
            }
        }

        /// <summary>
        /// The details dialog is modal, and its dirty flag is OR-ed in. A dialog that reports no
        /// change therefore never clears an existing dirty state.
        /// </summary>
        private void OnDetails(object sender, RoutedEventArgs e) {
            LogonDetails ld = new LogonDetails();
            ld.Owner = Application.Current.MainWindow;
            ld.ShowDialog();
            IsDirty |= ld.IsDirty;
        }

        /// <summary>
        /// Without a licence the TBX flag is turned back off, and the previous IsDirty value is
        /// restored so that this revert does not enable saving. The NotAvailable dialog is then
        /// shown. With a licence, the change simply marks the page dirty.
        /// </summary>
        private void OnPbaChange(object sender, RoutedEventArgs e) {
            if (_isInitializing)
                return;

            DataSource ds = (DataSource)DataContext;
            if (!ds.IsValidLicense) {
                // access not allowed, disable SSO options
                var dirty = IsDirty;
                IsTBXEnabled = false;
                IsDirty = dirty;

                NotAvailable win = new NotAvailable(ds);
                win.Owner = Application.Current.MainWindow;
                win.ShowDialog();
            }
            else
                IsDirty = true;
        }

        /// <summary>
        /// Handles the same licence revert as OnPbaChange, but for POA. With a licence, the POA
        /// info dialog is shown unless either the DoNotShowPOAInfo policy or the per-user registry
        /// value of that name is nonzero. A missing registry key counts as not suppressed.
        /// </summary>
        private void OnPoaChange(object sender, RoutedEventArgs e) {
            if (_isInitializing)
                return;

            DataSource ds = (DataSource)DataContext;
            if (!ds.IsValidLicense) {
                // access not allowed, disable SSO options
                var dirty = IsDirty;
                IsPOAEnabled = false;
                IsDirty = dirty;

                NotAvailable win = new NotAvailable(ds);
                win.Owner = Application.Current.MainWindow;
                win.ShowDialog();
            }
            else {

                if (InfraTools.GetPolicy<int>("DoNotShowPOAInfo", 0) == 0) {
                    RegistryKey RKsettings = Registry.CurrentUser;
                    RKsettings = RKsettings.OpenSubKey(@"Software\Protector Suite QL\1.0\settings");
                    if (RKsettings == null || (int)RKsettings.GetValue("DoNotShowPOAInfo", 0) == 0) {

                        POAInfo win = new POAInfo();
                        win.ShowDialog();
                    }
                    if (RKsettings != null) RKsettings.Close();
                }
                IsDirty = true;
            }
        }

        /// <summary>
        /// This handler is wired to the POA checkbox's Unchecked event, so switching an option off
        /// skips the licence check.
        /// </summary>
        private void OnChange(object sender, RoutedEventArgs e) {
            IsDirty = true;
        }

        /// <summary>
        /// All five fields are copied to ds.Settings before Save, which returns whether anything
        /// changed. The DataSource flags are updated only after Save returns; if Save throws, they
        /// keep their old values and the method reports failure. The restart question appears only
        /// when Save reported a change.
        /// </summary>
        private Boolean Apply() {
            try {
                DataSource ds = (DataSource)DataContext;
                var s = ds.Settings;

                s.LogonType = _logonType;
                s.LogonBypass = _LogonBypass;
                s.PBASSOEnabled = _PBASSOEnabled;
                s.IsPOAEnabled = _poaEnabled;
                s.IsTBXEnabled = _tbxEnabled;

                var changed = s.Save();
                ds.IsTBXEnabled = _tbxEnabled;
                ds.IsPOAEnabled = _poaEnabled;

                if (changed) {
                    if (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SuccessReboot"), InfraTools.GetString("Caption"), MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                        UnmanagedUtils.DoExitWin(2);
                    }
                }
            }
            catch (Exception ex) {
                InfraTools.ShowError(Application.Current.MainWindow, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The page stays dirty when Apply fails, so the apply button remains enabled for a retry.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e) {
            IsDirty = !Apply();
            FocusHelper.Focus(Button_3);
        }


        private bool _PBASSOEnabled;

        private bool _tbxEnabled;

        private bool _poaEnabled;


        public bool IsVista {
            get { return VistaTools.IsVista(); }
        }

        /// <summary>
        /// True when the process is administrator or the settings report elevation. A null
        /// DataContext, such as before Initialize, or any exception yields false.
        /// </summary>
        public bool IsElevated {
            get {
                try {
                    DataSource ds = (DataSource)DataContext;
                    return InfraTools.IsAdministrator || (ds != null && ds.Settings.IsElevated);
                }
                catch (Exception) {
                    return false;
                }
            }
        }

        /// <summary>
        /// A failure while reading the policy is treated as the normal view.
        /// </summary>
        public bool IsSimple {
            get {
                try {
                    return InfraTools.GetPolicy<int>("SimpleView", 0) == 1;
                }
                catch (Exception) {
                    return false;
                }
            }
        }

        /// <summary>
        /// After Elevate the bound IsElevated value may differ, so its notification is raised
        /// again.
        /// </summary>
        private void OnEdit(object sender, RoutedEventArgs e) {
            DataSource ds = (DataSource)DataContext;

            ds.Elevate();
            OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
        }

        bool _isDirty;

        private SettingsStorage.TLogonType _logonType;
        private bool _LogonBypass;

        /// <summary>
        /// This flag is true during construction and during the TBX/POA load in OnActivated; the
        /// change handlers test it to ignore programmatic updates.
        /// </summary>
        private bool _isInitializing;


        /// <summary>
        /// Each time visibility flips, focus moves to Button_3, the same button OnApply focuses
        /// after saving.
        /// </summary>
        private void OnIsVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
            FocusHelper.Focus(Button_3);
        }
    }
}
