/*
 * The page the Control Center starts with while the current user is not enrolled ("EnrollPage"):
 * its button enrolls the user with the engine (UserId.Verify) and opens the fingers page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
    public class EnrollPage : UserControl, IPage
    {
        public EnrollPage()
        {
            Button enroll = new Button { Content = "Enroll", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            enroll.Click += OnEnroll;
            Content = enroll;
        }

        private DataSource DS { get { return (DataSource)DataContext; } }

        private void OnEnroll(object sender, RoutedEventArgs e)
        {
            try
            {
                DS.IdentifiedUser = DS.CurrentUserId.Verify();
                DS.CurrentPage = DS.GetPage("HandsPage");
            }
            catch (Exception ex)
            {
                InfraTools.ShowError(null, ex);
            }
        }

        public bool NeedsUserVerified() { return false; }
        public void LinkFired(byte number) { }
        public bool IsChangePossible(ref object page) { return true; }
        public string GetName() { return InfraTools.GetString("Enroll"); }
        public string GetDescription() { return ""; }
        public Array GetLinks() { return new string[0]; }
        public BitmapSource GetIcon() { return null; }
        public BitmapSource GetIcon2() { return null; }
        public PagePresenter GetPresenter() { return new PagePresenter { ChildPage = this }; }
        public void Initialize(DataSource ds) { DataContext = ds; }
        public double GetMaxHeight() { return ActualHeight; }
        public double GetMaxWidth() { return ActualWidth; }
        public string GetId() { return "EnrollPage"; }

        public void OnActivated(IPage lastPage)
        {
            DS.Instructions = InfraTools.GetString("EnrollInstr");
            DS.Links = "";
        }

        public bool WillActivate() { return true; }
        public void CustomAction(string param) { }
        public bool IsAvailable() { return true; }
    }
}
