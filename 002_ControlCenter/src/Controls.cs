/*
 * Controls the pages place: the hub dashboard, the finger feedback, the Windows 7 logon warning,
 * the feedback colours, the drag-and-drop advisors and the list box operations.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ControlCenter
{
    /// <summary>Shows the Presenters of the hub page it stands in.</summary>
    public class Dashboard : ItemsControl
    {
        /// <summary>
        /// Binds ItemsSource to the Presenters property of the nearest UserControl ancestor, so
        /// placing a Dashboard inside a hub page is enough. The presenters are laid out left to
        /// right and wrap.
        /// </summary>
        public Dashboard()
        {
            SetBinding(ItemsSourceProperty, new Binding("Presenters")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(UserControl), 1)
            });
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        }
    }

    /// <summary>The finger feedback image with the event and state the page sets.</summary>
    public class BioFeedback : Control
    {
        /// <summary>
        /// Event, Image and FingerColor are registered without default metadata, so they stay unset
        /// until the page, a binding or the template gives them a value.
        /// </summary>
        public static readonly DependencyProperty EventProperty = DependencyProperty.Register("Event", typeof(QlClr.Event), typeof(BioFeedback));
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(ImageSource), typeof(BioFeedback));
        public static readonly DependencyProperty FingerColorProperty = DependencyProperty.Register("FingerColor", typeof(Brush), typeof(BioFeedback));
        /// <summary>
        /// The OK, fail and ridge colours default to green, red and black. A style or a local value
        /// overrides them.
        /// </summary>
        public static readonly DependencyProperty OkColorProperty = DependencyProperty.Register("OkColor", typeof(Brush), typeof(BioFeedback), new PropertyMetadata(Brushes.Green));
        public static readonly DependencyProperty FailColorProperty = DependencyProperty.Register("FailColor", typeof(Brush), typeof(BioFeedback), new PropertyMetadata(Brushes.Red));
        public static readonly DependencyProperty RidgesColorProperty = DependencyProperty.Register("RidgesColor", typeof(Color), typeof(BioFeedback), new PropertyMetadata(Colors.Black));

        /// <summary>
        /// Points the default style key at BioFeedback, so the control's look comes from a style
        /// keyed by this type in the theme resources.
        /// </summary>
        static BioFeedback()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BioFeedback), new FrameworkPropertyMetadata(typeof(BioFeedback)));
        }

        /// <summary>
        /// These CLR wrappers only read and write the dependency properties. Bindings and styles
        /// set the values without going through them.
        /// </summary>
        public QlClr.Event Event { get { return (QlClr.Event)GetValue(EventProperty); } set { SetValue(EventProperty, value); } }
        public ImageSource Image { get { return (ImageSource)GetValue(ImageProperty); } set { SetValue(ImageProperty, value); } }
        public Brush FingerColor { get { return (Brush)GetValue(FingerColorProperty); } set { SetValue(FingerColorProperty, value); } }
        public Brush OkColor { get { return (Brush)GetValue(OkColorProperty); } set { SetValue(OkColorProperty, value); } }
        public Brush FailColor { get { return (Brush)GetValue(FailColorProperty); } set { SetValue(FailColorProperty, value); } }
        public Color RidgesColor { get { return (Color)GetValue(RidgesColorProperty); } set { SetValue(RidgesColorProperty, value); } }
    }

    /// <summary>
    /// Reads the colours back from a BioFeedback. Each getter returns the control's current value,
    /// whether that is the default or a value that was set.
    /// </summary>
    public static class FingerColors
    {
        public static Brush GetFailColor(BioFeedback feedback) { return feedback.FailColor; }
        public static Brush GetOkColor(BioFeedback feedback) { return feedback.OkColor; }
        public static Color GetRidgesColor(BioFeedback feedback) { return feedback.RidgesColor; }
    }

    /// <summary>Warns when the Windows 7 biometric logon is switched off.</summary>
    public class W7LogonWarning : TextBlock
    {
        /// <summary>
        /// Text and visibility are fixed when the control is built. A later change of the policy
        /// shows only after Refresh is called again.
        /// </summary>
        public W7LogonWarning() { Refresh(); }

        /// <summary>True when the biometric logon can be used on this machine.</summary>
        public bool IsW7LogonAvailable
        {
            get
            {
                // Off Windows there is no biometric logon, so the warning is shown.
                if (!OperatingSystem.IsWindows()) return false;
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Biometrics\Credential Provider");
                // A missing policy key means logon is allowed. A missing Enabled value counts as
                // 1. For example, Enabled=0 gives false, and Refresh then shows W7LogonDisabled.
                return key == null || (int)key.GetValue("Enabled", 1) != 0;
            }
        }

        public void Refresh()
        {
            bool available = IsW7LogonAvailable;
            Text = available ? "" : InfraTools.GetString("W7LogonDisabled");
            // Collapsed rather than Hidden, so the warning takes no space while logon is
            // available.
            Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>One operation an EnhancedListBox item offers as a button, menu entry or double click.</summary>
    public class EnhancedListBoxOperation
    {
        /// <summary>
        /// ButtonId identifies the button for the operation. The three flags decide whether it also
        /// appears in the context menu and runs on double click.
        /// </summary>
        public EnhancedListBoxOperation(string title, string description, BitmapSource icon, ICommand command,
            int buttonId, bool isInContextMenu, bool isOnDoubleClick, bool isSingleExecutable)
        {
            Title = title;
            Description = description;
            Icon = icon;
            Command = command;
            ButtonId = buttonId;
            // TargetId has no constructor parameter and always starts at -1; callers set it
            // afterwards.
            TargetId = -1;
            IsInContextMenu = isInContextMenu;
            IsOnDoubleClick = isOnDoubleClick;
            IsSingleExecutable = isSingleExecutable;
        }
        public string Title { get; set; }
        public string Description { get; set; }
        public BitmapSource Icon { get; set; }
        public ICommand Command { get; set; }
        public int ButtonId { get; set; }
        public int TargetId { get; set; }
        public bool IsInContextMenu { get; set; }
        public bool IsOnDoubleClick { get; set; }
        public bool IsSingleExecutable { get; set; }
    }

    /// <summary>An operation whose menu entry opens a submenu of further operations.</summary>
    public class EnhancedListBoxMultiOperation : EnhancedListBoxOperation
    {
        /// <summary>
        /// Passes a null command and ButtonId -1 to the base. The operation is in the context menu
        /// only, does not run on double click and is not single-executable.
        /// </summary>
        public EnhancedListBoxMultiOperation(string title, string description, BitmapSource icon, EnhancedListBox.Operations subOperations)
            : base(title, description, icon, null, -1, true, false, false)
        {
            // The operations that the submenu lists.
            SubOperations = subOperations;
        }
        public EnhancedListBox.Operations SubOperations { get; set; }
    }
}

namespace ControlCenter.DragDrop
{
    /// <summary>
    /// What DragDropManager asks of a drag source: which elements may be dragged, the data and
    /// effects for the drag, and a callback with the effect the drop ended in.
    /// </summary>
    public interface IDragSourceAdvisor
    {
        UIElement SourceUI { get; set; }
        DragDropEffects SupportedEffects { get; }
        DataObject GetDataObject(UIElement draggedElt);
        void FinishDrag(UIElement draggedElt, DragDropEffects finalEffects);
        bool IsDraggable(UIElement dragElt);
    }

    /// <summary>
    /// What DragDropManager asks of a drop target: whether it accepts the data, and whether a drop
    /// at a point relative to TargetUI succeeded.
    /// </summary>
    public interface IDropTargetAdvisor
    {
        UIElement TargetUI { get; set; }
        bool IsValidDataObject(IDataObject obj);
        UIElement GetVisualFeedback(IDataObject obj);
        bool OnDropCompleted(IDataObject obj, Point dropPoint);
    }

    /// <summary>Attaches drag sources and drop targets to elements and runs the drag through their advisors.</summary>
    public static class DragDropManager
    {
        /// <summary>
        /// Setting an advisor on an element wires the mouse or drag handlers for it. Setting null
        /// unwires them.
        /// </summary>
        public static readonly DependencyProperty DragSourceAdvisorProperty = DependencyProperty.RegisterAttached("DragSourceAdvisor",
            typeof(IDragSourceAdvisor), typeof(DragDropManager), new FrameworkPropertyMetadata(null, OnDragSourceAdvisorChanged));
        public static readonly DependencyProperty DropTargetAdvisorProperty = DependencyProperty.RegisterAttached("DropTargetAdvisor",
            typeof(IDropTargetAdvisor), typeof(DragDropManager), new FrameworkPropertyMetadata(null, OnDropTargetAdvisorChanged));

        /// <summary>
        /// State shared by every drag source: where the left button went down and which element was
        /// pressed, kept from the press until a drag starts.
        /// </summary>
        private static Point _startPoint;
        private static UIElement _dragged;

        public static IDragSourceAdvisor GetDragSourceAdvisor(DependencyObject d) { return (IDragSourceAdvisor)d.GetValue(DragSourceAdvisorProperty); }
        public static void SetDragSourceAdvisor(DependencyObject d, IDragSourceAdvisor value) { d.SetValue(DragSourceAdvisorProperty, value); }
        public static IDropTargetAdvisor GetDropTargetAdvisor(DependencyObject d) { return (IDropTargetAdvisor)d.GetValue(DropTargetAdvisorProperty); }
        public static void SetDropTargetAdvisor(DependencyObject d, IDropTargetAdvisor value) { d.SetValue(DropTargetAdvisorProperty, value); }

        /// <summary>
        /// Handlers are removed before they are added, so replacing an advisor never attaches them
        /// twice. An element that is not a UIElement is ignored.
        /// </summary>
        private static void OnDragSourceAdvisorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element == null) return;
            element.PreviewMouseLeftButtonDown -= OnMouseDown;
            element.PreviewMouseMove -= OnMouseMove;
            IDragSourceAdvisor advisor = e.NewValue as IDragSourceAdvisor;
            if (advisor == null) return;
            // The advisor learns its element before any mouse event can reach it.
            advisor.SourceUI = element;
            element.PreviewMouseLeftButtonDown += OnMouseDown;
            element.PreviewMouseMove += OnMouseMove;
        }

        private static void OnDropTargetAdvisorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element == null) return;
            element.PreviewDragOver -= OnDragOver;
            element.PreviewDrop -= OnDrop;
            IDropTargetAdvisor advisor = e.NewValue as IDropTargetAdvisor;
            if (advisor == null) return;
            advisor.TargetUI = element;
            // Without AllowDrop the element would get no drag events. Setting null does not switch
            // it back off.
            element.AllowDrop = true;
            element.PreviewDragOver += OnDragOver;
            element.PreviewDrop += OnDrop;
        }

        /// <summary>
        /// Records the pressed element only if the advisor accepts it. A rejected press clears
        /// _dragged, so a move after it does not start a drag.
        /// </summary>
        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            IDragSourceAdvisor advisor = GetDragSourceAdvisor((DependencyObject)sender);
            // OriginalSource is the innermost element under the mouse, which may be a child of the
            // item that IsDraggable has to judge.
            UIElement source = e.OriginalSource as UIElement;
            _dragged = source != null && advisor.IsDraggable(source) ? source : null;
            _startPoint = e.GetPosition((IInputElement)sender);
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only while the left button is still held after a press on a draggable
            // element.
            if (_dragged == null || e.LeftButton != MouseButtonState.Pressed) return;
            Vector moved = e.GetPosition((IInputElement)sender) - _startPoint;
            // The move must reach the system minimum on at least one axis. With minimums of 4 and
            // 4, a move of (2,1) returns here, while (5,0) starts a drag.
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            IDragSourceAdvisor advisor = GetDragSourceAdvisor((DependencyObject)sender);
            UIElement dragged = _dragged;
            // Cleared before DoDragDrop, which blocks until the drop ends, so mouse moves during
            // or after this drag cannot start a second one.
            _dragged = null;
            DragDropEffects effects = System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, advisor.GetDataObject(dragged), advisor.SupportedEffects);
            // FinishDrag gets the effect the target chose, which is None when the drop was
            // cancelled or refused.
            advisor.FinishDrag(dragged, effects);
        }

        private static void OnDragOver(object sender, DragEventArgs e)
        {
            IDropTargetAdvisor advisor = GetDropTargetAdvisor((DependencyObject)sender);
            // Only data the advisor refuses changes the effect. Valid data keeps the effects the
            // drag proposed.
            if (!advisor.IsValidDataObject(e.Data)) e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            IDropTargetAdvisor advisor = GetDropTargetAdvisor((DependencyObject)sender);
            // The drop point is given relative to the target element. The effect is Move only when
            // the advisor accepts the data and reports success, and the source then sees that in
            // FinishDrag.
            if (advisor.IsValidDataObject(e.Data) && advisor.OnDropCompleted(e.Data, e.GetPosition(advisor.TargetUI)))
                e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
    }
}
