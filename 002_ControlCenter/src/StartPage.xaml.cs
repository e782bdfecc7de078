/*
 * The Control Center's home hub ("StartPage"): a dashboard of the four top pages, Identity,
 * Applications, Settings and Help, each shown by its presenter. Link n opens presenter n's page.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
    public partial class StartPage : UserControl, IPage, INotifyPropertyChanged
    {
        private readonly ObservableCollection<UIElement> _presenters = new ObservableCollection<UIElement>();
        /// <summary>
        /// The ten slots are indexed like the presenters, and any slot past the pages found stays
        /// null.
        /// </summary>
        private string[] _links = new string[10];

        public StartPage()
        {
            InitializeComponent();
        }

        public ObservableCollection<UIElement> Presenters { get { return _presenters; } }

        private DataSource DS { get { return (DataSource)DataContext; } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void AddPages()
        {
            // The old presenters are released before being dropped, because each activation builds
            // new ones.
            foreach (IPagePresenter pp in _presenters)
                pp.Release();
            _presenters.Clear();
            _links = new string[10];
            int index = 0;
            // The order is fixed, so link n matches presenter n. A page that is missing or will
            // not activate is skipped and later ones move up; for example, with Applications
            // skipped, Settings becomes link 1.
            foreach (string id in new[] { "Identity", "Applications", "Settings", "Help" })
            {
                IPage page = DS.GetPage(id);
                if (page == null || !page.WillActivate()) continue;
                _presenters.Add(page.GetPresenter());
                _links[index++] = page.GetName();
            }
            // Presenters is still the same collection, so the event makes bindings read it again
            // after the rebuild.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Presenters"));
        }

        public bool NeedsUserVerified() { return false; }

        public void LinkFired(byte number)
        {
            // A number past the last presenter is ignored. The cast relies on every presenter
            // coming from GetPresenter as a PagePresenter.
            if (number < _presenters.Count)
                DS.CurrentPage = ((PagePresenter)_presenters[number]).ChildPage;
        }

        public bool IsChangePossible(ref object page) { return true; }
        public string GetName() { return InfraTools.GetString("StartPage"); }
        public string GetDescription() { return InfraTools.GetString("StartPageDesc"); }
        public Array GetLinks() { return _links; }
        public BitmapSource GetIcon() { return null; }
        public BitmapSource GetIcon2() { return null; }
        public PagePresenter GetPresenter() { return new PagePresenter { ChildPage = this }; }
        public void Initialize(DataSource ds) { DataContext = ds; }

        public double GetMaxHeight()
        {
            // Measuring with unbounded space makes DesiredSize the content's natural size rather
            // than its current layout size.
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return DesiredSize.Height;
        }

        public double GetMaxWidth()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return DesiredSize.Width;
        }

        public string GetId() { return "StartPage"; }

        public void OnActivated(IPage lastPage)
        {
            // The presenters are rebuilt on every activation, so the hub follows changes in which
            // pages will activate.
            AddPages();
            DS.Instructions = InfraTools.GetString("StartInstr");
        }

        public bool WillActivate() { return true; }
        public void CustomAction(string param) { }
        public bool IsAvailable() { return true; }
    }
}
