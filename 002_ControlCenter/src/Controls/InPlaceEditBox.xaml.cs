/*
 * Shows a TextBlock, and swaps it for a TextBox while IsEditing is true, using style triggers in
 * the markup. A mouse down records whether the owning list or tree item was already selected and
 * focused. A mouse up on such an item starts a background worker. The worker waits out the system
 * double-click time and then, unless a double-click was seen, queues StartInPlaceEditing back on
 * the UI dispatcher. Enter or losing focus commits through FinishInPlaceEditing(true), which
 * raises TextChanging so handlers can set CancelChange or RevertChange, then TextChanged. Escape
 * restores the text captured when editing began. Static finders locate a named instance inside
 * ListView, ListBox or TreeView item templates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ControlCenter.DragDrop;
using System.Windows.Input;

namespace ControlCenter.Controls {
	public partial class InPlaceEditBox : UserControl {
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(InPlaceEditBox));
		public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register("IsEditing", typeof(bool), typeof(InPlaceEditBox));
		public static readonly DependencyProperty ShouldEditOnSecondClickProperty = DependencyProperty.Register("ShouldEditOnSecondClick", typeof(bool), typeof(InPlaceEditBox));
		public static readonly RoutedEvent TextChangedEvent = EventManager.RegisterRoutedEvent("TextChanged", RoutingStrategy.Bubble, typeof(TextChangedEventHandler), typeof(InPlaceEditBox));
		public static readonly RoutedEvent TextChangingEvent = EventManager.RegisterRoutedEvent("TextChanging", RoutingStrategy.Bubble, typeof(TextChangedEventHandler), typeof(InPlaceEditBox));
		/// <summary>
		/// Captured when IsEditing turns on, and written back on Escape or RevertChange.
		/// </summary>
		string _originalContent;
		bool _alreadyActive, _revertChange, _cancelChange;
		IDragSourceAdvisor _dragSource;
		DependencyObject _dragElement;
		BackgroundWorker _detectDoubleClick;
		Dispatcher _dispatcher;
		/// <summary>
		/// Shared between the UI thread and the worker thread.
		/// </summary>
		DoubleClickState _doubleclick;

		public InPlaceEditBox() {
			InitializeComponent();
			IsEditing = false;
			ShouldEditOnSecondClick = true;
			_alreadyActive = false;

			// --- setup the background thread to detect double-clicks

			_detectDoubleClick = new BackgroundWorker();
			// With a 500 ms double-click time the worker sleeps 510 ms, which gives a second click
			// time to raise PreviewMouseDoubleClick and set Detected. The sleep runs off the UI
			// thread, so input keeps flowing.
			_detectDoubleClick.DoWork += (sender1, e1) => {
				if (_doubleclick != DoubleClickState.Detected) {
					_doubleclick = DoubleClickState.Detecting;
					Thread.Sleep(System.Windows.Forms.SystemInformation.DoubleClickTime + 10);
					if (_doubleclick != DoubleClickState.Detected) {
						// The worker thread cannot touch the controls, so editing starts through
						// the dispatcher captured in OnLeftButtonUp.
						_dispatcher.BeginInvoke(DispatcherPriority.Normal, (DispatcherOperationCallback)((arg) => {
							StartInPlaceEditing();
							return null;
						}), null);
					}
				}

				// Reset in every case, so the next click sequence starts from a clean state.
				_doubleclick = DoubleClickState.NotDetected;
			};

			_doubleclick = DoubleClickState.NotDetected;
		}

		public string Text {
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		/// <summary>
		/// Set by a TextChanging handler to keep editing open with the typed text. The flag is
		/// cleared once it has been used.
		/// </summary>
		public bool CancelChange {
			get { return _cancelChange; }
			set { _cancelChange = value; }
		}

		/// <summary>
		/// Set by a TextChanging handler to restore the original text and skip TextChanged.
		/// </summary>
		public bool RevertChange {
			get { return _revertChange; }
			set { _revertChange = value; }
		}

		public bool IsEditing {
			get { return (bool)GetValue(IsEditingProperty); }
			set {
				// The text is only captured on a false-to-true change, so setting true again does
				// not overwrite the original.
				if (value && !IsEditing) _originalContent = Text;
				SetValue(IsEditingProperty, value);
				// Any change clears the flag, so the click that ended editing cannot count as the
				// first of two clicks.
				_alreadyActive = false;
			}
		}

		public bool ShouldEditOnSecondClick {
			get { return (bool)GetValue(ShouldEditOnSecondClickProperty); }
			set { SetValue(ShouldEditOnSecondClickProperty, value); }
		}

		/// <summary>
		/// Handlers are invoked directly. The args carry the registered routed event as their
		/// identifier, but nothing is routed through the tree.
		/// </summary>
		public event TextChangedEventHandler TextChanged;

		public event TextChangedEventHandler TextChanging;

		void OnKeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Return) FinishInPlaceEditing(true);
			else if (e.Key == Key.Escape) FinishInPlaceEditing(false);
		}

		/// <summary>
		/// Maps the item container to its data item through the generator of its immediate
		/// ItemsControl, which is the parent TreeViewItem for nested tree nodes. It then compares
		/// that item with the outermost control's SelectedItem. Any other ItemsControl type yields
		/// false.
		/// </summary>
		private bool IsSelectedItem(object sender) {
			ItemsControl ic = GetOwnerControl();
			if (ic != null) {
				Control owner = GetOwnerItem(sender as FrameworkElement);
				ItemsControl owner_ic = ItemsControl.ItemsControlFromItemContainer(owner);
				if (owner_ic != null) {
					object ownerItem = owner_ic.ItemContainerGenerator.ItemFromContainer(owner);
					if (ic is TreeView) return ownerItem == (ic as TreeView).SelectedItem;
					else if (ic is ListView) return ownerItem == (ic as ListView).SelectedItem;
					else if (ic is ListBox) return ownerItem == (ic as ListBox).SelectedItem;
				}
			}
			return false;
		}

		private bool IsFocusedItem(object sender) {
			return GetOwnerItem(sender as FrameworkElement).IsFocused;
		}

		void OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e) {
			_doubleclick = DoubleClickState.Detected;
		}

		void OnLeftButtonDown(object sender, RoutedEventArgs e) {
			// The TextBlock sees the mouse down before it bubbles to the item container, so this
			// reflects the state before this click selects anything.
			_alreadyActive = IsSelectedItem(sender) && IsFocusedItem(sender);
		}

		void OnLeftButtonUp(object sender, RoutedEventArgs e) {
			// remember, double-click produces 2 separate mouseup event (then 1 doubleclick event). Don't allow the first of those to trigger editing
			if (_alreadyActive && ShouldEditOnSecondClick && IsSelectedItem(sender) && !_detectDoubleClick.IsBusy) {
				_dispatcher = Dispatcher.CurrentDispatcher;
				_detectDoubleClick.RunWorkerAsync();
			}
		}

		void OnLostFocus(object sender, RoutedEventArgs e) {
			FinishInPlaceEditing(true);
		}

		/// <summary>
		/// Climbs the logical Parent first, then TemplatedParent, and stops at the first
		/// ListBoxItem or TreeViewItem. ListViewItem matches because it derives from ListBoxItem.
		/// </summary>
		Control GetOwnerItem(FrameworkElement fe) {
			if (fe == null) return null;
			else if (fe is ListBoxItem || fe is TreeViewItem) return fe as Control;
			else if (fe.Parent != null) return GetOwnerItem(fe.Parent as FrameworkElement);
			else if (fe.TemplatedParent != null) return GetOwnerItem(fe.TemplatedParent as FrameworkElement);
			else return null;
		}

		/// <summary>
		/// Walks up through nested containers. For TreeView &gt; A &gt; B, starting at B it goes to
		/// A, then to the TreeView, then to null, and returns the TreeView.
		/// </summary>
		ItemsControl GetOwnerControl() {
			Control owneritem = GetOwnerItem(this);
			if (owneritem != null) {
				ItemsControl parentitem = ItemsControl.ItemsControlFromItemContainer(owneritem);
				ItemsControl lastparentitem = null;
				while (parentitem != null) {
					lastparentitem = parentitem;
					parentitem = ItemsControl.ItemsControlFromItemContainer(parentitem);
				}
				return lastparentitem;
			}
			return null;
		}

		public void StartInPlaceEditing() {
			IsEditing = true;
			editBox.SelectAll();
			editBox.Focus();
			// The outermost control's drag source advisor is saved and replaced with null for the
			// duration of editing. FinishInPlaceEditing puts it back.
			_dragElement = GetOwnerControl();
			if (_dragElement != null) {
				_dragSource = DragDropManager.GetDragSourceAdvisor(_dragElement);
				DragDropManager.SetDragSourceAdvisor(_dragElement, null);
			}
			else _dragSource = null;
		}

		public void FinishInPlaceEditing(bool saveChanges) {
			if (IsEditing) {
				if (saveChanges) {
					// TextChanging handlers see the new text here.
					textBlock.Text = editBox.Text;
					TextChangedEventHandler handler = TextChanging;
					if (handler != null) handler(this, new TextChangedEventArgs(TextChangingEvent, UndoAction.None));
					// Returning here leaves IsEditing true and the advisor unrestored, so editing
					// continues.
					if (CancelChange) {
						CancelChange = false;
						return;
					}
					if (RevertChange) {
						textBlock.Text = editBox.Text = _originalContent;
						RevertChange = false;
					}
					else {
						handler = TextChanged;
						if (handler != null) handler(this, new TextChangedEventArgs(TextChangedEvent, UndoAction.None));
					}
				}
				else editBox.Text = _originalContent;

				IsEditing = false;
				// The advisor is restored only when one was captured at the start.
				if (_dragSource != null) {
					DragDropManager.SetDragSourceAdvisor(_dragElement, _dragSource);
					_dragElement = null;
					_dragSource = null;
				}
			}
		}

		public object FindItemInContainer() {
			ItemsControl ic = GetOwnerControl();
			if (ic != null) {
				Control owner = GetOwnerItem(this);
				ItemsControl owner_ic = ItemsControl.ItemsControlFromItemContainer(owner);
				if (owner_ic != null) return owner_ic.ItemContainerGenerator.ItemFromContainer(owner);
			}
			return null;
		}

		/// <summary>
		/// Returns null unless the list is loaded, uses a GridView, and has the column index in
		/// range. ApplyTemplate builds a container that is not yet loaded so its row presenter
		/// exists. The presenter's child at the column index is that cell, and FindName looks the
		/// name up in the column's CellTemplate scoped to that cell.
		/// </summary>
		public static InPlaceEditBox FindInListView(ListView listView, object item, uint column, string name) {
			// Resolve references by name, a tricky way out of the codebehind dependency. ;)

			if (listView == null || item == null || !listView.IsLoaded) return null;

			GridView gridView = listView.View as GridView;
			if (gridView == null) return null;
			if (column >= gridView.Columns.Count) return null;

			// Get the correct container. 

			ListViewItem lvi = listView.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
			if (lvi == null) return null;
			if (!lvi.IsLoaded) lvi.ApplyTemplate();

			GridViewRowPresenter gvrp = GetFrameworkElementByName<GridViewRowPresenter>(lvi);
			if (gvrp == null) return null;

			// Get the target presenter. 

			ContentPresenter cp = VisualTreeHelper.GetChild(gvrp, (int)column) as ContentPresenter;

			// Get the target element by name with a call to FindName().

			DataTemplate dt = gridView.Columns[(int)column].CellTemplate;
			if (dt == null || cp == null) return null;
			return dt.FindName(name, cp) as InPlaceEditBox;
		}

		/// <summary>
		/// Takes the first ContentPresenter inside the item's container and looks the name up in
		/// its ContentTemplate. Items without a generated container give null.
		/// </summary>
		public static InPlaceEditBox FindInListBox(ListBox listBox, object item, string name) {
			// Resolve references by name, a tricky way out of the codebehind dependency. ;)
			// Get the correct container.
			ListBoxItem lbi = listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
			if (lbi == null) return null;
			// Get the target presenter.
			ContentPresenter cp = FindVisualChild<ContentPresenter>(lbi);
			if (cp == null) return null;
			// Get the target element by name with a call to FindName().
			return cp.ContentTemplate.FindName(name, cp) as InPlaceEditBox;
		}

		/// <summary>
		/// Checks this level's containers first, then recurses depth-first into each generated
		/// TreeViewItem. Children that have no container are not searched.
		/// </summary>
		private static InPlaceEditBox FindInItemsControl(ItemsControl ic, object item, string name) {
			// Get the correct container.
			TreeViewItem tvi = ic.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
			if (tvi != null) {
				// Get the target presenter.
				ContentPresenter cp = FindVisualChild<ContentPresenter>(tvi);
				if (cp == null) return null;
				// Get the target element by name with a call to FindName().
				return cp.ContentTemplate.FindName(name, cp) as InPlaceEditBox;
			} else {
				// Not found, walk the ItemsControl tree
				foreach (object o in ic.Items) {
					TreeViewItem tvi2 = ic.ItemContainerGenerator.ContainerFromItem(o) as TreeViewItem;
					if (tvi2 != null) {
						InPlaceEditBox ret = FindInItemsControl(tvi2, item, name);
						if (ret != null) return ret;
					}
				}
				return null;
			}
		}

		public static InPlaceEditBox FindInTreeView(TreeView treeView, object item, string name) {
			return FindInItemsControl(treeView, item, name);
		}

		/// <summary>
		/// Replaces any selection with s and puts the caret after it. With "abcd", a selection
		/// start of 1, a length of 2 and s = "X", the result is "aXd" with the caret at 2.
		/// </summary>
		public void ExtraInput(string s) {
			// editbox currently in use?
			if (!IsEditing) return;

			// insert text into editbox at place of cursor and move cursor to end
			int pos = editBox.SelectionStart;
			string s2 = editBox.Text;
			if (editBox.SelectionLength > 0) s2 = s2.Remove(pos, editBox.SelectionLength);
			editBox.Text = s2.Insert(pos, s);
			editBox.SelectionStart = pos + s.Length;
		}

		// helper functions
		static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject {
			// Searches depth-first in pre-order and returns the first element of type T.
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++) {
				DependencyObject child = VisualTreeHelper.GetChild(obj, i);
				if (child != null && child is T) return (T)child;
				T childOfChild = FindVisualChild<T>(child);
				if (childOfChild != null) return childOfChild;
			}
			return null;
		}

		/// <summary>
		/// Matches on the exact runtime type, so subclasses of T are skipped, and no element name
		/// is compared.
		/// </summary>
		static T GetFrameworkElementByName<T>(FrameworkElement referenceElement) where T : FrameworkElement {
			FrameworkElement foundEl = null;
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(referenceElement); i++) {
				foundEl = VisualTreeHelper.GetChild(referenceElement, i) as FrameworkElement;
				if (foundEl != null && foundEl.GetType() == typeof(T)) {
					break;
				} else if (foundEl != null) {
					foundEl = (FrameworkElement)GetFrameworkElementByName<T>(foundEl);
					if (foundEl != null && foundEl.GetType() == typeof(T)) {
						break;
					}
				}
			}
			return foundEl as T;
		}

		private enum DoubleClickState { Detecting, Detected, NotDetected }
	}
}
