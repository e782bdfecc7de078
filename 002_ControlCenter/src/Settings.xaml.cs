/*
 * Hub page that lists the settings sub-pages. Initialize fetches each sub-page by name from the
 * DataSource and skips any that are missing. For each page it adds a presenter to Presenters, the
 * page to _siblings and its name to _links, all at the same index, so LinkFired(n) opens the nth
 * one. The page list depends on the SimpleView and NotAdvancedSet policies and on
 * Win7Tools.IsWinBio. Presenters of this hub are tracked until released and receive the link
 * names. In simple view, activation hands the sub-pages to the DataSource as siblings and jumps to
 * the first.
 */
namespace ControlCenter
{
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
    public partial class Settings : UserControl, IPage, INotifyPropertyChanged {
        /// <summary>
        /// Unlike the Logon page, opening the hub does not ask for user verification.
        /// </summary>
        public Boolean NeedsUserVerified() {
            return false;
        }

        private ObservableCollection<UIElement> _presenters;
        public ObservableCollection<UIElement> Presenters {
            get { return _presenters; }
            set { _presenters = value; }
        }

		public Settings() {
            _presenters = new ObservableCollection<UIElement>();
            _siblings = new ObservableCollection<IPage>();
            _pagePresenters = new List<IPagePresenter>();
			_links = new String[10];
			InitializeComponent();
		}

		/// <summary>
		/// number indexes _presenters, which AddPage fills in the same order as _links; an index
		/// past the end is ignored.
		/// </summary>
		public void LinkFired(byte number) {
			DataSource ds = (DataSource)DataContext;
            if (_presenters.Count > number)
                ds.CurrentPage = ((PagePresenter)_presenters[number]).ChildPage;
		}

		public Boolean IsChangePossible(ref Object page) {
			return true;
		}

		public String GetName() {
			return InfraTools.GetString("Settings");
		}

		public String GetDescription() {
			return InfraTools.GetString("SettingsDesc");
		}

		public System.Array GetLinks() {
			return _links;
		}

		public BitmapSource GetIcon() {
			BitmapImage image = new BitmapImage();
			image.BeginInit();
			image.UriSource = new Uri(Skin.GetSkinPath() + "/csetting.png", UriKind.RelativeOrAbsolute);
			image.EndInit();

			return image;
		}
        public BitmapSource GetIcon2() {
            return null;
        }


        private List<IPagePresenter> _pagePresenters;

		/// <summary>
		/// Each call creates and tracks a new presenter until its OnRelease fires. Initialize
		/// pushes the link names only to presenters tracked at that moment.
		/// </summary>
		public PagePresenter GetPresenter() {
            PagePresenter presenter = new PagePresenter();
            presenter.ChildPage = this;
            presenter.OnRelease += (target) => {
                _pagePresenters.Remove(target);
            };
            _pagePresenters.Add(presenter);
			return presenter;
		}

		/// <summary>
		/// _links is recreated with 10 slots and unfilled slots stay null. The longest branch adds
		/// 8 pages: Logon, TBXSettings, SelectSkin, Sound, Scrolling, Update, BiometrySettings and
		/// Policies.
		/// </summary>
		public void Initialize(DataSource ds) {
			DataContext = ds;

			_links = new String[10];
			int i = 0;

            if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1) {
                // The logon entry is W7Logon when IsWinBio is true and Logon otherwise.
                AddPage(ds, ControlCenter.Infrastructure.Tools.Win7Tools.IsWinBio() ? "W7Logon" : "Logon", ref i);
                AddPage(ds, "SelectSkin", ref i);
                AddPage(ds, "Update",  ref i);
                AddPage(ds, "AccountOperations", ref i);
            }
            else {
                AddPage(ds, ControlCenter.Infrastructure.Tools.Win7Tools.IsWinBio() ? "W7Logon" : "Logon", ref i);
                AddPage(ds, "TBXSettings", ref i);
                AddPage(ds, "SelectSkin", ref i);
                AddPage(ds, "Sound", ref i);
                AddPage(ds, "Scrolling", ref i);
                AddPage(ds, "Update", ref i);
                if (InfraTools.GetPolicy<int>("NotAdvancedSet", 0) == 1) {
                    AddPage(ds, "BiometrySettings", ref i);
                    AddPage(ds, "Policies", ref i);
                }
                else {
                    AddPage(ds, "SettingsAdvanced", ref i);
                }
            }
            foreach (IPagePresenter presenter in _pagePresenters)
                presenter.SetLinks(_links);
            OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));
		}

        /// <summary>
        /// A name the DataSource cannot resolve is skipped without advancing index, so _links has
        /// no gaps. For example, if TBXSettings returns null, SelectSkin takes slot 1.
        /// </summary>
        private void AddPage(DataSource ds, string name, ref int index) {
            IPage p = ds.GetPage(name);
            if (p != null) {
                var page = p.GetPresenter();
                _presenters.Add(page);
                _siblings.Add(p);
                _links[index++] = p.GetName();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(PropertyChangedEventArgs e) {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
		}

        private ObservableCollection<IPage> _siblings;
        private String[] _links;

        public virtual double GetMaxHeight()
        {
            this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return this.DesiredSize.Height;
        }

        public virtual double GetMaxWidth()
        {
            this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return this.DesiredSize.Width;
        }

        public virtual string GetId()
        {
            return "Settings";
        }

        /// <summary>
        /// Leaves wizard mode, clears the instructions and builds the same link string as the Logon
        /// page.
        /// </summary>
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)DataContext;
            ds.IsWizardMode = false;
            ds.Instructions = String.Empty;

            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/" +
"\r" +
"\r/" + ds.GetPage("Identity").GetName() + "|Identity/" +
"\r/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/" + "\r/" : "") + ds.GetPage("Settings").GetName() + "|Settings/" +
"\r/" + ds.GetPage("Help").GetName() + "|Help/";
            // for simple view, use presenters otherwise
           if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
            {
                ds.Siblings = _siblings;
                ds.CurrentPage = _siblings[0];
                // All DataSource presenters are cleared first, and only then are this hub's
                // tracked presenters marked. This order leaves exactly the hub's own presenters
                // flagged, whatever their earlier state.
                foreach (PagePresenter p in ds.Presenters)
                    p.WasActivated = false;
                foreach (PagePresenter p in _pagePresenters)
                    p.WasActivated = true;
            }
        }

        public virtual Boolean WillActivate()
        {
            return true;
        }

        public virtual void CustomAction(String param)
        {
        }

        public virtual Boolean IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// Focus moves to the dashboard whenever the hub's visibility changes.
        /// </summary>
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(dash);
        }
    }
}
