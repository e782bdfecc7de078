/*
 * The application launcher page ("AppLauncher") of the Applications hub. It lists the identified
 * user's launcher entries (each an ApplicationRecord array in User.Applications); add and edit open
 * AppList over the entry's records and write them back on OK. Run starts an entry's records. The
 * shared start-menu ContextMenu is filled from the Start Menu folders; a pick sets
 * _startMenuTitle/_startMenuApplication, and when the pick was made from this page (not inside an
 * AppList) it becomes a new entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ControlCenter;
using PasswordBankClr;
using QlClr;

namespace AlaunchAsm
{
    public partial class AppLauncher : UserControl, IPage
    {
        /// <summary>
        /// Initialize sets this field, and the members below read it, so they need Initialize to
        /// have run.
        /// </summary>
        public DataSource _dataSource;
        /// <summary>
        /// It is filled on the first OnAddFromMenu and then kept, and its Closed event drives
        /// OnMenuClosed.
        /// </summary>
        public ContextMenu _appsMenu = new ContextMenu();
        /// <summary>
        /// These are the current user's and all users' Start Menu folders; FillStartMenu skips any
        /// that do not exist.
        /// </summary>
        public List<string> _menuPaths = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
        };
        /// <summary>
        /// While this is true, OnMenuClosed adds no entry and leaves the pick in the two fields
        /// below.
        /// </summary>
        public bool _menuInsideAppList;
        public int _maxAssignedApps = 10;
        public Type _webRegistrationType = typeof(WebRegistration);
        public string _startMenuTitle = "";
        public string _startMenuApplication = "";

        public AppLauncher()
        {
            InitializeComponent();
            _appsMenu.Closed += OnMenuClosed;
        }

        /// <summary>
        /// This is true as long as _webRegistrationType is set, which it is from construction.
        /// </summary>
        public bool IsWebRegistration { get { return _webRegistrationType != null; } }

        /// <summary>
        /// This is null when no user is identified. Otherwise it is the user's own list, so adding,
        /// replacing or removing here changes User.Applications.
        /// </summary>
        private List<ApplicationRecord[]> Entries
        {
            get { return _dataSource.IdentifiedUser == null ? null : _dataSource.IdentifiedUser.Applications; }
        }

        private void Refresh()
        {
            // The rows are built in the order of Entries, so OnEdit, OnDelete and OnRun use
            // SelectedIndex as an index into Entries.
            entries.Items.Clear();
            if (Entries == null) return;
            foreach (ApplicationRecord[] entry in Entries)
                entries.Items.Add(entry.Length == 0 ? "" : entry[0].mTitle);
        }

        /// <summary>Adds a menu item per program under the given folders, a submenu per sub-folder.</summary>
        public void FillStartMenu(ItemCollection items, List<string> paths, bool recursive)
        {
            foreach (string path in paths.Where(Directory.Exists))
            {
                // Sub-folders come first, as submenus. One that ends with no items is not added,
                // for example a folder holding only .ini files.
                if (recursive)
                    foreach (string dir in Directory.GetDirectories(path))
                    {
                        MenuItem sub = new MenuItem { Header = Path.GetFileName(dir) };
                        FillStartMenu(sub.Items, new List<string> { dir }, true);
                        if (sub.Items.Count > 0) items.Add(sub);
                    }
                // .ini files are left out, and every other file becomes an item whose Tag keeps
                // its full path.
                foreach (string file in Directory.GetFiles(path).Where(f => !f.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)))
                {
                    MenuItem item = new MenuItem { Header = Path.GetFileNameWithoutExtension(file), Tag = file };
                    // A click records the pick and closes the menu, which raises Closed and so
                    // runs OnMenuClosed.
                    item.Click += (s, e) =>
                    {
                        _startMenuTitle = (string)((MenuItem)s).Header;
                        _startMenuApplication = (string)((MenuItem)s).Tag;
                        _appsMenu.IsOpen = false;
                    };
                    items.Add(item);
                }
            }
        }

        public void OnMenuClosed(object sender, RoutedEventArgs e)
        {
            // Nothing is added inside an AppList, when the menu closed without a pick (empty
            // application), or with no identified user.
            if (_menuInsideAppList || _startMenuApplication.Length == 0 || Entries == null) return;
            ApplicationRecord record = new ApplicationRecord(ApplicationRecordType.Application)
            {
                mTitle = _startMenuTitle, mApplication = _startMenuApplication, mParameters = ""
            };
            // The pick is cleared before the cap check, so a later close without a pick cannot add
            // the same program again.
            _startMenuTitle = _startMenuApplication = "";
            // The licence cap that AppList applies when adding.
            if (!_dataSource.IsFullVersion && Entries.Count >= BioFrame.GetBioFrame().GetLimitationNumber("AppLauncher", "MaxApps", 1))
            {
                // The cap counts entries, not records, and a rejected pick is dropped.
                MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("AppLimitReached"), InfraTools.GetString("Caption"), MessageBoxButton.OK);
                return;
            }
            // A Start Menu pick becomes an entry holding a single Application record with empty
            // parameters.
            Entries.Add(new[] { record });
            Refresh();
        }

        /// <summary>Opens AppList over the records; on OK they replace the entry (index -1 adds one).</summary>
        private void EditEntry(int index)
        {
            if (Entries == null) return;
            // An index of -1 means add, which starts an empty list; otherwise AppList works on a
            // list built from the entry's records.
            bool adding = index < 0;
            AppRecordsList records = adding ? new AppRecordsList() : AppRecordsList.FromRecords(this, Entries[index]);
            AppList dlg = new AppList(this, records, adding) { Owner = Application.Current.MainWindow };
            // Any result other than OK leaves Entries as it was.
            if (dlg.ShowDialog() != true) return;
            // When adding, an empty list adds nothing. Editing an entry down to no records removes
            // it; otherwise the records replace it.
            if (adding && records.Count > 0) Entries.Add(records.ToRecords());
            else if (!adding && records.Count == 0) Entries.RemoveAt(index);
            else if (!adding) Entries[index] = records.ToRecords();
            Refresh();
        }

        private void OnAdd(object sender, RoutedEventArgs e) { EditEntry(-1); }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            if (entries.SelectedIndex >= 0) EditEntry(entries.SelectedIndex);
        }

        private void OnAddFromMenu(object sender, RoutedEventArgs e)
        {
            // The folders are read only while the menu is empty, so a menu that found no programs
            // is read again next time.
            if (_appsMenu.Items.Count == 0) FillStartMenu(_appsMenu.Items, _menuPaths, true);
            _appsMenu.PlacementTarget = this;
            _appsMenu.IsOpen = true;
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            if (entries.SelectedIndex < 0 || MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("DeleteApplication"),
                InfraTools.GetString("Caption"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Removing by the row index works because Refresh builds the rows in the order of
            // Entries.
            Entries.RemoveAt(entries.SelectedIndex);
            Refresh();
        }

        /// <summary>Starts each record of the selected entry; a web registration opens its page.</summary>
        private void OnRun(object sender, RoutedEventArgs e)
        {
            if (entries.SelectedIndex < 0) return;
            foreach (ApplicationRecord r in Entries[entries.SelectedIndex])
            {
                // A null parameter string becomes empty for the process start.
                string file = r.mApplication, args = r.mParameters ?? "";
                if (r.mType == ApplicationRecordType.WebRegistration)
                {
                    // For a web registration, mParameters holds the registration's guid and the
                    // launched file is its frame URL. Every such record loads all registrations
                    // again.
                    WebRegistration reg = Registration.LoadAll().OfType<WebRegistration>().FirstOrDefault(w => w.mGuid == r.mParameters);
                    // If the registration is no longer found, that record is skipped and the
                    // others still start.
                    if (reg == null) continue;
                    file = reg.mFrameUrl;
                    args = "";
                }
                if (!string.IsNullOrEmpty(file))
                    Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });
            }
        }

        #region IPage Members
        /// <summary>
        /// The page needs a verified user because Entries comes from IdentifiedUser.
        /// </summary>
        public bool NeedsUserVerified() { return true; }
        /// <summary>
        /// Any link number returns to this page.
        /// </summary>
        public void LinkFired(byte number) { _dataSource.CurrentPage = this; }
        public bool IsChangePossible(ref object page) { return true; }
        public string GetName() { return InfraTools.GetString("AppLauncher"); }
        public string GetDescription() { return InfraTools.GetString("AppLauncherDesc"); }
        public Array GetLinks() { return new string[0]; }

        public BitmapSource GetIcon()
        {
            // Setting UriSource between BeginInit and EndInit loads the icon from the skin folder.
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(Skin.GetSkinPath() + "/calaunch.png", UriKind.RelativeOrAbsolute);
            bi.EndInit();
            return bi;
        }

        public BitmapSource GetIcon2() { return null; }
        public PagePresenter GetPresenter() { return new PagePresenter { ChildPage = this }; }

        public void Initialize(DataSource ds)
        {
            _dataSource = ds;
            // _dataSource is for the code and DataContext is for the XAML bindings.
            DataContext = ds;
        }

        public double GetMaxHeight()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return DesiredSize.Height;
        }

        public double GetMaxWidth()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return DesiredSize.Width;
        }

        public string GetId() { return "AppLauncher"; }

        public void OnActivated(IPage lastPage)
        {
            // The rows are rebuilt from the current user's entries every time the page is shown.
            Refresh();
            _dataSource.Instructions = InfraTools.GetString("AppLauncherInstr");
            // Each link is '/name|id/', with \r between links, pointing to StartPage and
            // Applications.
            _dataSource.Links = "/" + _dataSource.GetPage("StartPage").GetName() + "|StartPage/\r" +
                                "\r/" + _dataSource.GetPage("Applications").GetName() + "|Applications/";
        }

        public bool WillActivate() { return true; }
        public void CustomAction(string param) { }
        public bool IsAvailable() { return true; }
        #endregion
    }
}
