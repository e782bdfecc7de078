/*
 * Lets an enrolled, verified user pick one of the extra logon factors that BioFrame reports, or
 * none, and save that choice with an optional backup-password flag. The list box shows a fixed
 * "none" entry at index 0, followed by each factor's name, so selection index i maps to
 * _multifactorList[i - 1] everywhere in this class. Changing the selection or the backup checkbox
 * marks the page dirty through the dependency-property callbacks. OnActivated loads the list, and
 * ResetIndex selects the user's stored factor and clears the dirty flag. Apply runs from the Apply
 * button or when leaving a dirty page; for the two smart-card factors it first runs a
 * card-selection dialog, then saves through SetMultifactor inside a wait window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Diagnostics;
using QlClr;
using AxWMPLib;
using System.Globalization;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for Multifactor.xaml
    /// </summary>
    public partial class Multifactor : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Items for the list box: entry 0 is the "no extra factor" text and entry i is the name of
        /// _multifactorList[i - 1].
        /// </summary>
        public static DependencyProperty MultifactorListProperty =
            DependencyProperty.Register("MultifactorList", typeof(string[]), typeof(Multifactor), new PropertyMetadata(new string[0]));
        /// <summary>
        /// Two-way bound to the list box's SelectedIndex. Each change runs
        /// OnSelectedMultifactorPropertyChange, which refreshes the description and the backup
        /// flags and marks the page dirty.
        /// </summary>
        public static DependencyProperty SelectedMultifactorProperty =
            DependencyProperty.Register("SelectedMultifactor", typeof(int), typeof(Multifactor), new PropertyMetadata(0, OnSelectedMultifactorPropertyChange));
        /// <summary>
        /// Text shown under the list. It starts as the default description and is replaced by the
        /// chosen factor's Description.
        /// </summary>
        public static DependencyProperty SelectedMultifactorDescriptionProperty =
            DependencyProperty.Register("SelectedMultifactorDescription", typeof(string), typeof(Multifactor), new PropertyMetadata(InfraTools.GetString("MultiFactorDefaultDescription")));
        /// <summary>
        /// Drives the checkbox's IsEnabled. It is true only while the selected factor reports
        /// BackupAllowed.
        /// </summary>
        public static DependencyProperty SelectedMultifactorAllowBackupPwdProperty =
            DependencyProperty.Register("SelectedMultifactorAllowBackupPwd", typeof(bool), typeof(Multifactor), new PropertyMetadata(false));
        /// <summary>
        /// Two-way bound to the checkbox. Any change, including one made from code, marks the page
        /// dirty through its callback.
        /// </summary>
        public static DependencyProperty SelectedMultifactorUseBackupPwdProperty =
            DependencyProperty.Register("SelectedMultifactorUseBackupPwd", typeof(bool), typeof(Multifactor), new PropertyMetadata(false, OnSelectedMultifactorUseBackupPwdPropertyChange));

        /// <summary>
        /// Ids of the two smart-card factors. Apply compares the selected factor's Id with these to
        /// decide whether to run the card dialog, and passes the PIN on only for the no-PIN one.
        /// </summary>
        private const string CID_ScModulePin   = "CID_PassportSecurity::ScModulePin";
        private const string CID_ScModuleNoPin = "CID_PassportSecurity::ScModuleNoPin";

        private bool _isDirty = false;
        /// <summary>
        /// Factors in BioFrame order; positions matter because list index i refers to element i -
        /// 1. Filled by IsAvailable and reloaded by OnActivated.
        /// </summary>
        private List<QlClr.Multifactor> _multifactorList;
        private PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Null until IsAvailable first runs; afterwards it holds the cached answer.
        /// </summary>
        private bool? _isAvailable;

        public bool NeedsUserVerified()
        {
            return true;
        }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged, which keeps the
        /// Apply button's IsEnabled binding in step.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return _isDirty;
            }
            set
            {
                _isDirty = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsDirty"));
            }
        }
        public string[] MultifactorList
        {
            get { return (string[])GetValue(MultifactorListProperty); }
            set { SetValue(MultifactorListProperty, value); }
        }
        public int SelectedMultifactor
        {
            get { return (int)GetValue(SelectedMultifactorProperty); }
            set { SetValue(SelectedMultifactorProperty, value); }
        }
        public string SelectedMultifactorDescription
        {
            get { return (string)GetValue(SelectedMultifactorDescriptionProperty); }
            set { SetValue(SelectedMultifactorDescriptionProperty, value); }
        }
        public bool SelectedMultifactorAllowBackupPwd
        {
            get { return (bool)GetValue(SelectedMultifactorAllowBackupPwdProperty); }
            set { SetValue(SelectedMultifactorAllowBackupPwdProperty, value); }
        }
        public bool SelectedMultifactorUseBackupPwd
        {
            get { return (bool)GetValue(SelectedMultifactorUseBackupPwdProperty); }
            set { SetValue(SelectedMultifactorUseBackupPwdProperty, value); }
        }

        /// <summary>
        /// Index 0 restores the default description and clears both backup flags. Any other index i
        /// reads _multifactorList[i - 1]; for example, selecting index 2 shows the second factor's
        /// description. The page is marked dirty in both cases.
        /// </summary>
        private static void OnSelectedMultifactorPropertyChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Multifactor pp = (Multifactor)d;

            int ii = (int)e.NewValue;

            if (ii == 0)
            {
                pp.SelectedMultifactorDescription = InfraTools.GetString("MultiFactorDefaultDescription");
                pp.SelectedMultifactorAllowBackupPwd = false;
                pp.SelectedMultifactorUseBackupPwd = false;
            }
            else
            {
                pp.SelectedMultifactorDescription = pp._multifactorList[ii - 1].Description;
                pp.SelectedMultifactorAllowBackupPwd = pp._multifactorList[ii - 1].BackupAllowed;
                // Pre-ticks the checkbox whenever the factor allows a backup password and unticks
                // it otherwise.
                pp.SelectedMultifactorUseBackupPwd = pp.SelectedMultifactorAllowBackupPwd;
            }
            pp.IsDirty = true;
        }
        /// <summary>
        /// Ticking or unticking the checkbox is enough to make the page dirty.
        /// </summary>
        private static void OnSelectedMultifactorUseBackupPwdPropertyChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Multifactor pp = (Multifactor)d;
            pp.IsDirty = true;
        }

        public Multifactor()
        {
            InitializeComponent();

            bralazoLink.Click += (object sender, RoutedEventArgs e) => OnBralazoLink();
        }

        /// <summary>
        /// Opens the web page named by the UpgradeWebPage policy, or by its default, with the
        /// shell's default handler. It appends a lang query built from the infrastructure language
        /// id; CreateSpecificCulture turns a neutral name such as "fr" into a specific one such as
        /// "fr-FR".
        /// </summary>
        private void OnBralazoLink()
        {
            CultureInfo culture = new CultureInfo(UnmanagedUtils.InfraGetLangId());
            string urlStr = InfraTools.GetPolicy<string>(Constants.UpgradeWebPage, Constants.UpgradeWebPageDefault);
            Process.Start(new ProcessStartInfo(urlStr + string.Format("?lang={0}", CultureInfo.CreateSpecificCulture(culture.Name).Name)) { UseShellExecute = true });
        }

        /// <summary>
        /// This page has no sub-page links, so link numbers are ignored.
        /// </summary>
        public void LinkFired(byte number) { }

        /// <summary>
        /// Navigation guard. A move to BackupPassword is always allowed without a prompt: that page
        /// is marked dirty and given this page as ParentPage, so the unsaved choice here survives
        /// the detour. Otherwise, a dirty page asks Yes/No/Cancel. No discards the changes, Yes
        /// saves, and Cancel or closing the box keeps the user here.
        /// </summary>
        public bool IsChangePossible(ref object page)
        {
            DataSource ds = (DataSource)DataContext;

            if (page is BackupPassword)
            {
                BackupPassword nextPage = (BackupPassword)page;
                nextPage.IsDirty = true;
                nextPage.ParentPage = this;
                return true;
            }

            if (IsDirty)
            {
                switch (MessageBox.Show(Application.Current.MainWindow,
                       InfraTools.GetString("SavePageConirm"),
                       InfraTools.GetString("Caption"),
                       MessageBoxButton.YesNoCancel,
                       MessageBoxImage.Question))
                {
                    case MessageBoxResult.No:
                        IsDirty = false;
                        break;
                    case MessageBoxResult.Yes:
                        // A failed Apply leaves IsDirty true, so the return below blocks the page
                        // change.
                        IsDirty = !Apply();
                        break;
                    default:
                        return false;
                }
                return !IsDirty;
            }
            return true;
        }
        public string GetName()
        {
            return InfraTools.GetString("MultiFactor");
        }
        public string GetDescription()
        {
            return InfraTools.GetString("MultiFactorDesc");
        }
        /// <summary>
        /// Ten null entries, meaning no sub-page links.
        /// </summary>
        public Array GetLinks()
        {
            string[] links = new string[10];

            return links;
        }
        public BitmapSource GetIcon()
        {
            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri(Skin.GetSkinPath() + "/cimultif.png", UriKind.RelativeOrAbsolute);
            logo.EndInit();
            return logo;
        }
        public BitmapSource GetIcon2()
        {
            return null;
        }
        public PagePresenter GetPresenter()
        {
            PagePresenter presenter = new PagePresenter();
            presenter.ChildPage = this;
            return presenter;
        }
        public void Initialize(DataSource ds)
        {
            DataContext = ds;
        }
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                _propertyChanged += value;
            }
            remove
            {
                _propertyChanged -= value;
            }
        }
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_propertyChanged != null)
            {
                _propertyChanged(this, e);
            }
        }
        /// <summary>
        /// Measuring with unlimited space makes DesiredSize the control's natural size rather than
        /// one limited by its current container.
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
            return "Multifactor";
        }
        /// <summary>
        /// Sets the side links as "/name|Id/" entries separated by "\r", with an empty entry after
        /// the start page. The Applications entry appears only when that page will activate.
        /// Returning from BackupPassword keeps the current list and selection. Any other previous
        /// page reloads the factors and reselects from the user's stored settings.
        /// </summary>
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)DataContext;
            ds.Instructions = InfraTools.GetString("MultifactorInstr");
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r" +
                       "\r" +
                       "/" + ds.GetPage("Identity").GetName() + "|Identity/\r" +
                       "/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r" + "/" : "") +
                       ds.GetPage("Settings").GetName() + "|Settings/\r" +
                       "/" + ds.GetPage("Help").GetName() + "|Help/";

            if (lastPage == null || lastPage.GetId() != "BackupPassword")
            {
                _multifactorList = QlClr.BioFrame.GetBioFrame().AvailableMultiFactors;
                // One extra slot for the "none" entry; for example, three factors give four
                // entries.
                string[] collection = new string[_multifactorList.Count + 1];
                collection[0] = InfraTools.GetString("MultiFactorDefault");
                int i = 1;
                foreach (QlClr.Multifactor mf in _multifactorList)
                {
                    collection[i++] = mf.Name;
                }
                MultifactorList = collection;

                // Runs after MultifactorList is replaced, so the selected index refers to the new
                // items.
                ResetIndex(ds.IdentifiedUser);
            }
        }

        /// <summary>
        /// Selects the entry that matches the user's stored factor id. An empty id, or an id not in
        /// the current list, selects 0 and unticks backup. A match at position i selects i + 1, and
        /// the checkbox follows HasBackupPassword.
        /// </summary>
        private void ResetIndex(User user)
        {
            string mf = user.MultiFactor;
            if (mf.Length == 0)
            {
                SelectedMultifactor = 0;
                SelectedMultifactorUseBackupPwd = false;
            }
            else
            {
                bool mfFound = false;
                int i = 0;
                foreach (QlClr.Multifactor m in _multifactorList)
                {
                    if (m.Id == mf)
                    {
                        SelectedMultifactor = i + 1;
                        // Set after SelectedMultifactor because that property's callback
                        // overwrites the checkbox with the factor's BackupAllowed value.
                        SelectedMultifactorUseBackupPwd = user.HasBackupPassword;                        
                        mfFound = true;
                        break;
                    }
                    i++;
                }
                if (!mfFound)
                {
                    SelectedMultifactor = 0;
                    SelectedMultifactorUseBackupPwd = false;
                }
            }

            // The property callbacks above marked the page dirty; the loaded state matches what is
            // saved, so the flag is cleared.
            IsDirty = false;
        }

        /// <summary>
        /// Shown only for enrolled users.
        /// </summary>
        public virtual bool WillActivate()
        {
            DataSource ds = (DataSource)DataContext;
            return ds.IsUserEnrolled;
        }
        public virtual void CustomAction(string param)
        {}
        /// <summary>
        /// Computed on the first call only. It also fills _multifactorList as a side effect.
        /// </summary>
        public virtual bool IsAvailable()
        {
            if (!_isAvailable.HasValue)
            {
                _multifactorList = QlClr.BioFrame.GetBioFrame().AvailableMultiFactors;

                _isAvailable = _multifactorList.Count > 0;
            }
            return _isAvailable.Value;
        }

        /// <summary>
        /// Returns true once the choice is saved and false on any refusal, cancel or exception,
        /// leaving the caller to keep the page dirty. Backup use needs a selected factor,
        /// BackupAllowed and the ticked checkbox. An exception raised by the dialog or the save is
        /// shown to the user and turned into false.
        /// </summary>
        private bool Apply()
        {
            try
            {
                DataSource ds = (DataSource)DataContext;
                // An empty id stands for "no extra factor" and is what gets saved when index 0 is
                // selected.
                string multiFactorId = SelectedMultifactor > 0 ? _multifactorList[SelectedMultifactor - 1].Id : "";
                bool useBackupPassword = SelectedMultifactor > 0 && _multifactorList[SelectedMultifactor - 1].BackupAllowed && SelectedMultifactorUseBackupPwd;

                if (useBackupPassword)
                {
                    string tbxPassword = ds.IdentifiedUser.BackupPassword;
                    // Backup use is refused when the user has no stored backup password; nothing
                    // is saved.
                    if (tbxPassword == string.Empty)
                    {
                        MessageBox.Show(Application.Current.MainWindow,
                           InfraTools.GetString("NoBackupPassword"),
                           InfraTools.GetString("MultiFactor"),
                           MessageBoxButton.OK,
                           MessageBoxImage.Error);
                        return false;
                    }
                }

                string cspName = "";
                string pin = "";
                byte[] enteredHash = null, enteredSalt = null;

                if (SelectedMultifactor > 0 && (multiFactorId == CID_ScModulePin || multiFactorId == CID_ScModuleNoPin))
                {
                    // Reads the user's current CSP name, PIN, hash and salt so the dialog starts
                    // from the existing card setup.
                    ds.IdentifiedUser.GetCspData(ref cspName, ref pin, ref enteredHash, ref enteredSalt);

                    // The third argument is true only for the no-PIN smart-card factor.
                    SecurityCardSelect selectDlg = new SecurityCardSelect(ds.CurrentUserId.UserName,
                                                                          ds.CurrentUserId.DomainName,
                                                                          multiFactorId == CID_ScModuleNoPin,
                                                                          cspName,
                                                                          pin,
                                                                          enteredHash,
                                                                          enteredSalt);

                    selectDlg.Owner = Application.Current.MainWindow;
                    try
                    {
                        // Display the dialog box and read the response.
                        bool? userChoice = selectDlg.ShowDialog();
                        // Cancel or closing the dialog, which gives false or null, aborts without
                        // saving.
                        if (userChoice != true)
                        {
                            return false;
                        }
                        else
                        {
                            // InitScContainer runs under WaitWindow.WaitFor, and its return value
                            // replaces the PIN read earlier.
                            WaitWindow.WaitFor(delegate(object sender2, DoWorkEventArgs e2)
                            {
                                pin = selectDlg.InitScContainer();
                            }, null);
                            cspName = selectDlg.CspName;
                        }
                    }
                    finally
                    {
                        // Dispose of the dialog box.
                        selectDlg.Dispose();
                    }
                }

                // cspName stays empty for factors other than the smart-card ones. The PIN is
                // passed only for CID_ScModuleNoPin; every other factor gets an empty string.
                WaitWindow.WaitFor(delegate(object sender2, DoWorkEventArgs e2)
                {
                    ds.IdentifiedUser.SetMultifactor(multiFactorId, useBackupPassword, cspName, !(multiFactorId == CID_ScModuleNoPin) ? "" : pin);
                }, null);
            }
            catch (Exception e)
            {
                InfraTools.ShowError(Application.Current.MainWindow, e);
                return false;
            }

            // Runs only after a successful save, and only when the command reports that it can
            // execute.
            if (MainWindow.AutoExportUser.CanExecute(null))
            {
                MainWindow.AutoExportUser.Execute(null);
            }
            return true;
        }
        /// <summary>
        /// Leaves the page dirty when Apply fails, so the Apply button stays enabled.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            IsDirty = !Apply();
        }
        private void OnReset(object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)DataContext;
            ResetIndex(ds.IdentifiedUser);
        }
        /// <summary>
        /// On each visibility change, moves focus to the factor list.
        /// </summary>
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(_listBox);
        }
    }
}
