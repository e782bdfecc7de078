/*
 * The Control Center's start. Main builds the application: unhandled dispatcher exceptions go to
 * InfraTools.ShowError, the unmanaged infrastructure is initialized, the UI and formatting
 * cultures follow its language id, the splash opens and the skin is loaded. The page and string
 * sources are this assembly and the plug-ins; the DataSource built on them is the main window's
 * DataContext, and the command-line switches set its flags.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace ControlCenter
{
    public class App : Application
    {
        private static Window _splash;

        public App()
        {
            DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
            UnmanagedUtils.InfraInitialize();
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(UnmanagedUtils.InfraGetLangId());
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(UnmanagedUtils.InfraGetLangId());
        }

        [STAThread]
        public static int Main(string[] args)
        {
            App app = new App();
            List<PageCache.AssemblySource> sources = new List<PageCache.AssemblySource>();
            sources.Add(new PageCache.AssemblySource("ctlcntrv"));
            sources.Add(new PageCache.AssemblySource("EWalletAsm"));
            sources.Add(new PageCache.AssemblySource("AlaunchAsm"));
            InfraTools.StringSources = sources;

            OpenSplashScreen();
            Skin.LoadDefault();
            HelpProvider.HelpNamespace = InfraTools.GetAvailableLocale("pshomev.chm");

            DataSource ds = new DataSource("ctlcntrv", sources);
            foreach (string arg in args)
            {
                switch (arg.TrimStart('/', '-').ToLowerInvariant())
                {
                    case "update": ds.IsAutomaticUpdateCheckMode = true; break;
                    case "enroll": ds.ForceEnrollment = true; break;
                    case "single": ds.IsSinglePage = true; break;
                    case "preload": ds.IsPreloadMode = true; break;
                }
            }

            MainWindow window = new MainWindow(ds);
            return app.Run(window);
        }

        /// <summary>Shows the application name in a small window until CloseSplashScreen.</summary>
        public static void OpenSplashScreen()
        {
            if (_splash != null) return;
            _splash = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                Content = new TextBlock { Text = InfraTools.GetApplicationName(), Margin = new Thickness(48), FontSize = 18 }
            };
            // The first window made becomes the application's main window: the splash must not.
            if (Current.MainWindow == _splash) Current.MainWindow = null;
            _splash.Show();
        }

        public static void CloseSplashScreen()
        {
            if (_splash == null) return;
            _splash.Close();
            _splash = null;
        }

        void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                InfraTools.ShowError(null, e.Exception);
                e.Handled = true;
            }
            catch (Exception) { }
        }
    }
}
