/*
 * One wallet item: its name, its icon and its entries.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace EWalletAsm
{
    public class Stuff
    {
        public string Name { get; set; }
        public BitmapSource Icon { get; set; }
        public ObservableCollection<EStuff> Data { get; set; } = new ObservableCollection<EStuff>();
    }
}
