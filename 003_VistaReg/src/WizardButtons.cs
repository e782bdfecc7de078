/*
 * The Back / Next / Finish / Cancel strip of the registration wizard's pages. Each button raises
 * the event of its name; the pages show, hide and enable the buttons through the Is* properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace VistaReg
{
    public class WizardButtons : UserControl
    {
        private readonly Button _back = new Button { Content = "< Back" };
        /// <summary>
        /// IsDefault lets Enter press Next, and IsCancel below lets Escape press Cancel.
        /// </summary>
        private readonly Button _next = new Button { Content = "Next >", IsDefault = true };
        private readonly Button _finish = new Button { Content = "Finish" };
        private readonly Button _cancel = new Button { Content = "Cancel", IsCancel = true };

        /// <summary>
        /// Each event is raised with this control, not the button, as the sender.
        /// </summary>
        public event RoutedEventHandler Back, Next, Finish, Cancel;

        public WizardButtons()
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // All four buttons start visible and sit in this order in the right-aligned strip;
            // pages hide them through the Is*Visible properties.
            foreach (Button b in new[] { _back, _next, _finish, _cancel })
            {
                b.Margin = new Thickness(3);
                b.MinWidth = 75;
                panel.Children.Add(b);
            }
            // Each handler checks for a subscriber, so a click nobody listens to does nothing.
            _back.Click += (s, e) => { if (Back != null) Back(this, e); };
            _next.Click += (s, e) => { if (Next != null) Next(this, e); };
            _finish.Click += (s, e) => { if (Finish != null) Finish(this, e); };
            _cancel.Click += (s, e) => { if (Cancel != null) Cancel(this, e); };
            Content = panel;
        }

        /// <summary>
        /// The getter reads IsVisible, which is false whenever the control itself is not shown. It
        /// can therefore read false just after being set to true.
        /// </summary>
        public bool IsBackButtonVisible { get { return _back.IsVisible; } set { Show(_back, value); } }
        public bool IsBackButtonEnabled { get { return _back.IsEnabled; } set { _back.IsEnabled = value; } }
        public bool IsNextButtonVisible { get { return _next.IsVisible; } set { Show(_next, value); } }
        public bool IsFinishButtonVisible { get { return _finish.IsVisible; } set { Show(_finish, value); } }

        private static void Show(Button button, bool visible)
        {
            // Collapsed, unlike Hidden, frees the button's space, so the remaining buttons close
            // up to the right.
            button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
