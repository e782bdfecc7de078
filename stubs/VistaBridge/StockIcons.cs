// Stand-in for VistaBridge.UI.StockIcons: the shell's stock icons, drawn here as plain shapes.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VistaBridge.UI
{
    public static class StockIcons
    {
        public static BitmapSource Folder { get { return Draw(Brushes.Goldenrod); } }
        public static BitmapSource Warning { get { return Draw(Brushes.Orange); } }

        private static BitmapSource Draw(Brush brush)
        {
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
                dc.DrawRectangle(brush, null, new Rect(2, 4, 28, 24));
            RenderTargetBitmap bmp = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }
    }
}
