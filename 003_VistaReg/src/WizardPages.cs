/*
 * The wizard's later pages: Page3 lists the fields the registration will fill (its SummaryData
 * _summary, rebuilt each time it is shown), Page6 asks for the registration's name. Both end the
 * wizard through the context.
 */
using System.Windows;
using System.Windows.Controls;
using PasswordBankAsm;

namespace VistaReg
{
    public class Page3 : Page
    {
        public SummaryData _summary = new SummaryData();

        public Page3(WizardContext context)
        {
            // Built each time the page is shown, so it lists what Page2a changed.
            Loaded += (s, e) => _summary.Fill(context._registration);
            WizardButtons buttons = new WizardButtons { IsNextButtonVisible = context._page6 != null, IsFinishButtonVisible = context._page6 == null };
            buttons.Back += (s, e) => NavigationService.Navigate((object)context._page2a ?? context._page1);
            buttons.Next += (s, e) => NavigationService.Navigate(context._page6);
            buttons.Finish += (s, e) => context.FinishDlg();
            buttons.Cancel += (s, e) => context.CancelDlg();
            DockPanel panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(new ListView { ItemsSource = _summary });
            Content = panel;
        }
    }

    public class Page6 : Page
    {
        private readonly TextBox _name = new TextBox();

        public Page6(WizardContext context)
        {
            _name.Text = context._registration.mName;
            WizardButtons buttons = new WizardButtons { IsNextButtonVisible = false };
            buttons.Back += (s, e) => NavigationService.Navigate(context._page3);
            buttons.Finish += (s, e) => context.FinishDlg();
            buttons.Cancel += (s, e) => context.CancelDlg();
            DockPanel panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            StackPanel top = new StackPanel();
            top.Children.Add(new Label { Content = "Registration name:" });
            top.Children.Add(_name);
            panel.Children.Add(top);
            Content = panel;
        }

        public string RegistrationName { get { return _name.Text; } }
    }
}
