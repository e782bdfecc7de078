using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.DirectoryServices;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using QlClr;
using QlTools;
using ControlCenter.Infrastructure.Tools;
using ControlCenter.Resources.Components;
using onlyconnect;
using AddNextPageLib;

///////////////////////////////////////////////////////////////////////////////
// ControlCenter.DataSource
// Contains all properties and methods available for binding
///////////////////////////////////////////////////////////////////////////////

namespace ControlCenter
{
    public class DataSource : INotifyPropertyChanged
    {
        /// <summary>Values of IsUpdateAvailable; CheckMissingItems shows the update link for Available and AlreadyDownloaded.</summary>
        public static class UpdateStatus
        {
            public const int Available = 0;
            public const int NotAvailable = 1;
            public const int AlreadyDownloaded = 4;
        }

        private bool _queryingBackPage = false;

        private Hashtable _initializedPages;
        private PageCache _pageCache;
        private Size _viewSize;
        private string _instruction;
        private string _missingItems;
        private string _links;
        private ObservableCollection<UIElement> _presenters;
        private ObservableCollection<IPage> _siblings;
        private bool _forceEnrollment;
        private bool _isUserPrepared;
        private User _identifiedUser;
        private bool _wizard;
        private UserId _currentUserId;
        private SecureString _windowsPassword;
        private bool _singlePage;
        private bool _isAutomaticUpdateCheckMode;
        private bool _isPreloadMode;
        private ObservableCollection<IPage> _pages;
        private IPage _currentPage;
        private IPage _lastPage;
        private List<IPage> _navigator;
        private BioFrame _bioframe;
        private SettingsStorage _settings;
        private string _processName;
        private double _maxHeight;
        private double _maxWidth;

        // true if some page has logic differences between forward or backward
        // transitions it shows this property to the underlying control.
        public bool QueryingBackPage
        {
            get { return _queryingBackPage; }
            set { _queryingBackPage = value; }
        }

        public void CanBackPage(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                QueryingBackPage = true;
                bool b = (LastPage != null && LastPage.WillActivate());
                QueryingBackPage = false;

                if (LastPage != null && (NavigatorList.Count > 0 || CurrentPage != LastPage) && b)
                {
                    // When executing the command, the command must know
                    // if it can execute, so this event requests the command 
                    // to do that...
                    e.CanExecute = true;
                }
            }
            catch (Exception)
            { QueryingBackPage = false; }
        }

        public void OnBackPage(object sender, ExecutedRoutedEventArgs e)
        {
            // Activate the previous page
            if (NavigatorList.Count > 0)
                CurrentPage = NavigatorList[NavigatorList.Count - 1];
            else
                CurrentPage = LastPage;
        }

        public void CanSwitchPage(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // get next page name from command arguments. 
                string name = e.Parameter as string;

                IPage page = GetPage(name);

                if (page != null)
                    // When executing the command, the command must know
                    // if it can execute, so this event requests the command 
                    // to do that...
                    e.CanExecute = true;
            }
            catch (Exception)
            {}
        }

        public void OnSwitchPage(object sender, ExecutedRoutedEventArgs e)
        {
            string name = e.Parameter as string;

            IPage page = GetPage(name);

            if (page != null)
            {
                CurrentPage = page;
            }
        }

        public void CanAutoExportUser(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = CanAutoExportUser();
            }
            catch (Exception)
            { }
        }

        public bool CanAutoExportUser()
        {
            if (IsUserEnrolled && IsUserVerified && IsUserUsingBackupPassword 
                && IdentifiedUser != null && IdentifiedUser.UserIdentity == BioFrame.CurrentUser)
            {
                RegistryKey root;
                root = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Protector Suite QL\1.0\settings");
                using (root)
                    return (InfraTools.GetPolicy("AutoExport", (int)root.GetValue("AutoExport", 1)) == 1);
            }
            return false;
        }

        public void OnAutoExportUser(object sender, ExecutedRoutedEventArgs e)
        {
            if (! IsUserEnrolled || ! IsUserVerified || ! IsUserUsingBackupPassword
                || IdentifiedUser.UserIdentity != BioFrame.CurrentUser || (InfraTools.GetUserPolicy("ExportSelf") == 0))
                return;

            RegistryKey root;

            int MaxCount = InfraTools.GetPolicy("ExportCount", 0);
            int CurCount = 0;

            if (MaxCount > 0)
            {
                root = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Protector Suite QL\1.0\settings");
                CurCount = (int)root.GetValue("ExportCoun", 0);
                root.Close();

                if (CurCount < MaxCount)
                {
                    CurCount++;
                }
                else
                {
                    while (true)
                    {
                        PasswordDlg pwddlg = new PasswordDlg(false, InfraTools.GetString("CheckbackupPwdPeriod"));
                        pwddlg.Owner = Application.Current.MainWindow;
                        pwddlg.ShowDialog();

                        if ((pwddlg.DialogResult ?? false) == false)
                            break;

                        if (pwddlg.Password != IdentifiedUser.BackupPassword)
                        {
                            if (System.Windows.MessageBox.Show(InfraTools.GetString("WrongBackupPwd2"),
                                InfraTools.GetString("Caption"),
                                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) ==
                                MessageBoxResult.No)
                                break;
                        }
                        else
                            break;
                    }

                    CurCount = 0;
                }
            }

            DoExport(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\backup.vtp|" + IdentifiedUser.BackupPassword);

            if (MaxCount > 0)
            {
                root = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Protector Suite QL\1.0\settings");
                root.SetValue("ExportCoun", CurCount);
                root.Close();
            }
        }

        public void CanExportUser(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                if (IsUserEnrolled && IsUserVerified && CanImportExport)
                {
                    e.CanExecute = true;
                }
            }
            catch (Exception)
            { }
        }

        public bool CanImportExport
        {
             get
            {
                return true;
            }
        }

        public void NavigatorActivated(object sender, RoutedPropertyChangedEventArgs<byte> e)
        {
            // Activate the previous page
            if (NavigatorList.Count > e.NewValue)
            {
                CurrentPage = NavigatorList[(int)e.NewValue];
            }
        }

        public IPage _nextPage = null;
        private bool _hidePage = true;
        private int _isUpdateAvailable = 2;

        private void DoExport(string param)
        {
            string path = "";
            string passwd = "";

            if (!string.IsNullOrEmpty(param))
            {
                string[] args = param.Split(new char[] { '|' }, 2);
                if (args.Length > 0)
                    path = args[0];
                if (args.Length > 1)
                    passwd = args[1];
            }

            if (string.IsNullOrEmpty(path))
            {
                System.Windows.Forms.SaveFileDialog dlgSave = new System.Windows.Forms.SaveFileDialog();

                dlgSave.FileName = UserName.Replace(@"\","_") + ".vtp";
                dlgSave.DefaultExt = ".vtp";
                dlgSave.Filter = InfraTools.GetString("Filter");

                dlgSave.ValidateNames = true;

                if (dlgSave.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    path = dlgSave.FileName;
                }
                else
                    return;
            }

            //Create backup password
            if (string.IsNullOrEmpty(passwd))
            {
                var pwd = new PasswordDlg(true);
                pwd.Owner = Application.Current.MainWindow;
                pwd.ShowDialog();

                if ((pwd.DialogResult ?? false) == false)
                {
                    return;
                }

                passwd = pwd.Password;
            }

            // Instantiate the Wait Dialog
            WaitWindow window = new WaitWindow();
            window.Owner = Application.Current.MainWindow;
            byte[] data = new byte[0];

            window.Wait(
              (o, e) =>
              {
                  data = IdentifiedUser.ExportUser(passwd);
              },
              // 2) when completed, error handling :
              (sender2, e2) =>
              {
                  if (e2.Error != null)
                  {
                      // error handling for exceptions thrown by doWork:
                      InfraTools.ShowError(Application.Current.MainWindow, e2.Error);
                  }
              },
              null);

            if (data != null && data.Length != 0)
            {
                using (FileStream file = new FileStream(path, FileMode.Create))
                {
                    BinaryWriter stream = new BinaryWriter(file);
                    stream.Write(data);
                }
            }
        }

        public void OnExportUser(object sender, ExecutedRoutedEventArgs e)
        {
            DoExport((string)e.Parameter);
        }

        public void CanImportUser(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanImportExport;
        }

        /// <summary>Restores the current user's data from a file that export wrote, with its password.</summary>
        public void OnImportUser(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dlgOpen = new System.Windows.Forms.OpenFileDialog();
            dlgOpen.DefaultExt = ".vtp";
            dlgOpen.Filter = InfraTools.GetString("Filter");
            if (dlgOpen.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            var pwd = new PasswordDlg(false);
            pwd.Owner = Application.Current.MainWindow;
            if (!(pwd.ShowDialog() ?? false)) return;
            try
            {
                IdentifiedUser = CurrentUserId.ImportUser(File.ReadAllBytes(dlgOpen.FileName), pwd.Password);
                CurrentPage = GetPage("StartPage");
            }
            catch (Exception ex)
            {
                InfraTools.ShowError(Application.Current.MainWindow, ex);
            }
        }

        public void CanDeleteUser(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = IsUserEnrolled;
        }

        /// <summary>After confirmation, deletes the current user's enrolment and goes to the start page.</summary>
        public void OnDeleteUser(object sender, ExecutedRoutedEventArgs e)
        {
            if (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("DeleteUserConfirm"), InfraTools.GetString("Caption"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            CurrentUserId.DeleteUser();
            IdentifiedUser = null;
            IsUserEnrolled = false;
            CurrentPage = StartPage;
        }

        private bool? _validLicense = default(bool?);
        public DataSource(string processName, List<PageCache.AssemblySource> assemblies)
        {
            ProcessName = processName;

            _singlePage = false;
            _isAutomaticUpdateCheckMode = false;

            _bioframe = BioFrame.GetBioFrame();

            _currentUserId = _bioframe.CurrentUser;

            _settings = new SettingsStorage(_bioframe);
            _navigator = new List<IPage>();
            _pages = new ObservableCollection<IPage>();
            _presenters = new ObservableCollection<UIElement>();

            _pageCache = new PageCache(assemblies, Dispatcher.CurrentDispatcher, this);
            _siblings = new ObservableCollection<IPage>();

            // Define startup as wizard, if not enrolled.
            _wizard = !IsUserEnrolled;
            if (_wizard)
            {
                RegistryKey root = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Protector Suite QL\1.0\settings");
                root.SetValue("FirstRun", 1);
            }
        }
        
        private void PreloadPages()
	    {
            _initializedPages = new Hashtable();
            _maxHeight = 0;
            _maxWidth = 0;
	    }

        public void NotifyUserActivity()
        {
            _pageCache.PausePreload(TimeSpan.FromSeconds(1));
        }

        public PageCache GetPageCache()
        {
            return _pageCache;
        }

        private void InitializePage(IPage page)
        {
            if (_initializedPages.Contains(page.GetId()))
            {
                // cache is trusted
                return;
            }

	        try
	        {
                page.Initialize(this);
		        if(page.GetMaxHeight() > _maxHeight)
			        _maxHeight = page.GetMaxHeight();

		        if(page.GetMaxWidth() > _maxWidth)
			        _maxWidth = page.GetMaxWidth();
		        _initializedPages.Add(page.GetId(), null);
	        }
	        catch (Exception ex)
	        {
#if DEBUG
		        System.Windows.MessageBox.Show(ex.ToString());
#endif
	        }
        }

        public bool SimpleView
        {
            // This code can only specify which view to be used at startup.
            get
            {
                return (InfraTools.GetPolicy("SimpleView", 0) == 1);
            }
        }

        // Verifies if the main window is maximized
        public bool IsMainWindowMaximized
        {
            get
            {
                return Application.Current.MainWindow.WindowState == WindowState.Maximized;
            }
        }

        public string ProcessName
        {
            get { return _processName; }
            set { _processName = value; }
        }

        public bool IsTBXVisible
        {
            get { return _bioframe.IsTBXPresent; }
            set
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsTBXVisible"));
            }
        }

        public bool IsPOAVisible
        {
            get { return _bioframe.IsPoaPossible; }
            set
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsPOAVisible"));
            }
        }

        private static int _noPasswordSupported = -1;

        public bool IsTBXPassword 
        {
            get 
            {
                if (_noPasswordSupported < 0)
                {
                    var statusList = new List<TBXPasswordStatus>();
                    try
                    {
                        statusList = _bioframe.TBXPasswordStatuses;
                    }
                    catch (Exception)
                    { return false; }

                    _noPasswordSupported = 1;
                    foreach (TBXPasswordStatus status in statusList)
                        if (status != TBXPasswordStatus.NotSupported)
                        {
                            _noPasswordSupported = 0;
                            break;
                        }
                }

                return _noPasswordSupported == 0; 
            }
        }

        public bool IsTBXEnabled
        {
            get { return _bioframe.IsTBXEnabled; }
            set
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsTBXEnabled"));
            }
        }

        public bool IsPOAEnabled
        {
            get { return _bioframe.IsPOAEnabled; }
            set
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsPOAEnabled"));
            }
        }

        public double MaxHeight
        {
            get { return _maxHeight; }
        }

        public double MaxWidth
        {
            get { return _maxWidth; }
        }

        public Size ViewSize
        {
            get { return _viewSize; }
            set
            { 
               _viewSize = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ViewSize"));
            }
        }

        public static readonly RoutedEvent ViewSizeChangedEvent = EventManager.RegisterRoutedEvent(
            "ViewSizeChanged", RoutingStrategy.Bubble, typeof(SizeChangedEventHandler), typeof(DataSource));

        public event SizeChangedEventHandler ViewSizeChanged;
         public virtual void OnViewSizeChanged(SizeChangedEventArgs e)
        {
            SizeChangedEventHandler handler = ViewSizeChanged;
            if (handler != null) handler(this, e);
        }

        public List<IPage> NavigatorList
        {
            get
            {
                return _navigator;
            }
            set
            {
                _navigator = value;
                OnPropertyChanged(new PropertyChangedEventArgs("NavigatorList"));
                OnPropertyChanged(new PropertyChangedEventArgs("NavLink0"));
                OnPropertyChanged(new PropertyChangedEventArgs("NavLink1"));
                OnPropertyChanged(new PropertyChangedEventArgs("NavLink2"));
                OnPropertyChanged(new PropertyChangedEventArgs("NavLink3"));
            }
        }

        public string Instructions
        {
            get
            {
                return _instruction;
            }
            set
            {
                _instruction = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Instructions"));
            }
        }
        public string MissingItems
        {
            get { return _missingItems; }
            set
            {
                _missingItems = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MissingItems"));
            }
        }
        public void CheckMissingItems()
        {
            if (ProcessName != "ctlcntrv") return;
            bool bNeedPages = false;
            string str = InfraTools.GetString("MissingTitle") + "\r";

            IPage p1 = GetPageNoProxy("HandsPage");
            if (p1 != null)
            {
                HandsPage hp = p1 as HandsPage;
                if (hp.Fingers == null)
                    hp.OnActivated(CurrentPage);
                if (hp.OneFinger)
                {
                    bNeedPages = IsUserVerified;
                    str += string.Format(InfraTools.GetString("MissingFinger"), "HandsPage") + "\r";
                }
            }

            if (!IsUserUsingBackupPassword && IsUserEnrolled)
            {
                bNeedPages = IsUserVerified;
                str += string.Format(InfraTools.GetString("MissingBackup"), "BackupPassword") + "\r";
            }

            if (!BioFrame.ShowLicense)
            {
                if (!IsProductRegistered)
                {
                    if (!bNeedPages)
                    {
                        bNeedPages = true;
                        str = InfraTools.GetString("MissingTitle");
                    }
                    str += "\r" + string.Format(InfraTools.GetString("RegisterProduct"), "RegisterProduct") + "\r";
                }
                if (!IsValidLicense)
                {
                    if (!bNeedPages)
                    {
                        bNeedPages = true;
                        str = InfraTools.GetString("MissingTitle");
                    }
                    if (IsProductRegistered) str += "\r";
                    str += string.Format(InfraTools.GetString("NoLicenseUpgrade"), "UpgradeProduct") + "\r";
                    str += string.Format(InfraTools.GetString("EnterLicense"), "LicensePage") + "\r";
                }
            }

            if (IsUpdateAvailable == UpdateStatus.Available || IsUpdateAvailable == UpdateStatus.AlreadyDownloaded)
                str += string.Format("/{0}|{1}/", InfraTools.GetString("Update"), "Update") + "\r";

            if (bNeedPages)
                MissingItems = str;
            else
                MissingItems = "";
        }

        public string Links
        {  
            get
            {
                return _links;
            }
            set
            {
                _links = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Links"));
            }
        }

        public ObservableCollection<UIElement> Presenters
        {
            get { return _presenters; }
            set
            {
                // properly release proxy presenters
                foreach (IPagePresenter p in _presenters)
                    p.Release();

                _presenters.Clear();

                _presenters = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));
            }
        }

        public ObservableCollection<IPage> Siblings
       {
           get { return _siblings; }
           set
           {
               _siblings = value;
               OnPropertyChanged(new PropertyChangedEventArgs("Siblings"));
               OnPropertyChanged(new PropertyChangedEventArgs("TopPresenters"));
               OnPropertyChanged(new PropertyChangedEventArgs("BottomPresenters"));
           }
       }

        public ObservableCollection<UIElement> TopPresenters
        {
            get
            {
                ObservableCollection<UIElement> presenters = new ObservableCollection<UIElement>();
                foreach (IPage page in _siblings)
                {
                    PagePresenter pres = page.GetPresenter();

                    Style style = (Style)Application.Current.Resources["EachPagePresenter"];
                    if (style != null)
                    {
                        ControlTemplate controlTemplate = (ControlTemplate)((Setter)style.Setters[0]).Value;
                        pres.Template = controlTemplate;
                        pres.ApplyTemplate();
                    }

                    pres.WasActivated = false;
                    presenters.Add(pres);

                    if (page.GetName() == _currentPage.GetName())
                    {
                        pres.WasActivated = true;
                    }
                }


                return presenters;
            }
        }

        public ObservableCollection<UIElement> BottomPresenters
        {
            get
            {
                ObservableCollection<UIElement> presenters = new ObservableCollection<UIElement>();
                return presenters;
            }
        }

        // for manually triggering, or snapshot comparison...
        public bool ForceEnrollment
        {
            get
            {
                var aux = _forceEnrollment;
                _forceEnrollment = false;
                return aux;
            }
            set { _forceEnrollment = value; }
        }

        public IPage StartPage
        {
            get
            {
                if (BioFrame.DeviceBio == 3)
                {
                    // give the device a moment to appear
                    for (int i = 0; i < 3; i++)
                    {
                        if (BioFrame.CurrentDevice != null)
                            break;
                        System.Threading.Thread.Sleep(500);
                    }

                    if (BioFrame.CurrentDevice != null && BioFrame.CurrentDevice.Version < 0x04020000)
                        BioFrame.DeviceBio = 0;
                    else
                        return GetPage("EnrollmentType");
                }

                if (IsUserEnrolled && (!Win7Tools.IsWinBio() || BioFrame.CurrentDevice == null || _currentUserId != null && _currentUserId.HasTemplateOnDevice))
                    return GetPage("AuthentifyPage");

                return IsWizardMode ? GetPage("Welcome") : GetPage("EnrollPage");
            }
        }

        public string NavLink0
        {
            get 
            {
                if (_navigator.Count > 0)
                    return _navigator[0].GetName();
                else
                    return "";
            }
        }
        public string NavLink1
        {
            get
            {
                if (_navigator.Count > 1)
                    return _navigator[1].GetName();
                else
                    return "";
            }
        }
        public string NavLink2
        {
            get
            {
                if (_navigator.Count > 2)
                    return _navigator[2].GetName();
                else
                    return "";
            }
        }
        public string NavLink3
        {
            get
            {
                if (_navigator.Count > 3)
                    return _navigator[3].GetName();
                else
                    return "";
            }
        }

        public string ActivePageName
        {
            get
            {
                return (_currentPage != null) ? _currentPage.GetName() : "";
            }
        }

        public IPage CurrentPage
        {
            get
            {
                return ProxyPage.NoProxy(_currentPage);
            }
            set
            {
                IPage LastPageView = _currentPage;
                try
                {
                    if (value == null) return;

                    if (!value.IsAvailable())
                    {
                        return;
                    }

                    if (!IsUserVerified && value.NeedsUserVerified())
                    {
                        _nextPage = value;
                        value = this.StartPage;
                     }

                    object oNext = value;
                    if (_currentPage != null && !_currentPage.IsChangePossible(ref oNext))
                    {
                        // current page does not allow transitions to another page
                        return;
                    }

                    CheckMissingItems();
                    if ((oNext as IPage).WillActivate())
                    {
                        _lastPage = _currentPage;
                        _currentPage = oNext as IPage;
                        if ((value != oNext)) _lastPage = value;

                        OnPropertyChanged(new PropertyChangedEventArgs("CurrentPage"));
                        OnPropertyChanged(new PropertyChangedEventArgs("LastPage"));
                        OnPropertyChanged(new PropertyChangedEventArgs("ActivePageName"));                       
                      
                        OnPropertyChanged(new PropertyChangedEventArgs("TopPresenters"));
                        OnPropertyChanged(new PropertyChangedEventArgs("BottomPresenters"));

                        List<IPage> item = new List<IPage>();


                        if (_currentPage.GetId() != "LicensePage")
                        {
                            // extend navigation breadcrumb
                            bool b = false;
                            foreach (IPage ip in NavigatorList)
                            {
                                if (ip == _currentPage)
                                {
                                    b = true;
                                    break;
                                }
                                if (!item.Contains(ip))
                                    item.Add(ip);
                            }

                            if (!b && _lastPage != _currentPage && _lastPage != null)
                            {
                                // page was not found in navigator-so add it.
                                if (!item.Contains(_lastPage) && !item.Contains(_currentPage))
                                    item.Add(_lastPage);
                            }
                        }
                        NavigatorList = item;
                    }
                    
                    _currentPage.OnActivated(_lastPage);
                }
                catch (Exception ex)
                {
                    try
                    {
                        _currentPage = LastPageView; // restore previous visible page...
                        OnPropertyChanged(new PropertyChangedEventArgs("CurrentPage"));
                        OnPropertyChanged(new PropertyChangedEventArgs("LastPage"));
                        OnPropertyChanged(new PropertyChangedEventArgs("ActivePageName"));
                        OnPropertyChanged(new PropertyChangedEventArgs("IsUserEnrolled"));
                    }
                    catch (Exception)
                    {}

                    InfraTools.ShowError(Application.Current.MainWindow, ex);
                }
            }
        }
        // Additional setting to hide content page on certain cases, useful to hide statements inside pages
        public bool HidePage
        {
            get { return _hidePage; }
            set 
            {
                _hidePage = value;

                OnPropertyChanged(new PropertyChangedEventArgs("HidePage"));
            }
        }

        public bool IsCurrentPageUsingSensor
        {
            get
            {
                IPage p = CurrentPage;
                return (p is AuthentifyPage || p is HelpTutorial);
            }
        }
        // Useful for passive pages which don't take responsability for switching pages, but also 
        // need this info
        public IPage LastPage
        {
            get { return _lastPage; }
            set { _lastPage = value; }
        }

        public ObservableCollection<IPage> Pages
        {
            get
            {
                return _pages;
            }
            set
            {
                _pages = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Pages"));
            }
        }

        public IPage GetPageNoProxy(string name)
        {
            if (name == null) return null;
            return _pageCache.GetPage(name);
        }

        public IPage GetPage(string name)
        {
            if (name == null) return null;

            IPage p = _pageCache.TryGetPage(name);
            if (p != null)
                return p.IsAvailable() ? p : null;

            if (_pageCache.RequestPage(name))
            {
                return _pageCache.GetProxyPage(name);
            }
            return null;
        }

        public IPage GetPageCore(string name)
        {
            foreach (IPage page in _pages)
            {
                if (page.GetId().Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    if (page.IsAvailable())
                        return page;
                    return null;
                }
            }
            return null;
        }

        public bool IsUserPrepared
        {
            get
            {
                return _isUserPrepared;
            }
            set
            {
                _isUserPrepared = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsUserPrepared"));
                
                OnPropertyChanged(new PropertyChangedEventArgs("IsUserEnrolled"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsUserVerified"));
                
                OnPropertyChanged(new PropertyChangedEventArgs("IsUserDataReady"));
                OnPropertyChanged(new PropertyChangedEventArgs("IdentifiedUser"));
                
                OnPropertyChanged(new PropertyChangedEventArgs("UserIcon"));
                OnPropertyChanged(new PropertyChangedEventArgs("UserName"));
                OnPropertyChanged(new PropertyChangedEventArgs("FriendlyName"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsUserUsingBackupPassword"));
           
            }
        }

        public bool IsUserDataReady
        {
            get
            {
                return _identifiedUser != null;
            }
        }

        public User IdentifiedUser
        {
            get
            {
                return _identifiedUser;
            }
            set
            {
                if (_identifiedUser != value)
                {
                    if (_identifiedUser != null) _identifiedUser.Dispose();
                    _identifiedUser = value;
                }
                _isUserPrepared = (value != null);
                OnPropertyChanged(new PropertyChangedEventArgs("IsUserPrepared"));

                OnPropertyChanged(new PropertyChangedEventArgs("IsUserDataReady"));
                OnPropertyChanged(new PropertyChangedEventArgs("IdentifiedUser"));

                OnPropertyChanged(new PropertyChangedEventArgs("IsUserEnrolled"));
                OnPropertyChanged(new PropertyChangedEventArgs("UserIcon"));
                OnPropertyChanged(new PropertyChangedEventArgs("UserName"));
                OnPropertyChanged(new PropertyChangedEventArgs("FriendlyName"));

                OnPropertyChanged(new PropertyChangedEventArgs("IsUserVerified"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsUserUsingBackupPassword"));
           
            }
        }

        public bool IsUserUsingBackupPassword
        {
            get { return (IdentifiedUser != null) ? !string.IsNullOrEmpty(IdentifiedUser.BackupPassword) : false; }
            set
            {
                CheckMissingItems();
                // can happen after using backup
                OnPropertyChanged(new PropertyChangedEventArgs("IsUserUsingBackupPassword"));
            }
        }

        public int IsUpdateAvailable
        {
            get { return _isUpdateAvailable; }
            set
            {
                _isUpdateAvailable = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsUpdateAvailable"));
            }
        }

        public bool IsUserEnrolled
        {
            get
            {
                return (_currentUserId != null && _currentUserId.IsEnrolled);
            }
            set
            {
                if (_currentUserId == null || !_currentUserId.IsEnrolled)
                {
                    // To go to wizard.
                    _wizard = true;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsWizardMode"));
                }

                // Do not change wizard or prepared status... this way property can be used in a datatriggers
                OnPropertyChanged(new PropertyChangedEventArgs("IsUserEnrolled"));
            }
        }
           

        public bool IsWizardMode
        {
            get
            {
               
                return SimpleView ? _wizard : false; 
            }
            set
            {
                _wizard = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsWizardMode"));
            }                           
        }

        public UserId CurrentUserId
        {
            get
            {
                return _currentUserId;
            }
            set
            {
                _currentUserId = value;
                WindowsPassword = null;
                IdentifiedUser = null;
            }
        }

        public SecureString WindowsPassword
        {
            internal get { return _windowsPassword; }
            set
            {
                _windowsPassword = value;
                OnPropertyChanged(new PropertyChangedEventArgs("WindowsPassword"));
            }
        }

        public bool IsFUSPossible
        {
            get
            {
                return _settings.IsFUSPossible;
            }
        }

        public BitmapSource UserIcon
        {
            get
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\User Account Pictures\" + UserName + ".bmp";
                if (!System.IO.File.Exists(path))
                {
                    path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Temp\" + UserName + ".bmp";
                    if (!System.IO.File.Exists(path))
                    {
                        path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Temp\" + UserName.Split('.')[0] + ".bmp";
                        if (!System.IO.File.Exists(path))
                        {//logon screen user icon failure may cause shell crash
                            path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\User Account Pictures\user.bmp";
                            if (!System.IO.File.Exists(path)) path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\User Account Pictures\Guest.bmp";
                        }
                    }
                }
                return new BitmapImage(new Uri(path, UriKind.Absolute));
            }
        }

        public bool IsUserVerified
        {
           
            get
            {
                return (IdentifiedUser != null || IsUserPrepared);
            }
               
        }

        public string UserName
        {
            get
            {
                if (CurrentUserId == null) return string.Empty;
                if (CurrentUserId.DomainName.Length == 0 || CurrentUserId.DomainName.Equals(Environment.MachineName,
                                                                                     StringComparison.
                                                                                         InvariantCultureIgnoreCase))
                {
                    return CurrentUserId.UserName;
                }
                return CurrentUserId.DomainName + "\\" + CurrentUserId.UserName;
            }
        }
        // Friendly name...
        public string FriendlyName
        {
            get
            {
                string s = string.Empty;
                if (CurrentUserId != null)
                {
                    UnmanagedUtils.AccountGetFullName(CurrentUserId.DomainName, CurrentUserId.UserName, ref s);
                    if (string.IsNullOrEmpty(s))
                        return UserName;
                }
                return s;
            }
        }
        // Access settings directly
        public SettingsStorage Settings
        {
            get { return _settings; }
        }

        public BioFrame BioFrame
        {
            get
            {
                return _bioframe;
            }
        }

        public bool IsActiveAdministrator
        {
            get { return InfraTools.IsAdministrator && !InfraTools.IsElevationPossible; }
            set { OnPropertyChanged(new PropertyChangedEventArgs("IsActiveAdministrator")); }
        }

        public bool IsElevationPossible
        {
            get { return InfraTools.IsElevationPossible; }
        }

        public bool WillElevate
        {
            get { return InfraTools.IsElevationPossible && !this.Settings.IsElevated; }
        }

        public void Elevate()
        {
            this.Settings.Elevate();
            OnPropertyChanged(new PropertyChangedEventArgs("WillElevate"));
        }

        public bool IsVista
        {
            get { return VistaTools.IsVista(); }
        }

        public bool IsSinglePage
        {
            get { return _singlePage; }
            set
            {
                _singlePage = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsSinglePage"));
            }
        }

        public string ApplicationName
        {
            get { return InfraTools.GetApplicationName(); }
        }

        public string AdminNeedWarning
        {
            get
            {
                if (IsVista)
                {
                    return (InfraTools.IsElevationPossible || InfraTools.IsAdministrator) ? string.Empty : InfraTools.GetString("AdminNeeded"); 
                }
                return InfraTools.IsAdministrator ? string.Empty : InfraTools.GetString("AdminNeeded");
            }
        }

        // Enables automatic update checks to be performed when navigating on update pages
        public bool IsAutomaticUpdateCheckMode
        {
            get { return _isAutomaticUpdateCheckMode; }
            set 
            { 
                _isAutomaticUpdateCheckMode = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsAutomaticUpdateCheckMode"));
            }
        }

        public bool IsPreloadMode
        {
            get { return _isPreloadMode; }
            set
            {
                _isPreloadMode = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsPreloadMode"));
            }
        }

        // Data property allows tweaking with custom items from all sources
        public DataSource Data
        {
            get { return this; }
        }

        public bool IsFullVersion
        {
            get { return IsValidLicense; }
            set { OnPropertyChanged(new PropertyChangedEventArgs("IsFullVersion")); }
        }

        public bool IsLicensedVersion
        {
            get { return !BioFrame.IsOemLicense; }
        }

        public bool IsOemLicense
        {
            get { return BioFrame.IsOemLicense; }
        }

        public bool IsValidLicense
        {
            get {
                if (_validLicense == null)
                {
                    LicenseData licenseData = new LicenseData();
                    _validLicense = BioFrame.GetLicense(licenseData);
                }
                return _validLicense.Value;  
            }
            set
            {
                _validLicense = value;
                CheckMissingItems();
                OnPropertyChanged(new PropertyChangedEventArgs("IsValidLicense"));
            }
        }

        public bool IsProductRegistered
        {
            get { return BioFrame.IsProductRegistered(); }
            set
            {
                CheckMissingItems();
                
                OnPropertyChanged(new PropertyChangedEventArgs("IsProductRegistered"));
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
        #endregion

        public void CheckWindowsPassword(string pwdHint)
        {
            if (IdentifiedUser == null || CurrentUserId == null) return;

            string winpwd = IdentifiedUser.WindowsPassword;
            string pwdHint1 = pwdHint;

            while (true)
            {
                IntPtr tokenHandle;
                bool isValidPassword = UnmanagedUtils.LogonUser(
                   CurrentUserId.UserName, CurrentUserId.DomainName,
                   winpwd,
                   2, 0, out tokenHandle);

                int lastErr = UnmanagedUtils.GetLastError();
                new Microsoft.Win32.SafeHandles.SafeAccessTokenHandle(tokenHandle).Dispose();

                // any error, except blank password failures will reask for password
                if (!isValidPassword && (winpwd.Length > 0 || lastErr != 1327) &&
                    lastErr != 1330 && lastErr != 1907)
                {
                    // USE ONLY THE (FIRST) HINT PASSWORD
                    if (pwdHint1 != null)
                    {
                        winpwd = pwdHint1;
                        pwdHint1 = null;
                    }
                    else // otherwise ask the user for the windows password
                    {
                        var pwd = new PasswordDlg(false, InfraTools.GetString("WrongPassword"));
                        pwd.Owner = Application.Current.MainWindow;
                        if (pwd.ShowDialog() ?? false)
                            winpwd = pwd.Password;
                        else
                            return;
                    }
                }
                else
                {
                    if (winpwd != IdentifiedUser.WindowsPassword)
                        IdentifiedUser.WindowsPassword = winpwd;
                    return;
                }
            }
        }

        public bool CheckEnrolledFingers()
        {
            if (IdentifiedUser == null) return false;

            // Last attempt to verify this user...
            if (IdentifiedUser.EnrolledFingers.Count == 0)
            {
                // Notice user...
                string strTitle = string.Format(InfraTools.GetString("StartInstrNoFinger"), GetPageNoProxy("HandsPage").GetName());
                InfraTools.ShowError(null, new Exception(string.Join("", strTitle.Split('/'))));
                return false;
            }
            return true;
        }
    }
}
