/*
 * The start page in wizard mode (the SimpleView policy, user not enrolled): a greeting and a button
 * that goes on to EnrollPage.
 */
namespace ControlCenter
{
    public class Welcome : SimplePage
    {
        public Welcome() : base("Welcome", "WelcomeInstr")
        {
            AddText("WelcomeText");
            AddButton("Next", null, (s, e) => DS.CurrentPage = DS.GetPage("EnrollPage"));
        }
    }
}
