/*
 * Hub page for the identified user that gathers presenters and link names for its sub-pages. The
 * hands page is always first; the status, multifactor and password pages follow only for enrolled
 * users, and account operations comes last when that page exists. SetPresenters rebuilds the
 * Presenters collection and the parallel _links array, so link n and presenter n always refer to
 * the same sub-page, which LinkFired relies on. Each presenter of this page handed out by
 * GetPresenter is tracked until it is released, and every rebuild sends the new link names to all
 * of them. OnActivated sets the navigator, instructions and side links, then rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for Identity.xaml
    /// </summary>
    public partial class Identity : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Sub-page presenters in the same order as the names in _links.
        /// </summary>
        private ObservableCollection<UIElement> _presenters;
        /// <summary>
        /// Presenters of this page handed out by GetPresenter. Each is removed when it raises
        /// OnRelease.
        /// </summary>
        private List<IPagePresenter> _pagePresenters;
        /// <summary>
        /// Up to ten link names; unused slots stay null.
        /// </summary>
        private string[] _links;
        PropertyChangedEventHandler _propertyChanged;
        public bool NeedsUserVerified()
        {
            return true;
        }
        public ObservableCollection<UIElement> Presenters
        {
            get
            {
                return _presenters;
            }
            set
            {
                _presenters = value;
            }
        }

        public Identity()
        {
            _presenters = new ObservableCollection<UIElement>();
            _pagePresenters = new List<IPagePresenter>();
            _links = new string[10];

            InitializeComponent();
        }
        /// <summary>
        /// Link numbers index _presenters, and numbers past the end are ignored. For example, with
        /// three sub-pages, link 3 does nothing.
        /// </summary>
        public void LinkFired(byte number)
        {
            DataSource ds = ((DataSource)DataContext);
            if (_presenters.Count > number)
            {
                ds.CurrentPage = ((PagePresenter)(_presenters[number])).ChildPage;
            }
        }

        public bool IsChangePossible(ref object page)
        {
            return true;
        }
        public string GetName()
        {
            return InfraTools.GetString("Identity");
        }
        public string GetDescription()
        {
            return InfraTools.GetString("IdentityDesc");
        }
        public Array GetLinks()
        {
            return _links;
        }
        public BitmapSource GetIcon()
        {
            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri(Skin.GetSkinPath() + "/cident.png", UriKind.RelativeOrAbsolute);
            logo.EndInit();
            return logo;
        }
        public BitmapSource GetIcon2()
        {
            return null;
        }
        /// <summary>
        /// Rebuilds the sub-pages first so the new presenter gets current links. Links are then
        /// sent to every tracked presenter, the new one included.
        /// </summary>
        public PagePresenter GetPresenter()
        {
            SetPresenters();

            PagePresenter presenter = new PagePresenter();
            presenter.ChildPage = this;
            // Released presenters stop receiving later SetLinks calls.
            presenter.OnRelease += delegate(IPagePresenter target)
            {
                _pagePresenters.Remove(target);
            };
            _pagePresenters.Add(presenter);

            foreach (IPagePresenter p in _pagePresenters)
            {
                p.SetLinks(_links);
            }

            return presenter;
        }
        public void Initialize(DataSource ds)
        {
            DataContext = ds;
        }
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
            return "Identity";
        }
        /// <summary>
        /// Releases the old sub-page presenters before clearing them, then asks each page for a new
        /// presenter. _links gets a fresh array rather than being edited, so presenters that
        /// already hold the old array keep it unchanged. At most five entries are filled.
        /// </summary>
        private void SetPresenters()
        {
            DataSource ds = ((DataSource)DataContext);

            _links = new string[10];
            int linkIdx = 0;
            foreach (IPagePresenter p in _presenters)
            {
                p.Release();
            }
            _presenters.Clear();

            IPage handsPage = ds.GetPage("HandsPage");
            _presenters.Add(handsPage.GetPresenter());
            _links[linkIdx++] = handsPage.GetName();

            if (ds.IsUserEnrolled)
            {
                IPage statusPage = ds.GetPage("Status");
                if (statusPage != null)
                {
                    _presenters.Add(statusPage.GetPresenter());
                    _links[linkIdx++] = statusPage.GetName();
                }
                IPage multifactorPage = ds.GetPage("Multifactor");
                if (multifactorPage != null)
                {
                    _presenters.Add(multifactorPage.GetPresenter());
                    _links[linkIdx++] = multifactorPage.GetName();
                }
                IPage tbxPasswordPage = ds.GetPage("TBXPassword");
                if (tbxPasswordPage != null)
                {
                    _presenters.Add(tbxPasswordPage.GetPresenter());
                    _links[linkIdx++] = tbxPasswordPage.GetName();
                }
            }

            if (ds.GetPage("AccountOperations") != null)
            {
                _presenters.Add(ds.GetPage("AccountOperations").GetPresenter());
                _links[linkIdx++] = ds.GetPage("AccountOperations").GetName();
            }

            // Tells bindings that Presenters changed, since the collection was cleared and
            // refilled.
            OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));

        }
        /// <summary>
        /// The navigator holds only the start page. The side-link string uses the same "/name|Id/"
        /// format as the other pages. After the rebuild, the new links go to every tracked
        /// presenter, and the account operations page refreshes its own links.
        /// </summary>
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = ((DataSource)DataContext);
            List<IPage> navigatorList = new List<IPage>(2);
            navigatorList.Insert(0, ds.GetPage("StartPage"));
            ds.NavigatorList = navigatorList;
            ds.Instructions = InfraTools.GetString("IdentityInstr");
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r" +
                       "\r" +
                       "/" + ds.GetPage("Identity").GetName() + "|Identity/\r" +
                       "/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r" + "/" : "") +
                       ds.GetPage("Settings").GetName() + "|Settings/\r" +
                       "/" + ds.GetPage("Help").GetName() + "|Help/";
            SetPresenters();
            foreach (IPagePresenter p in _pagePresenters)
            {
                p.SetLinks(_links);
            }

            AccountOperations accountOperationsPage = ds.GetPage("AccountOperations") as AccountOperations;
            if (accountOperationsPage != null)
            {
                accountOperationsPage.SetLinks();
            }
        }
        public virtual bool WillActivate()
        {
            return true;
        }

        public virtual void CustomAction(string param)
        {

        }
        public virtual bool IsAvailable()
        {
            return true;
        }
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(dash);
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
        /// False when the user policy SelectUserShow is 0; the default is 1. Otherwise it is true
        /// when elevation is possible and, failing that, only for administrators. It enables the
        /// "More users" link.
        /// </summary>
        public bool CanManageUsers
        {
            get
            {
                if (InfraTools.GetUserPolicy<int>("SelectUserShow", 1) == 0)
                    return false;
                else
                    return InfraTools.IsElevationPossible ? true : InfraTools.IsAdministrator;
            }
        }
        /// <summary>
        /// Navigates to the SelectUser page only when that page exists.
        /// </summary>
        private void OnMoreUsers(object sender, RoutedEventArgs e)
        {
            DataSource ds = ((DataSource)DataContext);
            IPage page = ds.GetPage("SelectUser");
            if (page != null)
            {
                ds.CurrentPage = page;
            }
        }
    }
}
