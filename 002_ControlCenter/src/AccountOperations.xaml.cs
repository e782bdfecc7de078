/*
 * Presents a list of account actions whose entries depend on the current state: import, export,
 * delete, backup password and password reveal. SetLinks rebuilds the names from the data source
 * (import/export permission, enrollment, reveal eligibility) and pushes them to every presenter
 * this page has handed out. SetLinks runs on Initialize, on activation, and from BackupPassword
 * after a backup password is stored. LinkFired acts on a link number either by executing a
 * main-window command or by switching the current page.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ControlCenter.CommonControls;
using ControlCenter.Infrastructure.Tools;
using System.Collections.Generic;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for AccountOperations.xaml
    /// </summary>
    public partial class AccountOperations : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// The page's own presenter and those handed out by GetPresenter; released ones remove
        /// themselves, so SetLinks reaches only live presenters.
        /// </summary>
        private List<IPagePresenter> _pagePresenters = new List<IPagePresenter>();
        /// <summary>
        /// Link names built by SetLinks in the order listed there; unused slots are null.
        /// </summary>
        string[] _links = new string[10];

        #region IPage Members

        public bool NeedsUserVerified() { return false; }

        #endregion

        public AccountOperations()
        {
            InitializeComponent();
            // The page's own presenter reads the links before Initialize builds them, so SetLinks
            // updates it with the presenters handed out.
            _pagePresenters.Add(OwnPresenter);
        }

        #region IPage Members
        //links
        public void LinkFired(byte number)
        {
            DataSource ds = (DataSource)this.DataContext;

            // Numbers map to fixed actions: 0 import, 1 export, 2 delete, 3 backup password, 4
            // reveal; any other number does nothing.
            switch (number)
            {
                case 0:
                    {
						// CanExecute is checked with null, but the command runs with this page as
						// its parameter.
						if (MainWindow.ImportUser.CanExecute(null)) MainWindow.ImportUser.Execute(this);

						break;
                    }
                case 1:
                    //export data
                    {
                        // Export only navigates when the user is enrolled and import/export is
                        // allowed; otherwise the link is ignored.
                        if (ds.IsUserEnrolled && ds.CanImportExport)
                            ds.CurrentPage = ds.GetPage("Export");
                        break;
                    }
                case 2:
                    {
						if (MainWindow.DeleteUser.CanExecute(null)) MainWindow.DeleteUser.Execute(this);

                        break;
                    }
                case 3:
                    {
                        // Opening the backup password page requires an enrolled user.
                        if (ds.IsUserEnrolled)
                            ds.CurrentPage = ds.GetPage("BackupPassword");
                        break;
                    }
                case 4:
                    {
						if (MainWindow.RevealPasswordCmd.CanExecute(null)) MainWindow.RevealPasswordCmd.Execute(this);
                        break;
                    }
            }
        }
        public bool IsChangePossible(ref object page)
        {
            return true;
        }

        public bool IsRevealWinPwd
        {
            get
            {
                // On biometric Windows systems reveal is offered only with fingerprint logon, and
                // is false while no data source is attached; on other systems it is always true.
                if (Win7Tools.IsWinBio())
                {
                    DataSource ds = (DataSource)this.DataContext;
                    if (ds == null)
                        return false;
                    SettingsStorage settings = ds.Settings;
                    return (settings.LogonType == SettingsStorage.TLogonType.FINGEPRINT);
                }
                else
                {
                    return true;
                }
            }
        }
        #endregion
        #region IPage Members

        public string GetName()
        {
            return InfraTools.GetString("AccountOp");
        }
        public string GetDescription()
        {
            return InfraTools.GetString("AccountOpDesc");
        }
        public Array GetLinks()
        {
            return _links;
        }
        public BitmapSource GetIcon()
        {
			BitmapImage bi = new BitmapImage();
			bi.BeginInit();
			bi.UriSource = new Uri(Skin.GetSkinPath() + "/ciimpex.png", UriKind.RelativeOrAbsolute);
			bi.EndInit();

			return bi;
        }
        public BitmapSource GetIcon2()
        { return null; }
        public PagePresenter GetPresenter()
        {
            PagePresenter ps = new PagePresenter();
            ps.ChildPage = this;
            ps.OnRelease += delegate(IPagePresenter target) { _pagePresenters.Remove(target); };
            _pagePresenters.Add(ps);
            return ps;
        }

        public void SetLinks()
        {
            DataSource ds = (DataSource)this.DataContext;
            _links = new string[10];
            // Each entry keeps the slot of its action in LinkFired; a disabled one stays null.
            if (ds.CanImportExport)
                _links[0] = InfraTools.GetString("Import");
            if (ds.IsUserEnrolled && ds.CanImportExport)
                _links[1] = InfraTools.GetString("Export");
            if (ds.IsUserEnrolled)
                _links[2] = InfraTools.GetString("Delete");
            if (ds.IsUserEnrolled)
                _links[3] = InfraTools.GetString("BackupPassword");
            if (ds.IsUserEnrolled && IsRevealWinPwd)
                _links[4] = InfraTools.GetString("RevealPassword");

            // Existing presenters get the new array; presenters created later receive links only
            // on the next SetLinks call.
            foreach (IPagePresenter ps in _pagePresenters)
            {
                ps.SetLinks(_links);
            }
        }

        public void Initialize(DataSource ds)
        {
            this.DataContext = ds;
            // DataContext must be set first because SetLinks reads the data source from it.
            SetLinks();
        }
        #endregion


        #region IPage Members


        public virtual double GetMaxHeight()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return this.DesiredSize.Height;
        }

        public virtual double GetMaxWidth()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return this.DesiredSize.Width;
        }

        public virtual string GetId()
        {
            return "AccountOperations";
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

        #region IPage Members

        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)this.DataContext;
            ds.Instructions = InfraTools.GetString("AccountOpInstr");
            // The Applications entry is included only when that page's WillActivate returns true;
            // the other entries are always present.
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|" + "StartPage" + "/" + "\r" +
                       "\r/" + ds.GetPage("Identity").GetName() + "|" + "Identity" + "/" +
                       (ds.GetPage("Applications").WillActivate() ? "\r/" + ds.GetPage("Applications").GetName() + "|" + "Applications" + "/" : "") +
                    "\r/" + ds.GetPage("Settings").GetName() + "|" + "Settings" + "/" +
                       "\r/" + ds.GetPage("Help").GetName() + "|" + "Help" + "/";

            // Links are rebuilt on each activation because enrollment, permissions or logon type
            // may have changed since the last build.
            SetLinks();
            // IsRevealWinPwd has no setter that notifies, so bindings are told to re-read it here.
            OnPropertyChanged(new PropertyChangedEventArgs("IsRevealWinPwd"));
        }

        public virtual bool WillActivate()
        {
            return true;
        }

        public virtual void CustomAction(string param)
        {
        }

        #endregion



        #region IPage Members


        public virtual bool IsAvailable()
        {
            return true;
        }

        #endregion

        private void OnIsVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Moves keyboard focus to the panel whenever visibility changes.
            FocusHelper.Focus(StackPanel_1);
        }
    }
}
