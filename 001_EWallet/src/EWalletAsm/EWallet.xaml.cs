/*
 * The e-wallet page ("EWallet") of the Applications hub: lists the user's wallet items, opens one in
 * EWalletDetails, adds and deletes items, and Apply writes the wallet to the user's file (see
 * WalletFile) under the local application data, from which Initialize reads it back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ControlCenter;

namespace EWalletAsm
{
    public partial class EWallet : UserControl, IPage
    {
        /// <summary>
        /// Does all of its page set-up through the XAML-generated InitializeComponent, and nothing
        /// else in the constructor depends on the DataSource, which arrives later in Initialize.
        /// </summary>
        public EWallet()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The list the page shows. Initialize appends the items read from the wallet file, OnAdd
        /// and OnDelete change it, and Apply writes all of it back.
        /// </summary>
        public ObservableCollection<Stuff> Items { get; } = new ObservableCollection<Stuff>();
        /// <summary>The item that Add made, until a save keeps it.</summary>
        private Stuff _unsavedItem;
        /// <summary>
        /// OnDelete sets this to true when the save that follows a removal fails, and to false when
        /// that save succeeds.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// The DataContext that Initialize stores. The handlers and OnActivated cast it, so they
        /// rely on Initialize having run first.
        /// </summary>
        private DataSource DS { get { return (DataSource)DataContext; } }

        /// <summary>The wallet file of the process's user.</summary>
        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EWallet", Environment.UserName + ".xml");
            }
        }

        /// <summary>Writes every item to the wallet file; false when it cannot be written.</summary>
        public bool Apply()
        {
            // Once this is cleared, OnActivated no longer removes the item that OnAdd made. It is
            // cleared before the write is tried.
            _unsavedItem = null;
            try
            {
                // Creates the EWallet folder on the first save. CreateDirectory does nothing when
                // the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Each Stuff becomes a WalletFile.Item. Its icon is re-encoded as PNG bytes and
                // its entries are copied into a list.
                WalletFile.Write(FilePath, Items.Select(s => new WalletFile.Item
                {
                    Name = s.Name, Icon = EncodeIcon(s.Icon), Entries = s.Data.ToList()
                }));
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from creating the folder to moving the file into place, is shown to
                // the user and reported as false instead of being thrown.
                InfraTools.ShowError(null, ex);
                return false;
            }
        }

        /// <summary>
        /// Turns an icon into the PNG bytes that the file stores. A null icon stays null, and
        /// WalletFile writes that as an empty attribute.
        /// </summary>
        private static byte[] EncodeIcon(BitmapSource icon)
        {
            if (icon == null) return null;
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(icon));
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reverses EncodeIcon. OnLoad decodes the whole image when it is created, so the bitmap
        /// does not need the stream afterwards.
        /// </summary>
        private static BitmapSource DecodeIcon(byte[] png)
        {
            if (png == null) return null;
            return BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }

        /// <summary>
        /// Loads every PNG in the skin folder as a bitmap, for the icon chooser on the details
        /// page. If the folder is absent, the list is empty.
        /// </summary>
        private static List<BitmapSource> SkinIcons()
        {
            string dir = Skin.GetSkinPath();
            if (!Directory.Exists(dir)) return new List<BitmapSource>();
            return Directory.GetFiles(dir, "*.png").Select(f => (BitmapSource)new BitmapImage(new Uri(f))).ToList();
        }

        /// <summary>
        /// Gives the details page the item, the skin icons, whether the item is new and its
        /// entries, then makes that page current. If GetPage does not yield an EWalletDetails after
        /// NoProxy, nothing happens.
        /// </summary>
        private void Open(Stuff item, bool isNew)
        {
            EWalletDetails details = ProxyPage.NoProxy(DS.GetPage("EWalletDetails")) as EWalletDetails;
            if (details == null) return;
            details.ParentData = item;
            details.Icons = SkinIcons();
            details.NewItem = isNew;
            // Each entry is copied into a new EStuff, so the details page works on copies and not
            // on the objects in item.Data.
            details.WalletItems = new ObservableCollection<EStuff>(item.Data.Select(e => new EStuff(e.Name, e.Value, e.ItemGuid)));
            DS.CurrentPage = DS.GetPage("EWalletDetails");
        }

        private void OnOpen(object sender, RoutedEventArgs e)
        {
            if (itemList.SelectedItem is Stuff) Open((Stuff)itemList.SelectedItem, false);
        }

        /// <summary>
        /// The new item goes into Items before its page opens. Keeping it in _unsavedItem lets
        /// OnActivated drop it if the user returns without a save.
        /// </summary>
        private void OnAdd(object sender, RoutedEventArgs e)
        {
            Stuff item = new Stuff { Name = InfraTools.GetString("Newitem") };
            Items.Add(item);
            _unsavedItem = item;
            Open(item, true);
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            if (!(itemList.SelectedItem is Stuff)) return;
            Items.Remove((Stuff)itemList.SelectedItem);
            // A deletion is written to the file at once, and IsDirty records whether that write
            // failed.
            IsDirty = !Apply();
        }

        #region IPage Members
        public bool NeedsUserVerified() { return true; }
        /// <summary>
        /// Any link to this page simply makes it the current page.
        /// </summary>
        public void LinkFired(byte number) { DS.CurrentPage = this; }
        public bool IsChangePossible(ref object page) { return true; }
        public string GetName() { return InfraTools.GetString("EWallet"); }
        public string GetDescription() { return InfraTools.GetString("EWalletDesc"); }
        public Array GetLinks() { return new string[0]; }
        public BitmapSource GetIcon() { return null; }
        public BitmapSource GetIcon2() { return null; }
        public PagePresenter GetPresenter() { return new PagePresenter { ChildPage = this }; }

        /// <summary>
        /// With no wallet file yet, Items stays empty. Otherwise one Stuff is appended for each
        /// item in the file, with its icon decoded and its entries wrapped in a new collection.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            DataContext = ds;
            if (!File.Exists(FilePath)) return;
            foreach (WalletFile.Item i in WalletFile.Read(FilePath))
                Items.Add(new Stuff { Name = i.Name, Icon = DecodeIcon(i.Icon), Data = new ObservableCollection<EStuff>(i.Entries) });
        }

        public double GetMaxHeight()
        {
            // Measuring with unbounded space makes DesiredSize the page's natural size.
            // GetMaxWidth does the same.
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return DesiredSize.Height;
        }

        public double GetMaxWidth()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return DesiredSize.Width;
        }

        public string GetId() { return "EWallet"; }

        public void OnActivated(IPage lastPage)
        {
            // A new item that its page did not save is not kept.
            if (_unsavedItem != null) Items.Remove(_unsavedItem);
            _unsavedItem = null;
            // Redraws the list so that changes the details page made to a Stuff show up, because
            // Stuff raises no change notifications.
            itemList.Items.Refresh();
            DS.Instructions = InfraTools.GetString("EWalletInstr");
            // Two side-panel links, to the start page and to the Applications hub. Each is written
            // as /name|id/, and the two are separated by \r\r.
            DS.Links = "/" + DS.GetPage("StartPage").GetName() + "|StartPage/\r" +
                       "\r/" + DS.GetPage("Applications").GetName() + "|Applications/";
        }

        public bool WillActivate() { return true; }
        public void CustomAction(string param) { }
        public bool IsAvailable() { return true; }
        #endregion
    }
}
