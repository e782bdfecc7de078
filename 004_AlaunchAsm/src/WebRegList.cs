/*
 * The dialog that lists the password bank's web registrations to pick one from; _selected holds
 * the picked row, whose _content is the registration object.
 */
using System.Windows;
using System.Windows.Controls;
using PasswordBankClr;

namespace AlaunchAsm
{
    /// <summary>
    /// Builds a window listing each registration from Registration.LoadAll that is an instance of
    /// the launcher's _webRegistrationType. Pressing OK with a row chosen stores that row in
    /// _selected and closes the window with DialogResult true, so _selected._content then holds the
    /// chosen Registration.
    /// </summary>
    public class WebRegList : Window
    {
        public class Item
        {
            public object _content;
            /// <summary>
            /// The ListBox shows each row by this text; the cast requires _content to hold a
            /// Registration.
            /// </summary>
            public override string ToString() { return ((Registration)_content).mName; }
        }

        public Item _selected;
        private readonly ListBox _list = new ListBox { Height = 200 };

        public WebRegList(AppLauncher launcher)
        {
            Title = "Web registrations";
            SizeToContent = SizeToContent.WidthAndHeight;
            foreach (Registration reg in Registration.LoadAll())
                if (launcher._webRegistrationType.IsInstanceOfType(reg))
                    _list.Items.Add(new Item { _content = reg });
            Button ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(2) };
            // With no row chosen, _selected becomes null and the window stays open.
            ok.Click += (s, e) => { _selected = _list.SelectedItem as Item; if (_selected != null) DialogResult = true; };
            StackPanel panel = new StackPanel { Margin = new Thickness(8), MinWidth = 250 };
            panel.Children.Add(_list);
            panel.Children.Add(ok);
            Content = panel;
        }
    }
}
