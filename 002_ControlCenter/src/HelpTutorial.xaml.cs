/*
 * Drives the tutorial page. OnActivated subscribes OnTutorialEvent to the BioFrame's tutorial GUI
 * events, and IsChangePossible unsubscribes it and clears the display state. Each event's
 * fingerprint bitmap is read on the calling thread. The UI work is then queued on the dispatcher
 * captured in the constructor, where events are filtered against the process recorded in
 * mProcessName and turned into FeedbackImage, FingerColor and AuthentifyEvent values. The colour
 * palette for the bitmap is built once, on the first Loaded event. IsAreaSensor and
 * IsNotAreaSensor choose which animation grid is visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;
using System.Resources;
using System.IO;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for HelpTutorial.xaml
    /// </summary>
    public partial class HelpTutorial : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by OnTutorialEvent to the event being shown, or to the stored event on resume;
        /// cleared to null by IsChangePossible.
        /// </summary>
        public static DependencyProperty AuthentifyEventProperty = DependencyProperty.Register("AuthentifyEvent", typeof(QlClr.Event), typeof(HelpTutorial));
        public static DependencyProperty FeedbackImageProperty = DependencyProperty.Register("FeedbackImage", typeof(System.Windows.Media.ImageSource), typeof(HelpTutorial));
        /// <summary>
        /// Defaults to true; both Replay buttons bind their Visibility to it.
        /// </summary>
        public static DependencyProperty ReplayVisibleProperty = DependencyProperty.Register("ReplayVisible", typeof(bool), typeof(HelpTutorial), new PropertyMetadata(true));
        public static DependencyProperty FingerColorProperty = DependencyProperty.Register("FingerColor", typeof(Brush), typeof(HelpTutorial));
        /// <summary>
        /// A 256-entry palette for Indexed8 fingerprint bitmaps, built in UserControl_Loaded.
        /// </summary>
        private BitmapPalette _palette;
        /// <summary>
        /// Name of the process whose begin event was last captured; an empty string means none is
        /// captured, so the next process/begin event sets it.
        /// </summary>
        private string mProcessName;
        /// <summary>
        /// The last displayed event that was not a suspend, shown again when the active process
        /// resumes.
        /// </summary>
        private QlClr.Event _lastDisplayedEvent;

        #region IPage Members
        public bool NeedsUserVerified()
        {
            return false;
        }

        public QlClr.Event AuthentifyEvent
        {
            get { return (QlClr.Event)GetValue(AuthentifyEventProperty); }
            set { SetValue(AuthentifyEventProperty, value); }
        }

        public Brush FingerColor
        {
            get { return (Brush)GetValue(FingerColorProperty); }
            set { SetValue(FingerColorProperty, value); }
        }

        public ImageSource FeedbackImage
        {
            get { return (ImageSource)GetValue(FeedbackImageProperty); }
            set { SetValue(FeedbackImageProperty, value); }
        }

        public bool ReplayVisible
        {
            get { return (bool)GetValue(ReplayVisibleProperty); }
            set { SetValue(ReplayVisibleProperty, value); }
        }

        // Can display swipe & scan animation
        public bool IsAreaSensor
        {
            get
            {
                // True only for swipe, touch or edge-signature devices; a missing device gives
                // false.
                QlClr.DeviceInfo info = QlClr.BioFrame.GetBioFrame().CurrentDevice;

                if (info == null)
                    return false;

                // Checking the other property first means the two properties never both return
                // true, so at most one animation grid is visible.
                if (IsNotAreaSensor)
                    return false;

                if (info.Type == (uint)QlClr.Bio.DeviceType.DT_SWIPE ||
                    info.Type == (uint)QlClr.Bio.DeviceType.DT_TOUCH ||
                    info.Type == (uint)QlClr.Bio.DeviceType.DT_EDGE_SIGNATURE)
                    return true;

                return false;
            }
        }

        // Can display scan animation
        public bool IsNotAreaSensor
        {
            get
            {
                // A missing device counts as true here, so with no device the scan animation is
                // shown and the swipe animation is hidden; a device type outside both lists hides
                // both.
                QlClr.DeviceInfo info = QlClr.BioFrame.GetBioFrame().CurrentDevice;

                if (info == null)
                    return true;

                if (info.Type == (uint)QlClr.Bio.DeviceType.DT_AREA ||
                    info.Type == (uint)QlClr.Bio.DeviceType.DT_SCAN_SIGNATURE ||
                    info.Type == (uint)QlClr.Bio.DeviceType.DT_STATIC_SIGNATURE)
                    return true;

                return false;
            }
        }

        public HelpTutorial()
        {
            InitializeComponent();
            // Captures the dispatcher of the thread that builds the control, so OnTutorialEvent
            // can queue its UI updates there.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _firstRun = true;
        }

        private string AttrToString(object value)
        {
            // Returns the value only if it is a string; null and any other type give String.Empty.
            if ((value != null) && (value is System.String))
                return value as System.String;
            else
                return String.Empty;
        }

        private void OnTutorialEvent(QlClr.Event e, Exception ex)
        {
            try
            {
                // The image bytes and size are read before dispatching, so the queued callback
                // only uses these locals and not the image object.
                byte[] fingerData = null;
                int fingerWidth = 0, fingerHeight = 0;
                if ((e != null) && e.Attributes.ContainsKey("image") && (e.Attributes["image"] is QlClr.Bio.Image))
                {
                    QlClr.Bio.Image image = (QlClr.Bio.Image)e.Attributes["image"];
                    QlClr.Bio.FormatType format = image.GetImageFormat();
                    fingerData = image.GetBWImageData();
                    fingerWidth = (int)format.mWidth;
                    fingerHeight = (int)format.mHeight;
                }
                // Once an exception is reported, the handler detaches itself, so no further
                // tutorial events arrive until OnActivated subscribes again.
                if (ex != null)
                    _bioframe.OnTutorGuiEvent -= OnTutorialEvent;
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, new DispatcherOperationCallback(arg =>
                {
                    if (e != null)
                    {
                        if (fingerData != null)
                        {
                            // Indexed8 uses one byte per pixel, so the stride equals the width.
                            // For example, a 200x300 image needs 60000 bytes at 200 bytes per row.
                            // Each byte picks a palette entry, so only pixels of value 1 are drawn
                            // in the ridge colour.
                            FeedbackImage = BitmapSource.Create(fingerWidth, fingerHeight, 92, 92, System.Windows.Media.PixelFormats.Indexed8, _palette, fingerData, fingerWidth);
                        }

                        // Only the first process/begin event after a reset is captured; later
                        // begins are ignored until a process/end clears the name.
                        if ((mProcessName == string.Empty) && (e.IsTypeOf("bioframe/process/begin")))
                            mProcessName = AttrToString(e.Attributes["process"]);

                        // Process events that name a process other than the captured one are
                        // dropped.
                        if ((e.IsTypeOf("bioframe/process")) && ((string)e.Attributes["process"] != mProcessName))
                            return null; // take only last involked process

                        // Clearing the name here lets the next process/begin event be captured.
                        if (e.IsTypeOf("bioframe/process/end"))
                            mProcessName = string.Empty;

                        string process = AttrToString(e.Attributes["process"]);
                        // Events from "tutorpane" count as active whatever process is captured.
                        bool isEventForActiveProcess = (process == mProcessName) || (process == "tutorpane");

                        // Process feedback for an inactive process is dropped, except progress and
                        // suspend feedback, which pass through whatever their process.
                        if ((e.IsTypeOf("bioframe/feedback/process")) &&
                            !e.IsTypeOf("bioframe/feedback/process/progress") &&
                            !e.IsTypeOf("bioframe/feedback/process/suspend"))
                        {
                            if (!isEventForActiveProcess)
                                return null;
                        }

                        // A quality feedback sets the fail colour for any process; success sets
                        // the ok colour only for the active process.
                        if (e.IsTypeOf("bioframe/feedback/fp-quality"))
                        {
                            FingerColor = FingerColors.GetFailColor(_feedback);
                        }
                        else if (e.IsTypeOf("bioframe/feedback/process/success") && isEventForActiveProcess)
                        {
                            FingerColor = FingerColors.GetOkColor(_feedback);
                        }

                        // On resume the event shown before the suspend is restored, because
                        // suspend events are never stored in _lastDisplayedEvent.
                        if (e.IsTypeOf("bioframe/feedback/process/resume") && isEventForActiveProcess)
                        {
                            AuthentifyEvent = _lastDisplayedEvent;
                        }
                        else if (e.IsTypeOf("bioframe/prompt/fp-sensor/scan/swipe") && (FeedbackImage != null))
                        {
                            // IMPORTANT!
                            // To avoid skipping of the first swipe event, don't show it in UI
                            // because second swipe event always was displayed
                        }
                        else
                        {
                            // Any other event is shown. Suspend events are shown but not
                            // remembered, so a later resume returns to what came before them.
                            AuthentifyEvent = e;
                            if (!e.IsTypeOf("bioframe/feedback/process/suspend"))
                                _lastDisplayedEvent = e;
                        }
                    }
                    else // exception received
                    {
                        // A null event means an error arrived. It is shown, and then the
                        // application shuts down in single-page mode or returns to the previous
                        // page otherwise.
                        DataSource datasource = (DataSource)DataContext;
                        InfraTools.ShowError(null, ex);
                        if (datasource.IsSinglePage)
                            Application.Current.Shutdown();
                        else
                            datasource.CurrentPage = datasource.LastPage;
                    }
                    return null;
                }), null);
            }
            catch (Exception appEx)
            {
                // Failures while reading the image or queuing the update are also reported on the
                // dispatcher thread.
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, new DispatcherOperationCallback(arg =>
                {
                    InfraTools.ShowError(null, appEx);
                    return null;
                }), null);
            }
            // FocusHelperButton is a zero-size transparent button in the layout; this runs on the
            // calling thread after each event.
            FocusHelper.Focus(FocusHelperButton);
        }

        public void LinkFired(byte number)
        {
        }

        public bool IsChangePossible(ref object page)
        {
            DataSource datasource = (DataSource)DataContext;

            // Detaches the handler so events stop while another page is shown; the checks guard
            // against leaving before any activation set _bioframe.
            if (_bioframe != null)
                _bioframe.OnTutorGuiEvent -= OnTutorialEvent;

            // Resets the display so the next activation starts without the previous image, colour
            // or event; leaving is always allowed.
            FeedbackImage = null;
            FingerColor = null;
            AuthentifyEvent = null;
            ReplayVisible = true;

            return true;
        }

        public string GetName()
        {
            return InfraTools.GetString("Tutorial");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("TutorialDesc");
        }

        public Array GetLinks()
        {
            // Ten entries, all null.
            string[] result = new string[10];
            return result;
        }

        public BitmapSource GetIcon()
        {
            BitmapImage icon = new BitmapImage();
            icon.BeginInit();
            icon.UriSource = new Uri(Skin.GetSkinPath() + @"/chtutor.png", UriKind.RelativeOrAbsolute);
            icon.EndInit();
            return icon;
        }

        public BitmapSource GetIcon2()
        {
            return null;
        }

        public PagePresenter GetPresenter()
        {
            return new PagePresenter() { ChildPage = this };
        }

        public void Initialize(DataSource ds)
        {
            DataContext = ds;
        }

        #endregion

        #region INotifyPropertyChanged

        public virtual double GetMaxHeight()
        {
            // Measuring with unlimited space makes DesiredSize the natural size of the content.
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
            return "HelpTutorial";
        }

        public virtual void OnActivated(IPage lastPage)
        {
            DataSource datasource = (DataSource)DataContext;
            datasource.Instructions = InfraTools.GetString("TutorialInstr");
            // Clearing the captured process lets the next process/begin event be captured.
            mProcessName = string.Empty;

            _bioframe = datasource.BioFrame;

            // Paired with the removal in IsChangePossible and the error path of OnTutorialEvent,
            // so each activation adds one subscription.
            _bioframe.OnTutorGuiEvent += OnTutorialEvent;
            ReplayVisible = true;
            // Makes the Visibility bindings re-read the device type, which may have changed since
            // the last activation.
            OnPropertyChanged(new PropertyChangedEventArgs("IsAreaSensor"));
            OnPropertyChanged(new PropertyChangedEventArgs("IsNotAreaSensor"));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        #endregion

        private QlClr.BioFrame _bioframe;

        private Dispatcher _dispatcher;

        // true if OnLoad event was not fired for this UserControl yet
        private bool _firstRun;

        public virtual bool WillActivate() { return true; }
        public virtual void CustomAction(string param) { }
        public virtual bool IsAvailable() { return true; }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Built only on the first Loaded event, so the ridge colour read from _feedback at
            // that time is kept for later loads.
            if (_firstRun)
            {
                // Index 0 and indexes 2 to 255 are transparent and index 1 is the ridge colour: 1
                // + 1 + 254 = 256 entries, the full Indexed8 range.
                List<Color> palette = new List<Color>();
                palette.Add(Colors.Transparent);
                palette.Add(FingerColors.GetRidgesColor(_feedback));
                for (int i = 0; i < 254; i++)
                    palette.Add(Colors.Transparent);
                _palette = new BitmapPalette(palette);
            }
            _firstRun = false;
        }

        private void OnIsVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Returns keyboard focus to the hidden FocusHelperButton whenever the page's
            // visibility changes.
            FocusHelper.Focus(FocusHelperButton);
        }

        private void OnReplayClick(object sender, RoutedEventArgs e)
        {
            // Wired to both Replay buttons; their clicks also restart the animation storyboards
            // through the XAML triggers.
            FocusHelper.Focus(FocusHelperButton);
        }
    }
}
