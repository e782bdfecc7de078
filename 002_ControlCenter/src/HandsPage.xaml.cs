/*
 * The fingers page of the Identity hub: the Hands control shows the identified user's enrolled
 * fingers, and checking or unchecking a finger adds it to or removes it from the user's
 * EnrolledFingers. OneFinger tells DataSource.CheckMissingItems that a second finger is missing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
    public partial class HandsPage : UserControl, IPage
    {
        /// <summary>
        /// A dependency property, so the page's XAML can bind to it. OnActivated replaces the whole
        /// collection instead of editing it.
        /// </summary>
        public static readonly DependencyProperty FingersProperty = DependencyProperty.Register(
            "Fingers", typeof(ObservableCollection<byte>), typeof(HandsPage));

        public HandsPage()
        {
            InitializeComponent();
        }

        public ObservableCollection<byte> Fingers
        {
            get { return (ObservableCollection<byte>)GetValue(FingersProperty); }
            set { SetValue(FingersProperty, value); }
        }

        /// <summary>
        /// True with zero or one finger, and also before OnActivated has set Fingers. For example,
        /// fingers {2} give true and {2,7} give false.
        /// </summary>
        public bool OneFinger { get { return Fingers == null || Fingers.Count <= 1; } }

        private DataSource DS { get { return (DataSource)DataContext; } }

        /// <summary>
        /// Adds the checked finger to the user's list only if it is not already there, then has
        /// DataSource check again what is missing. Without an identified user it does nothing.
        /// </summary>
        private void OnFingerAdded(object sender, RoutedPropertyChangedEventArgs<byte> e)
        {
            if (DS.IdentifiedUser == null) return;
            if (!DS.IdentifiedUser.EnrolledFingers.Contains(e.NewValue))
                DS.IdentifiedUser.EnrolledFingers.Add(e.NewValue);
            DS.CheckMissingItems();
        }

        private void OnFingerRemoved(object sender, RoutedPropertyChangedEventArgs<byte> e)
        {
            if (DS.IdentifiedUser == null) return;
            // The finger to remove arrives in e.NewValue, as it does for an added finger.
            DS.IdentifiedUser.EnrolledFingers.Remove(e.NewValue);
            DS.CheckMissingItems();
        }

        public bool NeedsUserVerified() { return true; }
        public void LinkFired(byte number) { DS.CurrentPage = this; }
        public bool IsChangePossible(ref object page) { return true; }
        public string GetName() { return InfraTools.GetString("Fingers"); }
        public string GetDescription() { return InfraTools.GetString("FingersDesc"); }
        public Array GetLinks() { return new string[0]; }

        /// <summary>
        /// Builds a new BitmapImage from cident.png in the skin folder on every call.
        /// </summary>
        public BitmapSource GetIcon()
        {
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(Skin.GetSkinPath() + "/cident.png", UriKind.RelativeOrAbsolute);
            bi.EndInit();
            return bi;
        }

        public BitmapSource GetIcon2() { return null; }

        public PagePresenter GetPresenter()
        {
            return new PagePresenter { ChildPage = this };
        }

        /// <summary>
        /// Only stores the DataSource. Fingers stays null until OnActivated runs.
        /// </summary>
        public void Initialize(DataSource ds) { DataContext = ds; }

        /// <summary>
        /// Measuring with unbounded space gives the page's natural size. GetMaxWidth does the same.
        /// </summary>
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

        public string GetId() { return "HandsPage"; }

        public void OnActivated(IPage lastPage)
        {
            QlClr.User user = DS.IdentifiedUser;
            // Rebuilt on each activation from the identified user's enrolled fingers, each cast to
            // byte, or left empty when no user is identified.
            Fingers = new ObservableCollection<byte>(user == null
                ? Enumerable.Empty<byte>() : user.EnrolledFingers.Select(f => (byte)f));
            // CheckMissingItems also runs this to fill Fingers; only the shown page sets the side panel.
            if (DS.CurrentPage != this) return;
            DS.Instructions = InfraTools.GetString("FingersInstr");
            DS.Links = "/" + DS.GetPage("StartPage").GetName() + "|StartPage/\r" +
                       "\r/" + DS.GetPage("Identity").GetName() + "|Identity/";
        }

        public bool WillActivate() { return true; }
        public void CustomAction(string param) { }
        public bool IsAvailable() { return true; }
    }
}
