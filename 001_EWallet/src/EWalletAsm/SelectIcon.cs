/*
 * The dialog EWalletDetails opens on an icon click: it shows the icons to choose from, and a click
 * on one closes it with that icon as SelectedIcon.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace EWalletAsm
{
    public class SelectIcon : Window
    {
        public SelectIcon(List<BitmapSource> icons, BitmapSource current)
        {
            SelectedIcon = current;
            Title = "Select icon";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStyle = WindowStyle.ToolWindow;
            WrapPanel panel = new WrapPanel { MaxWidth = 240, Margin = new Thickness(4) };
            foreach (BitmapSource icon in icons ?? new List<BitmapSource>())
            {
                Button b = new Button { Content = new Image { Source = icon, Width = 32, Height = 32 }, Margin = new Thickness(2), Tag = icon };
                b.Click += (s, e) => { SelectedIcon = (BitmapSource)((Button)s).Tag; DialogResult = true; };
                panel.Children.Add(b);
            }
            Content = panel;
        }

        public BitmapSource SelectedIcon { get; private set; }
    }
}
