/*
 * Drives a control with two rows of ten numbered slots. One row is the Finger set and the other
 * the TBXFinger set. For each aspect of a row (checked, visible, enabled, drop allowed, tooltip,
 * image), the state is kept twice: once as a collection, and once as ten per-slot dependency
 * properties that the template binds to. Static change callbacks copy the collection into the ten
 * slots, and for the checked flags they also copy the slots back into the collection. Toggle
 * commands and drag-drop callbacks read slot numbers out of element names and raise routed events
 * that carry the slot index. The host application acts on those events.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VistaBridge.UI;
using ControlCenter.DragDrop;

namespace ControlCenter
{
    /// <summary>
    /// The control is its own drag source and drop target. A slot number is always taken from a
    /// single character of a template element's name, so the template's naming scheme is a hard
    /// dependency for the drag, drop and command code below.
    /// </summary>
    public class Hands : Control, IDragSourceAdvisor, IDropTargetAdvisor
    {
        #region Functions

        #region IDragSourceAdvisor

        /// <summary>
        /// One field backs both SourceUI and TargetUI, so assigning either property also changes
        /// the other.
        /// </summary>
        private UIElement _sourceAndTargetElt;

        public UIElement SourceUI { get { return _sourceAndTargetElt; } set { _sourceAndTargetElt = value; } }

        /// <summary>
        /// Both copy and move are offered. Only a move reported back to FinishDrag leads to a
        /// removal event.
        /// </summary>
        public DragDropEffects SupportedEffects
        {
            get
            {
                return DragDropEffects.Copy | DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Packs the dragged element into up to three formats. "Visual" feeds the live preview, a
        /// bitmap is added when the element is an Image, and "AppLaunchDnD" is one of the two
        /// formats IsValidDataObject accepts. Because of that last format, a drag started here can
        /// also be dropped back onto this control.
        /// </summary>
        public DataObject GetDataObject(UIElement draggedElt)
        {
            DataObject data = new DataObject();
            // GetVisualFeedback reads this entry back when it paints the preview. The element
            // instance itself is stored, not a snapshot of it.
            data.SetData("Visual", draggedElt); //request: wpf (sends a visual instance via dnd)
            // The "as" cast yields null when the Image's Source is some other kind of ImageSource,
            // so the bitmap entry may be null.
            if (draggedElt is Image) data.SetImage((draggedElt as Image).Source as BitmapSource); //request: form (pointer with drawn image)
            // The record is built from the enum type value -1 through an unchecked cast. Only
            // mApplication is filled, and it takes the dragged element's Name.
            QlClr.ApplicationRecord appdef = new QlClr.ApplicationRecord(unchecked((QlClr.ApplicationRecordType)(-1)));
            appdef.mApplication = (draggedElt as FrameworkElement).Name;
            data.SetData("AppLaunchDnD", appdef); //request: Cinch (app def)
            return data;
        }

        /// <summary>
        /// Called after the drop finishes, with the effect the target chose. A copy, or a cancelled
        /// drag, leaves the slot as it was.
        /// </summary>
        public void FinishDrag(UIElement draggedElt, DragDropEffects finalEffects)
        {
            if ((finalEffects & DragDropEffects.Move) == DragDropEffects.Move)
            {
                // The slot digit sits at character index 9. Image elements are looked up by names
                // of the form "FingerImg" plus a digit (see OnFingerImgChanged), so "FingerImg3"
                // gives Substring(9, 1) = "3" and sender = 3. A non-digit at that position throws
                // FormatException, and a shorter name throws ArgumentOutOfRangeException; neither
                // is caught here.
                string name = (draggedElt as FrameworkElement).Name; //generates name for back convertion FingerGridX => X
                byte sender = Convert.ToByte(name.Substring(9, 1));
                // The old value 10 lies outside the slot range 0–9, and the new value carries the
                // slot index. Activate builds its arguments the same way.
                RoutedPropertyChangedEventArgs<byte> args = new RoutedPropertyChangedEventArgs<byte>(10, sender); //set oldvalue to maximum case 10 it means handled outside
                // This raises the bubbling FingerRemoved event directly, without
                // PreviewFingerRemoved first, so no handler gets the chance to veto the removal of
                // an item that has already been moved out.
                args.RoutedEvent = FingerRemovedEvent;
                RaiseEvent(args);
            }
        }

        /// <summary>
        /// Only Image elements start a drag. A hit on a toggle's background or border is not
        /// draggable.
        /// </summary>
        public bool IsDraggable(UIElement dragElt)
        {
            return ((dragElt as Image) != null); //Use image handle (hence the pointer on a DragThumb that has a DragSourceAdvisor)
        }

        #endregion

        #region IDropTargetAdvisor

        public UIElement TargetUI { get { return _sourceAndTargetElt; } set { _sourceAndTargetElt = value; } }

        /// <summary>
        /// A drop is accepted when it carries this control's app format or Explorer-style file
        /// paths. Data that carries only "Visual" is refused.
        /// </summary>
        public bool IsValidDataObject(IDataObject obj)
        {
            return obj.GetDataPresent("AppLaunchDnD") || obj.GetDataPresent(DataFormats.FileDrop);
        }

        /// <summary>
        /// Builds a hit-test-invisible rectangle that shows what is being dragged. When the data
        /// holds neither of the two formats it checks, the rectangle comes back with no size and no
        /// fill.
        /// </summary>
        public UIElement GetVisualFeedback(IDataObject obj)
        {
            //Create form
            System.Windows.Shapes.Rectangle rectangleTarget = new System.Windows.Shapes.Rectangle();

            // "Visual" is tested first. An internal drag carries both "Visual" and "AppLaunchDnD",
            // so it always gets the live VisualBrush of the dragged element rather than an icon.
            if(obj.GetDataPresent("Visual"))
            {
                UIElement uiOrigin = obj.GetData("Visual") as UIElement;
                // DesiredSize comes from the element's last measure pass. An element that was
                // never measured gives 0 × 0, and the preview then shows nothing.
                rectangleTarget.Width = uiOrigin.DesiredSize.Width;
                rectangleTarget.Height = uiOrigin.DesiredSize.Height;
                rectangleTarget.Fill = new VisualBrush(uiOrigin);
                rectangleTarget.Opacity = 1.0;
                // With hit testing off, hit tests at the pointer pass through the preview instead
                // of landing on it.
                rectangleTarget.IsHitTestVisible = false;
            }
            else if (obj.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped path supplies the preview icon, so a multi-file drag
                // shows the icon of paths[0].
                string[] paths = obj.GetData(DataFormats.FileDrop, true) as string[];
                BitmapSource img = GetAppIconAsBitmap(paths[0]);
                // BitmapSource Width and Height are in device-independent units, so the rectangle
                // matches the icon's logical size.
                rectangleTarget.Width = img.Width;
                rectangleTarget.Height = img.Height;
                rectangleTarget.Fill = new ImageBrush(img);
                rectangleTarget.Opacity = 1.0;
                rectangleTarget.IsHitTestVisible = false;
            }
            // The case reached with neither format is, for example, data that holds "AppLaunchDnD"
            // without "Visual". It passes IsValidDataObject but gets a blank preview.
            return rectangleTarget;
        }

        /// <summary>
        /// Turns a file's shell-associated icon into a WPF bitmap. Every failure falls back to the
        /// stock folder icon, so callers always receive an image.
        /// </summary>
        private BitmapSource GetAppIconAsBitmap(string sAppFilePath)
        {
            try
            {
                // Int32Rect.Empty converts the whole icon, and null size options keep its native
                // pixel size.
                using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(sAppFilePath))
                    return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, null);
            }
            catch (Exception)
            {
                // Every exception type lands here, including a path that does not exist as a file.
                return StockIcons.Folder;
            }
        }

        /// <summary>
        /// Works out which slot lies under the drop point and raises DropFile for that slot. The
        /// return value is whatever the handlers decide through Handled; if there is no handler, or
        /// none sets Handled, the drop reports failure.
        /// </summary>
        public bool OnDropCompleted(IDataObject obj, Point dropPoint)
        {
            // VisualTreeHelper.HitTest treats dropPoint as relative to this control and returns
            // the topmost visual under it, or null when nothing is hit.
            HitTestResult result = VisualTreeHelper.HitTest(this, dropPoint);
            if (result != null && result.VisualHit != null)
            {
                FrameworkElement target = result.VisualHit as FrameworkElement;

                if (target == null) { return false; }
                else
                {
                    // An Image hit climbs to its nearest ancestor whose exact type is
                    // ToggleButton, because the slot number is read from the toggle's name and not
                    // the image's.
                    if (result.VisualHit is Image)
                    {
                        //The dragthumb has a DragSourceAdvisor too: this statement is to find the grids that contains our targets
                        target = GetParentFrameworkElementByName<ToggleButton>(target);
                    }
                    else
                    {
                        // Any other hit is assumed to be part of a template. TemplatedParent is
                        // the control whose template created it, so for example a Border inside a
                        // ToggleButton's template resolves to that ToggleButton.
                        target = target.TemplatedParent as FrameworkElement;
                    }
                    
                    if(target == null){ return false; }
                    else
                    { 
                        // The second character of the toggle's name is the slot digit, so a name
                        // such as "X7" gives 7.
                        string name = target.Name; //generates name for back convertion FingerGridX => X
                        DropType argsData = new DropType();
                        try
                        {
                            // A name shorter than two characters throws
                            // ArgumentOutOfRangeException, and a non-digit throws FormatException.
                            // Both refuse the drop instead of crashing. A single decimal digit can
                            // never overflow a byte.
                            argsData.sender = Convert.ToByte(name.Substring(1, 1));
                        }
                        catch (FormatException)
                        {
                            return false;
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            return false;
                        }
                        // The original data object is passed on unchanged, so handlers can pull
                        // either file paths or the app record out of it.
                        argsData.data = obj;
                        // The same struct is used as both the old and the new value, so a handler
                        // can read either one.
                        RoutedPropertyChangedEventArgs<DropType> args = new RoutedPropertyChangedEventArgs<DropType>(argsData, argsData);
                        args.RoutedEvent = DropFileEvent;
                        RaiseEvent(args);
                        return args.Handled;
                    }
                }
            }
            else return false;
        }

        /// <summary>
        /// Returns the nearest visual ancestor whose runtime type is exactly T, or null. The walk
        /// also ends with null at the root, or at any ancestor that is not a FrameworkElement.
        /// </summary>
        private static T GetParentFrameworkElementByName<T>(FrameworkElement referenceElement) where T : FrameworkElement
        {
            FrameworkElement parent = VisualTreeHelper.GetParent(referenceElement) as FrameworkElement;
            while (parent != null) {
                // The comparison is by exact type, so a subclass of T does not count as a match.
                if (parent.GetType() == typeof(T)) {
                    break;
                }
                else {
                    // The recursive call returns either a matching ancestor or null. The loop
                    // condition then exits on null, or the type test succeeds on the next pass.
                    parent = (FrameworkElement)GetParentFrameworkElementByName<T>(parent);
                }
            }
            return parent as T;
        }

        /// <summary>
        /// This is an advanced usage of hittest for concequences of using GridCraziness
        /// </summary>
        public UIElement GetElementToDrag(UIElement element, Point mouse)
        {            
            // Picks the deepest visual under the mouse instead of the element the drag manager
            // proposed. For a slot this is normally its Image, which IsDraggable then accepts.
            HitTestResult result = VisualTreeHelper.HitTest(this, mouse);
            if (result.VisualHit != null)
            {
                // The hit visual is cast straight to UIElement.
                return (UIElement)result.VisualHit;
            }
            else return element;
        }

        /// <summary>
        /// Returning false means no pointer offset is applied to the drag preview.
        /// </summary>
        public bool ApplyMouseOffset
        {
            get{return false; }
        }

        /// <summary>
        /// The control itself is the container that the drag code works within.
        /// </summary>
        public UIElement GetTopContainer()
        {
            return this; //FrameworkElement of Hand instance when by reference using a .Xaml
        }
        #endregion

        #region Event handling

        // .NET Events (CLR, object model, external, raise by)
        public event RoutedPropertyChangedEventHandler<byte> FingerAdded
        {
            add { AddHandler(FingerAddedEvent, value); }
            remove { RemoveHandler(FingerAddedEvent, value); }
        }

        /// <summary>
        /// Tunnels from the root down to this control before FingerAdded fires. If a handler sets
        /// Handled, the add is cancelled and Activate unchecks the toggle.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<byte> PreviewFingerAdded
        {
            add { AddHandler(PreviewFingerAddedEvent, value); }
            remove { RemoveHandler(PreviewFingerAddedEvent, value); }
        }

        /// <summary>
        /// Raised by Activate once a removal has not been vetoed, and by FinishDrag after a move,
        /// with no preview in that second case.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<byte> FingerRemoved
        {
            add { AddHandler(FingerRemovedEvent, value); }
            remove { RemoveHandler(FingerRemovedEvent, value); }
        }

        /// <summary>
        /// Tunnels before FingerRemoved. Setting Handled cancels the removal, and Activate
        /// re-checks the toggle.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<byte> PreviewFingerRemoved
        {
            add { AddHandler(PreviewFingerRemovedEvent, value); }
            remove { RemoveHandler(PreviewFingerRemovedEvent, value); }
        }

        /// <summary>
        /// Raised only by OnDropCompleted. A handler must set Handled for the drop to count as
        /// successful.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<DropType> DropFile
        {
            add { AddHandler(DropFileEvent, value); }
            remove { RemoveHandler(DropFileEvent, value); }
        }

        /// <summary>
        /// Raised by TBXActivate with no preview phase, so a TBX slot change cannot be vetoed
        /// through events.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<byte> TBXAdded
        {
            add { AddHandler(TBXAddedEvent, value); }
            remove { RemoveHandler(TBXAddedEvent, value); }
        }

        public event RoutedPropertyChangedEventHandler<byte> TBXRemoved
        {
            add { AddHandler(TBXRemovedEvent, value); }
            remove { RemoveHandler(TBXRemovedEvent, value); }
        }

        // Bubbling RoutEvent Events (Handled by the ICommand, external, raise by)
        public static readonly RoutedEvent FingerAddedEvent = EventManager.RegisterRoutedEvent(
            "FingerAdded", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<byte>), typeof(Hands));

        /// <summary>
        /// Tunnel strategy, so ancestors see this before the control does. Activate checks
        /// args.Handled afterwards to decide whether to go on.
        /// </summary>
        public static readonly RoutedEvent PreviewFingerAddedEvent = EventManager.RegisterRoutedEvent(
            "PreviewFingerAdded", RoutingStrategy.Tunnel, typeof(RoutedPropertyChangedEventHandler<byte>), typeof(Hands));

        /// <summary>
        /// Bubble strategy, so a handler on any ancestor element can react to removals from every
        /// Hands instance below it.
        /// </summary>
        public static readonly RoutedEvent FingerRemovedEvent = EventManager.RegisterRoutedEvent(
            "FingerRemoved", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<byte>), typeof(Hands));

        public static readonly RoutedEvent PreviewFingerRemovedEvent = EventManager.RegisterRoutedEvent(
            "PreviewFingerRemoved", RoutingStrategy.Tunnel, typeof(RoutedPropertyChangedEventHandler<byte>), typeof(Hands));

        /// <summary>
        /// Bubbles with a DropType payload carrying the slot index and the raw drop data.
        /// </summary>
        public static readonly RoutedEvent DropFileEvent = EventManager.RegisterRoutedEvent(
            "DropFile", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<DropType>), typeof(Hands));

        public static readonly RoutedEvent TBXAddedEvent = EventManager.RegisterRoutedEvent(
            "TBXAdded", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<byte>), typeof(Hands));

        public static readonly RoutedEvent TBXRemovedEvent = EventManager.RegisterRoutedEvent(
            "TBXRemoved", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<byte>), typeof(Hands));

        /// <summary>
        /// Command bindings are added per instance, so a template toggle whose Command is Activated
        /// or TBXActivated routes up to this control and runs the matching handler.
        /// </summary>
        public Hands()
        {
            CommandBindings.Add(new CommandBinding(Activated, Activate));
            CommandBindings.Add(new CommandBinding(TBXActivated, TBXActivate));
            // Registering this object as both advisors puts every drag-source and drop-target
            // decision for the control in the methods above.
            DragDropManager.SetDragSourceAdvisor(this, this);
            DragDropManager.SetDropTargetAdvisor(this, this);
        }

        // .NET Commands (ICommand, external, raise by)
        public static readonly ICommand Activated = new RoutedCommand("Activated", typeof(Hands)); // Send WPF CommandParameter="" in WPF, External (must be registered)
        /// <summary>
        /// Executed when a Finger toggle issues Activated. Whether the action counts as an add or a
        /// remove depends only on whether Fingers contains the slot index at that moment. For
        /// example, index 4 present means add and index 4 absent means remove.
        /// </summary>
        public virtual void Activate(object sender, ExecutedRoutedEventArgs e)
        {
            // The command's OriginalSource must be the ToggleButton itself; anything else throws
            // InvalidCastException here.
            ToggleButton target = (ToggleButton)e.OriginalSource; //for CommandParameter=""
            // The second character of the toggle's name is the slot digit, and this path does not
            // catch parse errors.
            byte sender_index = Convert.ToByte(target.Name.Substring(1, 1));
            RoutedPropertyChangedEventArgs<byte> args = new RoutedPropertyChangedEventArgs<byte>(10, sender_index);
            // Fingers must be non-null at this point; a null collection throws here.
            if (Fingers.Contains(sender_index))
            {
                args.RoutedEvent = PreviewFingerAddedEvent;
                // The same args object is used first for the preview and then for the main event.
                // That is only possible because it is reused on the branch where Handled is still
                // false.
                RaiseEvent(args);
                // If a preview handler vetoed the add, the toggle is set back to unchecked so the
                // view matches the refused state.
                if (!args.Handled)
                {
                    args.RoutedEvent = FingerAddedEvent;
                    RaiseEvent(args);
                }
                else target.IsChecked = false;
            }
            else
            {
                args.RoutedEvent = PreviewFingerRemovedEvent;
                RaiseEvent(args);
                // If a preview handler vetoed the removal, the toggle is set back to checked.
                if (!args.Handled)
                {
                    args.RoutedEvent = FingerRemovedEvent;
                    RaiseEvent(args);
                }
                else target.IsChecked = true;
            }
        }

        public static readonly ICommand TBXActivated = new RoutedCommand("TBXActivated", typeof(Hands));
        /// <summary>
        /// TBX counterpart of Activate, deciding add or remove from TBXFingers. There is no preview
        /// event and the toggle is never reverted, so every click reaches a handler as either an
        /// add or a remove.
        /// </summary>
        public virtual void TBXActivate(object sender, ExecutedRoutedEventArgs e)
        {
            ToggleButton target = (ToggleButton)e.OriginalSource; //for CommandParameter=""
            byte sender_index = Convert.ToByte(target.Name.Substring(1, 1));
            RoutedPropertyChangedEventArgs<byte> args = new RoutedPropertyChangedEventArgs<byte>(10, sender_index);
            // TBXFingers must be non-null here, for the same reason as in Activate.
            if (TBXFingers.Contains(sender_index))
            {
                args.RoutedEvent = TBXAddedEvent;
                RaiseEvent(args);
            }
            else
            {
                args.RoutedEvent = TBXRemovedEvent;
                RaiseEvent(args);
            }
        }

        #endregion

        #region Drag&Drop filesystem storage struct

        /// <summary>
        /// Payload of DropFile, pairing a slot index with the data object that was dropped on it.
        /// </summary>
        public struct DropType
        {
            /// <summary>
            /// Slot index 0–9, parsed from the second character of the target toggle's name.
            /// </summary>
            public byte sender;
            /// <summary>
            /// The drop data exactly as received, in every format it carries.
            /// </summary>
            public IDataObject data;
        }

        #endregion

        #endregion

        #region References and Dependency Properties (DProp, IU only, external, in memory, manual buffer, PArray, instanciated)

        #region .NET Properties (CLR, internal, use ram, PSeudoPArray, instanciated)
        //DP interop style

        public static DependencyProperty TBXEnabledProperty;
        public static DependencyProperty FingersNameProperty;
        public static DependencyProperty TBXFingersNameProperty;
        /// <summary>
        /// Collection form of the Finger checked state. It holds slot numbers, not flags, so {1, 3}
        /// means slots 1 and 3 are checked.
        /// </summary>
        public static DependencyProperty FingersProperty;
        /// <summary>
        /// Ten per-slot dependency properties, where list position equals slot number; they are
        /// filled in the static constructor.
        /// </summary>
        public static System.Collections.Generic.List<DependencyProperty> FingerProperty;
        /// <summary>
        /// Like Fingers, this is a set of slot numbers. A slot missing from the set is hidden.
        /// </summary>
        public static DependencyProperty FingersVisibilityProperty;
        public static System.Collections.Generic.List<DependencyProperty> FingerVisibilityProperty;
        public static DependencyProperty FingersEnableProperty;
        public static System.Collections.Generic.List<DependencyProperty> FingerEnableProperty;
        public static DependencyProperty FingersAllowDropProperty;
        public static System.Collections.Generic.List<DependencyProperty> FingerAllowDropProperty;
        /// <summary>
        /// Unlike the byte-set collections, the tooltip collection is positional: entry i is the
        /// tooltip of slot i.
        /// </summary>
        public static DependencyProperty FingersToolTipProperty;
        public static System.Collections.Generic.List<DependencyProperty> FingerToolTipProperty;
        /// <summary>
        /// Positional like the tooltips: entry i is the image of slot i.
        /// </summary>
        public static DependencyProperty FingersImagesProperty;
        public static System.Collections.Generic.List<DependencyProperty> FingerImageProperty;
        public static DependencyProperty TBXFingersProperty;
        public static System.Collections.Generic.List<DependencyProperty> TBXFingerProperty;
        public static DependencyProperty TBXFingersVisibilityProperty;
        public static System.Collections.Generic.List<DependencyProperty> TBXFingerVisibilityProperty;
        public static DependencyProperty TBXFingersEnableProperty;
        public static System.Collections.Generic.List<DependencyProperty> TBXFingerEnableProperty;
        public static DependencyProperty TBXFingersImagesProperty;
        public static System.Collections.Generic.List<DependencyProperty> TBXFingerImageProperty;
        #endregion

        /// <summary>
        /// Registers every property before the first instance exists. The per-slot lists are only
        /// filled here, so any lookup such as FingerProperty[i] relies on this constructor having
        /// run.
        /// </summary>
        static Hands()
        {
            //This OverrideMetadata call tells the system that this element wants to provide a style that is different than its base class.
            //This style is defined in Themes/Generic.xaml
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Hands), new FrameworkPropertyMetadata(typeof(Hands)));
            
            // Registered without metadata, so the default is false.
            TBXEnabledProperty = DependencyProperty.Register("TBXEnabled", typeof(bool), typeof(Hands));
            
            #region Array of DP types declaration
            // Both name properties default to null.
            FingersNameProperty = DependencyProperty.Register("FingersName", typeof(string), typeof(Hands));
            TBXFingersNameProperty = DependencyProperty.Register("TBXFingersName", typeof(string), typeof(Hands));

            // The default is null, and the change callback runs only once a collection is
            // assigned. Until then Fingers is null, and Activate cannot run.
            FingersProperty = DependencyProperty.Register("Fingers", typeof(ObservableCollection<byte>), typeof(Hands), new FrameworkPropertyMetadata(null, OnFingersChanged));
            // Capacity 10 only reserves space; the list stays empty until the loop below inserts
            // the ten properties.
            FingerProperty = new System.Collections.Generic.List<DependencyProperty>(10);

            FingersVisibilityProperty = DependencyProperty.Register("FingersVisibility", typeof(ObservableCollection<byte>), typeof(Hands), new FrameworkPropertyMetadata(null, OnFingersVisibilityChanged));
            FingerVisibilityProperty = new System.Collections.Generic.List<DependencyProperty>(10);

            FingersEnableProperty = DependencyProperty.Register("FingersEnable", typeof(ObservableCollection<byte>), typeof(Hands), new FrameworkPropertyMetadata(null, OnFingersEnableChanged));
            FingerEnableProperty = new System.Collections.Generic.List<DependencyProperty>(10);

            FingersAllowDropProperty = DependencyProperty.Register("FingersAllowDrop", typeof(ObservableCollection<byte>), typeof(Hands), new FrameworkPropertyMetadata(null, OnFingersAllowDropChanged));
            FingerAllowDropProperty = new System.Collections.Generic.List<DependencyProperty>(10);

            // Holds strings by slot position, so OnFingersToolTipChanged needs at least ten
            // entries.
            FingersToolTipProperty = DependencyProperty.Register("FingersToolTip", typeof(ObservableCollection<string>), typeof(Hands), new FrameworkPropertyMetadata(null, OnFingersToolTipChanged));
            FingerToolTipProperty = new System.Collections.Generic.List<DependencyProperty>(10);

            // Holds bitmaps by slot position, with the same need for at least ten entries.
            FingersImagesProperty = DependencyProperty.Register("FingersImages", typeof(ObservableCollection<BitmapSource>), typeof(Hands), new FrameworkPropertyMetadata(null, OnFingersImagesChanged));
            FingerImageProperty = new System.Collections.Generic.List<DependencyProperty>(10);

            TBXFingersProperty = DependencyProperty.Register("TBXFingers", typeof(ObservableCollection<byte>), typeof(Hands), new FrameworkPropertyMetadata(null, OnTBXFingersChanged));
            TBXFingerProperty = new System.Collections.Generic.List<DependencyProperty>(10);

            TBXFingersVisibilityProperty = DependencyProperty.Register("TBXFingersVisibility", typeof(ObservableCollection<byte>), typeof(Hands), new FrameworkPropertyMetadata(null, OnTBXFingersVisibilityChanged));
            TBXFingerVisibilityProperty = new System.Collections.Generic.List<DependencyProperty>(10);

            TBXFingersEnableProperty = DependencyProperty.Register("TBXFingersEnable", typeof(ObservableCollection<byte>), typeof(Hands), new FrameworkPropertyMetadata(null, OnTBXFingersEnableChanged));
            TBXFingerEnableProperty = new System.Collections.Generic.List<DependencyProperty>(10);

            TBXFingersImagesProperty = DependencyProperty.Register("TBXFingersImages", typeof(ObservableCollection<BitmapSource>), typeof(Hands), new FrameworkPropertyMetadata(null, OnTBXImagesChanged));
            TBXFingerImageProperty = new System.Collections.Generic.List<DependencyProperty>(10);
            #endregion

            #region Array of DP Satanization
            // Each Insert(i) runs on a list that currently holds exactly i items, so it appends,
            // and list index i ends up being slot i.
            for (byte i = 0; i < 10; i++)
            {
                // Defaults to unchecked. The OnFingerChanged callback rebuilds Fingers whenever
                // any single flag changes.
                FingerProperty.Insert(i, DependencyProperty.Register("Finger" + i.ToString(), typeof(bool), typeof(Hands), new FrameworkPropertyMetadata(false, OnFingerChanged)));
                // The default is Visible, but once a FingersVisibility collection is assigned,
                // every slot missing from it becomes Hidden.
                FingerVisibilityProperty.Insert(i, DependencyProperty.Register("FingerVisibility" + i.ToString(), typeof(Visibility), typeof(Hands), new FrameworkPropertyMetadata(Visibility.Visible)));
                // Slots are enabled by default, and drops are refused by default on the next line.
                FingerEnableProperty.Insert(i, DependencyProperty.Register("FingerEnable" + i.ToString(), typeof(bool), typeof(Hands), new FrameworkPropertyMetadata(true)));
                FingerAllowDropProperty.Insert(i, DependencyProperty.Register("FingerAllowDrop" + i.ToString(), typeof(bool), typeof(Hands), new FrameworkPropertyMetadata(false)));
                // Metadata with no default value gives a null tooltip.
                FingerToolTipProperty.Insert(i, DependencyProperty.Register("FingerToolTip" + i.ToString(), typeof(string), typeof(Hands), new FrameworkPropertyMetadata()));
                // The registered name "FingerImg" plus the digit is also the element name that
                // OnFingerImgChanged looks up in the template, so template images must use exactly
                // these names.
                FingerImageProperty.Insert(i, DependencyProperty.Register("FingerImage" + i.ToString(), typeof(BitmapSource), typeof(Hands), new FrameworkPropertyMetadata(null, OnFingerImgChanged)));

                // TBX flags rebuild TBXFingers through OnTBXFingerChanged, in the same way the
                // Finger flags rebuild Fingers.
                TBXFingerProperty.Insert(i, DependencyProperty.Register("TBXFinger" + i.ToString(), typeof(bool), typeof(Hands), new FrameworkPropertyMetadata(false, OnTBXFingerChanged)));
                TBXFingerVisibilityProperty.Insert(i, DependencyProperty.Register("TBXFingerVisibility" + i.ToString(), typeof(Visibility), typeof(Hands), new FrameworkPropertyMetadata(Visibility.Visible)));
                TBXFingerEnableProperty.Insert(i, DependencyProperty.Register("TBXFingerEnable" + i.ToString(), typeof(bool), typeof(Hands), new FrameworkPropertyMetadata(true)));
                // TBX images have no change callback, so this class never pushes them into
                // template elements; the template has to bind to them itself.
                TBXFingerImageProperty.Insert(i, DependencyProperty.Register("TBXFingerImage" + i.ToString(), typeof(BitmapSource), typeof(Hands)));
            }
            #endregion
        }

        #region Array Handler (AH, GM, CLR on Copy/Reference to unique DPS)

        /// <summary>
        /// Copies the new slot set into the ten flags, then moves the collection-change
        /// subscription from the old collection to the new one. The new value must not be null.
        /// </summary>
        private static void OnFingersChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<byte> fingers = (ObservableCollection<byte>)e.NewValue;
            for (byte i = 0; i < 10; i++)
            {
                // For example, Fingers = {2, 5} sets Finger2 and Finger5 to true and the other
                // eight to false. Numbers outside 0–9 are ignored.
                if (fingers.Contains(i)) { hands.SetValue(FingerProperty[i], true); }
                else{ hands.SetValue(FingerProperty[i], false); }
            }

            // Removal works because a delegate built from the same instance method on the same
            // object compares equal to the one added earlier.
            if (e.OldValue != null)
            {
                ((ObservableCollection<byte>)e.OldValue).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.fingers_CollectionChanged);
            }
            // After this, any Add, Remove or Clear on the assigned collection updates the flags
            // through fingers_CollectionChanged.
            fingers.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.fingers_CollectionChanged); 
        }

        /// <summary>
        /// Resyncs all ten flags on every change, whatever kind of change it was. A duplicate entry
        /// or a reorder has no effect on the result.
        /// </summary>
        private void fingers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<byte> fingers = (ObservableCollection<byte>)sender;
            for (int i = 0; i < 10; i++)
            {
                if (fingers.Contains((byte)i)) { this.SetValue(FingerProperty[i], true); }
                else { this.SetValue(FingerProperty[i], false); }
            }
        }

        /// <summary>
        /// Rebuilds the slot set from the ten flags after one of them changes. For example, with
        /// Fingers = {1}, setting Finger3 to true builds {1, 3} and assigns it. OnFingersChanged
        /// then writes flag values that are already current, so no further callbacks fire.
        /// </summary>
        private static void OnFingerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<byte> fingers = new ObservableCollection<byte>();
            for (byte i = 0; i < 10; i++)
            {
                if ((bool)hands.GetValue(FingerProperty[i])) { fingers.Add(i); }
            }

            // Fingers becomes a new collection instance. A reference held to the previous
            // collection no longer drives the slots.
            hands.Fingers = fingers; //this will call OnFingersChanged that will force convertion of other similar fingerProperty values (needs a hack guard in OnPropertyChanged or a better implementation to handle object -> raise events)
        }

        /// <summary>
        /// Copies the visible-slot set into the ten per-slot visibilities and re-subscribes to the
        /// new collection.
        /// </summary>
        private static void OnFingersVisibilityChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<byte> fingersVisibility = (ObservableCollection<byte>)e.NewValue;
            for (byte i = 0; i < 10; i++)
            {
                // Hidden, not Collapsed, so an absent slot keeps its place in the layout and the
                // two rows stay aligned.
                if (fingersVisibility.Contains(i)) hands.SetValue(FingerVisibilityProperty[i], Visibility.Visible);
                else hands.SetValue(FingerVisibilityProperty[i], Visibility.Hidden);
            }

            if (e.OldValue != null)
            {
                ((ObservableCollection<byte>)e.OldValue).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.fingersVisibility_CollectionChanged);
            }
            fingersVisibility.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.fingersVisibility_CollectionChanged);
        }

        /// <summary>
        /// Full resync on every collection change, mapping present slots to Visible and absent ones
        /// to Hidden.
        /// </summary>
        private void fingersVisibility_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<byte> fingersVisibility = (ObservableCollection<byte>)sender;
            for (byte i = 0; i < 10; i++)
            {
                if (fingersVisibility.Contains(i)) this.SetValue(FingerVisibilityProperty[i], Visibility.Visible);
                else this.SetValue(FingerVisibilityProperty[i], Visibility.Hidden);
            }
        }

        /// <summary>
        /// Copies the enabled-slot set into the ten flags. Any slot missing from the collection is
        /// disabled.
        /// </summary>
        private static void OnFingersEnableChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<byte> fingersEnable = (ObservableCollection<byte>)e.NewValue;
            for (byte i = 0; i < 10; i++)
            {
                if (fingersEnable.Contains(i)) hands.SetValue(FingerEnableProperty[i], true);
                else hands.SetValue(FingerEnableProperty[i], false);
            }

            if (e.OldValue != null)
            {
                ((ObservableCollection<byte>)e.OldValue).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.fingersEnable_CollectionChanged);
            }
            fingersEnable.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.fingersEnable_CollectionChanged);
        }

        /// <summary>
        /// Full resync of the ten enabled flags on every collection change.
        /// </summary>
        private void fingersEnable_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<byte> fingersEnable = (ObservableCollection<byte>)sender;
            for (byte i = 0; i < 10; i++)
            {
                if (fingersEnable.Contains(i)) this.SetValue(FingerEnableProperty[i], true);
                else this.SetValue(FingerEnableProperty[i], false);
            }
        }

        /// <summary>
        /// Copies the drop-allowed slot set into the ten flags. A slot missing from the collection
        /// refuses drops.
        /// </summary>
        private static void OnFingersAllowDropChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<byte> fingersAllowDrop = (ObservableCollection<byte>)e.NewValue;
            for (byte i = 0; i < 10; i++)
            {
                if (fingersAllowDrop.Contains(i)) hands.SetValue(FingerAllowDropProperty[i], true);
                else hands.SetValue(FingerAllowDropProperty[i], false);
            }
            
            if (e.OldValue != null)
            {
                ((ObservableCollection<byte>)e.OldValue).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.fingersAllowDrop_CollectionChanged);
            }
            fingersAllowDrop.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.fingersAllowDrop_CollectionChanged);
        }

        /// <summary>
        /// Full resync of the ten drop flags on every collection change.
        /// </summary>
        private void fingersAllowDrop_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<byte> fingersAllowDrop = (ObservableCollection<byte>)sender;
            for (byte i = 0; i < 10; i++)
            {
                if (fingersAllowDrop.Contains(i)) this.SetValue(FingerAllowDropProperty[i], true);
                else this.SetValue(FingerAllowDropProperty[i], false);
            }
        }

        /// <summary>
        /// Positional copy: entry i becomes the tooltip of slot i. A collection with fewer than ten
        /// entries throws ArgumentOutOfRangeException, and entries past index 9 are ignored.
        /// </summary>
        private static void OnFingersToolTipChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<string> fingersToolTip = (ObservableCollection<string>)e.NewValue;
            for (byte i = 0; i < 10; i++)
            {
                hands.SetValue(FingerToolTipProperty[i], fingersToolTip[i]);
            }
            
            if (e.OldValue != null)
            {
                ((ObservableCollection<String>)e.OldValue).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.fingersToolTip_CollectionChanged);
            }
            fingersToolTip.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.fingersToolTip_CollectionChanged);
        }

        /// <summary>
        /// Re-copies all ten positions on every change, so inserting at the front shifts every
        /// later tooltip by one slot.
        /// </summary>
        private void fingersToolTip_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<string> fingersToolTip = (ObservableCollection<string>)sender;
            for (byte i = 0; i < 10; i++)
            {
                this.SetValue(FingerToolTipProperty[i], fingersToolTip[i]);
            }
        }

        /// <summary>
        /// TBX counterpart of OnFingersChanged, mapping the slot set onto the ten TBX flags and
        /// moving the subscription.
        /// </summary>
        private static void OnTBXFingersChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<byte> TBXFingers = (ObservableCollection<byte>)e.NewValue;
            for (byte i = 0; i < 10; i++)
            {
                if (TBXFingers.Contains(i)) { hands.SetValue(TBXFingerProperty[i], true); }
                else { hands.SetValue(TBXFingerProperty[i], false); }
            }

            if (e.OldValue != null)
            {
                ((ObservableCollection<byte>)e.OldValue).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.TBX_CollectionChanged);
            }
            TBXFingers.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.TBX_CollectionChanged);
        }
        
        /// <summary>
        /// Full resync of the ten TBX flags on every change to TBXFingers.
        /// </summary>
        private void TBX_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<byte> TBXFingers = (ObservableCollection<byte>)sender;
            for (byte i = 0; i < 10; i++)
            {
                if (TBXFingers.Contains(i)) { this.SetValue(TBXFingerProperty[i], true); }
                else { this.SetValue(TBXFingerProperty[i], false); }
            }
        }

        /// <summary>
        /// Rebuilds TBXFingers from the ten TBX flags. When the assignment feeds back through
        /// OnTBXFingersChanged, the flags are rewritten to equal values and no further callbacks
        /// fire.
        /// </summary>
        private static void OnTBXFingerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<byte> TBXFingers = new ObservableCollection<byte>();
            for (byte i = 0; i < 10; i++)
            {
                if ((bool)hands.GetValue(TBXFingerProperty[i])) { TBXFingers.Add(i); }
            }

            hands.TBXFingers = TBXFingers; //this will call OnTBXFingersChanged that will force convertion of other similar fingerProperty values (needs a hack guard in OnPropertyChanged or a better implementation to handle object -> raise events)
        }

        /// <summary>
        /// TBX counterpart of the visibility copy; an absent slot is Hidden.
        /// </summary>
        private static void OnTBXFingersVisibilityChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<byte> TBXFingersVisibility = (ObservableCollection<byte>)e.NewValue;
            for (byte i = 0; i < 10; i++)
            {
                if (TBXFingersVisibility.Contains(i)) hands.SetValue(TBXFingerVisibilityProperty[i], Visibility.Visible);
                else hands.SetValue(TBXFingerVisibilityProperty[i], Visibility.Hidden);
            }

            if (e.OldValue != null)
            {
                ((ObservableCollection<byte>)e.OldValue).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.tbxFingersVisibility_CollectionChanged);
            }
            TBXFingersVisibility.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.tbxFingersVisibility_CollectionChanged);
        }

        /// <summary>
        /// Full resync of the ten TBX visibilities on every collection change.
        /// </summary>
        private void tbxFingersVisibility_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<byte> TBXFingersVisibility = (ObservableCollection<byte>)sender;
            for (byte i = 0; i < 10; i++)
            {
                if (TBXFingersVisibility.Contains(i)) this.SetValue(TBXFingerVisibilityProperty[i], Visibility.Visible);
                else this.SetValue(TBXFingerVisibilityProperty[i], Visibility.Hidden);
            }
        }

        /// <summary>
        /// TBX counterpart of the enabled copy; an absent slot is disabled.
        /// </summary>
        private static void OnTBXFingersEnableChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<byte> TBXFingersEnable = (ObservableCollection<byte>)e.NewValue;
            for (byte i = 0; i < 10; i++)
            {
                if (TBXFingersEnable.Contains(i)) hands.SetValue(TBXFingerEnableProperty[i], true);
                else hands.SetValue(TBXFingerEnableProperty[i], false);
            }

            if (e.OldValue != null)
            {
                ((ObservableCollection<byte>)e.OldValue).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.tbxFingersEnable_CollectionChanged);
            }
            TBXFingersEnable.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.tbxFingersEnable_CollectionChanged);
        }
        
        /// <summary>
        /// Full resync of the ten TBX enabled flags on every collection change.
        /// </summary>
        private void tbxFingersEnable_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<byte> TBXFingersEnable = (ObservableCollection<byte>)sender;
            for (byte i = 0; i < 10; i++)
            {
                if (TBXFingersEnable.Contains(i)) this.SetValue(TBXFingerEnableProperty[i], true);
                else this.SetValue(TBXFingerEnableProperty[i], false);
            }
        }

        /// <summary>
        /// Positional copy of ten bitmaps into the per-slot properties, each of which then calls
        /// OnFingerImgChanged. The collection needs at least ten entries.
        /// </summary>
        private static void OnFingersImagesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<BitmapSource> FingersImages = (ObservableCollection<BitmapSource>)e.NewValue;
            for (byte i = 0; i < 10; i++)
            {
                hands.SetValue(FingerImageProperty[i], FingersImages[i]);
            }

            if (e.OldValue != null)
            {
                ((ObservableCollection<BitmapSource>)e.OldValue).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.FingersImages_CollectionChanged);
            }
            FingersImages.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.FingersImages_CollectionChanged);
        }

        /// <summary>
        /// Re-copies all ten positions on any change. A slot whose bitmap is unchanged produces no
        /// property change.
        /// </summary>
        private void FingersImages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<BitmapSource> FingersImages = (ObservableCollection<BitmapSource>)sender;
            for (byte i = 0; i < 10; i++)
            {
                this.SetValue(FingerImageProperty[i], FingersImages[i]);
            }
        }

        /// <summary>
        /// Restore images ToggleButtons.Template.FindName("Finger9", ref) since they are replaced by styling.
        /// This sets images back on buttons when their image DP changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnFingerImgChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Writes the new bitmap straight into the template Image that shares the property's
            // name, for example "FingerImg4".
            Hands hands = (Hands)sender;
            // ApplyTemplate builds the template's visual tree if that has not happened yet.
            // Without it, FindName can return null before the control's first layout.
            hands.ApplyTemplate(); //Needed to set images: FindName on ControlTemplate return null, the template has not been applied
            // The template must contain an Image with exactly this name, or the assignment below
            // throws.
            Image img = (Image)hands.Template.FindName(e.Property.Name, hands);
            img.Source = (BitmapSource)e.NewValue;
        }

        /// <summary>
        /// Positional copy of ten bitmaps into the TBX image properties, with the same requirement
        /// of at least ten entries.
        /// </summary>
        private static void OnTBXImagesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Hands hands = (Hands)sender;
            ObservableCollection<BitmapSource> TBXFingersImages = (ObservableCollection<BitmapSource>)e.NewValue;
            for (byte i = 0; i < 10; i++)
            {
                hands.SetValue(TBXFingerImageProperty[i], TBXFingersImages[i]);
            }

            if (e.OldValue != null)
            {
                ((ObservableCollection<BitmapSource>)e.OldValue).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.TBXFingersImages_CollectionChanged);
            }
            TBXFingersImages.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(hands.TBXFingersImages_CollectionChanged);
        }
        
        /// <summary>
        /// Re-copies all ten TBX images on every change.
        /// </summary>
        private void TBXFingersImages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<BitmapSource> TBXFingersImages = (ObservableCollection<BitmapSource>)sender;
            for (byte i = 0; i < 10; i++)
            {
                this.SetValue(TBXFingerImageProperty[i], TBXFingersImages[i]);
            }
        }
        #endregion

        #region .NEt PArrays (CLR, internal, use ram, PSeudoPArray, external)
        /*----DP PARRAYS----*/
        //You can also use ObservableCollection instead, use CollectionChanged in param to use them

        public bool Finger0 { get { return (bool)GetValue(FingerProperty[0]); } set { SetValue(FingerProperty[0], value); } }
        /// <summary>
        /// Per-slot CLR wrappers. Setting any of them runs OnFingerChanged and replaces Fingers.
        /// </summary>
        public bool Finger1 { get { return (bool)GetValue(FingerProperty[1]); } set { SetValue(FingerProperty[1], value); } }
        public bool Finger2 { get { return (bool)GetValue(FingerProperty[2]); } set { SetValue(FingerProperty[2], value); } }
        public bool Finger3 { get { return (bool)GetValue(FingerProperty[3]); } set { SetValue(FingerProperty[3], value); } }
        public bool Finger4 { get { return (bool)GetValue(FingerProperty[4]); } set { SetValue(FingerProperty[4], value); } }
        public bool Finger5 { get { return (bool)GetValue(FingerProperty[5]); } set { SetValue(FingerProperty[5], value); } }
        public bool Finger6 { get { return (bool)GetValue(FingerProperty[6]); } set { SetValue(FingerProperty[6], value); } }
        public bool Finger7 { get { return (bool)GetValue(FingerProperty[7]); } set { SetValue(FingerProperty[7], value); } }
        public bool Finger8 { get { return (bool)GetValue(FingerProperty[8]); } set { SetValue(FingerProperty[8], value); } }
        public bool Finger9 { get { return (bool)GetValue(FingerProperty[9]); } set { SetValue(FingerProperty[9], value); } }
        /// <summary>
        /// Assigning a collection rewires the slots to follow that instance. Later edits to it
        /// update the flags through CollectionChanged.
        /// </summary>
        public ObservableCollection<byte> Fingers { get { return (ObservableCollection<byte>)GetValue(FingersProperty); } set { SetValue(FingersProperty, value); } }

        /// <summary>
        /// Per-slot visibility wrappers, overwritten whenever FingersVisibility or its contents
        /// change.
        /// </summary>
        public Visibility FingerVisibility0 { get { return (Visibility)GetValue(FingerVisibilityProperty[0]); } set { SetValue(FingerVisibilityProperty[0], value); } }
        public Visibility FingerVisibility1 { get { return (Visibility)GetValue(FingerVisibilityProperty[1]); } set { SetValue(FingerVisibilityProperty[1], value); } }
        public Visibility FingerVisibility2 { get { return (Visibility)GetValue(FingerVisibilityProperty[2]); } set { SetValue(FingerVisibilityProperty[2], value); } }
        public Visibility FingerVisibility3 { get { return (Visibility)GetValue(FingerVisibilityProperty[3]); } set { SetValue(FingerVisibilityProperty[3], value); } }
        public Visibility FingerVisibility4 { get { return (Visibility)GetValue(FingerVisibilityProperty[4]); } set { SetValue(FingerVisibilityProperty[4], value); } }
        public Visibility FingerVisibility5 { get { return (Visibility)GetValue(FingerVisibilityProperty[5]); } set { SetValue(FingerVisibilityProperty[5], value); } }
        public Visibility FingerVisibility6 { get { return (Visibility)GetValue(FingerVisibilityProperty[6]); } set { SetValue(FingerVisibilityProperty[6], value); } }
        public Visibility FingerVisibility7 { get { return (Visibility)GetValue(FingerVisibilityProperty[7]); } set { SetValue(FingerVisibilityProperty[7], value); } }
        public Visibility FingerVisibility8 { get { return (Visibility)GetValue(FingerVisibilityProperty[8]); } set { SetValue(FingerVisibilityProperty[8], value); } }
        public Visibility FingerVisibility9 { get { return (Visibility)GetValue(FingerVisibilityProperty[9]); } set { SetValue(FingerVisibilityProperty[9], value); } }
        public ObservableCollection<byte> FingersVisibility { get { return (ObservableCollection<byte>)GetValue(FingersVisibilityProperty); } set { SetValue(FingersVisibilityProperty, value); } }

        /// <summary>
        /// Per-slot enabled wrappers, overwritten from FingersEnable.
        /// </summary>
        public bool FingerEnable0 { get { return (bool)GetValue(FingerEnableProperty[0]); } set { SetValue(FingerEnableProperty[0], value); } }
        public bool FingerEnable1 { get { return (bool)GetValue(FingerEnableProperty[1]); } set { SetValue(FingerEnableProperty[1], value); } }
        public bool FingerEnable2 { get { return (bool)GetValue(FingerEnableProperty[2]); } set { SetValue(FingerEnableProperty[2], value); } }
        public bool FingerEnable3 { get { return (bool)GetValue(FingerEnableProperty[3]); } set { SetValue(FingerEnableProperty[3], value); } }
        public bool FingerEnable4 { get { return (bool)GetValue(FingerEnableProperty[4]); } set { SetValue(FingerEnableProperty[4], value); } }
        public bool FingerEnable5 { get { return (bool)GetValue(FingerEnableProperty[5]); } set { SetValue(FingerEnableProperty[5], value); } }
        public bool FingerEnable6 { get { return (bool)GetValue(FingerEnableProperty[6]); } set { SetValue(FingerEnableProperty[6], value); } }
        public bool FingerEnable7 { get { return (bool)GetValue(FingerEnableProperty[7]); } set { SetValue(FingerEnableProperty[7], value); } }
        public bool FingerEnable8 { get { return (bool)GetValue(FingerEnableProperty[8]); } set { SetValue(FingerEnableProperty[8], value); } }
        public bool FingerEnable9 { get { return (bool)GetValue(FingerEnableProperty[9]); } set { SetValue(FingerEnableProperty[9], value); } }
        public ObservableCollection<byte> FingersEnable { get { return (ObservableCollection<byte>)GetValue(FingersEnableProperty); } set { SetValue(FingersEnableProperty, value); } }

        /// <summary>
        /// Per-slot drop flags, overwritten from FingersAllowDrop.
        /// </summary>
        public bool FingerAllowDrop0 { get { return (bool)GetValue(FingerAllowDropProperty[0]); } set { SetValue(FingerAllowDropProperty[0], value); } }
        public bool FingerAllowDrop1 { get { return (bool)GetValue(FingerAllowDropProperty[1]); } set { SetValue(FingerAllowDropProperty[1], value); } }
        public bool FingerAllowDrop2 { get { return (bool)GetValue(FingerAllowDropProperty[2]); } set { SetValue(FingerAllowDropProperty[2], value); } }
        public bool FingerAllowDrop3 { get { return (bool)GetValue(FingerAllowDropProperty[3]); } set { SetValue(FingerAllowDropProperty[3], value); } }
        public bool FingerAllowDrop4 { get { return (bool)GetValue(FingerAllowDropProperty[4]); } set { SetValue(FingerAllowDropProperty[4], value); } }
        public bool FingerAllowDrop5 { get { return (bool)GetValue(FingerAllowDropProperty[5]); } set { SetValue(FingerAllowDropProperty[5], value); } }
        public bool FingerAllowDrop6 { get { return (bool)GetValue(FingerAllowDropProperty[6]); } set { SetValue(FingerAllowDropProperty[6], value); } }
        public bool FingerAllowDrop7 { get { return (bool)GetValue(FingerAllowDropProperty[7]); } set { SetValue(FingerAllowDropProperty[7], value); } }
        public bool FingerAllowDrop8 { get { return (bool)GetValue(FingerAllowDropProperty[8]); } set { SetValue(FingerAllowDropProperty[8], value); } }
        public bool FingerAllowDrop9 { get { return (bool)GetValue(FingerAllowDropProperty[9]); } set { SetValue(FingerAllowDropProperty[9], value); } }
        public ObservableCollection<byte> FingersAllowDrop { get { return (ObservableCollection<byte>)GetValue(FingersAllowDropProperty); } set { SetValue(FingersAllowDropProperty, value); } }

        /// <summary>
        /// Per-slot TBX flags. Setting one rebuilds TBXFingers.
        /// </summary>
        public bool TBXFinger0 { get { return (bool)GetValue(TBXFingerProperty[0]); } set { SetValue(TBXFingerProperty[0], value); } }
        public bool TBXFinger1 { get { return (bool)GetValue(TBXFingerProperty[1]); } set { SetValue(TBXFingerProperty[1], value); } }
        public bool TBXFinger2 { get { return (bool)GetValue(TBXFingerProperty[2]); } set { SetValue(TBXFingerProperty[2], value); } }
        public bool TBXFinger3 { get { return (bool)GetValue(TBXFingerProperty[3]); } set { SetValue(TBXFingerProperty[3], value); } }
        public bool TBXFinger4 { get { return (bool)GetValue(TBXFingerProperty[4]); } set { SetValue(TBXFingerProperty[4], value); } }
        public bool TBXFinger5 { get { return (bool)GetValue(TBXFingerProperty[5]); } set { SetValue(TBXFingerProperty[5], value); } }
        public bool TBXFinger6 { get { return (bool)GetValue(TBXFingerProperty[6]); } set { SetValue(TBXFingerProperty[6], value); } }
        public bool TBXFinger7 { get { return (bool)GetValue(TBXFingerProperty[7]); } set { SetValue(TBXFingerProperty[7], value); } }
        public bool TBXFinger8 { get { return (bool)GetValue(TBXFingerProperty[8]); } set { SetValue(TBXFingerProperty[8], value); } }
        public bool TBXFinger9 { get { return (bool)GetValue(TBXFingerProperty[9]); } set { SetValue(TBXFingerProperty[9], value); } }
        public ObservableCollection<byte> TBXFingers { get { return (ObservableCollection<byte>)GetValue(TBXFingersProperty); } set { SetValue(TBXFingersProperty, value); } }

        /// <summary>
        /// Per-slot TBX visibility wrappers, overwritten from TBXFingersVisibility.
        /// </summary>
        public Visibility TBXFingerVisibility0 { get { return (Visibility)GetValue(TBXFingerVisibilityProperty[0]); } set { SetValue(TBXFingerVisibilityProperty[0], value); } }
        public Visibility TBXFingerVisibility1 { get { return (Visibility)GetValue(TBXFingerVisibilityProperty[1]); } set { SetValue(TBXFingerVisibilityProperty[1], value); } }
        public Visibility TBXFingerVisibility2 { get { return (Visibility)GetValue(TBXFingerVisibilityProperty[2]); } set { SetValue(TBXFingerVisibilityProperty[2], value); } }
        public Visibility TBXFingerVisibility3 { get { return (Visibility)GetValue(TBXFingerVisibilityProperty[3]); } set { SetValue(TBXFingerVisibilityProperty[3], value); } }
        public Visibility TBXFingerVisibility4 { get { return (Visibility)GetValue(TBXFingerVisibilityProperty[4]); } set { SetValue(TBXFingerVisibilityProperty[4], value); } }
        public Visibility TBXFingerVisibility5 { get { return (Visibility)GetValue(TBXFingerVisibilityProperty[5]); } set { SetValue(TBXFingerVisibilityProperty[5], value); } }
        public Visibility TBXFingerVisibility6 { get { return (Visibility)GetValue(TBXFingerVisibilityProperty[6]); } set { SetValue(TBXFingerVisibilityProperty[6], value); } }
        public Visibility TBXFingerVisibility7 { get { return (Visibility)GetValue(TBXFingerVisibilityProperty[7]); } set { SetValue(TBXFingerVisibilityProperty[7], value); } }
        public Visibility TBXFingerVisibility8 { get { return (Visibility)GetValue(TBXFingerVisibilityProperty[8]); } set { SetValue(TBXFingerVisibilityProperty[8], value); } }
        public Visibility TBXFingerVisibility9 { get { return (Visibility)GetValue(TBXFingerVisibilityProperty[9]); } set { SetValue(TBXFingerVisibilityProperty[9], value); } }
        public ObservableCollection<byte> TBXFingersVisibility { get { return (ObservableCollection<byte>)GetValue(TBXFingersVisibilityProperty); } set { SetValue(TBXFingersVisibilityProperty, value); } }

        /// <summary>
        /// Per-slot TBX enabled wrappers.
        /// </summary>
        public bool TBXFingerEnable0 { get { return (bool)GetValue(TBXFingerEnableProperty[0]); } set { SetValue(TBXFingerEnableProperty[0], value); } }
        public bool TBXFingerEnable1 { get { return (bool)GetValue(TBXFingerEnableProperty[1]); } set { SetValue(TBXFingerEnableProperty[1], value); } }
        public bool TBXFingerEnable2 { get { return (bool)GetValue(TBXFingerEnableProperty[2]); } set { SetValue(TBXFingerEnableProperty[2], value); } }
        public bool TBXFingerEnable3 { get { return (bool)GetValue(TBXFingerEnableProperty[3]); } set { SetValue(TBXFingerEnableProperty[3], value); } }
        public bool TBXFingerEnable4 { get { return (bool)GetValue(TBXFingerEnableProperty[4]); } set { SetValue(TBXFingerEnableProperty[4], value); } }
        public bool TBXFingerEnable5 { get { return (bool)GetValue(TBXFingerEnableProperty[5]); } set { SetValue(TBXFingerEnableProperty[5], value); } }
        public bool TBXFingerEnable6 { get { return (bool)GetValue(TBXFingerEnableProperty[6]); } set { SetValue(TBXFingerEnableProperty[6], value); } }
        public bool TBXFingerEnable7 { get { return (bool)GetValue(TBXFingerEnableProperty[7]); } set { SetValue(TBXFingerEnableProperty[7], value); } }
        public bool TBXFingerEnable8 { get { return (bool)GetValue(TBXFingerEnableProperty[8]); } set { SetValue(TBXFingerEnableProperty[8], value); } }
        public bool TBXFingerEnable9 { get { return (bool)GetValue(TBXFingerEnableProperty[9]); } set { SetValue(TBXFingerEnableProperty[9], value); } }
        public ObservableCollection<byte> TBXFingersEnable { get { return (ObservableCollection<byte>)GetValue(TBXFingersEnableProperty); } set { SetValue(TBXFingersEnableProperty, value); } } //Can't add FingersEnable they have diferrent reference (the array is the DP, not the .Template.Findname instance, because when binding it copy by value)

        /// <summary>
        /// Per-slot image wrappers. Each set runs OnFingerImgChanged, which writes into the
        /// template image.
        /// </summary>
        public BitmapSource FingerImage0 { get { return (BitmapSource)GetValue(FingerImageProperty[0]); } set { SetValue(FingerImageProperty[0], value); } }
        public BitmapSource FingerImage1 { get { return (BitmapSource)GetValue(FingerImageProperty[1]); } set { SetValue(FingerImageProperty[1], value); } }
        public BitmapSource FingerImage2 { get { return (BitmapSource)GetValue(FingerImageProperty[2]); } set { SetValue(FingerImageProperty[2], value); } }
        public BitmapSource FingerImage3 { get { return (BitmapSource)GetValue(FingerImageProperty[3]); } set { SetValue(FingerImageProperty[3], value); } }
        public BitmapSource FingerImage4 { get { return (BitmapSource)GetValue(FingerImageProperty[4]); } set { SetValue(FingerImageProperty[4], value); } }
        public BitmapSource FingerImage5 { get { return (BitmapSource)GetValue(FingerImageProperty[5]); } set { SetValue(FingerImageProperty[5], value); } }
        public BitmapSource FingerImage6 { get { return (BitmapSource)GetValue(FingerImageProperty[6]); } set { SetValue(FingerImageProperty[6], value); } }
        public BitmapSource FingerImage7 { get { return (BitmapSource)GetValue(FingerImageProperty[7]); } set { SetValue(FingerImageProperty[7], value); } }
        public BitmapSource FingerImage8 { get { return (BitmapSource)GetValue(FingerImageProperty[8]); } set { SetValue(FingerImageProperty[8], value); } }
        public BitmapSource FingerImage9 { get { return (BitmapSource)GetValue(FingerImageProperty[9]); } set { SetValue(FingerImageProperty[9], value); } }
        public ObservableCollection<BitmapSource> FingersImages { get { return (ObservableCollection<BitmapSource>)GetValue(FingersImagesProperty); } set { SetValue(FingersImagesProperty, value); } }

        /// <summary>
        /// Per-slot TBX image wrappers. This class attaches no template push to them.
        /// </summary>
        public BitmapSource TBXFingerImage0 { get { return (BitmapSource)GetValue(TBXFingerImageProperty[0]); } set { SetValue(TBXFingerImageProperty[0], value); } }
        public BitmapSource TBXFingerImage1 { get { return (BitmapSource)GetValue(TBXFingerImageProperty[1]); } set { SetValue(TBXFingerImageProperty[1], value); } }
        public BitmapSource TBXFingerImage2 { get { return (BitmapSource)GetValue(TBXFingerImageProperty[2]); } set { SetValue(TBXFingerImageProperty[2], value); } }
        public BitmapSource TBXFingerImage3 { get { return (BitmapSource)GetValue(TBXFingerImageProperty[3]); } set { SetValue(TBXFingerImageProperty[3], value); } }
        public BitmapSource TBXFingerImage4 { get { return (BitmapSource)GetValue(TBXFingerImageProperty[4]); } set { SetValue(TBXFingerImageProperty[4], value); } }
        public BitmapSource TBXFingerImage5 { get { return (BitmapSource)GetValue(TBXFingerImageProperty[5]); } set { SetValue(TBXFingerImageProperty[5], value); } }
        public BitmapSource TBXFingerImage6 { get { return (BitmapSource)GetValue(TBXFingerImageProperty[6]); } set { SetValue(TBXFingerImageProperty[6], value); } }
        public BitmapSource TBXFingerImage7 { get { return (BitmapSource)GetValue(TBXFingerImageProperty[7]); } set { SetValue(TBXFingerImageProperty[7], value); } }
        public BitmapSource TBXFingerImage8 { get { return (BitmapSource)GetValue(TBXFingerImageProperty[8]); } set { SetValue(TBXFingerImageProperty[8], value); } }
        public BitmapSource TBXFingerImage9 { get { return (BitmapSource)GetValue(TBXFingerImageProperty[9]); } set { SetValue(TBXFingerImageProperty[9], value); } }
        public ObservableCollection<BitmapSource> TBXFingersImages { get { return (ObservableCollection<BitmapSource>)GetValue(TBXFingersImagesProperty); } set { SetValue(TBXFingersImagesProperty, value); } }

        /// <summary>
        /// Per-slot tooltip wrappers, overwritten positionally from FingersToolTip.
        /// </summary>
        public string FingerToolTip0 { get { return (string)GetValue(FingerToolTipProperty[0]); } set { SetValue(FingerToolTipProperty[0], value); } }
        public string FingerToolTip1 { get { return (string)GetValue(FingerToolTipProperty[1]); } set { SetValue(FingerToolTipProperty[1], value); } }
        public string FingerToolTip2 { get { return (string)GetValue(FingerToolTipProperty[2]); } set { SetValue(FingerToolTipProperty[2], value); } }
        public string FingerToolTip3 { get { return (string)GetValue(FingerToolTipProperty[3]); } set { SetValue(FingerToolTipProperty[3], value); } }
        public string FingerToolTip4 { get { return (string)GetValue(FingerToolTipProperty[4]); } set { SetValue(FingerToolTipProperty[4], value); } }
        public string FingerToolTip5 { get { return (string)GetValue(FingerToolTipProperty[5]); } set { SetValue(FingerToolTipProperty[5], value); } }
        public string FingerToolTip6 { get { return (string)GetValue(FingerToolTipProperty[6]); } set { SetValue(FingerToolTipProperty[6], value); } }
        public string FingerToolTip7 { get { return (string)GetValue(FingerToolTipProperty[7]); } set { SetValue(FingerToolTipProperty[7], value); } }
        public string FingerToolTip8 { get { return (string)GetValue(FingerToolTipProperty[8]); } set { SetValue(FingerToolTipProperty[8], value); } }
        public string FingerToolTip9 { get { return (string)GetValue(FingerToolTipProperty[9]); } set { SetValue(FingerToolTipProperty[9], value); } }
        public ObservableCollection<String> FingersToolTip { get { return (ObservableCollection<String>)GetValue(FingersToolTipProperty); } set { SetValue(FingersToolTipProperty, value); } }
        #endregion

        #region .NET Properties (CLR, internal, use ram, PSeudoPArray, instanciated)

        /// <summary>
        /// Plain flag with no callback and a default of false.
        /// </summary>
        public bool TBXEnabled { get { return (bool)GetValue(TBXEnabledProperty); } set { SetValue(TBXEnabledProperty, value); } }
        /// <summary>
        /// Plain string properties with no callback; both default to null.
        /// </summary>
        public string FingersName { get { return (string)GetValue(FingersNameProperty); } set { SetValue(FingersNameProperty, value); } }
        public string TBXFingersName { get { return (string)GetValue(TBXFingersNameProperty); } set { SetValue(TBXFingersNameProperty, value); } }

        #endregion
        #endregion
    }
}
