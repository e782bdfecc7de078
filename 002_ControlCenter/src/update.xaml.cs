/*
 * Provides the Control Center page that checks for software updates, shows whether one is
 * available or already downloaded, and holds the "check automatically" setting. Initialize binds
 * the DataSource and then takes one of two routes. In automatic-check mode it checks synchronously
 * and shuts the application down unless there is an update the user has not been notified of and
 * is allowed to see; otherwise it may start a background check. OnActivated then either shows the
 * prompt dialog and shuts down, or builds the dashboard links. Checks from the worker, from
 * OnCheckNow and from the startup path share the _UpdateUri, _UpdateId and _UpdateChecked fields,
 * which the bound properties read. Each check also prunes the per-user notified and downloaded ID
 * lists through RemoveOldUpdates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Resources;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Diagnostics;
using System.Windows.Threading;
using QlClr;

namespace ControlCenter
{
    public partial class Update : System.Windows.Controls.UserControl, IPage, System.ComponentModel.INotifyPropertyChanged
	{
        public bool NeedsUserVerified()
        {
            // Answers false unconditionally for this page.
            return false;
        }

        // returns presenter only for application's configuration page
        private ObservableCollection<UIElement> _presenters;
        /// <summary>
        /// Starts as the empty collection made in the constructor; nothing in this class adds
        /// elements, and the setter raises no change notification.
        /// </summary>
        public ObservableCollection<UIElement> Presenters
        {
            get { return _presenters; }
            set
            {
                _presenters = value;
            }
        }

        // invocation for background thread
        private BackgroundWorker _worker = new BackgroundWorker();
        /// <summary>
        /// Taken only in OnActivated when it clears _checkInProgress.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Background callbacks post to this dispatcher so that PropertyChanged is raised on the
        /// thread that created the control.
        /// </summary>
        private Dispatcher _dispatcher;
        /// <summary>
        /// Check() returns an array of UpdateInfo entries, each carrying an Id and a Location;
        /// every check path in this class goes through it.
        /// </summary>
        private Updater _updater;
        /// <summary>
        /// Becomes true once any check has finished. WasUpdateChecked exposes it, and OnCheckNow
        /// uses it to decide whether to replace the current result.
        /// </summary>
        private bool _UpdateChecked;
        /// <summary>
        /// Set just before each Shutdown call so that OnActivated skips its work while the
        /// application is closing.
        /// </summary>
        private bool _Terminating;
        /// <summary>
        /// Location of the update currently offered, or null when there is none; IsUpdateAvailable
        /// is derived from it, and it is opened through the shell to download.
        /// </summary>
        private string _UpdateUri;
        /// <summary>
        /// ID paired with _UpdateUri; it is matched against the user's notified and downloaded ID
        /// lists.
        /// </summary>
        private string _UpdateId;

		public Update()
		{
            _presenters = new ObservableCollection<UIElement>();

            _updater = new Updater();
            _UpdateChecked = false;
            _Terminating = false;

			this.InitializeComponent();
            // Dispatcher.CurrentDispatcher belongs to the thread running the constructor, so later
            // BeginInvoke calls run their work on that thread.
            _dispatcher = Dispatcher.CurrentDispatcher;
		}

        // not relevant with this page, because no link
        public void LinkFired(byte number)
        {
        }

        // q page is about to change
        public bool IsChangePossible(ref object page)
        {
            DataSource ds = (DataSource)this.DataContext;
            // IsDirty is set by the CheckAutomatically setter and by OnClick. Returning true lets
            // the page change, and returning false keeps the user here.
            if (IsDirty)
            {
                switch (MessageBox.Show(Application.Current.MainWindow,
                    InfraTools.GetString("SavePageConirm"),
                    InfraTools.GetString("Caption"),
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question))
                {
                    case MessageBoxResult.No:
                        // Discards the edit without saving; OnActivated reloads CheckAutomatically
                        // from Settings the next time the page is shown.
                        IsDirty = false;
                        return true;
                    case MessageBoxResult.Yes:
                        // Apply has already shown any error, so on failure the page stays dirty
                        // and navigation is refused.
                        IsDirty = !Apply();
                        if (IsDirty) return false;
                        return true;
                    case MessageBoxResult.Cancel:
                    // Cancel, and any other result such as closing the box, keeps the user on this
                    // page.
                    default:
                        return false;
                }
            }
            // no change at all, normal processing advised
            return true;
        }

        // returns page name
        public string GetName()
        {
            return InfraTools.GetString("UpdateName");
        }

        // returns page description
        public string GetDescription()
        {
            return InfraTools.GetString("UpdateDesc");
        }

        // returns task description array
        public Array GetLinks()
        {
            // Ten null entries; LinkFired ignores link numbers on this page anyway.
            string[] tasks = new string[10];
            return tasks;
        }

        // returns an icon for the page, not mandatory
        public BitmapSource GetIcon()
        {
            BitmapImage icon = new BitmapImage();
            icon.BeginInit();
            // RelativeOrAbsolute accepts the skin path in either form.
            icon.UriSource = new Uri(Skin.GetSkinPath() + "/csupd.png", UriKind.RelativeOrAbsolute);
            icon.EndInit();
            return icon;
        }

        public BitmapSource GetIcon2()
        {
            return null;
        }

        // returns an IPresenter implementation for "application configuration" pages
        public PagePresenter GetPresenter()
        {
            // Wraps this same instance as the presenter's child page.
            return new PagePresenter() { ChildPage = this };
        }

        // initializes the control when parent DataSource is ready
        // ds : control center datasource
        public void Initialize(DataSource ds)
        {
            // Assigned before the preload check, because the other members cast DataContext to
            // DataSource even when nothing else is initialised.
            DataContext = ds;
            if (ds.IsPreloadMode) return;

            bool preloadingMode = false;
            // Startup check path. It runs synchronously on the calling thread, and every exit
            // except "an unseen update the user may see" ends in Shutdown.
            if (ds.IsAutomaticUpdateCheckMode)
            {
                preloadingMode = true;
                // Preloading mode - control center is about to start,
                // if auto update check is activated, we have to preload now
                if (InfraTools.GetPolicy<Int32>(Constants.DoNotReportUpdate,
                            Constants.DoNotReportUpdateDefault) != 0)
                {
                    // Policy forbids reporting updates, so the application exits before any check
                    // is made.
                    _Terminating = true;
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                Updater.UpdateInfo[] updates = null;
                try
                {
                    // Check, pruning and recording success run in this order. An exception from
                    // any of them records the check as failed and shuts down.
                    updates = _updater.Check();
                    RemoveOldUpdates(ds.CurrentUserId, updates);
                    ds.CurrentUserId.AutoUpdateCheckDone(true);
                }
                catch (Exception)
                {
                    _Terminating = true;
                    ds.CurrentUserId.AutoUpdateCheckDone(false);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                _UpdateChecked = true;
                // Selects the first update whose ID is not yet in the notified list. Example:
                // updates [A, B] with notified [A] picks B. If every ID has been notified,
                // _UpdateUri stays null and the application exits.
                List<string> notifiedIds = ds.CurrentUserId.NotifiedUpdatesId;
                _UpdateUri = null;
                _UpdateId = null;
                if (updates != null && updates.GetLength(0) > 0)
                {
                    // already notified
                    foreach (Updater.UpdateInfo update in updates)
                    {
                        // List<string>.IndexOf compares with the default string equality, so IDs
                        // must match exactly, including case.
                        if (notifiedIds.IndexOf(update.Id) == -1)
                        {
                            _UpdateUri = update.Location;
                            _UpdateId = update.Id;
                            break;
                        }
                    }
                }
                if (_UpdateUri == null)
                {
                    _Terminating = true;
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                // Non-administrators exit when the user-level policy suppresses reports;
                // administrators still reach the prompt.
                if (!ds.IsActiveAdministrator &&
                            InfraTools.GetPolicy<Int32>(Constants.DoNotReportUpdateUser,
                                Constants.DoNotReportUpdateUserDefault) != 0)
                {
                    _Terminating = true;
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                // Marks the update as available; OnActivated will then show the prompt because the
                // mode is still automatic-check.
                ds.IsUpdateAvailable = DataSource.UpdateStatus.Available;
                OnPropertyChanged(new PropertyChangedEventArgs("IsUpdateAvailable"));
                OnPropertyChanged(new PropertyChangedEventArgs("WasUpdateChecked"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsUpdateDownloaded"));
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));

            // automatical detection
            if (!preloadingMode && ds.Settings.UpdateCheckAuto)
            {
                // Runs only outside automatic-check mode, when the saved setting asks for it. The
                // handler is attached on every call to Initialize.
                _worker.DoWork += new DoWorkEventHandler(
                        delegate(object sender, DoWorkEventArgs args)
                        {
                            // Runs on a worker thread. An exception from Check ends DoWork, and
                            // BackgroundWorker passes it to RunWorkerCompleted, which has no
                            // handler here, so the page keeps its earlier state.
                            Updater.UpdateInfo[] updates = _updater.Check();
                            _UpdateChecked = true;
                            RemoveOldUpdates(ds.CurrentUserId, updates);

                            // Unlike the startup path, this takes the first reported update
                            // whether or not the user was already notified of it.
                            if (updates != null && updates.GetLength(0) > 0)
                            {
                                _UpdateUri = updates[0].Location;
                                _UpdateId = updates[0].Id;
                            }
                            else
                            {
                                _UpdateUri = null;
                                _UpdateId = null;
                            }
                            if (_UpdateUri != null)
                            {
                                // The status becomes AlreadyDownloaded when the user's downloaded
                                // list holds the ID, Available otherwise, and NotAvailable when
                                // nothing was found.
                                if(ds.CurrentUserId.DownloadedUpdatesId.IndexOf(_UpdateId) == -1) ds.IsUpdateAvailable = DataSource.UpdateStatus.Available;
                                else ds.IsUpdateAvailable = DataSource.UpdateStatus.AlreadyDownloaded;
                            }
                            else ds.IsUpdateAvailable = DataSource.UpdateStatus.NotAvailable;
                            
                            // call ui thread
                            _dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                new DispatcherOperationCallback(delegate(object a)
                                {
                                    // Raised through the dispatcher so that bindings re-read the
                                    // properties on the UI thread.
                                    OnPropertyChanged(new PropertyChangedEventArgs("IsUpdateAvailable"));
                                    OnPropertyChanged(new PropertyChangedEventArgs("WasUpdateChecked"));
                                    OnPropertyChanged(new PropertyChangedEventArgs("IsUpdateDownloaded"));
                                    return null;
                                }), null);
                        }
                    );
                _worker.RunWorkerAsync();
            }
        }

        // controller is to be displayed
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            // shifting focus
            FocusHelper.Focus(Button_5);
        }

        // notifications - INotifyPropertyChanged stuff
        public event PropertyChangedEventHandler PropertyChanged;

        // notifies observers that something changed
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // warn observers
            if (PropertyChanged != null) PropertyChanged(this, e);
        }

        // returns maximum page height for this page
        public virtual double GetMaxHeight()
        {
            // Measuring with unbounded space makes DesiredSize report the content's natural size;
            // GetMaxWidth relies on the same call.
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return DesiredSize.Height;
        }

        // returns maximum page width for this page
        public virtual double GetMaxWidth()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return DesiredSize.Width;
        }

        // returns unique unstranslated ID
        public virtual string GetId()
        {
            return "Update";
        }

        // controller is about to be displayed
        // lastPage page displayed before this one
        public virtual void OnActivated(IPage lastPage)
        {
            // The cast happens before the _Terminating check, so it is always done.
            DataSource ds = (DataSource)this.DataContext;

            // Terminating, we do not need to initialize that most
            if (_Terminating) return;

            // pop up, if any
            if (ds.IsAutomaticUpdateCheckMode)
            {
                // prompt user about update
                AutoCheckDlg dlg = new AutoCheckDlg();
                // Modal prompt. Every outcome below ends in Shutdown, so the application ends
                // after this dialog in automatic-check mode.
                bool? res = dlg.ShowDialog();
                if (res.HasValue && res.Value)
                {
                    // UseShellExecute lets Windows open the location with its registered handler
                    // instead of starting it as an executable.
                    Process.Start(new ProcessStartInfo(_UpdateUri) { UseShellExecute = true }); // downloads
                    List<string> notifiedIds = ds.CurrentUserId.NotifiedUpdatesId;
                    if (notifiedIds.IndexOf(_UpdateId) == -1)
                    {
                        notifiedIds.Add(_UpdateId);
                        // Writes the list back through the setter rather than relying only on the
                        // in-place Add; the downloaded list is handled the same way.
                        ds.CurrentUserId.NotifiedUpdatesId = notifiedIds;
                    }
                    List<string>downloadedIds = ds.CurrentUserId.DownloadedUpdatesId;
                    if (downloadedIds.IndexOf(_UpdateId) == -1)
                    {
                        downloadedIds.Add(_UpdateId);
                        ds.CurrentUserId.DownloadedUpdatesId = downloadedIds;
                    }
                    OnPropertyChanged(new PropertyChangedEventArgs("IsUpdateDownloaded"));
                }
                else if (dlg.DoNotShowUpdateAgain)
                {
                    // Declining with "do not show again" adds the ID only to the notified list, so
                    // the next startup check skips it (see Initialize) while it stays
                    // undownloaded.
                    List<string>notifiedIds = ds.CurrentUserId.NotifiedUpdatesId;
                    if (notifiedIds.IndexOf(_UpdateId) == -1)
                    {
                        notifiedIds.Add(_UpdateId);
                        ds.CurrentUserId.NotifiedUpdatesId = notifiedIds;
                    }
                }
                // in any case we have to close the application
                _Terminating = true;
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // dashboard instructions
            ds.Instructions = "";

            // hyperlink
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r\r" +
                       "/" + ds.GetPage("Identity").GetName() + "|Identity/\r" +
                       (ds.GetPage("Applications").WillActivate() ? "/" + ds.GetPage("Applications").GetName() + "|Applications/\r" : "") +
                       "/" + ds.GetPage("Settings").GetName() + "|Settings/\r" +
                       "/" + ds.GetPage("Help").GetName() + "|Help/";

            // automatic update detection
            CheckAutomatically = ds.Settings.UpdateCheckAuto;
            // Needed because assigning CheckAutomatically just above always sets IsDirty to true.
            IsDirty = false;

            OnPropertyChanged(new PropertyChangedEventArgs("CheckAutomatically"));
            OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
            OnPropertyChanged(new PropertyChangedEventArgs("WasUpdateChecked"));

            lock (_lock)
            {
                // Clears any stale in-progress flag so the check button works after the page is
                // revisited.
                _checkInProgress = false;
            }
        }

        // returns true when page is available and will activate
        public virtual bool WillActivate()
        {
            return true;
        }

        // custom action
        public virtual void CustomAction(string param)
        {
        }

        // returns true when page is available
        public virtual bool IsAvailable()
        {
            return true;
        }

        // apply modifications
        private bool Apply()
        {
            try
            {
                // Copies the bound checkbox value into Settings and saves it. Any exception is
                // shown to the user and reported as false, which keeps the page dirty.
                DataSource ds = (DataSource)this.DataContext;
                ds.Settings.UpdateCheckAuto = _CheckAutomatically;
                ds.Settings.Save();
                return true;
            }
            catch (Exception ex)
            {
                InfraTools.ShowError(Application.Current.MainWindow, ex);
                return false;
            }
        }

        private bool _isDirty;
        // set/unset is dirty flag
        public bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                _isDirty = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsDirty"));
            }
        }

        private bool _checkInProgress;

        // occurs when user hits "check now" button
        private void OnCheckNow(Object sender, RoutedEventArgs e)
        {
            // Prevents a second check from starting while the flag is set. The finally clears it
            // as soon as WaitWindow.WaitFor returns.
            if (_checkInProgress)
            {
                // already in progress, do nothing
                return;
            }

            try
            {
                _checkInProgress = true;
                DataSource ds = (DataSource)this.DataContext;

                WaitWindow.WaitFor(
                    new DoWorkEventHandler(
                        delegate(object arg1, DoWorkEventArgs arg2)
                        {
                            // The result is kept in locals here; the shared fields change only
                            // inside the dispatcher callback below.
                            Updater.UpdateInfo[] updates = _updater.Check();
                            RemoveOldUpdates(ds.CurrentUserId, updates);
                            string newUri = null;
                            string newId = null;
                            if (updates != null && updates.GetLength(0) > 0)
                            {
                                newUri = updates[0].Location;
                                newId = updates[0].Id;
                            }
                            else
                            {
                                newUri = null;
                                newId = null;
                            }
                            _dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                new DispatcherOperationCallback(delegate(object a)
                                        {
                                            // Replaces the current result only on the first check
                                            // or when the location changed. Example: an earlier
                                            // check found U1 and this one finds U1 again, so the
                                            // status, including AlreadyDownloaded, is left as it
                                            // was. A result of null sets NotAvailable.
                                            if (!_UpdateChecked || (newUri != _UpdateUri))
                                            {
                                                _UpdateUri = newUri;
                                                _UpdateId = newId;
                                                if (_UpdateUri != null)
                                                {
                                                    if (ds.CurrentUserId.DownloadedUpdatesId.IndexOf(_UpdateId) == -1)
                                                        ds.IsUpdateAvailable = DataSource.UpdateStatus.Available;
                                                    else
                                                        ds.IsUpdateAvailable = DataSource.UpdateStatus.AlreadyDownloaded;
                                                }
                                                else ds.IsUpdateAvailable = DataSource.UpdateStatus.NotAvailable;
                                            }
                                            // The checked flag and the notifications are updated
                                            // even when the result did not change.
                                            _UpdateChecked = true;
                                            OnPropertyChanged(new PropertyChangedEventArgs("IsUpdateAvailable"));
                                            OnPropertyChanged(new PropertyChangedEventArgs("WasUpdateChecked"));
                                            OnPropertyChanged(new PropertyChangedEventArgs("IsUpdateDownloaded"));
                                            return null;
                                        }),
                                        null);
                        }),
                    null);
            }
            finally
            {
                _checkInProgress = false;
            }
        }

        // occurs when user hits "download"
        private void OnDownload(Object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)this.DataContext;
            // Opens the current update location with the shell, adds its ID to the downloaded list
            // once, and sets the status to AlreadyDownloaded.
            Process.Start(new ProcessStartInfo(_UpdateUri) { UseShellExecute = true }); // downloads
            List<string> downloadedIds = ds.CurrentUserId.DownloadedUpdatesId;
            if (downloadedIds.IndexOf(_UpdateId) == -1)
            {
                downloadedIds.Add(_UpdateId);
                ds.CurrentUserId.DownloadedUpdatesId = downloadedIds;
            }
            ds.IsUpdateAvailable = DataSource.UpdateStatus.AlreadyDownloaded;
            OnPropertyChanged(new PropertyChangedEventArgs("IsUpdateDownloaded"));
            // shifting focus
            FocusHelper.Focus(Button_5);
        }

        // occurs when user hits "apply settings" button
        private void OnApply(Object sender, RoutedEventArgs e)
        {
            // On a successful save the page becomes clean; on failure it stays dirty.
            IsDirty = !Apply();

            // shifting focus
            FocusHelper.Focus(Button_5);
        }

        // IsVista - is this Windows Vista maybe ?
        public bool IsVista
        {
            get
            {
                // Delegated entirely to VistaTools.
                return onlyconnect.VistaTools.IsVista();
            }
        }

        // IsElevated - is the user in elevated mode ?
        public bool IsElevated
        {
            get
            {
                try
                {
                    DataSource ds = (DataSource)this.DataContext;
                    // True for an administrator, or when the saved settings report elevation. Any
                    // exception, including a missing DataContext path, yields false.
                    return InfraTools.IsAdministrator || (ds != null && ds.Settings.IsElevated);
                }
                // QlClr erros
                catch (Exception)
                {
                    return false;
                }
            }
        }

        // occurs when user hits "user mode"/"elevated mode" button
        private void OnEdit(Object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)this.DataContext;
            // After elevating, raises notifications so that bindings depending on elevation
            // re-query their values.
            ds.Elevate();
            OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
            OnPropertyChanged(new PropertyChangedEventArgs("IsCheckAutomaticallyEnabled"));
            // shifting focus
            FocusHelper.Focus(Button_5);
        }

        /// <summary>
        /// Holds the checkbox state until Apply writes it to Settings.UpdateCheckAuto.
        /// </summary>
        private bool _CheckAutomatically = false;
        public bool CheckAutomatically
        {
            get
            {
                return _CheckAutomatically;
            }
            set
            {
                _CheckAutomatically = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CheckAutomatically"));
                // Marks the page dirty on every assignment, even when the value is unchanged.
                IsDirty = true;
            }
        }

        public bool WasUpdateChecked
        {
            get
            {
                return _UpdateChecked;
            }
        }

        public bool IsUpdateAvailable
        {
            get
            {
                // Derived from the local _UpdateUri, not from ds.IsUpdateAvailable.
                return _UpdateUri != null;
            }
        }

        public bool IsUpdateDownloaded
        {
            get
            {
                DataSource ds = (DataSource)this.DataContext;
                // True only when an update is offered, a DataContext is set, and the user's
                // downloaded list holds its ID.
                return IsUpdateAvailable && (ds != null) && (ds.CurrentUserId.DownloadedUpdatesId.IndexOf(_UpdateId)
                    >= 0);
            }
        }

        private void OnClick(Object sender, RoutedEventArgs e)
        {
            // Any click wired to this handler counts as an unsaved edit.
            IsDirty = true;
        }

        /// <summary>
        /// Keeps, in both per-user lists, only the IDs that the latest check still reports, in the
        /// order of actualUpdates. Example: downloaded [A, B] with updates [B, C] becomes [B]. An
        /// empty array clears both lists.
        /// </summary>
        private void RemoveOldUpdates(UserId user, Updater.UpdateInfo[] actualUpdates)
        {
            List<string> knownDownloadedIds = user.DownloadedUpdatesId;
            List<string> keptDownloadedIds = new List<string>();
            foreach (Updater.UpdateInfo update in actualUpdates)
                if (knownDownloadedIds.IndexOf(update.Id) >= 0)
                    keptDownloadedIds.Add(update.Id);
            user.DownloadedUpdatesId = keptDownloadedIds;
            List<string> knownNotifiedIds = user.NotifiedUpdatesId;
            List<string> keptNotifiedIds = new List<string>();
            foreach (Updater.UpdateInfo update in actualUpdates)
                if (knownNotifiedIds.IndexOf(update.Id) >= 0)
                    keptNotifiedIds.Add(update.Id);
            user.NotifiedUpdatesId = keptNotifiedIds;
        }
	}
}
