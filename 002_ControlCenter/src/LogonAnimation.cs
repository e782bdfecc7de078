/*
 * The logon animation that Replay (Logon, W7Logon) shows. Its art is missing: the page shows the
 * blank placeholder Skin/logonanim.png and a way back.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
    public class LogonAnimation : SimplePage
    {
        public LogonAnimation() : base("LogonAnimation", "LogonAnimationInstr")
        {
            AddElement(new Image { Width = 320, Height = 240, Source = new BitmapImage(new Uri(Skin.GetSkinPath() + "/logonanim.png", UriKind.RelativeOrAbsolute)) });
            AddButton("Back", MainWindow.BackPageCmd, null);
        }
    }
}
