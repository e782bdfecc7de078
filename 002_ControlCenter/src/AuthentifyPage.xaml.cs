/*
 * Verifies the user on the shared DataSource, either from biometric reader callbacks on the
 * current UserId or from a typed password, and then navigates to the next page. OnActivated
 * subscribes the two reader handlers. Reader feedback is filtered by process name on the captured
 * dispatcher and stored in AuthentifyEvent. A successful verification sets IdentifiedUser and
 * changes CurrentPage. Session lock and console disconnect, from SystemEvents and an
 * OpenInputDesktop check at construction, detach the handlers until both conditions clear. Every
 * path adds handlers with += and removes them with -=, so each attach must be matched by one
 * detach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ControlCenter
{
	/// <summary>
	/// Interaction logic for AuthentifyPage.xaml
	/// </summary>
	public partial class AuthentifyPage : UserControl, IPage, INotifyPropertyChanged
	{
		/// <summary>
		/// Static and shared by all instances; each constructor makes the newest instance its
		/// ChildPage.
		/// </summary>
		public static PagePresenter PagePresenterObject = new PagePresenter();
		/// <summary>
		/// Holds the latest reader event that passed filtering; it is set to null whenever the
		/// handlers are detached or verification completes.
		/// </summary>
		public static readonly DependencyProperty AuthentifyEventProperty =
			DependencyProperty.Register("AuthentifyEvent", typeof(QlClr.Event), typeof(AuthentifyPage));
		public QlClr.Event AuthentifyEvent
		{
			get { return (QlClr.Event)GetValue(AuthentifyEventProperty); }
			set { SetValue(AuthentifyEventProperty, value); }
		}
		public bool NeedsUserVerified() { return false; }

		[DllImport("user32.dll")]
		static extern IntPtr OpenInputDesktop(UInt32 dwFlags, bool fInherit, int dwDesiredAccess);
		[DllImport("user32.dll")]
		static extern bool CloseDesktop(IntPtr hDesktop);

		public AuthentifyPage()
		{
			_consoleDisconnected = false;
			// A zero handle is treated as a locked session, so a page built while locked stays
			// unsubscribed until SessionUnlock arrives.
			IntPtr hRes = OpenInputDesktop(DF_ALLOWOTHERACCOUNTHOOK, true,
				DESKTOP_CREATEMENU | DESKTOP_CREATEWINDOW | DESKTOP_ENUMERATE | DESKTOP_HOOKCONTROL | DESKTOP_WRITEOBJECTS | DESKTOP_READOBJECTS | DESKTOP_SWITCHDESKTOP | GENERIC_WRITE);
			_sessionLocked = (hRes == IntPtr.Zero);
			if (hRes != IntPtr.Zero) CloseDesktop(hRes);
			// These static subscriptions are removed only in SystemEvents_EventsThreadShutdown.
			SystemEvents.EventsThreadShutdown += new EventHandler(SystemEvents_EventsThreadShutdown);
			SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
			PagePresenterObject.ChildPage = this;
			this.InitializeComponent();
			// Reader callbacks are marshalled through this dispatcher, so the constructor must run
			// on the UI thread.
			_dispatcher = Dispatcher.CurrentDispatcher;
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}
		/// <summary>
		/// Reads the user id from the DataSource. It subscribes only when the session is neither
		/// locked nor disconnected, and starts the timer used for the early-failure check.
		/// </summary>
		public void OnActivated(IPage lastPage)
		{
			DataSource ds = (DataSource)DataContext;
			_currentUserId = ds.CurrentUserId;
			mProcessName = String.Empty; // cancel processes recognized in the "identify page"
			if (!_sessionLocked && !_consoleDisconnected)
			{
				_currentUserId.OnGuiEvent += new QlClr.GuiEventDelegate(bioFrame_OnGuiEvent);
				_currentUserId.OnUserVerified += new QlClr.UserReadyDelegate(bioFrame_OnUserVerified);
				_startTickCount = Environment.TickCount;
			}
			UserPassword.Focus();
			ds.NavigatorList = new List<IPage>(1);
			ds.Instructions = InfraTools.GetString("AuthentifyInstr");
			// Entries have the form '/' name '|' id '/', and "\r" separates the Help entry from
			// the optional tutorial entry.
			ds.Links = '/' + ds.GetPage("Help").GetName() + "|Help/\r";
			if (ds.GetPage("HelpTutorial") != null) ds.Links += '/' + ds.GetPage("HelpTutorial").GetName() + "|HelpTutorial/";
			// Both bound properties depend on CurrentUserId, so they are re-read after activation.
			OnPropertyChanged(new PropertyChangedEventArgs("PasswordHint"));
			OnPropertyChanged(new PropertyChangedEventArgs("IsPasswordPossible")); // will cause to hide of the titled
			ds.LastPage = null;
		}
		/// <summary>
		/// The first switch updates the flags even before activation. The second acts only once a
		/// user id is held. Both flags must be clear before resubscribing: an unlock while the
		/// console is still disconnected keeps the handlers detached until ConsoleConnect.
		/// </summary>
		private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
		{
			switch (e.Reason)
			{
			case SessionSwitchReason.ConsoleConnect: _consoleDisconnected = false; break;
			case SessionSwitchReason.SessionUnlock: _sessionLocked = false; break;
			case SessionSwitchReason.ConsoleDisconnect: _consoleDisconnected = true; break;
			case SessionSwitchReason.SessionLock: _sessionLocked = true; break;
			default: break;
			}
			if (_currentUserId == null) return;
			switch (e.Reason)
			{
			case SessionSwitchReason.ConsoleConnect:
			case SessionSwitchReason.SessionUnlock:
				if (_sessionLocked || _consoleDisconnected) return; // only if locked or disconnected
				System.Threading.Thread.Sleep(1000);
				mProcessName = String.Empty; // cancel processes recognized in the "identify page"
				_currentUserId.OnUserVerified += new QlClr.UserReadyDelegate(bioFrame_OnUserVerified);
				_currentUserId.OnGuiEvent += new QlClr.GuiEventDelegate(bioFrame_OnGuiEvent);
				_startTickCount = Environment.TickCount;
				break;
			case SessionSwitchReason.ConsoleDisconnect:
			case SessionSwitchReason.SessionLock:
				// Removing a new delegate with the same target and method removes one matching
				// subscription.
				_currentUserId.OnUserVerified -= new QlClr.UserReadyDelegate(bioFrame_OnUserVerified);
				_currentUserId.OnGuiEvent -= new QlClr.GuiEventDelegate(bioFrame_OnGuiEvent);
				AuthentifyEvent = null;
				break;
			default: break;
			}
		}
		private void SystemEvents_EventsThreadShutdown(object sender, EventArgs e)
		{
			SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
			SystemEvents.EventsThreadShutdown -= new EventHandler(SystemEvents_EventsThreadShutdown);
		}
		/// <summary>
		/// Detaches and clears feedback before leaving, and always allows the change.
		/// </summary>
		public bool IsChangePossible(ref object page)
		{
			if (_currentUserId != null)
			{
				_currentUserId.OnUserVerified -= new QlClr.UserReadyDelegate(bioFrame_OnUserVerified);
				_currentUserId.OnGuiEvent -= new QlClr.GuiEventDelegate(bioFrame_OnGuiEvent);
				AuthentifyEvent = null;
				_currentUserId = null; // otherwise when returhed to 'AuthentifyPage', OnActivated will not be called
			}
			return true;
		}
		/// <summary>
		/// The page is offered only to users who are enrolled but not yet prepared.
		/// </summary>
		public bool WillActivate()
		{
			DataSource ds = (DataSource)DataContext;
			return ds.IsUserEnrolled && !ds.IsUserPrepared;
		}
		public string GetName() { return InfraTools.GetString("Authentify"); }
		public string GetDescription() { return ""; }
		/// <summary>
		/// Ten null entries.
		/// </summary>
		public Array GetLinks() { return new string[10]; }
		public BitmapSource GetIcon() { return null; }
		public BitmapSource GetIcon2() { return null; }
		public void LinkFired(byte number) { }
		public PagePresenter GetPresenter() { return PagePresenterObject; }
		public void Initialize(DataSource ds) { DataContext = ds; _ds = ds; }
		/// <summary>
		/// Measures with unbounded space and returns the desired size.
		/// </summary>
		public double GetMaxHeight() { Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity)); return DesiredSize.Height; }
		public double GetMaxWidth() { Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity)); return DesiredSize.Width; }
		public string GetId() { return "AuthentifyPage"; }
		public virtual void CustomAction(string param) { } // n.i.
		public virtual bool IsAvailable() { return true; }

		/// <summary>
		/// The backup-password text is used only when multifactor is in use and a backup password
		/// exists. Any exception, such as a null CurrentUserId, falls back to the Windows-password
		/// text.
		/// </summary>
		public string PasswordHint
		{
			get
			{
				try {
					DataSource ds = (DataSource)DataContext;
					if ((ds != null) && (ds.CurrentUserId.IsMultifactorUsed && ds.CurrentUserId.HasBackupPassword))
					{
						return InfraTools.GetString("BackupPasswordEnter");
					}
				} catch (Exception)
				{
				}
				return InfraTools.GetString("WindowsPasswordEnter");
			}
		}

		/// <summary>
		/// Bound to IsEnabled of the password box and button. It is false only for multifactor
		/// without a backup password, and an exception yields true.
		/// </summary>
		public bool IsPasswordPossible
		{
			get
			{
				try
				{
					DataSource ds = (DataSource)DataContext;
					if ((ds != null) && (ds.CurrentUserId.IsMultifactorUsed && ! ds.CurrentUserId.HasBackupPassword))
					{
						return false; // there is no backup password
					}
				}
				catch (Exception)
				{
				}
				return true;
			}
		}

		/// <summary>
		/// Returns string values unchanged; null and non-string values become empty.
		/// </summary>
		string AttrToString(Object value)
		{
			if ((value != null) && (value is string)) return value as string;
			else return string.Empty;
		}
		/// <summary>
		/// All filtering runs on the dispatcher, so mProcessName is only read and written on that
		/// thread. The first process/begin seen while idle fixes the followed process, process
		/// events naming another process are dropped, and process/end makes the page idle again.
		/// </summary>
		private void bioFrame_OnGuiEvent(QlClr.Event __p1)
		{
			_dispatcher.BeginInvoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate(Object arg)
			{
				if (mProcessName == String.Empty && __p1.IsTypeOf("bioframe/process/begin")) mProcessName = AttrToString(__p1.Attributes["process"]); // receive only a second event from the same process

				if (__p1.IsTypeOf("bioframe/process") && (string)__p1.Attributes["process"] != mProcessName) return null; // events of old processes
				if (__p1.IsTypeOf("bioframe/process/end")) mProcessName = String.Empty;

				// Feedback events from another process are dropped, except the progress and
				// suspend kinds, which pass through regardless of name.
				if (__p1.IsTypeOf("bioframe/feedback/process") &&
					! __p1.IsTypeOf("bioframe/feedback/process/progress") && // explicitly do not use this version
					! __p1.IsTypeOf("bioframe/feedback/process/suspend") && // explicitly do not use this version
					AttrToString(__p1.Attributes["process"]) != mProcessName) return null; // events of old processes

				AuthentifyEvent = __p1;
				return null;
			}, null);
		}
		/// <summary>
		/// On success, detaches and then, on the UI thread, records the user, checks the Windows
		/// password with null and navigates: to _nextPage if set, otherwise to HandsPage under
		/// ForceEnrollment, otherwise to StartPage.
		/// </summary>
		private void bioFrame_OnUserVerified(QlClr.User __p1, Exception __p2)
		{
			if (__p1 != null)
			{
				_currentUserId.OnUserVerified -= new QlClr.UserReadyDelegate(bioFrame_OnUserVerified);
				_currentUserId.OnGuiEvent -= new QlClr.GuiEventDelegate(bioFrame_OnGuiEvent);
				_dispatcher.BeginInvoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate(Object arg)
				{
					AuthentifyEvent = null;
					DataSource ds = (DataSource)DataContext;
					ds.IdentifiedUser = __p1;
					ds.CheckWindowsPassword(null);
					if (ds._nextPage != null) ds.CurrentPage = ds._nextPage;
					else ds.CurrentPage = ds.GetPage(ds.ForceEnrollment ? "HandsPage" : "StartPage");
					return null;
				},null);
			}
			else // false verification
			{
				// Walks the whole inner-exception chain. A matching code returns with the handlers
				// still attached, so the reader keeps running.
				for (Exception ex = __p2; ex != null; ex = ex.InnerException)
				{
					foreach (System.Collections.DictionaryEntry de in ex.Data)
						if (de.Key.Equals("ERRCODE") && de.Value.Equals(0xE7210002)) return; // "program initialization is not complete" - this error happens on old Qtrustlets after lock & unlock :( 
				}
				_currentUserId.OnUserVerified -= new QlClr.UserReadyDelegate(bioFrame_OnUserVerified);
				_currentUserId.OnGuiEvent -= new QlClr.GuiEventDelegate(bioFrame_OnGuiEvent);
				// Captured before dispatching, so the timing reflects when the failure arrived
				// rather than when the UI thread ran.
				int stopTickCount = Environment.TickCount;
				_dispatcher.BeginInvoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate(Object arg)
				{
					AuthentifyEvent = null;
					// A message is shown only when it differs from the previous one, so identical
					// consecutive failures stay silent.
					if (_lastError != __p2.Message)
					{
						_lastError = __p2.Message;
						InfraTools.ShowError(Application.Current.MainWindow, __p2); // show the error for the fist time
					}
					// Example: a failure 150 ms after subscribing makes a background worker wait
					// 5000 ms before resubscribing; at 200 ms or later it resubscribes at once.
					// Int subtraction also holds across a TickCount wrap in unchecked code.
					if (stopTickCount - _startTickCount < 200) // too early feedback is like it doesn't exist
					{
						BackgroundWorker worker = new BackgroundWorker();
						worker.DoWork += new DoWorkEventHandler(delegate(object sender3, DoWorkEventArgs e3)
						{
							System.Threading.Thread.Sleep(5000);
							_dispatcher.BeginInvoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate(Object arg2)
							{
								// Not while the page is left, or while locked or disconnected,
								// where unlock or reconnect subscribes.
								if (_currentUserId == null || _sessionLocked || _consoleDisconnected) return null;
								mProcessName = String.Empty; // cancel processes recognized in the "identify page"
								_currentUserId.OnGuiEvent += new QlClr.GuiEventDelegate(bioFrame_OnGuiEvent);
								_currentUserId.OnUserVerified += new QlClr.UserReadyDelegate(bioFrame_OnUserVerified);
								_startTickCount = Environment.TickCount;
								return null;
							},null);
						});
						worker.RunWorkerAsync();
					}
					else if (_currentUserId != null && !_sessionLocked && !_consoleDisconnected)
					{
						mProcessName = String.Empty; // cancel processes recognized in the "identify page"
						_currentUserId.OnGuiEvent += new QlClr.GuiEventDelegate(bioFrame_OnGuiEvent);
						_currentUserId.OnUserVerified += new QlClr.UserReadyDelegate(bioFrame_OnUserVerified);
						_startTickCount = Environment.TickCount;
					}
					return null;
				},null);
			}
		}
		/// <summary>
		/// Detaches the reader first so a biometric result cannot race the password check. Any
		/// exception shows the error and restores the reader subscription.
		/// </summary>
		private void OnSubmit(object sender, RoutedEventArgs e)
		{
			_currentUserId.OnUserVerified -= new QlClr.UserReadyDelegate(bioFrame_OnUserVerified);
			_currentUserId.OnGuiEvent -= new QlClr.GuiEventDelegate(bioFrame_OnGuiEvent);
			AuthentifyEvent = null;
			try
			{
				string pwd = UserPassword.Password;
				// Cleared before verifying, so the password leaves the box even if Verify throws.
				UserPassword.Clear();
				QlClr.User verified = null; // default = fake template with no bioinformation
				WaitWindow.WaitFor(delegate(object sender2, DoWorkEventArgs e2) // delay provides better feedback even for the fast verification
				{
					// Runs inside the wait window; verified is read only after WaitFor returns.
					verified = _currentUserId.Verify(pwd);
				},null);
				DataSource ds = (DataSource)DataContext;
				ds.IdentifiedUser = verified;
				ds.CheckWindowsPassword(pwd);
				// Unlike the biometric path, HandsPage also requires a current device.
				ds.CurrentPage = ds.GetPage(ds.ForceEnrollment && ds.BioFrame.CurrentDevice != null ? "HandsPage" : "StartPage");
			}
			catch (Exception __p2)
			{
				InfraTools.ShowError(Application.Current.MainWindow, __p2);
				mProcessName = String.Empty; // cancel processes recognized in the "identify page"
				_currentUserId.OnGuiEvent += new QlClr.GuiEventDelegate(bioFrame_OnGuiEvent);
				_currentUserId.OnUserVerified += new QlClr.UserReadyDelegate(bioFrame_OnUserVerified);
				_startTickCount = Environment.TickCount;
			}
		}
		private void OnIsVisible(object sender, DependencyPropertyChangedEventArgs e)
		{
			UserPassword.Focus();
		}
		/// <summary>
		/// Name of the followed reader process, or empty when none is followed.
		/// </summary>
		string mProcessName;
		/// <summary>
		/// Last error message shown, used to avoid repeating it.
		/// </summary>
		string _lastError;
		Dispatcher _dispatcher;
		QlClr.UserId _currentUserId;
		/// <summary>
		/// Tick count at the latest subscription.
		/// </summary>
		int _startTickCount;
		DataSource _ds;
		/// <summary>
		/// Each change to the password box reports user activity.
		/// </summary>
		private void OnPasswordChanged(object sender, RoutedEventArgs e)
		{
			_ds.NotifyUserActivity();
		}


		/// <summary>
		/// Win32 desktop flags, combined with OR in the constructor for OpenInputDesktop.
		/// </summary>
		uint DF_ALLOWOTHERACCOUNTHOOK = 1;

		int DESKTOP_READOBJECTS = 0x00000001;
		int DESKTOP_CREATEWINDOW = 0x00000002;
		int DESKTOP_CREATEMENU = 0x00000004;
		int DESKTOP_HOOKCONTROL = 0x00000008;
		int DESKTOP_ENUMERATE = 0x00000040;
		int DESKTOP_WRITEOBJECTS = 0x00000080;
		int DESKTOP_SWITCHDESKTOP = 0x00000100;
		int GENERIC_WRITE = 0x40000000;
		/// <summary>
		/// Kept up to date by SessionSwitch; both must be false before the handlers are attached.
		/// </summary>
		bool _sessionLocked;
		bool _consoleDisconnected;
	}
}
