/*
 * The page the Control Center starts with while the current user is not enrolled ("EnrollPage"):
 * its button enrolls the user with the engine (UserId.Verify) and opens the fingers page.
 */
using System;
using System.Windows;

namespace ControlCenter
{
    public class EnrollPage : SimplePage
    {
        public EnrollPage() : base("Enroll", "EnrollInstr")
        {
            AddButton("Enroll", null, OnEnroll);
        }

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
    }
}
