/*
 * The export page of AccountOperations: its button runs MainWindow.ExportUser, whose handler asks
 * for the file and the password and writes the user's data.
 */
namespace ControlCenter
{
    public class Export : SimplePage
    {
        public Export() : base("Export", "ExportInstr")
        {
            AddText("ExportText");
            AddButton("Export", MainWindow.ExportUser, null);
            AddButton("Back", MainWindow.BackPageCmd, null);
        }

        public override bool NeedsUserVerified() { return true; }
    }
}
