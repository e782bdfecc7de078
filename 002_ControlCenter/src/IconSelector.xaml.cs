/*
 * Holds an observable collection of bitmap icons and the chosen icon as two dependency properties,
 * so both can be set, bound and styled from XAML. The code-behind adds no behaviour beyond loading
 * the layout, which is one empty grid.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ControlCenter {
	public partial class IconSelector : UserControl {
		public static DependencyProperty IconsProperty = DependencyProperty.Register("Icons", typeof(ObservableCollection<BitmapSource>), typeof(IconSelector));
		public ObservableCollection<BitmapSource> Icons { get { return (ObservableCollection<BitmapSource>)GetValue(IconsProperty); } set { SetValue(IconsProperty, value); } }

		public static DependencyProperty SelectedIconProperty = DependencyProperty.Register("SelectedIcon", typeof(BitmapSource), typeof(IconSelector));
		public BitmapSource SelectedIcon { get { return (BitmapSource)GetValue(SelectedIconProperty); } set { SetValue(SelectedIconProperty, value); } }

		public IconSelector() { InitializeComponent(); }
	}
}
