/*
 * Makes the auto-width GridView columns of a ListView share whatever width the fixed columns leave
 * free. Setting the attached Stretch property runs OnCoerceStretch, which subscribes the ListView
 * to Loaded, SizeChanged and SourceUpdated. Each handler calls SetColumnWidths; the SizeChanged
 * and SourceUpdated handlers wait until the ListView has loaded. SetColumnWidths records the
 * stretching columns in the ListView's Tag on its first run and reuses that list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ControlCenter.Controls {
    public class ListViewColumns : DependencyObject {
        // Using a DependencyProperty as the backing store for Stretch.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StretchProperty =
            DependencyProperty.RegisterAttached("Stretch",
            typeof (bool),
            typeof (ListViewColumns),
            new UIPropertyMetadata(true, null, OnCoerceStretch)
            );

        public static bool GetStretch(DependencyObject obj) {
            return (bool) obj.GetValue(StretchProperty);
        }

        public static void SetStretch(DependencyObject obj, bool value) {
            obj.SetValue(StretchProperty, value);
        }

        /// <summary>
        /// Serves as a coerce callback only to attach the handlers, and passes the value through
        /// unchanged. Setting Stretch on anything other than a ListView throws.
        /// </summary>
        public static object OnCoerceStretch(DependencyObject source, object value) {
            ListView ul = source as ListView;
            if (ul == null) {
                throw new ArgumentException("This property may only be used on ListViews");
            }

            ul.Loaded += lv_Loaded;
            ul.SizeChanged += lv_SizeChanged;
            ul.SourceUpdated += lv_SourceUpdated;
            return value;
        }

        private static void lv_SourceUpdated(object sender, DataTransferEventArgs e) {
            ListView listView = sender as ListView;
            if (!listView.IsLoaded)
                return; // we'll get this later when we're loaded.
            SetColumnWidths(listView);
        }

        private static void lv_SizeChanged(object sender, SizeChangedEventArgs e) {
            ListView listView = sender as ListView;
            if (!listView.IsLoaded)
                return; // we'll get this later when we're loaded.
            SetColumnWidths(listView);
        }

        private static void lv_Loaded(object sender, RoutedEventArgs e) {
            ListView listView = sender as ListView;
            SetColumnWidths(listView);
        }

        private static void SetColumnWidths(ListView listView) {
            // After the first run, Tag holds the list of stretching columns. It is overwritten
            // with that list at the end of every run with a GridView.
            List<GridViewColumn> de = listView.Tag as List<GridViewColumn>;

            double statisticalWidth = 0;
            GridView g = listView.View as GridView;
            if (g != null) {
                // Stretching columns are picked by Width: an auto width is NaN, which fails the >=
                // 0 test. The list must be remembered, because once these columns get a numeric
                // width below, they would look fixed on the next pass.
                if (de == null) {
                    // We're seeing this for the first time
                    de = new List<GridViewColumn>();
                    foreach (GridViewColumn c in g.Columns) {
                        if (c.Width >= 0) {
                            statisticalWidth += c.ActualWidth;
                        } else {
                            de.Add(c);
                        }
                    }
                } else {
                    // We've seen this before, so just recalculate the variable columns
                    foreach (GridViewColumn c in g.Columns) {
                        if (!de.Contains(c)) {
                            statisticalWidth += c.ActualWidth;
                        }
                    }
                }
                double actualWidth = listView.ActualWidth;
                // The free width is split evenly, less 2 per column. A list 600 wide with fixed
                // columns of 100 and 150 and two stretching columns gives (600 - 250) / 2 = 175,
                // so each column becomes 173. When the result is not positive, the widths stay as
                // they are; with no stretching columns, the loop has nothing to set.
                double specialWidth = (actualWidth - statisticalWidth) / de.Count;
                if (specialWidth > 0) {
                    foreach (GridViewColumn c in de) {
                        c.Width = specialWidth - 2;
                    }
                }
                listView.Tag = de;
            }
        }
    }
}
