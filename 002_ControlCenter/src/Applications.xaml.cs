/*
 * Builds a dashboard page that collects presenters for a fixed sequence of tool pages from the
 * DataSource and exposes them through the bindable Presenters collection. It also records each
 * added page's name in a parallel links array. Initialize and OnActivated both rebuild the list:
 * they release the old presenters, add the new ones, push the link names to every presenter this
 * page has handed out, and raise a change notification. A fired link number selects the presenter
 * at the same index. Link text and presenter order stay aligned because both are filled in the
 * same pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ControlCenter;
using ControlCenter.Infrastructure.Tools;
using System.Collections.ObjectModel;
using ControlCenter.CommonControls;
using System.Windows.Threading;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for Applications.xaml
    /// </summary>
    public partial class Applications : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Presenters of the child pages, in the order AddPages added them; entry i belongs to the
        /// name in _links[i].
        /// </summary>
        private ObservableCollection<UIElement> _presenters = new ObservableCollection<UIElement>();
        public ObservableCollection<UIElement> Presenters
        {
            get { return _presenters; }
            set { _presenters = value; }
        }


        /// <summary>
        /// Presenters of this page handed out by GetPresenter; each one removes itself on release,
        /// so link updates only reach live presenters.
        /// </summary>
        private List<IPagePresenter> _pagePresenters = new List<IPagePresenter>();
        /// <summary>
        /// Display names of the added child pages, one per slot in insertion order; slots past the
        /// last added page stay null.
        /// </summary>
        private string[] _links = new string[10];
        public bool NeedsUserVerified() { return false; }


        //links
        public void LinkFired(byte number)
        {
            DataSource ds = (DataSource)DataContext;
            // Out-of-range numbers do nothing; with six pages added, link 6 or higher is ignored.
            if (_presenters.Count > number)
                ds.CurrentPage = ((PagePresenter)_presenters[number]).ChildPage;
        }

        //is change possible (unsaved pages)
        public bool IsChangePossible(ref object page)
        {
            return true;
        }


        public Applications()
        {
            InitializeComponent();
        }
        public string GetName()
        { return InfraTools.GetString("Applications"); }
        public string GetDescription()
        { return InfraTools.GetString("ApplicationsDesc"); }
        public Array GetLinks()
        { return _links; }
        public BitmapSource GetIcon()
        {
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(Skin.GetSkinPath() + "/calaunch.png", UriKind.RelativeOrAbsolute);
            bi.EndInit();

            return bi;
        }
        public BitmapSource GetIcon2()
        { return null; }
        public PagePresenter GetPresenter()
        {
            PagePresenter ps = new PagePresenter();
            ps.ChildPage = this;
            // The release handler keeps _pagePresenters limited to presenters still in use.
            ps.OnRelease += delegate(IPagePresenter target) { _pagePresenters.Remove(target); };
            _pagePresenters.Add(ps);
            return ps;
        }

        public void Initialize(DataSource ds)
        { this.DataContext = ds;
            // Builds the child list as soon as the data source is known, so links exist before the
            // first activation.
            AddPages(ds);

        }
        private void AddPage(DataSource ds, string name, ref int index)
        {
            // Pages the data source does not return are skipped and use no index, so the following
            // pages move up one slot.
            IPage page = ds.GetPage(name);
            if (page != null)
            {
                _presenters.Add(page.GetPresenter());
                // The index advances only when a page was added, keeping link numbers equal to
                // positions in _presenters.
                _links[index++] = page.GetName();
            }

        }


        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(dash);
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        #region IPage Members


        public virtual double GetMaxHeight()
        {
            // Measuring against infinite space makes DesiredSize the content's unconstrained
            // natural size.
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return this.DesiredSize.Height;
        }

        public virtual double GetMaxWidth()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return this.DesiredSize.Width;
        }

        #endregion
        #region IPage Members


        public virtual string GetId()
        {
            return "Applications";
        }

        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)this.DataContext;

            // Rebuilding on every activation picks up changes such as an OTP module becoming
            // available.
            AddPages(ds);


            ds.Instructions = InfraTools.GetString("ApplicationsInstr");


            // Each entry is written as /display name|page id/, and entries are joined by \r; the
            // start page entry is followed by two \r instead of one.
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|" + "StartPage" + "/" + "\r" +
                       "\r/" + ds.GetPage("Identity").GetName() + "|" + "Identity" + "/" +
                       "\r/" + ds.GetPage("Applications").GetName() + "|" + "Applications" + "/" +
                       "\r/" + ds.GetPage("Settings").GetName() + "|" + "Settings" + "/" +
                       "\r/" + ds.GetPage("Help").GetName() + "|" + "Help" + "/";


        }

        private void AddPages(DataSource ds)
        {

            // A fresh array keeps names from a previous build out of slots that are not refilled.
            _links = new string[10];
            int count = 0;

            // Old presenters are released before clearing, so their release handlers can run
            // before new ones are added.
            foreach (IPagePresenter pp in _presenters)
                pp.Release();
            _presenters.Clear();
            AddPage(ds, "AppLauncher", ref count);
            AddPage(ds, "PbMain", ref count);
            AddPage(ds, "SpgMain", ref count);
            AddPage(ds, "Encrypted", ref count);
            AddPage(ds, "EWallet", ref count);
            // When no OTP module is available, Biomenu and DeviceLock each land one index lower.
            if( QlClr.Otp.Module.IsSomeAvailable() )
                AddPage(ds, "OtpMain", ref count);
            AddPage(ds, "Biomenu", ref count);
            AddPage(ds, "DeviceLock", ref count);


            foreach (IPagePresenter ps in _pagePresenters)
                ps.SetLinks(_links);
            // Raised even though the collection instance is unchanged, so bindings re-read
            // Presenters.
            OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));
        }

        public virtual bool WillActivate()
        {

            DataSource ds = (DataSource)this.DataContext;

            // The page is offered only to an enrolled user.
            if (!ds.IsUserEnrolled) return false;
            return true;
        }

        public virtual void CustomAction(string param)
        {
        }

        #endregion


        public virtual bool IsAvailable()
        {
            return true;
        }
    }
}
