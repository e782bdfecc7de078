/*
 * Menu entry that shows no content of its own: activating it sends navigation straight back to the
 * previous page and opens the help file through Windows Forms. It needs no user verification, has
 * no links, and nothing in this class adds to its Presenters collection.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AxWMPLib;
using System.Windows.Forms;
using System.Text;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for HelpHelp.xaml
    /// </summary>
    public partial class HelpHelp : System.Windows.Controls.UserControl, IPage, INotifyPropertyChanged
    {
        private ObservableCollection<UIElement> _presenters;
        PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// False, so help can be reached before the user is verified.
        /// </summary>
        public bool NeedsUserVerified()
        {
            return false;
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

        public HelpHelp()
        {
            _presenters = new ObservableCollection<UIElement>();
            InitializeComponent();
        }
        public void LinkFired(byte number)
        {
        }

        public bool IsChangePossible(ref object page)
        {
            return true;
        }
        public string GetName()
        {
            return InfraTools.GetString("HelpH");
        }
        public string GetDescription()
        {
            return InfraTools.GetString("HelpHDesc");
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
            logo.UriSource = new Uri(Skin.GetSkinPath() + "/chelp.png", UriKind.RelativeOrAbsolute);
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
        /// <summary>
        /// Raises a Presenters change after the data context is set.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            DataContext = ds;
            OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));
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
        /// Measuring with unlimited space gives the control's natural size.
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
            return "HelpHelp";
        }
        /// <summary>
        /// Restores lastPage as the current page first, so the menu never stays on this empty page.
        /// It then opens the help file named by HelpProvider.HelpNamespace through Help.ShowHelp,
        /// with no parent control.
        /// </summary>
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)DataContext;
            ds.CurrentPage = lastPage;

            System.Windows.Forms.Help.ShowHelp(null, HelpProvider.HelpNamespace);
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
    }
}
