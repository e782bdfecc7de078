/*
 * Sets up the WPF application around a wizard context. The constructor hooks unhandled dispatcher
 * exceptions, initializes the unmanaged infrastructure and sets both the UI and formatting
 * cultures from its language id. OnStartup opens the splash screen and keeps the command-line
 * arguments under Properties["myArg"] for the main window. OnExit cancels the wizard context that
 * the main window stores under Properties["Context"].
 */
using ControlCenter;
using PasswordBankAsm;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace VistaReg
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	///
	public partial class App : Application
	{
	  public App()
	  {
		// register handler for unhandled exceptions
		this.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
		// initialize control center
		UnmanagedUtils.InfraInitialize();
		// override current thread culture
		Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(UnmanagedUtils.InfraGetLangId());
		Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo (UnmanagedUtils.InfraGetLangId());
		// the strings of the Control Center and of the wizard
		InfraTools.LoadStringsFromAssembly(typeof(InfraTools).Assembly);
		InfraTools.LoadStringsFromAssembly(typeof(App).Assembly);
	  }

	  protected override void OnStartup(StartupEventArgs e)
	  {
		ControlCenter.App.OpenSplashScreen();

		base.OnStartup(e);
		// Read by the MainWindow constructor, which builds the wizard context from the first
		// argument.
		Properties["myArg"] = e.Args;
	  }

	  protected override void OnExit(ExitEventArgs e)
	  {
		WizardContext context = (WizardContext)this.Properties["Context"];
		// The context is absent if the window never got far enough to create it.
		if (context != null)
		    context.CancelDlg();
		base.OnExit(e);
	  }

	  // handler for unhandled exceptions
	  void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
	  {
		// Errors raised while reporting the failure are swallowed so the handler itself cannot
		// throw.
		try
		{
		  InfraTools.ShowError(null, e.Exception);
		  e.Handled = true;
		  Application.Current.Shutdown();
		}
		catch (Exception) { }
	  }
	} // partial class App
} // namespace VistaReg
