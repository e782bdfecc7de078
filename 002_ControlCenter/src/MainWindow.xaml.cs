/*
 * The Control Center's window. Its DataContext is the DataSource: it shows the current page, the
 * breadcrumb navigator, the instructions and side links, and binds the routed commands the pages
 * run to the DataSource handlers. On Loaded it closes the splash and opens the start page (the Update page in update mode).
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ControlCenter
{
    public partial class MainWindow : Window
    {
        public static readonly ICommand BackPageCmd = new RoutedCommand("BackPage", typeof(MainWindow));
        public static readonly ICommand SwitchPage = new RoutedCommand("SwitchPage", typeof(MainWindow));
        public static readonly ICommand AutoExportUser = new RoutedCommand("AutoExportUser", typeof(MainWindow));
        public static readonly ICommand ExportUser = new RoutedCommand("ExportUser", typeof(MainWindow));
        public static readonly ICommand ImportUser = new RoutedCommand("ImportUser", typeof(MainWindow));
        public static readonly ICommand DeleteUser = new RoutedCommand("DeleteUser", typeof(MainWindow));
        public static readonly ICommand RevealPasswordCmd = new RoutedCommand("RevealPassword", typeof(MainWindow));

        private readonly DataSource _ds;

        public MainWindow(DataSource ds)
        {
            _ds = ds;
            DataContext = ds;
            InitializeComponent();

            AddHandler(PageNavigator.LinkActivatedEvent, new RoutedPropertyChangedEventHandler<byte>(OnNavigatorLink));
            AddHandler(Instructions.LinkActivatedEvent, new RoutedPropertyChangedEventHandler<string>(OnInstructionLink));
            CommandBindings.Add(new CommandBinding(BackPageCmd, ds.OnBackPage, ds.CanBackPage));
            CommandBindings.Add(new CommandBinding(SwitchPage, ds.OnSwitchPage, ds.CanSwitchPage));
            CommandBindings.Add(new CommandBinding(AutoExportUser, ds.OnAutoExportUser, ds.CanAutoExportUser));
            CommandBindings.Add(new CommandBinding(ExportUser, ds.OnExportUser, ds.CanExportUser));
            CommandBindings.Add(new CommandBinding(ImportUser, ds.OnImportUser, ds.CanImportUser));
            CommandBindings.Add(new CommandBinding(DeleteUser, ds.OnDeleteUser, ds.CanDeleteUser));
            CommandBindings.Add(new CommandBinding(RevealPasswordCmd,
                (s, e) => new RevealPassword(ds) { Owner = this }.ShowDialog(),
                (s, e) => e.CanExecute = ds.IsUserVerified && ds.IdentifiedUser != null));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            App.CloseSplashScreen();
            // In update mode the Update page's check runs first: it ends the program when nothing is to be reported.
            _ds.CurrentPage = _ds.IsAutomaticUpdateCheckMode ? _ds.GetPage("Update") : _ds.StartPage;
        }

        private void OnNavigatorLink(object sender, RoutedPropertyChangedEventArgs<byte> e)
        {
            _ds.NavigatorActivated(sender, e);
        }

        private void OnInstructionLink(object sender, RoutedPropertyChangedEventArgs<string> e)
        {
            if (e.NewValue == "UpgradeProduct") InfraTools.OpenUpgradePage();
            else _ds.CurrentPage = _ds.GetPage(e.NewValue);
        }
    }
}
