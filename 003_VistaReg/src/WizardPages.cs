/*
 * The wizard's later pages: Page3 lists the fields the registration will fill (its SummaryData
 * _summary), Page6 asks for the registration's name. Both end the wizard through the context.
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
            foreach (PasswordBankClr.RegField field in context._registration.mFields)
                _summary.Add(new PwdbankRegfields.SummaryInfo(field.mKind.ToString(),
                    field.mKind == PasswordBankClr.FieldKind.Password ? "********" : field.mFieldText));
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
