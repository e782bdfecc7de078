/*
 * Builds and manages the help hub page. AddPages collects presenters for the tutorial, help,
 * about, product tour and, when the licence is invalid, licence pages into Presenters. Their names
 * go into _links at the same indexes, so LinkFired(n) opens the page shown as link n. GetPresenter
 * hands out presenters for this page, which are kept in _pagePresenters until released and receive
 * each new link array. On activation the sub-pages are rebuilt and the global navigator list and
 * links string are reset according to whether the user is verified or enrolled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for Help.xaml
    /// </summary>
    public partial class Help : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Sub-page presenters in link order; index n matches _links[n].
        /// </summary>
        public ObservableCollection<UIElement> Presenters
        {
            get { return _presenters; }
            set { _presenters = value; }
        }

        /// <summary>
        /// Presenters created by GetPresenter for this page and not yet released; AddPages pushes
        /// new link arrays to each of them.
        /// </summary>
        private List<IPagePresenter> _pagePresenters;

        public Help()
        {
            // The collections exist before InitializeComponent runs.
            _presenters = new ObservableCollection<UIElement>();
            _pagePresenters = new List<IPagePresenter>();
            _links = new string[10];
            InitializeComponent();
        }

        #region IPage Members

        public bool NeedsUserVerified()
        {
            return false;
        }

        public void LinkFired(byte number)
        {
            DataSource datasource = (DataSource)DataContext;

            // Numbers outside the built presenter list are ignored.
            if (_presenters.Count > number)
                datasource.CurrentPage = ((PagePresenter)(object)_presenters[number]).ChildPage;
        }

        public bool IsChangePossible(ref object page)
        {
            return true;
        }

        public string GetName()
        {
            return InfraTools.GetString("Help");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("HelpDesc");
        }

        public Array GetLinks()
        {
            return _links;
        }

        public BitmapSource GetIcon()
        {
            BitmapImage icon = new BitmapImage();
            icon.BeginInit();
            icon.UriSource = new Uri(Skin.GetSkinPath() + @"/chelpm.png", UriKind.RelativeOrAbsolute);
            icon.EndInit();
            return icon;
        }

        public BitmapSource GetIcon2()
        {
            return null;
        }

        public PagePresenter GetPresenter()
        {
            PagePresenter result = new PagePresenter();
            result.ChildPage = this;
            // Removing the presenter on release stops later AddPages calls from sending it links.
            result.OnRelease += delegate(IPagePresenter target)
            {
                _pagePresenters.Remove(target);
            };
            _pagePresenters.Add(result);
            return result;
        }

        public void Initialize(DataSource ds)
        {
            DataContext = ds;

            AddPages(ds);
        }

        private void AddPages(DataSource ds)
        {
            // Order is fixed: Tutorial, Help, About, ProductTour, then License. Missing pages
            // leave no gap. For example, without HelpHelp, About takes index 1 in both lists, so
            // LinkFired(1) opens About. At most five entries fill the ten slots.
            _links = new string[10];
            int i = 0;
            if (ds.GetPage("HelpTutorial") != null)
            {
                _presenters.Add(ds.GetPage("HelpTutorial").GetPresenter());
                _links[i++] = ds.GetPage("HelpTutorial").GetName();
            }

            if (ds.GetPage("HelpHelp") != null)
            {
                _presenters.Add(ds.GetPage("HelpHelp").GetPresenter());
                _links[i++] = ds.GetPage("HelpHelp").GetName();
            }

            if (ds.GetPage("HelpAbout") != null)
            {
                _presenters.Add(ds.GetPage("HelpAbout").GetPresenter());
                _links[i++] = ds.GetPage("HelpAbout").GetName();
            }

            if (ds.GetPage("HelpProductTour") != null)
            {
                _presenters.Add(ds.GetPage("HelpProductTour").GetPresenter());
                _links[i++] = ds.GetPage("HelpProductTour").GetName();
            }

            // The licence page is listed only while the licence is invalid.
            if (!ds.IsValidLicense && (ds.GetPage("LicensePage") != null))
            {
                _presenters.Add(ds.GetPage("LicensePage").GetPresenter());
                _links[i++] = ds.GetPage("LicensePage").GetName();
            }

            // A new array replaces _links, so every registered presenter must be given it again.
            foreach (IPagePresenter presenter in _pagePresenters)
            {
                presenter.SetLinks(_links);
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        #endregion

        private ObservableCollection<UIElement> _presenters;
        private string[] _links;

        #region IPage Members


        public virtual double GetMaxHeight()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return DesiredSize.Height;
        }

        public virtual double GetMaxWidth()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return DesiredSize.Width;
        }

        public virtual string GetId()
        {
            return "Help";
        }

        public virtual void OnActivated(IPage lastPage)
        {
            DataSource datasource = (DataSource)DataContext;

            // Old presenters are released and removed before rebuilding, so repeated activations
            // do not duplicate sub-pages.
            foreach (IPagePresenter pres in _presenters)
                pres.Release();
            _presenters.Clear();
            AddPages(datasource);

            // If MainWindow was just opened, all input integrations is not opened,
            // so hide all input area except help area
            List<IPage> l = new List<IPage>(2);
            // Verified users get StartPage as the navigator root and a links string of "/Name|Id/"
            // entries separated by \r.
            if (datasource.IsUserVerified)
            {

                l.Insert(0, datasource.GetPage("StartPage"));
                datasource.NavigatorList = l;
                datasource.Instructions = string.Empty;
                // When Applications will not activate, its part is empty and the leading "/" joins
                // Settings instead; when present, it ends with "\r/" to open the Settings entry.
                datasource.Links = "/" + datasource.GetPage("StartPage").GetName() + "|StartPage/\r\r" +
                    "/" + datasource.GetPage("Identity").GetName() + "|Identity/\r" +
                    "/" + (datasource.GetPage("Applications").WillActivate() ? datasource.GetPage("Applications").GetName() + "|Applications/\r/" : "") +
                    datasource.GetPage("Settings").GetName() + "|Settings/\r" +
                    "/" + datasource.GetPage("Help").GetName() + "|Help/";
            }
            else
            {
                // Unverified users get AuthentifyPage if enrolled and EnrollPage otherwise, with
                // Help as the only link.
                l.Insert(0, datasource.IsUserEnrolled ? datasource.GetPage("AuthentifyPage") : datasource.GetPage("EnrollPage"));
                datasource.NavigatorList = l;
                datasource.Instructions = string.Empty;
                datasource.Links = "/" + datasource.GetPage("Help").GetName() + "|Help/";
            }

            // With policy SimpleView equal to 1 (0 is the fallback argument), every presenter in
            // datasource.Presenters is marked not activated and this page's own presenters are
            // marked activated.
            if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
            {
                foreach (PagePresenter pres in datasource.Presenters)
                {
                    pres.WasActivated = false;
                }
                foreach (PagePresenter pres in _pagePresenters)
                {
                    pres.WasActivated = true;
                }
            }
        }

        public virtual bool WillActivate() { return true; }
        public virtual void CustomAction(string param) { }
        public virtual bool IsAvailable() { return true; }

        #endregion
    }
}
