/*
 * Extends a WPF ListBox to show a flat DataItems collection of items and folders. Each Item
 * carries its own Operations, which supply up to MaxButtons bound row buttons and a lazily built
 * context menu. Right-click, the Apps key and double-click pick either the empty-area operations
 * or the selected items' operations, and pass the selection's ids to commands through
 * CommandParameter, combined with any target id fixed on a menu entry. The mouse down, move and up
 * handlers share _lclickTime and _preventedSelectionItem so that a press on a multi-selection can
 * start a drag instead of collapsing it, and OnDrop records the drop target in the dragged data. A
 * level-0 root folder is pulled out of or put back into the source depending on ShowRootFolder,
 * and that choice feeds each item's indentation.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Documents;
using ControlCenter.Controls;
using System.ComponentModel;
using System.Xml;

namespace ControlCenter {
    public class EnhancedListBox : ListBox {
        /// <summary>
        /// Format names for DataObject entries: DragDropItems carries the selected items when
        /// OnMouseMove starts a drag, and OnDrop adds the drop target under DropTarget to the same
        /// data object.
        /// </summary>
        public static class DataFormats { // These are used internally in drag and drop operations
            public static readonly String DragDropItems = "EnhancedListBoxDragDropItems";
            public static readonly String DropTarget = "EnhancedListBoxDropTarget";
        }

        /// <summary>
        /// GetMenuItems turns every instance of this type into a Separator, whatever values it
        /// passes to the base constructor, so none of its other operation data is read for menus.
        /// </summary>
        public class OperationSeparator : EnhancedListBoxOperation {
            public OperationSeparator() : base(null, null, null, null, -1, true, false, false) { }
        }
        /// <summary>
        /// An ordered operation set for one item or for the empty area; order matters, since menu
        /// entries follow it and double-click runs the first double-click operation found. The
        /// context menu is built once on demand and cached until InvalidateContextMenu drops it;
        /// adding or removing operations does not by itself rebuild the cached menu.
        /// </summary>
        public class Operations : ObservableCollection<EnhancedListBoxOperation> {
            private ContextMenu _contextMenu;
            /// <summary>
            /// Given to every generated MenuItem as its CommandTarget, so the menu's commands are
            /// routed from this element.
            /// </summary>
            private IInputElement _commandTarget;
            /// <summary>
            /// Read only while building menu entries; changed through InvalidateContextMenu so the
            /// next build uses the new value.
            /// </summary>
            private bool _hasCmIcons;
            /// <summary>
            /// All constructors start with icons enabled; the list overrides this with its
            /// HasIconsInContextMenu value when it invalidates the menus.
            /// </summary>
            public Operations(IInputElement commandTarget) {
                _commandTarget = commandTarget;
                _hasCmIcons = true;
            }
            public Operations(IInputElement commandTarget, IEnumerable<EnhancedListBoxOperation> collection) {
                foreach (EnhancedListBoxOperation op in collection) Add(op);
                _commandTarget = commandTarget;
                _hasCmIcons = true;
            }
            public Operations(IInputElement commandTarget, List<EnhancedListBoxOperation> list) : base(list) {
                _commandTarget = commandTarget;
                _hasCmIcons = true;
            }
            /// <summary>
            /// The first read after construction or after InvalidateContextMenu calls
            /// BuildContextMenu; later reads return the same menu object, whose entries
            /// OpenContextMenu then updates with the current parameters.
            /// </summary>
            public ContextMenu ContextMenu {
                get { 
                    if(_contextMenu == null) BuildContextMenu();
                    return _contextMenu; 
                }
            }
            public IInputElement CommandTarget {
                get { return _commandTarget; }
            }
            /// <summary>
            /// Only records the icon flag and clears the cache; the menu is rebuilt on the next
            /// ContextMenu read. EnhancedListBox calls this through InvalidateContextMenus when the
            /// icon setting, the source or the root filtering change.
            /// </summary>
            public void InvalidateContextMenu(bool hasCmIcons) {
                _hasCmIcons = hasCmIcons;
                _contextMenu = null;
            }
            /// <summary>
            /// Creates new menu controls on each call, one per separator or per operation whose
            /// IsInContextMenu is true; operations with IsInContextMenu false are skipped and
            /// produce no entry.
            /// </summary>
            public System.Collections.ArrayList GetMenuItems() { // This is not generalized for sub-operations, because it most likely doesn't have to be
                System.Collections.ArrayList items = new System.Collections.ArrayList(Count);
                foreach (EnhancedListBoxOperation op in this) {
                    if (op is OperationSeparator) items.Add(new Separator());
                    else if(op.IsInContextMenu) {
                        MenuItem menuItem = new MenuItem();
                        menuItem.Header = op.Title;
                        menuItem.Command = op.Command;
                        menuItem.CommandTarget = _commandTarget;
                        // An entry with a fixed target gets a parameter with no ids and that
                        // target; PrepareContextMenu later combines it with the selection, e.g.
                        // selected ids 3 and 7 with target 12 give ids 3,7 and target 12.
                        if(op.TargetId != -1) menuItem.CommandParameter = new CommandParameter(null, op.TargetId); // projectId is supposed to be filled in by the container
                        // Bold marks the operations that are also run on double-click.
                        if (op.IsOnDoubleClick) menuItem.FontWeight = FontWeights.Bold;
                        // Icons appear only when the list enables them and the operation has one;
                        // the image is capped at 16 pixels high.
                        if (_hasCmIcons && op.Icon != null) {
                            Image img = new Image();
                            img.Source = op.Icon;
                            img.MaxHeight = 16;
                            menuItem.Icon = img;
                        }

                        // Sub-operations
                        EnhancedListBoxMultiOperation mop = op as EnhancedListBoxMultiOperation;
                        if (mop != null) {
                            // A multi-operation without sub-operations is left out of the menu
                            // entirely, since continue skips the Add below; otherwise the
                            // sub-operations' own GetMenuItems result becomes its submenu.
                            if (mop.SubOperations == null || mop.SubOperations.Count == 0) {
                                // Ignore it; lol what's the point?
                                continue;
                            }
                            foreach(object subMenuItem in mop.SubOperations.GetMenuItems())
                                menuItem.Items.Add(subMenuItem);                            
                        }
                        items.Add(menuItem);
                    }
                }
                return items;
            }
            /// <summary>
            /// Replaces any cached menu with a new one built from new controls.
            /// </summary>
            public void BuildContextMenu() {
                _contextMenu = new ContextMenu();
                foreach (object item in GetMenuItems()) _contextMenu.Items.Add(item);
            }
        }
        // Base class for DataItem/DataFolder
        public abstract class Item : INotifyPropertyChanged {
            /// <summary>
            /// Each Item keeps a row's display data, its place in the folder tree and the
            /// operations that define its buttons and menu; each setter that feeds a binding raises
            /// PropertyChanged with the property's name.
            /// </summary>
            private BitmapSource _icon;
            private String _name;
            private String _description;
            private Operations _operations;
            /// <summary>
            /// Assigned from the static counter in the constructor and never changed afterwards, so
            /// ids follow creation order.
            /// </summary>
            private int _id;
            private Folder _parent;
            /// <summary>
            /// Indexed by ButtonId; a null slot means that button is hidden. Replaced by a new
            /// array whenever the operations change.
            /// </summary>
            private EnhancedListBoxOperation[] _buttons;
            /// <summary>
            /// Depth in the folder tree; a Folder with level 0 at the start of the source is the
            /// one treated as root by the list.
            /// </summary>
            private int _level;
            private bool _isRootHidden;
            private bool _isDraggingOver;
            /// <summary>
            /// Holds this item's own id from construction on; it can be replaced later through
            /// CommandParam.
            /// </summary>
            private CommandParameter _commandParam;
            /// <summary>
            /// Shared by all Item instances; incremented once per constructed item, starting at 0.
            /// </summary>
            private static int _globalId = 0;

            /// <summary>
            /// Sets _id before _commandParam because the parameter is built from Id, and assigns
            /// Operations last because its setter builds the buttons array and subscribes to the
            /// collection; the operations argument must not be null, since BuildButtons enumerates
            /// it.
            /// </summary>
            public Item(BitmapSource icon, String name, String description, Operations operations, Folder parent, int level){
                _icon = icon;
                _name = name;
                _description = description;
                _parent = parent;
                _id = _globalId++;
                _level = level;
                _isRootHidden = false;
                _isDraggingOver = false;
                _commandParam = new CommandParameter(Id);
                // Special stuff for operations property
                Operations = operations;
            }
            
            // Builds buttons array; should be called when Operations is set
            private void BuildButtons(Operations operations) {
                // A fresh array each time, so buttons from earlier operations vanish. Operations
                // with a negative ButtonId get no button; a ButtonId of MaxButtons or more ends in
                // IndexOutOfRangeException, and two operations with the same id end in
                // ArgumentException.
                _buttons = new EnhancedListBoxOperation[MaxButtons];
                foreach (EnhancedListBoxOperation op in operations) {
                    int buttonId = op.ButtonId;
                    if (buttonId >= 0) {
                        if (buttonId > MaxButtons) throw new IndexOutOfRangeException();
                        if (_buttons[buttonId] != null) throw new ArgumentException("dup-btn");
                        _buttons[buttonId] = op;
                    }
                }
            }
            /// <summary>
            /// Runs from the Operations setter and on every change of the collection; since the
            /// whole array is rebuilt, notifications go out for all sixteen button properties, four
            /// for each of the MaxButtons slots, rather than for the changed slot alone.
            /// </summary>
            private void OnOperationsChanged(object sender, NotifyCollectionChangedEventArgs e) {
                BuildButtons(_operations);
                // All buttons are inmutable (there are exactly MaxButtons buttons)
                for(int i = 1; i <= MaxButtons; i++) { // <= because the name is 1-based
                    OnPropertyChanged("IsBtn" + i + "Visible");
                    OnPropertyChanged("BtnIcon" + i);
                    OnPropertyChanged("BtnCommand" + i);
                    OnPropertyChanged("BtnToolTip" + i);
                }
            }

            // INotifyPropertyChanged support
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Raises only when a handler is attached, so items not yet bound notify nobody.
            /// </summary>
            public void OnPropertyChanged(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }

            // Properties

            public BitmapSource Icon {
                get { return _icon; }
                set { _icon = value; OnPropertyChanged("Icon"); }
            }
            public String Name {
                get { return _name; }
                set { _name = value; OnPropertyChanged("Name"); }
            }
            public String Description {
                get { return _description; }
                set { _description = value; OnPropertyChanged("Description"); }
            }
            /// <summary>
            /// Null means no description; an empty string still counts as one.
            /// </summary>
            public bool HasDescription {
                get { return _description != null; }
            }
            public Operations Operations {
                get { return _operations; }
                // Builds the buttons for the new set first and then listens for its changes, so
                // later additions or removals rebuild the buttons.
                set { 
                    if (_operations != null) _operations.CollectionChanged -= OnOperationsChanged;
                    _operations = value;
                    OnOperationsChanged(this, null);
                    _operations.CollectionChanged += new NotifyCollectionChangedEventHandler(OnOperationsChanged);
                }
            }
            public int Id {
                get { return _id; }
            }
            public CommandParameter CommandParam {
                get { return _commandParam; }
                set { _commandParam = value; OnPropertyChanged("CommandParam"); }
            }

            // Hierarchy

            public int Level {
                get { return _level; }
                // Also notifies Indentation and IndentationMargin, which are computed from the
                // level; assigning the current value raises nothing.
                set { if (value != _level) { _level = value; OnPropertyChanged("Level"); OnPropertyChanged("Indentation"); OnPropertyChanged("IndentationMargin"); } }
            }
            public bool IsRootHidden {
                get { return _isRootHidden; }
                // Also notifies IndentationMargin, since hiding the root shifts every row one
                // level left; assigning the current value raises nothing.
                set { if (value != _isRootHidden) { _isRootHidden = value; OnPropertyChanged("IsRootHidden"); OnPropertyChanged("IndentationMargin"); } }
            }
            public Folder Parent {
                get { return _parent; }
                // Sets the level to one below the new parent; a null parent makes the level lookup
                // throw, and assigning the same parent changes nothing.
                set { if (value != _parent) { _parent = value; Level = _parent.Level + 1; OnPropertyChanged("Parent"); } }
            }
            public int Indentation {
                // Twenty pixels per level, one level fewer when the root is hidden; for example
                // level 2 with the root hidden gives (2 - 1) * 20 = 20.
                get { return (_level - (_isRootHidden ? 1 : 0)) * 20; }
            }
            public String IndentationMargin {
                // Text for a Thickness binding with only a left margin, e.g. "20,0,0,0" for an
                // indentation of 20.
                get { return Indentation + ",0,0,0"; }
            }

            // [Almost] Properties for the bindings

            // An array of length MaxButtons
            public EnhancedListBoxOperation[] Buttons {
                // Returns the current array, which is replaced on each operations change; a
                // reference held from earlier does not see later rebuilds.
                get { return _buttons; }
            }
            /// <summary>
            /// The numbered properties map slots 1 to 4 onto array indexes 0 to 3; each reads the
            /// slot built by BuildButtons and yields false, null or empty text for an empty slot.
            /// </summary>
            public bool IsBtn1Visible {
                get { return _buttons[0] != null; }
            }
            public bool IsBtn2Visible {
                get { return _buttons[1] != null; }
            }
            public bool IsBtn3Visible {
                get { return _buttons[2] != null; }
            }
            public bool IsBtn4Visible {
                get { return _buttons[3] != null; }
            }
            public BitmapSource BtnIcon1 {
                get { return _buttons[0] != null ? _buttons[0].Icon : null; }
            }
            public BitmapSource BtnIcon2 {
                get { return _buttons[1] != null ? _buttons[1].Icon : null; }
            }
            public BitmapSource BtnIcon3 {
                get { return _buttons[2] != null ? _buttons[2].Icon : null; }
            }
            public BitmapSource BtnIcon4 {
                get { return _buttons[3] != null ? _buttons[3].Icon : null; }
            }
            public ICommand BtnCommand1 {
                get { return _buttons[0] != null ? _buttons[0].Command : null; }
            }
            public ICommand BtnCommand2 {
                get { return _buttons[1] != null ? _buttons[1].Command : null; }
            }
            public ICommand BtnCommand3 {
                get { return _buttons[2] != null ? _buttons[2].Command : null; }
            }
            public ICommand BtnCommand4 {
                get { return _buttons[3] != null ? _buttons[3].Command : null; }
            }
            public String BtnToolTip1 {
                get { return GetToolTip(0); }
            }
            public String BtnToolTip2 {
                get { return GetToolTip(1); }
            }
            public String BtnToolTip3 {
                get { return GetToolTip(2); }
            }
            public String BtnToolTip4 {
                get { return GetToolTip(3); }
            }
            private String GetToolTip(int index) {
                    // Empty text for an empty slot, otherwise the description, falling back to the
                    // title with every underscore removed, so "_Open" becomes "Open".
                    EnhancedListBoxOperation op = Buttons[index];
                    if (op == null)
                        return "";
                    else if (op.Description != null)
                        return op.Description;
                    else // This strips out mnemonics (the underscore signs)
                        return String.Join("", op.Title.Split(new char[] { '_' }));
            }
            
            /// <summary>
            /// Set by the list during drag over so the row can show it; the list keeps at most one
            /// item with this flag through _draggingOverItem.
            /// </summary>
            public bool IsDraggingOver {
                get { return _isDraggingOver; }
                set { if (value != _isDraggingOver) { _isDraggingOver = value; OnPropertyChanged("IsDraggingOver"); } }
            }

            // XML Import/Export

            protected abstract String GetXmlTagName(); // The export method is not meant for adding custom XML tags!
            /// <summary>
            /// Subclasses can add attributes; by default only Name is written.
            /// </summary>
            protected virtual Dictionary<String,String> GetXmlAttributes() {
                return new Dictionary<String,String>(1) {{"Name", this.Name}};
            }
            protected virtual List<XmlElement> GetXmlSubelements(XmlDocument doc) { // Other fields could be serialized in subelements
                return new List<XmlElement>();
            }
            /// <summary>
            /// Creates an element named by the subclass, sets each attribute, then appends each
            /// subelement in list order; the element is created by doc but not attached to it, so
            /// the caller decides where it goes.
            /// </summary>
            public virtual XmlElement XmlExport(XmlDocument doc) {
                XmlElement node = doc.CreateElement(GetXmlTagName());
                foreach (KeyValuePair<String, String> pair in GetXmlAttributes()) node.SetAttribute(pair.Key, pair.Value);
                foreach (XmlElement subElem in GetXmlSubelements(doc)) node.AppendChild(subElem);                
                return node;
            }
        }
        /// <summary>
        /// An Item that also owns an ordered child collection, used for lookup, counting, level
        /// upkeep and nested XML export.
        /// </summary>
        public abstract class Folder : Item {
            private ObservableCollection<Item> _children;
            public Folder(BitmapSource icon, String name, String description, Operations operations, Folder parent, List<Item> collection, int level)
                : base(icon, name, description, operations, parent, level) {
                // Children are copied from the given list into a new observable collection, or
                // start empty on null; the children's Parent is not changed here.
                _children = collection == null ? new ObservableCollection<Item>() : new ObservableCollection<Item>(collection);
            }
            public ObservableCollection<Item> Children {
                get { return _children; }
            }
            /// <summary>
            /// Depth-first search in child order: each child is compared before its subfolder is
            /// searched, so the first match in that order wins; returns null when nothing matches.
            /// </summary>
            public Item FindChild(uint id, bool searchSubfolders) {
                foreach (Item item in Children) {
                    if (item.Id == id) return item;
                    Folder f = item as Folder;
                    if (f != null && searchSubfolders) {
                        Item sub = f.FindChild(id, true);
                        if (sub != null) return sub;
                    }
                }
                return null;
            }
            /// <summary>
            /// Same search, but a miss throws KeyNotFoundException instead of returning null.
            /// </summary>
            public Item GetChild(uint id, bool searchSubfolders) {
                Item ret = FindChild(id, searchSubfolders);
                if(ret == null) throw new KeyNotFoundException();
                return ret;
            }
            public bool HasChild(uint id, bool searchSubfolders) {
                return FindChild(id, searchSubfolders) != null;
            }
            /// <summary>
            /// Recursive count below this folder; a subfolder's contents are counted whichever
            /// flags are set, and the subfolder itself only when countFolders is true. For example
            /// two items plus a subfolder with three items give 6 with both flags, 5 with items
            /// only and 1 with folders only.
            /// </summary>
            public int GetTotalSubItems(bool countItems, bool countFolders) {
                int count = 0;
                foreach(Item item in Children) {
                    Folder f = item as Folder;
                    if(f != null) {
                        count += f.GetTotalSubItems(countItems, countFolders);
                        if(countFolders) count++;
                    }
                    else if(countItems) count++;
                }
                return count;
            }
            protected override List<XmlElement> GetXmlSubelements(XmlDocument doc) {
                // Each child exports itself, so subfolders nest their own children and the XML
                // mirrors the tree in child order.
                List<XmlElement> list = new List<XmlElement>(Children.Count);
                 // The order in which items are added may be important when adding subfolders (i.e. the created subfolder should have a valid parent)
                foreach (Item item in Children) list.Add(item.XmlExport(doc));
                return list;
            }
            /// <summary>
            /// Recurses into each subfolder first, then sets the child's Level to one more than
            /// this folder's; Level only notifies when the value changes.
            /// </summary>
            protected void RefreshLevels() { // Should be called after a folder changes (so everything has updated levels)
                foreach (Item item in Children) {
                    Folder sub = item as Folder;
                    if (sub != null)
                        sub.RefreshLevels();
                    item.Level = Level + 1;
                }
            }
        }

        // Based on ObservableCollection, so it notifies objects of value change
        // A class extended from ObservableCollection avoids some of the binding problems (like, not being updated)
        public class DataItems : ObservableCollection<Item> {
            public DataItems() : base() { }
            public DataItems(IEnumerable<Item> collection) : base(collection) { }
            public DataItems(List<Item> list) : base(list) { }
            /// <summary>
            /// Searches only the top-level entries of this collection, not the children of folders;
            /// returns null when the id is absent.
            /// </summary>
            public Item Find(int id) {
                foreach (Item item in this) if (item.Id == id) return item;
                return null;
            }
        }

        // Used to pass arguments to the commands defined in the xaml file (e.g. a project/folder ID)
        // Serves as ICommand.CommandParameter
        public class CommandParameter {
            /// <summary>
            /// The ids of the items the command acts on, in the order they were given.
            /// </summary>
            private List<int> _ids;
            private int _targetId; // For drag&drop operations mainly (e.g. moving something into a folder or copying it into a project)
            /// <summary>
            /// Every constructor uses -1 as the no-target value that Combine checks for.
            /// </summary>
            public CommandParameter() {
                _ids = new List<int>();
                _targetId = -1;
            }
            public CommandParameter(int id) {
                _ids = new List<int>(1);
                _ids.Add(id);
                _targetId = -1;
            }
            public CommandParameter(IEnumerable<int> ids) {
                _ids = new List<int>(ids);
                _targetId = -1;
            }
            public CommandParameter(IEnumerable<int> ids, int targetId) {
                // Null ids give an empty list, which is how a menu entry carries only a target.
                _ids = ids == null ? new List<int>() : new List<int>(ids);
                _targetId = targetId;
            }
            public List<int> Ids {
                get { return _ids; }
            }
            public int TargetId {
                get { return _targetId; }
            }            
            /// <summary>
            /// Keeps this parameter's ids and takes this target unless it is -1, otherwise the
            /// other's target. With ids 3,7 and target -1 combined with a menu parameter of target
            /// 12, the result has ids 3,7 and target 12; a null other returns this object
            /// unchanged.
            /// </summary>
            public CommandParameter Combine(CommandParameter other) {
                if (other == null) return this;
                int combinedTargetId = TargetId;
                if(combinedTargetId == -1) combinedTargetId = other.TargetId;
                return new CommandParameter(this.Ids, combinedTargetId);
            }
        }

        /// <summary>
        /// Must match the four numbered button property groups on Item.
        /// </summary>
        public static readonly int MaxButtons = 4; // Represents the maximum number of buttons; XAML doesn't support variable input (without binding and whatnot)                

        private Item _hiddenRoot; // The root folder may be hidden, a copy is put here so that our conventions about folders won't get broken (e.g. level == 1 => parent == _hiddenRoot)

        private List<Item> _savedItems; // Selected items saved (and restored by RestoreSelectedItems)
        private Item _nextItem; // If no selected items exist at restore time, the item following the last item in _savedItems is selected (e.g. after successfully renaming/removing something)
        private Item _draggingOverItem; // The only item whose DraggingOver property is true
        private Item _preventedSelectionItem; // Item selected at MouseDown, not on MouseUp

        public EnhancedListBox() {
        }

        // Context menu and buttons description for the empty area of the list box
        public static DependencyProperty EmptyAreaOperationsProperty = DependencyProperty.Register("EmptyAreaOperations", typeof(Operations), typeof(EnhancedListBox),
            new PropertyMetadata(null, new PropertyChangedCallback(OnEmptyAreaOperationsChanged)));
        public Operations EmptyAreaOperations {
            get { return (Operations)GetValue(EmptyAreaOperationsProperty); }
            set { SetValue(EmptyAreaOperationsProperty, value); }
        }
        /// <summary>
        /// Only invalidates when a previous value existed; the first assignment needs nothing,
        /// since a new Operations builds its menu on first use.
        /// </summary>
        private static void OnEmptyAreaOperationsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            EnhancedListBox list = (EnhancedListBox)sender;
            if (e.OldValue != null) list.InvalidateContextMenus();
        }
        // This property activates/deactivates context menu icons for all operations
        public static DependencyProperty HasIconsInContextMenuProperty = DependencyProperty.Register("HasIconsInContextMenu", typeof(bool), typeof(EnhancedListBox),
            new PropertyMetadata(true, new PropertyChangedCallback(OnHasIconsInContextMenuChanged)));
        public bool HasIconsInContextMenu {
            get { return (bool)GetValue(HasIconsInContextMenuProperty); }
            set { SetValue(HasIconsInContextMenuProperty, value); }
        }
        /// <summary>
        /// The empty area and every item in the source rebuild their menus on next use with the new
        /// icon setting.
        /// </summary>
        private static void OnHasIconsInContextMenuChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            EnhancedListBox list = (EnhancedListBox)sender;
            list.InvalidateContextMenus();
        }
        // Only relevant for folders; if an item is removed (since this is initially set to the maximum possible value, it never will be)
        // (a folder should not have a level equal to this value anyway)
        public static DependencyProperty FolderLevelsProperty = DependencyProperty.Register("FolderLevels", typeof(int), typeof(EnhancedListBox),
            new PropertyMetadata(int.MaxValue));
        public int FolderLevels {
            get { return (int)GetValue(FolderLevelsProperty); }
            set { SetValue(FolderLevelsProperty, value); }
        }
        // Whether the first folder is exposed (useful when binding to "top-level" items)
        public static DependencyProperty ShowRootFolderProperty = DependencyProperty.Register("ShowRootFolder", typeof(bool), typeof(EnhancedListBox),
            new PropertyMetadata(false, new PropertyChangedCallback(OnShowRootFolderChanged)));
        public bool ShowRootFolder {
            get { return (bool)GetValue(ShowRootFolderProperty); }
            set { SetValue(ShowRootFolderProperty, value); }
        }
        /// <summary>
        /// Reapplies FilterSource so the root folder is taken out of or put back into the current
        /// source.
        /// </summary>
        private static void OnShowRootFolderChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            EnhancedListBox list = (EnhancedListBox)sender;
            list.FilterSource(list.ItemsSource);
        }

        // Indicates if the user is doing drag and drop; used for changing operations
        public static DependencyProperty IsDoingDragAndDropProperty = DependencyProperty.Register("IsDoingDragAndDrop", typeof(bool), typeof(EnhancedListBox),
            new PropertyMetadata(false));
        public bool IsDoingDragAndDrop {
            get { return (bool)GetValue(IsDoingDragAndDropProperty); }
            set { SetValue(IsDoingDragAndDropProperty, value); }
        }

        // Overrides that attach/detach to collections for changes. Hideous stuff.
        protected override void OnItemsSourceChanged(System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue) {
            // Clears the hidden root first so a root kept from the old source is never inserted
            // into the new one. The source must be a DataItems, or the casts here and in
            // FilterSource throw; it is filtered before the handler is attached, so this first
            // filtering does not re-enter through CollectionChanged.
            InvalidateIds();
            if (oldValue != null) ((DataItems)oldValue).CollectionChanged -= OnSourceCollectionChanged;
            FilterSource(newValue);
            if (newValue != null) ((DataItems)newValue).CollectionChanged += OnSourceCollectionChanged;
            base.OnItemsSourceChanged(oldValue, newValue);
        }
        // Moves the root hidden folder in/out the collection, depending on ShowRootFolder
        private void FilterSource(System.Collections.IEnumerable collection) {
            Item rootFolder = null;
            DataItems ditems = (DataItems)collection;
            if (ditems == null) return;
            // The root is recognised only as a Folder at index 0 with Level 0.
            if (ditems.Count > 0 && ditems[0] is Folder && ((Folder)ditems[0]).Level == 0) rootFolder = ditems[0];
            // Hiding removes the root from the source and keeps it in _hiddenRoot; showing puts
            // the kept root back at index 0. Once the handler is attached, both edits raise
            // CollectionChanged, which calls this method again, later, on the changed collection.
            if (!ShowRootFolder && rootFolder != null) { ditems.Remove(rootFolder); _hiddenRoot = rootFolder; }
            else if (ShowRootFolder && rootFolder == null && _hiddenRoot != null) { ditems.Insert(0, _hiddenRoot); _hiddenRoot = null; }
            // Every visible item gets the hidden flag, which shifts its indentation one level left
            // when the root is hidden.
            foreach (Item item in collection) item.IsRootHidden = !ShowRootFolder;
            InvalidateContextMenus();
        }
        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Any change to the source, including the ones FilterSource makes itself, reapplies
            // the filter once the change has been reported, since the source may not be changed
            // while it reports one to the list's own view.
            Dispatcher.BeginInvoke(new Action(() => FilterSource(ItemsSource)));
        }

        // Context menu logic
        protected override void OnMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e) {
            base.OnMouseRightButtonUp(e);
            // A hit on the ScrollViewer itself means the pointer is over space not covered by any
            // row, so the empty-area menu is used.
            HitTestResult hit = VisualTreeHelper.HitTest(this, e.MouseDevice.GetPosition(this));
            OpenContextMenu(hit.VisualHit is ScrollViewer);
            e.Handled = true; // No point in selecting another item after opening the context menu
        }
        protected override void OnKeyUp(KeyEventArgs e) {
            base.OnKeyUp(e);
            // Key.Apps is the keyboard's menu key; with nothing selected the empty-area menu
            // opens.
            if (e.Key == Key.Apps) {
                OpenContextMenu(SelectedItems.Count == 0);
                e.Handled = true; // For conventions' sake only
            }
        }
        // Can't use one method for this (as in 'FetchOperations'), because we need access to the event args
        private void OpenContextMenu(bool emptyArea) {
            // Picks the menu and the parameter for one of three cases: empty area, one selected
            // item, or several. In the last case only operations shared by every selected item
            // appear, and none marked IsSingleExecutable.
            ContextMenu cm = null;
            CommandParameter parameter = null;
            if (emptyArea) {
                // Requires EmptyAreaOperations to be set; parameter stays null here, so
                // PrepareContextMenu leaves the entries' parameters as built.
                cm = EmptyAreaOperations.ContextMenu;
            } else if (SelectedItems.Count == 1) { // Get the parameter from the data context
                Item selected = (Item)SelectedItem;
                cm = selected.Operations.ContextMenu;
                parameter = new CommandParameter(selected.Id);
            } else { // Hideous constructs coming, in this specific order
                // Union in first-seen order, compared through List.Contains and so the operations'
                // Equals: e.g. item A with Copy, Rename, Delete and item B with Delete, Move give
                // Copy, Rename, Delete, Move before the sweep below.
                List<EnhancedListBoxOperation> common = new List<EnhancedListBoxOperation>(64); // a collection that preserved the order and added just once
                List<Operations> operationsList = new List<Operations>(8); // the operations of each selected item (could have been obtained from 'common', but this seemed more logical)
                foreach (object item in SelectedItems) {
                    operationsList.Add(((Item)item).Operations);
                }
                foreach (Operations operations in operationsList) {
                    // Go over every operations collection
                    foreach (EnhancedListBoxOperation operation in operations) {
                        // For each collection, add operations to 'common' preserving the order, but without duplicates
                        if (!operation.IsSingleExecutable && !common.Contains(operation)) common.Add(operation);
                    }
                }
                // Removals are collected separately because changing common while enumerating it
                // would throw; an operation missing from several sets is listed several times, and
                // Remove does nothing after the first. In the example only Delete survives.
                List<EnhancedListBoxOperation> toRemove = new List<EnhancedListBoxOperation>();
                foreach (EnhancedListBoxOperation op in common) {
                    // 'common' now contains every operation from each set; we need just the ones that are common to every set
                    // This will represent a "mark and sweep" kind of thing: mark and remove unmarked operations
                    foreach (Operations operations in operationsList)
                        if (!operations.Contains(op)) toRemove.Add(op);
                }
                foreach (EnhancedListBoxOperation op in toRemove) common.Remove(op);
                // The merged set takes its command target from EmptyAreaOperations, so that
                // property must be set for multi-selection menus too; a new Operations object
                // builds a new menu on each opening.
                Operations commonOperations = new Operations(EmptyAreaOperations.CommandTarget, common);
                cm = commonOperations.ContextMenu;
                // Collect ids
                System.Collections.Generic.List<int> ids = new System.Collections.Generic.List<int>(common.Count);
                // The parameter carries every selected id, in SelectedItems order.
                foreach (Object obj in SelectedItems) {
                    ids.Add(((Item)obj).Id);
                }
                parameter = new CommandParameter(ids);
            }
            // Nothing opens when no menu or an empty one results; otherwise each entry gets the
            // parameter before the menu opens.
            if (cm != null && cm.Items.Count > 0) {
                PrepareContextMenu(cm.Items, parameter);
                cm.IsOpen = true;
            }
        }
        // Recursively passes the passed parameter to every item, so that outer operations more close to the root can
        // change the value of the parameter; the values will be combined (some properties may remain unchanged)
        private void PrepareContextMenu(System.Windows.Controls.ItemCollection items, CommandParameter commandParameter) {
            // Returns at once for the empty-area case, where no parameter exists; separators and
            // other non-MenuItem entries are passed over.
            if (items == null || commandParameter == null) return;
            foreach (Object item in items) {
                MenuItem menuItem = item as MenuItem;
                if (menuItem != null) {
                    // Just ignore items that do not call anything (separators)
                    if (menuItem.Command != null) menuItem.CommandParameter = commandParameter.Combine((CommandParameter)menuItem.CommandParameter);
                    // Submenu entries are combined with the same selection parameter, not with
                    // their parent entry's combined result.
                    PrepareContextMenu(menuItem.Items, commandParameter);
                }
            }
        }
        // Double click logic
        protected override void OnMouseDoubleClick(System.Windows.Input.MouseButtonEventArgs e) {
            base.OnMouseDoubleClick(e);
            // Grab the operations and the parameter like in OpenContextMenu
            Operations operations = null;
            CommandParameter parameter = null;
            // Same empty-area test as the right-click handler; with no selection and no empty-area
            // hit, nothing runs.
            HitTestResult hit = VisualTreeHelper.HitTest(this, e.MouseDevice.GetPosition(this));
            if (hit.VisualHit is ScrollViewer) { // Also for empty area
                operations = EmptyAreaOperations;
            } else {
                Item selected = (Item)SelectedItem;
                if (selected != null) {
                    operations = selected.Operations;
                    parameter = new CommandParameter(selected.Id);
                }
            }
            if (operations != null) {
                // Operations are already ordered by 'optimum execution priority' which means just looking
                // for an operation that executes on double click will get you an operation with the maximum priority
                // Since this delivers actually more than specified (MultiOperations), we need to check the priority explicitly
                // to ensure that we don't execute an operation that shouldn't be executed at a specific time.
                foreach (EnhancedListBoxOperation operation in operations) if (operation.IsOnDoubleClick) {
                    // Only the first double-click operation in collection order runs, and the
                    // event is then marked handled; on the empty area the command gets a null
                    // parameter.
                    operation.Command.Execute(parameter);
                    e.Handled = true;
                    break;
                }
            }
        }

        // Drag & Drop stuff
        protected Item GetItemForCurrentMousePosition() {
            // Maps the pointer to the data item shown by the row under it, or null when the
            // pointer is not over a row.
            ListBoxItem lbi = GetListBoxItemForCurrentMousePosition();
            return lbi == null ? null : (Item)lbi.Content;
        }
        // Finds ListBoxItem for current mouse position, by walking up in the visual tree
        private ListBoxItem GetListBoxItemForCurrentMousePosition() {
            // Reads the screen position through Windows Forms and converts it with
            // PointFromScreen. The walk climbs Parent or, for template parts, TemplatedParent, and
            // stops at the first ListBoxItem or at any element that is not a FrameworkElement.
            System.Drawing.Point mouse = System.Windows.Forms.Control.MousePosition;
            Point screenPoint = new Point(mouse.X, mouse.Y);
            HitTestResult hit = VisualTreeHelper.HitTest(this, this.PointFromScreen(screenPoint));
            // HitTest returns null when nothing is under the point.
            if (hit == null || hit.VisualHit == null) return null;
            for (FrameworkElement element = hit.VisualHit as FrameworkElement; element != null;
                    element = ((element.Parent ?? element.TemplatedParent) as FrameworkElement)) {
                        ListBoxItem item = element as ListBoxItem;
                        if (item != null) return item;
                    }
            return null;
        }
        // Returns true if one of the root elements has found an edit box that is currently in editing mode
        private bool IsWorkingInside(UIElement uie) {
            // Depth-first search of the visual tree below uie, stopping at the first
            // InPlaceEditBox whose IsEditing is true.
            InPlaceEditBox ieb = uie as InPlaceEditBox;
            if (ieb != null && ieb.IsEditing) return true;
            else {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(uie); i++) {
                    UIElement ui = VisualTreeHelper.GetChild(uie, i) as UIElement;
                    if (ui != null && IsWorkingInside(ui)) return true;
                }
                return false;
            }
        }
        // Marks current item as dragging over
        protected override void OnDragOver(DragEventArgs e) {
            base.OnDragOver(e);
            // The new item is flagged before the old one is cleared; moving over space with no row
            // keeps the last highlight, which OnDrop or the next mouse move clears.
            Item un = GetItemForCurrentMousePosition();
            if(un != null && un != _draggingOverItem) {
                un.IsDraggingOver = true;
                ClearDraggingOverItem();
                _draggingOverItem = un;
            }
        }
        protected override void OnGiveFeedback(GiveFeedbackEventArgs e) {
            base.OnGiveFeedback(e);
        }

        // Starts drag and drop operation on  mouse move is
        // left mouse button is pressed over an item.
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ClearDraggingOverItem();
            // _lclickTime is DateTime.MaxValue except between a left press on this list and its
            // release, so otherwise the elapsed time is negative; a drag starts only once the
            // press is over 100 ms old, so a move 150 ms after the press passes and one at 40 ms
            // does not.
            if (e.LeftButton == MouseButtonState.Pressed && System.DateTime.Now.Subtract(_lclickTime).TotalMilliseconds > 100)
            {
                // Can't do drag & drop while renaming
                ListBoxItem item = GetListBoxItemForCurrentMousePosition();
                // Drags start only from an already selected row, and not while an in-place edit
                // box in that row is editing.
                if (item != null && SelectedItems.Contains(item.Content) && !IsWorkingInside(item)) {
                    // The default list box behavior collapses all selected items on mouse left button down, and deselect
                    // the rest to the one that was clicked; to avoid this, we save and restore all selected items after
                    // drag and drop ends
                    SaveSelectedItems();
                    // Use DataObject to be sure that this is dragable from outside the our window
                    DataObject data = new DataObject(DataFormats.DragDropItems, SelectedItems);
                    // DoDragDrop blocks until the drop ends; the payload is SelectedItems under
                    // DragDropItems, and only the Move effect is offered.
                    System.Windows.DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
                }
            }
        }
        // Used together with miscellaneous stuff to prevent the item from losing its selection on mouse down.
        private DateTime _lclickTime = DateTime.MaxValue;
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnPreviewMouseLeftButtonDown(e);
            // Records the press time that OnMouseMove uses to tell a drag from a click.
            _lclickTime = System.DateTime.Now;
            // Totally useless overhead, but dunno how this is going to interact with drag & drop in the future (originally they mapped to different methods)
            if (SelectedItems.Count < 2 || SelectionMode == SelectionMode.Single) { return; }
            // With two or more items selected in a multi-select mode, a press on a selected row is
            // marked handled so the ListBox keeps the selection for a drag, and the row is
            // remembered for the release.
            Item item = GetItemForCurrentMousePosition();
            if (item == null) { return; }
            if (SelectedItems.Contains(item)) { // Store the item until we detect that we have a click and not a drag
                _preventedSelectionItem = item;
                e.Handled = true;
            }
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonUp(e);
            _lclickTime = System.DateTime.MaxValue;
            // A release with nothing remembered is an ordinary click and needs no work here.
            if (_preventedSelectionItem == null) { return; }
            // Check that the user is releasing the mouse over the same item they left-clicked down on
            Item item = GetItemForCurrentMousePosition();
            // Releasing over the same row turns the held press into a click that selects that item
            // through SelectedItem; releasing elsewhere leaves the multi-selection as it was.
            if (_preventedSelectionItem == item) SelectedItem = item;
            _preventedSelectionItem = null;
        }

        // This keeps track of the root hidden folder, which is not really in the hierarchy, but just set as
        // a drop target (in order to enforce conventions)
        protected override void OnDrop(DragEventArgs e) {
            base.OnDrop(e);
            ClearDraggingOverItem();
            Item dropTarget = GetItemForCurrentMousePosition();
            // Stores the item under the pointer, or the hidden root when the pointer is over no
            // row, as the DropTarget entry of the dragged data; nothing is stored when neither
            // exists, and base.OnDrop has already run by then.
            if (dropTarget != null || _hiddenRoot != null) e.Data.SetData(DataFormats.DropTarget, dropTarget ?? _hiddenRoot);
        }
        /// <summary>
        /// Keeps the rule that at most one item has IsDraggingOver set.
        /// </summary>
        private void ClearDraggingOverItem() {
            if (_draggingOverItem != null) {
                _draggingOverItem.IsDraggingOver = false;
                _draggingOverItem = null;
            }
        }

        /// <summary>
        /// Forgets the hidden root and the pending next selection, which refer to the old
        /// hierarchy, and drops all cached menus.
        /// </summary>
        private void InvalidateIds() { // Should be called when hierarchies are changed
            _hiddenRoot = null;
            _nextItem = null;
            InvalidateContextMenus();
        }
        /// <summary>
        /// Passes the current icon setting; only items directly in the source are reached, so a
        /// root removed by FilterSource is not among them.
        /// </summary>
        private void InvalidateContextMenus() {
            if (EmptyAreaOperations != null) EmptyAreaOperations.InvalidateContextMenu(HasIconsInContextMenu);
            if (ItemsSource != null) foreach (Item item in ItemsSource) item.Operations.InvalidateContextMenu(HasIconsInContextMenu);
        }
        // Selection hacks
        public void SaveSelectedItems() {
	        // Remembers the selection and, as a fallback for RestoreSelectedItems, the row after
	        // the highest selected index, or the last row when that index is already last. With
	        // rows 0 to 5 and rows 2 and 4 selected, _nextItem is row 5; with row 5 selected it
	        // stays row 5.
	        int maxItem = -1;
            _savedItems = new List<Item>(SelectedItems.Count);
            foreach (Item i in SelectedItems){
                _savedItems.Add(i);
                maxItem = Math.Max(maxItem, Items.IndexOf(i));
            }
            // An empty selection leaves _nextItem as it was.
            if(maxItem != -1 && Items.Count > 0) _nextItem = (Item)Items[Math.Min(maxItem + 1, Items.Count - 1)];
        }
        public void RestoreSelectedItems() {
            // Works only after SaveSelectedItems and uses the saved state once, clearing it at the
            // end.
            if (_savedItems == null) return;
            SelectedItems.Clear();
            // Saved items no longer in the list, for example removed ones, are skipped; if none
            // remain, the fallback row is selected instead.
            foreach (Item item in _savedItems) if (Items.Contains(item)) SelectedItems.Add(item);
            if (SelectedItems.Count == 0 && _nextItem != null) SelectedItems.Add(_nextItem); // Nothing was saved cause the last item was selected
            if (SelectedItems.Count > 0) {
                // This has hidden problems; basically the ListBox doesn't always focus on what's desired
                ListBoxItem lbi = (ListBoxItem)ItemContainerGenerator.ContainerFromItem(SelectedItems[SelectedItems.Count - 1]);
                // ContainerFromItem gives null when no row container exists for the item, for
                // example when it is scrolled out of a virtualized list; focus is then left alone.
                if (lbi != null) lbi.Focus();
            }
            _savedItems = null;
            _nextItem = null;
        }
    }
}
