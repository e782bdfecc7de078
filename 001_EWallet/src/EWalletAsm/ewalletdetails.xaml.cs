/*
 * Shows and edits the name/value entries of one stored item, plus that item's name and icon, as
 * one page of the host navigation. EStuff holds a single entry and reports every change of Name,
 * Value or ItemGuid through ItemChanged. EWalletDetails listens to those reports and to the
 * collection itself, so any edit, add, delete, rename or icon change sets IsDirty, which enables
 * the Save button. Apply copies the list, name and icon into ParentData, clears the local
 * overrides and then has the EWallet page apply as well. IsChangePossible decides whether the page
 * may be left, and OnActivated resets the dirty flag when the page is entered. Dragging an entry
 * and copying it both hand out its Value as HTML and plain text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

using ControlCenter;
using ControlCenter.Controls;
using EWallet.Properties;

namespace EWalletAsm
{
	/// <summary>
	/// The property class of a single entry within a key.
	/// </summary>
	public class EStuff
	{
		public delegate void ItemChangedHandler(EStuff item);
		/// <summary>
		/// The event is backed by the private delegate _itemChanged, so each property setter can
		/// invoke the subscribers directly.
		/// </summary>
		public event ItemChangedHandler ItemChanged
		{
			add { _itemChanged += value; }
			remove { _itemChanged -= value; }
		}

		public EStuff()
		{
			// Both strings start empty rather than null, so bindings and clipboard code see text
			// from the start.
			Name = String.Empty;
			Value = String.Empty;
		}

		public EStuff(string name, string value, Guid guid)
		{
			Name = name;
			Value = value;
			ItemGuid = guid;
		}

		/// <summary>
		/// Holds the ItemChanged subscribers and is null while there are none, which is why each
		/// setter checks it first.
		/// </summary>
		private ItemChangedHandler _itemChanged;

		string _name;
		public string Name
		{
			get { return _name; }
			set
			{
				// The change is reported even when the new value equals the old one.
				_name = value;
				if(_itemChanged != null)
					_itemChanged(this);
			}
		}

		string _value;
		public string Value
		{
			get { return _value; }
			set
			{
				_value = value;
				if (_itemChanged != null)
					_itemChanged(this);
			}
		}

		Guid _guid;
		public Guid ItemGuid
		{
			get { return _guid; }
			set
			{
				_guid = value;
				if (_itemChanged != null)
					_itemChanged(this);
			}
		}
	}

	/// <summary>
	/// A page to show all entries within a key. Each entry can be edited or deleted.
	/// </summary>
	public partial class EWalletDetails : UserControl, IPage, INotifyPropertyChanged
	{
		#region Members

		/// <summary>
		/// These routed commands are bound to their handlers in the constructor, and the context
		/// menu items in the XAML raise them.
		/// </summary>
		public static readonly ICommand DeleteCmd = new RoutedCommand("DeleteItem", typeof(EWalletDetails));
		public static readonly ICommand EditCmd = new RoutedCommand("Edit", typeof(EWalletDetails));
		public static readonly ICommand RenameCmd = new RoutedCommand("Rename", typeof(EWalletDetails));
		public static readonly ICommand ClipboardCmd = new RoutedCommand("Clipboard", typeof(EWalletDetails));

		/// <summary>
		/// The property is registered under the name "WalletItems", which matches the CLR wrapper
		/// and the ListView ItemsSource binding.
		/// </summary>
		public static DependencyProperty WalletItemsProperty = DependencyProperty.Register(
			"WalletItems",
			typeof(ObservableCollection<EStuff>),
			typeof(EWalletDetails),
			new PropertyMetadata(WalletItemsChanged));

		EStuff _selectedItem;
		bool _newItem = false;
		string _itemName = null;
		BitmapSource _icon = null;
		bool _isDirty = false;
		Stuff _parentData = null;
		List<BitmapSource> _icons;
		#endregion

		#region API

		public bool NeedsUserVerified()
		{
			return true;
		}

		private static void WalletItemsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			// The event handlers move from the old collection to the new one. Each item already in
			// the new collection also gets Item_Changed, so editing an existing entry marks the
			// page dirty.
			EWalletDetails ewd = (EWalletDetails)sender;
			if (e.OldValue != null)
			{
				(e.OldValue as ObservableCollection<EStuff>).CollectionChanged -= ewd.WalletItems_CollectionChanged;
				foreach (EStuff item in e.OldValue as ObservableCollection<EStuff>)
				{
					item.ItemChanged -= ewd.Item_Changed;
				}
			}
			if (e.NewValue != null)
			{
				(e.NewValue as ObservableCollection<EStuff>).CollectionChanged += ewd.WalletItems_CollectionChanged;
				foreach (EStuff item in e.NewValue as ObservableCollection<EStuff>)
				{
					item.ItemChanged += ewd.Item_Changed;
				}
			}

			// Any replacement marks the page dirty, including setting the list to null.
			ewd.IsDirty = true;
		}

		void Item_Changed(EStuff item)
		{
			IsDirty = true;
		}

		void WalletItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			IsDirty = true;
		}

		public EWalletDetails()
		{
			this.InitializeComponent();

			this.CommandBindings.Add(new CommandBinding(DeleteCmd, Delete));
			this.CommandBindings.Add(new CommandBinding(EditCmd, Edit));
			this.CommandBindings.Add(new CommandBinding(RenameCmd, Rename));
			this.CommandBindings.Add(new CommandBinding(ClipboardCmd, ToClipboard));
		}

		public EStuff Selection
		{
			get { return _selectedItem; }
			set { _selectedItem = value; }
		}

		public ObservableCollection<EStuff> WalletItems
		{
			get { return (ObservableCollection<EStuff>)GetValue(WalletItemsProperty); }
			set { SetValue(WalletItemsProperty, value); }
		}

		public bool NewItem
		{
			get { return _newItem; }
			set { _newItem = value; }
		}

		public string ItemName
		{
			// An empty or null override falls back to the parent's name. For example, with
			// _itemName "" and ParentData.Name "Bank", the getter returns "Bank". Assigning ""
			// therefore clears the override rather than blanking the name.
			get { return string.IsNullOrEmpty(_itemName) ? (ParentData == null ? "" : ParentData.Name) : _itemName; }
			set
			{
				_itemName = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ItemName"));
				IsDirty = true;
			}
		}

		public BitmapSource Icon
		{
			// A null override falls back to the parent's icon, so assigning null restores it.
			get { return _icon == null ? (ParentData == null ? null : ParentData.Icon) : _icon; }
			set
			{
				_icon = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Icon"));
				IsDirty = true;
			}
		}
		#endregion

		#region IPage Members

		public void OnActivated(IPage lastPage)
		{
			DataSource ds = (DataSource)this.DataContext;

			ds.Instructions = "";
			try
			{
				// Builds "/name|id/" link segments separated by carriage returns. The Applications
				// segment is included only when that page reports WillActivate. If any lookup
				// throws, Links keeps its previous value, because it is assigned only after the
				// whole string is built.
				ds.Links = "/" +
							ds.GetPage("StartPage").GetName() + "|StartPage/\r\r" +
							"/" + ds.GetPage("Identity").GetName() + "|Identity/\r" +
							"/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "") +
							ds.GetPage("Settings").GetName() + "|Settings/\r" +
							"/" + ds.GetPage("Help").GetName() + "|Help/";
			}
			catch (Exception)
			{
			}
			// This runs after the resets in IsChangePossible and Apply, which pass through
			// property setters that set IsDirty. It leaves the page dirty only for a new item, so
			// a fresh item can be saved without any edits.
			this.IsDirty = _newItem;
		}

		public bool IsChangePossible(ref object page)
		{
			if (_isDirty)
			{
				switch (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel))
				{
					case MessageBoxResult.No:
						// Discarding clears the overrides and the list, which marks the page
						// dirty, so the field is cleared afterwards.
						ItemName = "";
						Icon = null;
						WalletItems = null;
						_isDirty = false;
						return true;
					case MessageBoxResult.Yes:
						// The field is written directly, so no IsDirty change notification is
						// raised here.
						_isDirty = !Apply();
						return !_isDirty;
					case MessageBoxResult.Cancel:
						return false;
					default:
						return false;
				}
			}
			// These resets set IsDirty through the setters; OnActivated clears it again on the
			// next visit.
			ItemName = "";
			Icon = null;
			WalletItems = null;
			return true;
		}

		public bool WillActivate()
		{
			return true;
		}
		public string GetName()
		{
			return InfraTools.GetString("EWalletDetails");
		}

		public string GetDescription()
		{
			return "";
		}

		public Array GetLinks()
		{
			string[] result = new string[10];
			return result;
		}

		public BitmapSource GetIcon()
		{
			return null;
		}

		public BitmapSource GetIcon2()
		{
			return null;
		}

		public void LinkFired(byte number)
		{
		}

		public PagePresenter GetPresenter()
		{
			return null;
		}

		public void Initialize(DataSource ds)
		{
			this.DataContext = ds;
		}

		public double GetMaxHeight()
		{
			// Measuring with infinite space makes DesiredSize the control's natural size.
			this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
			return this.DesiredSize.Height;
		}

		public double GetMaxWidth()
		{
			this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
			return this.DesiredSize.Width;
		}

		public string GetId()
		{
			return "EWalletDetails";
		}

		public void CustomAction(string param)
		{
		}

		public virtual bool IsAvailable()
		{
			return true;
		}

		public bool IsDirty
		{
			get { return _isDirty; }
			set { _isDirty = value; OnPropertyChanged(new PropertyChangedEventArgs("IsDirty")); }
		}

		/// <summary>
		/// Raises Icon and ItemName because both getters fall back to the parent's values.
		/// </summary>
		public Stuff ParentData
		{
			get { return _parentData; }
			set 
			{
				_parentData = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Icon"));
				OnPropertyChanged(new PropertyChangedEventArgs("ItemName"));
			}
		}

		public List<BitmapSource> Icons
		{
			get { return _icons; }
			set { _icons = value; }
		}
		#endregion

		#region Events

		bool Apply()
		{
			if (_parentData != null)
				_parentData.Data = WalletItems;

			if (!string.IsNullOrEmpty(_itemName))
				ParentData.Name = _itemName;

			if (_icon != null)
				ParentData.Icon = _icon;

			// The overrides are cleared only after being copied into ParentData. These setters
			// mark the page dirty again, so OnSave resets IsDirty after Apply returns.
			ItemName = "";
			Icon = null;
			WalletItems = null;

			// to save ewallet, not only items need to be written. Identities may have changed
			DataSource ds = (DataSource)this.DataContext;
			// The EWallet page must apply too, so that changes outside the entries are written.
			if (ds.GetPage("EWallet") is EWallet ew)
			{
				ew.IsDirty = !ew.Apply();
			}
			return true;
		}

		void OnSave(object sender, RoutedEventArgs e)
		{
			if (Apply())
			{
				IsDirty = false;
				DataSource ds = (DataSource)this.DataContext;
				// After a successful save, navigation returns to the EWallet page.
				ds.CurrentPage = ds.GetPage("EWallet");
			}
		}

		void OnAdd(object sender, RoutedEventArgs e)
		{
			// The new entry gets localized default text and a fresh Guid. Adding it also raises
			// CollectionChanged, which marks the page dirty.
			WalletItems.Add(new EStuff(InfraTools.GetString("Newitem"), InfraTools.GetString("Newvalue"), Guid.NewGuid()));
			IsDirty = true;
		}

		public virtual void ToClipboard(object sender, ExecutedRoutedEventArgs e)
		{
			try
			{
				DataObject data = new DataObject();
				data.SetData("HTML Format", InfraTools.HtmlClipboardData(Selection.Value));
				data.SetData("Text", Selection.Value);
				data.SetData("UnicodeText", Selection.Value);
				// Passing true asks the clipboard to keep the data after the application exits.
				Clipboard.SetDataObject(data, true);
			}
			catch (Exception)
			{
			}
		}

		void OnRenameWallet(object sender, RoutedEventArgs e)
		{
			itemName.IsEditing = true;
			itemName.Focus();			
		}

		void OnDouble(object sender, MouseButtonEventArgs e)
		{
			itemName.IsEditing = true;
			itemName.Focus();
		}

		public virtual void Rename(object sender, ExecutedRoutedEventArgs e)
		{
			try
			{
				// The arguments name the row's "nameBox" in GridView column 1. Column 0 is the
				// empty 20-pixel column.
				InPlaceEditBox iped = InPlaceEditBox.FindInListView(listView, Selection, 1, "nameBox");
				if (iped != null)
					iped.StartInPlaceEditing();
			}
			catch (Exception)
			{
			}
		}

		public virtual void Edit(object sender, ExecutedRoutedEventArgs e)
		{
			try
			{
				InPlaceEditBox iped = InPlaceEditBox.FindInListView(listView, Selection, 2, "valueBox");
				if (iped != null)
					iped.StartInPlaceEditing();
			}
			catch (Exception)
			{
			}
		}

		public virtual void Delete(object sender, ExecutedRoutedEventArgs e)
		{
			// IsDirty is set even when Selection is null and nothing is removed.
			WalletItems.Remove(Selection);
			IsDirty = true;
		}

		#endregion

		#region Event handling

		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, e);
		}

		static object GetObjectDataFromPoint(ListView source, Point point, out UIElement dataContainer)
		{
			dataContainer = null;

			// Hit-tests at the point, then walks up the visual tree until an element maps to a
			// list item. Reaching the ListView itself means the point is not over a row, so the
			// method returns null.
			UIElement element = source.InputHitTest(point) as UIElement;
			if (element == null)
				return null;

			object data = DependencyProperty.UnsetValue;
			while (data == DependencyProperty.UnsetValue)
			{
				data = source.ItemContainerGenerator.ItemFromContainer(element);
				if (data == DependencyProperty.UnsetValue)
					element = VisualTreeHelper.GetParent(element) as UIElement;
				if (element == source)
					return null;
			}

			if (data != DependencyProperty.UnsetValue)
				dataContainer = element;

			return data;
		}

		EStuff _dragDropCandidate = null;
		int _leftButtonDownTime;
		private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ListView lv = sender as ListView;
			if (lv == null) return;

			UIElement elem;
			_dragDropCandidate = GetObjectDataFromPoint(lv, e.GetPosition(sender as IInputElement), out elem) as EStuff;
			// The tick count is stored so that OnPreviewMouseMove can tell a held press from a
			// click.
			_leftButtonDownTime = Environment.TickCount;

			InPlaceEditBox nameBox;
			nameBox = InPlaceEditBox.FindInListView(lv, _dragDropCandidate, 1, "nameBox");
			InPlaceEditBox valueBox = InPlaceEditBox.FindInListView(lv, _dragDropCandidate, 2, "valueBox");
			// While a name or value box of that row is in edit mode, no drag starts, so mouse
			// moves can select text instead.
			if ((nameBox != null && nameBox.IsEditing) || (valueBox != null && valueBox.IsEditing))
				_dragDropCandidate = null;
		}

		private void OnPreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (_dragDropCandidate == null)
				return;

			// Releasing the button drops the candidate, so a later move without a new press cannot
			// start a drag.
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				_dragDropCandidate = null;
				return;
			}

			// A drag starts only after the button has been held for at least 250 ms since the
			// press.
			if (Environment.TickCount - _leftButtonDownTime < 250)
				return;

			DataObject data = new DataObject();
			data.SetData("HTML Format", InfraTools.HtmlClipboardData(_dragDropCandidate.Value));
			data.SetData("Text", _dragDropCandidate.Value);
			data.SetData("UnicodeText", _dragDropCandidate.Value);
			// The drag offers only a copy of the entry's Value, in the same formats as
			// ToClipboard.
			DragDrop.DoDragDrop(listView, data, DragDropEffects.Copy);
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			if (listView.Items.Count > 0)
			{
				// Selects and bolds the first row when the list loads. OnSelectionChanged skips
				// this case because nothing was selected before.
				listView.SelectedIndex = 0;
				RedrawNameInBold(listView.SelectedItem as EStuff, listView.Items[0] as EStuff);
			}
		}

		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Only a swap from one row to another changes the bold names. A first selection or a
			// cleared selection has an empty side and is skipped.
			if (e.AddedItems.Count == 1 && e.RemovedItems.Count == 1)
			{
				RedrawNameInBold(e.RemovedItems[0] as EStuff, e.AddedItems[0] as EStuff);
			}
		}

		private void RedrawNameInBold(EStuff resetItem, EStuff setItem)
		{
			if (resetItem != null)
			{
				InPlaceEditBox resetBox;
				// Column 1 holds the name box, so only the entry's name is set to normal or bold
				// weight.
				resetBox = InPlaceEditBox.FindInListView(listView, resetItem, 1, "nameBox");
				if (resetBox != null)
					resetBox.FontWeight = FontWeights.Normal;
			}
			if (setItem != null)
			{
				InPlaceEditBox setBox;
				setBox = InPlaceEditBox.FindInListView(listView, setItem, 1, "nameBox");
				if (setBox != null)
					setBox.FontWeight = FontWeights.Bold;
			}
		}

		private void OnRename(object sender, MouseButtonEventArgs e)
		{
			InPlaceEditBox ibox = (InPlaceEditBox)sender;
			ibox.StartInPlaceEditing();
		}

		private void OnGotFocus(object sender, RoutedEventArgs e)
		{
		}

		private void OnIsVisible(object sender, DependencyPropertyChangedEventArgs e)
		{
			// This also runs when the page becomes hidden.
			Focus();
			// For a new item the name box opens in edit mode once, and then the flag is cleared.
			// Other visits focus the list.
			if (_newItem)
			{
				itemName.IsEditing = true;
				FocusHelper.Focus(itemName);
				_newItem = false;
			}
			else
				FocusHelper.Focus(listView);
		}

		/// <summary>
		/// start a dialog that allows the user to select a new icon
		/// </summary>
		void OnLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Image img = sender as Image;
			if (img != null)
			{
				SelectIcon dlg = new SelectIcon(Icons, Icon);
				dlg.Owner = Application.Current.MainWindow;

				// The click point is converted to screen coordinates so the dialog opens where the
				// icon was clicked.
				Point scrPoint = (sender as Visual).PointToScreen(e.GetPosition(sender as UIElement));
				dlg.Left = scrPoint.X;
				dlg.Top = scrPoint.Y;

				bool? dr = dlg.ShowDialog();
				// Setting Icon marks the page dirty; a cancelled dialog leaves the icon unchanged.
				if (dr == true)
					Icon = dlg.SelectedIcon;					
			}
		}
		#endregion
	}
}
