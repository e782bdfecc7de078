/*
 * Runs a navigation-based wizard over one shared WizardContext built from the first command-line
 * argument. MainWindow creates the context, publishes it in Application.Properties, and navigates
 * to its first page once loaded. Page1 shows a summary of the registration and flags for detected
 * special fields, then either finishes directly or moves on to Page2a or the context's third page.
 * Page2a lets the user choose between generated or typed passwords, and between OTP tokens or
 * typed values, and writes each choice straight into the context's detected field objects through
 * mFieldText and mFillType. Every page reads and changes that same context instead of keeping its
 * own copy.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlCenter;
using System.Windows.Input;
using PasswordBankAsm;
using Microsoft.VisualBasic;
using System.Diagnostics;
using Microsoft.Win32;

namespace VistaReg
{
	public partial class MainWindow : System.Windows.Navigation.NavigationWindow
	{
        /// <summary>
        /// Shared with every page and also stored in Application.Properties["Context"], so
        /// App.OnExit can cancel the wizard on any kind of exit.
        /// </summary>
        private WizardContext _context;

        public MainWindow()
		{
			InitializeComponent();

			HelpProvider.HelpNamespace = InfraTools.GetAvailableLocale("pshomev.chm");
			HelpProvider.ShowHelp = true;
			HelpProvider.NotFoundTopic = "registrationWizard.html";
			
			// Set by App.OnStartup; an empty argument array shuts the application down.
			string[] args = (string[])Application.Current.Properties["myArg"];
			if (args.Length < 1)
			{
				Application.Current.Shutdown();
				return;
			}

			RegisterCommands();

			try
			{ Skin.LoadDefault(); } catch (Exception e) { InfraTools.ShowError(null, e); }
			InfraTools.PrepareForDragging(this);
			
			// The context is built from the first argument; a null _registration means there is
			// nothing to register, so the application shuts down.
			_context = new WizardContext(this, args[0]);
			if (_context._registration == null)
			{
				Application.Current.Shutdown();
			}
			Application.Current.Properties["Context"] = _context;
		}

		#region Commands

		public static readonly ICommand MinimizeCmd = new RoutedCommand("Minimize", typeof(MainWindow));

		public static readonly ICommand CloseCmd = new RoutedCommand("Close", typeof(MainWindow));

		/// <summary>
		/// Lets any element in this window that invokes MinimizeCmd or CloseCmd minimize the window
		/// or end the whole application.
		/// </summary>
		private void RegisterCommands()
		{
		  // minimize
		  CommandBindings.Add(new CommandBinding(
					MainWindow.MinimizeCmd,
					delegate(object a, ExecutedRoutedEventArgs e)
					{
					  this.WindowState = WindowState.Minimized;
					}));

		  // close
		  CommandBindings.Add(new CommandBinding(
					MainWindow.CloseCmd,
					delegate(object a, ExecutedRoutedEventArgs e)
					{
					  Application.Current.Shutdown();
					}));
		}

        #endregion

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The first page comes from the context; the splash screen opened in App.OnStartup
            // closes only once the window has loaded.
            Navigate(_context._page1);
			ControlCenter.App.CloseSplashScreen();
        }

		public void Shutdown()
		{
		    Application.Current.Shutdown();
		}
	}

	public partial class Page1 : System.Windows.Controls.Page
	{
		private WizardContext _context;
		/// <summary>
		/// The icons are static and shared by all Page1 instances, and the skin path is read when
		/// the class is first used. The OTP icon starts null and is filled lazily by OtpIcon.
		/// </summary>
		private static System.Windows.Media.Imaging.BitmapSource _spgIcon = new System.Windows.Media.Imaging.BitmapImage (new Uri (Skin.GetSkinPath ()+"/spgicon.png"));
		private static System.Windows.Media.Imaging.BitmapSource _otpIcon = null;
		private static System.Windows.Media.Imaging.BitmapSource _ewalletIcon = null;
		private static System.Windows.Media.Imaging.BitmapSource _variableIcon = new System.Windows.Media.Imaging.BitmapImage (new Uri (Skin.GetSkinPath ()+"/ewpers.png"));

		public Page1(WizardContext context)
		{
			_context = context;
			this.InitializeComponent();

			if (IsFullFunction)
			{
				// A SimpleView policy of 1 makes Finish the default; any other value makes Next
				// the default.
				bool showFinish = (InfraTools.GetPolicy<int>("SimpleView", 0) == 1);
				// Only when no smart feature or no-password-field flag applies and
				// RememberPbwizStatus is 1 (its default) does a stored PbwizStatus value override
				// the policy. A missing key or a non-Int32 value keeps the policy default. For
				// example, with SimpleView 0 and a stored value of 1, Finish is shown.
				if (!_context.IsSmartFeatureDetected && !this.IsLotusFieldDetected && InfraTools.GetPolicy<int>("RememberPbwizStatus", 1) == 1)
				{
					RegistryKey hkeyCurrentUser = Registry.CurrentUser;
					using RegistryKey studioSettingsKey = hkeyCurrentUser.OpenSubKey("Software\\Protector Suite QL\\1.0\\settings");
					object val = studioSettingsKey != null ? studioSettingsKey.GetValue("PbwizStatus", showFinish ? 1 : 0) : null;
					if (val != null && val.GetType() == typeof(Int32))
					{
					  showFinish = ((Int32)val != 0);
					}
				}
				// Setting the box to true raises Checked, so OnChecked also hides Next and expands
				// the summary. The Finish button tracks the box from then on.
				page_welcome_finish.IsChecked = showFinish;
				wizardBtns.IsFinishButtonVisible = showFinish;
				wizardBtns.IsBackButtonEnabled = false;
				return;
			}
			// else limited version
			wizardBtns.IsFinishButtonVisible = false;
			wizardBtns.IsNextButtonVisible = false;
			wizardBtns.IsBackButtonVisible = false;
			bralazoLink.Click += delegate(object a, RoutedEventArgs e)
			{
			  OnBralazoLink();
			};
		}
		
		/// <summary>
		/// The URL is the upgrade-page policy value (or its default) plus ?lang= and a specific
		/// culture name. CreateSpecificCulture turns a neutral culture such as "de" into a specific
		/// one such as "de-DE".
		/// </summary>
		private void OnBralazoLink()
		{
			System.Globalization.CultureInfo tCulture = new System.Globalization.CultureInfo (UnmanagedUtils.InfraGetLangId ());
			string url = InfraTools.GetPolicy<string>(ControlCenter.Constants.UpgradeWebPage, ControlCenter.Constants.UpgradeWebPageDefault);
			Process.Start(new ProcessStartInfo(url + string.Format("?lang={0}", System.Globalization.CultureInfo.CreateSpecificCulture(tCulture.Name).Name)) { UseShellExecute = true });  
		}
			
		#region Designer stuff
		/// <summary>
		/// These properties are bound through the self DataContext. Page1 raises no change
		/// notifications, so each value is read when its binding evaluates.
		/// </summary>
		public bool IsWebRegistration
		{
			get { return _context._registration is PasswordBankClr.WebRegistration; }
		}

		public bool IsDlgRegistration
		{
			get { return _context._registration is PasswordBankClr.DlgRegistration; }
		}

		public bool IsSmartFeatureDetected
		{
			get { return _context.IsSmartFeatureDetected; }
		}

		public string DontCloseWarning
		{
			// Any registration that is not a web registration gets the dialog warning text.
			get { return InfraTools.GetString(IsWebRegistration ? "PbrDontCloseWeb" : "PbrDontCloseDlg"); }
		}

		public bool IsSpgDetected
		{
			get { return _context.DetectedSpgField != null; }
		}
		public string SpgNotification
		{
			get { return InfraTools.GetString("PbrSpgNotification"); }
		}
		public System.Windows.Media.Imaging.BitmapSource SpgIcon
		{
		  get { return _spgIcon; }
		}

		public bool IsOtpDetected
		{
			get { return _context.DetectedOtpField != null; }
		}

		public string OtpNotification
		{
			get { return InfraTools.GetString("PbrOtpNotification"); }
		}
		public System.Windows.Media.Imaging.BitmapSource OtpIcon
		{
			get
			{
				// The icon is cached from the first token. It stays null while the token list is
				// empty and is tried again on the next read.
				if (_otpIcon == null && _context.OtpTokens.Count>0) 
				  _otpIcon = _context.OtpTokens[0].Icon;
				return _otpIcon;
			}
		}

		public bool IsEWalletDetected
		{
			get { return _context.DetectedEWalletFields.Count > 0; }
		}

		public string EWalletNotification
		{
			get { return InfraTools.GetString("PbrEWalletNotification"); }
		}

		public System.Windows.Media.Imaging.BitmapSource EWalletIcon
		{
		  get { return _ewalletIcon; }
		}

		public bool IsVariableDetected
		{
			get { return _context.DetectedVariableFields.Count > 0; }
		}

		public string VariableNotification
		{
			get { return InfraTools.GetString("PbrVariableNotification"); }
		}
		public System.Windows.Media.Imaging.BitmapSource VariableIcon
		{
		  get { return _variableIcon; }
		}
		public bool IsFinishEnabled
		{
            // IsChecked is a bool?, so an indeterminate (null) state counts as unchecked.
            get { return page_welcome_finish.IsChecked == true; }
		}

		public System.Windows.Media.Imaging.BitmapSource LotusIcon
		{
			get { return VistaBridge.UI.StockIcons.Warning; }
		}

		public bool IsLotusFieldDetected
		{
			get { return _context.HasNoPwdFields; }
		}

		public bool IsFullFunction
		{
			get { return _context.IsFullVersion; }
		}

		public System.Windows.Media.Imaging.BitmapSource LimitedIcon
		{
			get { return VistaBridge.UI.StockIcons.Warning; }
		}

		public string ApplicationName
		{
		  get { return _context.ApplicationName; }
		}

		#endregion

		/// <summary>
		/// Page2a is optional; when the context has none, the wizard goes straight to the third
		/// page.
		/// </summary>
		private void OnNext(object sender, RoutedEventArgs e)
		{
			if (_context._page2a != null)
				NavigationService.Navigate(_context._page2a);
			else
				NavigationService.Navigate(_context._page3);
		}
		
		private void OnCancel(object sender, RoutedEventArgs e)
		{
			_context.CancelDlg();
		}

		private void OnFinish(object sender, RoutedEventArgs e)
		{
			_context.FinishDlg();
		}

		/// <summary>
		/// Checking the box swaps Next for Finish and opens the summary expander; unchecking swaps
		/// them back.
		/// </summary>
		private void OnChecked(object sender, System.Windows.RoutedEventArgs e)
		{
			wizardBtns.IsFinishButtonVisible = true;
			wizardBtns.IsNextButtonVisible = false;
			expander.IsExpanded = true;
		}

		private void OnUnchecked(object sender, System.Windows.RoutedEventArgs e)
		{
			wizardBtns.IsFinishButtonVisible = false;
			wizardBtns.IsNextButtonVisible = true;
		}

		/// <summary>
		/// Both lists are display-only, so any selection is cleared at once. Clearing raises
		/// SelectionChanged again with nothing selected, which ends the cycle.
		/// </summary>
		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ListView list = (ListView)sender;
			list.SelectedItems.Clear();
		}

		SummaryData _summary;
		/// <summary>
		/// The summary is rebuilt each time the page loads, including after Back. The name comes
		/// from _page6.RegistrationName when that page exists, otherwise from the registration's
		/// mName.
		/// </summary>
		private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
		{
			_summary = lvProps.ItemsSource as SummaryData;
			_summary.Clear();
			
			if (_context._page6 != null)
				_summary.Add(new PasswordBankAsm.PwdbankRegfields.SummaryInfo(InfraTools.GetString("PbrPropRegName"), _context._page6.RegistrationName));
			else
				_summary.Add(new PasswordBankAsm.PwdbankRegfields.SummaryInfo(InfraTools.GetString("PbrPropRegName"), _context._registration.mName));

			if (IsWebRegistration)
			{
			  _summary.Add(new PasswordBankAsm.PwdbankRegfields.SummaryInfo(InfraTools.GetString("PbrPropRegType"), InfraTools.GetString("PbrWebRegistration")));
			  // Only web registrations carry a frame URL row.
			  _summary.Add(new PasswordBankAsm.PwdbankRegfields.SummaryInfo(InfraTools.GetString("PbrPropRegWebUrl"), ((PasswordBankClr.WebRegistration)_context._registration).mFrameUrl));
			}
			else if (IsDlgRegistration)
			{
			  _summary.Add(new PasswordBankAsm.PwdbankRegfields.SummaryInfo(InfraTools.GetString("PbrPropRegType"), InfraTools.GetString("PbrDlgRegistration")));
			}
			
			// The field list is taken from the third page's summary when that page exists.
			if (_context._page3 != null)
			{
				_context._page3._summary.Fill(_context._registration);
				lvFields.ItemsSource = _context._page3._summary;
			}

			Process currentProcess = Process.GetCurrentProcess();
			// The current process is brought to the foreground; a failure here is ignored. Topmost
			// is cleared afterwards.
			try
			{
				Interaction.AppActivate(currentProcess.Id);
			}
			catch (Exception) { }
			
			App.Current.MainWindow.Topmost = false;
		}

		/// <summary>
		/// Lets another page replace the field list shown here.
		/// </summary>
		public void SetSummary(SummaryData summary)
		{
		  	lvFields.ItemsSource = summary;
		}
	}
	
	public partial class Page2a : System.Windows.Controls.Page, System.ComponentModel.INotifyPropertyChanged
	{
		private WizardContext _context;
		/// <summary>
		/// The _old values keep the previous combo index so that checking a radio button again can
		/// restore a choice.
		/// </summary>
		private int _spgSelected, _oldSpgSelected;
		private int _otpSelected,_oldOtpSelected;
		private String _filledPassword;
		private string _filledValueInOtpField;
		private string _filledValueInOtpUserIdField;
		/// <summary>
		/// _isPageActive is true only between OnLoaded and leaving the page. It gates
		/// FilledPassword and OtpTextChanged so binding updates made at other times do not
		/// overwrite the context.
		/// </summary>
		private bool _otpUserIdUsed, _isPageActive;

		public Page2a(WizardContext context)
		{
		  _context = context;
		  // Typed values start from the text already in each detected field, or empty when that
		  // field is absent.
		  _filledPassword = _context.DetectedSpgField != null ? _context.DetectedSpgField.mFieldText : "";
		  _filledValueInOtpField = _context.DetectedOtpField != null ? _context.DetectedOtpField.mFieldText : "";
		  _filledValueInOtpUserIdField = _context.DetectedOtpNameField != null ? _context.DetectedOtpNameField.mFieldText : "";
		  _otpUserIdUsed = true;
		  _isPageActive = false;
		  bool displayFilledPassword = !string.IsNullOrEmpty(_filledPassword);
		  this.InitializeComponent();
		  wizardBtns.IsFinishButtonVisible = false;
		  // An existing password pre-selects the typed option. That raises OnRadioSpgChanged,
		  // which writes the same text back to the field.
		  if (displayFilledPassword)
		      radioNoSpg.IsChecked = true;
		}

		#region INotifyPropertyChanged Members

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name)
		{
		  	System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
		  	if (handler != null)
		  {
			  	handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
		  	}
		}
		#endregion

		public bool IsSpgDetected
		{
            get { return _context.DetectedSpgField != null; }
		}

		public bool IsSpgUsed
		{
            get {
            return radioSpg.IsChecked == true;
            }
		}

		public string SpgNotification
		{
			get { return InfraTools.GetString("PbrSpgNotification"); }
		}

		public String FilledPassword
		{
		  get { return _filledPassword; }
		  // Ignored while inactive. The field is updated only when the typed option is selected,
		  // so the combo choice is not overwritten.
		  set
		  {
		    if (_isPageActive)
		    {
		    	_filledPassword = value;
		    	if (IsSpgDetected && !IsSpgUsed)
			  	_context.DetectedSpgField.mFieldText = _filledPassword;
		    	OnPropertyChanged("FilledPassword");
		    }
		  }
		}

		public PasswordsData SpgPasswords 
        {
            get { return _context.SpgPasswords; }
        }

		/// <summary>
		/// Records the previous index and writes the chosen generated password into the field. An
		/// index of -1 or one out of range leaves the field untouched. The setter does not look at
		/// which radio button is checked.
		/// </summary>
		public int SpgSelected
		{
		  get { return _spgSelected; }
		  set
		  {
			_oldSpgSelected = _spgSelected;
		    _spgSelected = value;
		    OnPropertyChanged("SpgSelected");
		    if (_spgSelected >= 0 && SpgPasswords.Count > _spgSelected)
		      _context.DetectedSpgField.mFieldText = SpgPasswords[_spgSelected].Password;
		  }
		}
	
		public bool IsOtpDetected
		{
            get { return _context.DetectedOtpField != null; }
		}

		public bool IsOtpUserIdDetected
		{
            get { return _context.DetectedOtpNameField != null; }
		}

		public string OtpNotification
		{
			get { return InfraTools.GetString("PbrOtpNotification"); }
		}

        public String FilledValueInOtpField
		{
            get { return _filledValueInOtpField; }
		    // Also notifies IsDetectedOtpFieldFilled, which derives from this value, and pushes
		    // the new value to the field.
		    set
		    {
	    		_filledValueInOtpField = value;
	    		OnPropertyChanged("FilledValueInOtpField");
    		    OnPropertyChanged("IsDetectedOtpFieldFilled");
                RefreshOtpPwdField();
		    }
		}

        public String FilledValueInOtpUserIdField
		{
            get { return _filledValueInOtpUserIdField; }
		    set
		    {
	    		_filledValueInOtpUserIdField = value;
	    		OnPropertyChanged("FilledValueInOtpUserIdField");
    		    OnPropertyChanged("IsDetectedOtpUserIdFieldFilled");
                RefreshOtpNameField();
		    }
		}

	  public bool IsDetectedOtpFieldFilled 
	  {
	    get { return FilledValueInOtpField.Length > 0; }
	  }

	  public bool IsDetectedOtpUserIdFieldFilled 
	  {
	    get { return FilledValueInOtpUserIdField.Length > 0; }
	  }

	  	public TokenInfoData OtpTokens 
	  	{
            get { return _context.OtpTokens; }
	  	}

		public int OtpSelected
		{
		  get { return _otpSelected; }
		  // OtpUserId and IsOtpUserIdContained depend on the selected token, so both are
		  // re-notified before the two fields are refreshed.
		  set
		  {
			_oldOtpSelected = _otpSelected;
		    _otpSelected = value;
		    OnPropertyChanged("OtpSelected");
				OnPropertyChanged("OtpUserId");
				OnPropertyChanged("IsOtpUserIdContained");
            RefreshOtpPwdField();
            RefreshOtpNameField();
		  }
		}

		public bool IsOtpUsed
		{
            get { return radioOtp.IsChecked == true; }
		}

		public bool IsOtpUserIdUsed
		{
			get { return _otpUserIdUsed; }
			set
			{
				_otpUserIdUsed = value;
			    OnPropertyChanged("IsOtpUserIdUsed");
                RefreshOtpNameField();
			}
		}

		/// <summary>
		/// True only when the token option is checked, the index is in range and the token's module
		/// type is PasswordModule.
		/// </summary>
		public bool IsOtpUserIdContained
		{
			get
			{
			  return IsOtpUsed && _otpSelected >= 0 && OtpTokens.Count > _otpSelected &&
				 OtpTokens[_otpSelected].OtpToken.OtpModule.Type == QlClr.Otp.ModuleType.PasswordModule;
			}
		}

		/// <summary>
		/// In token mode, the field is filled from the token Id as UTF-16LE text, and an
		/// out-of-range index leaves it unchanged. In typed mode, it gets ExactFill with the typed
		/// value.
		/// </summary>
		private void RefreshOtpPwdField()
		{ 
		  // OTP field
          if (IsOtpUsed)
          {
            if (OtpSelected >= 0 && OtpTokens.Count > OtpSelected && _context.DetectedOtpField != null)
            {
                _context.DetectedOtpField.mFillType = PasswordBankClr.FillType.FillFromStringUtf16le;
                _context.DetectedOtpField.mFieldText = OtpTokens[OtpSelected].OtpToken.Id.ToString();
            }
          }
          else if (_context.DetectedOtpField != null)
          {
            _context.DetectedOtpField.mFillType = PasswordBankClr.FillType.ExactFill;
            _context.DetectedOtpField.mFieldText = FilledValueInOtpField;
          }
		}

		/// <summary>
		/// In token mode, the name field changes only if the token contains a user id; it gets the
		/// token's id or the typed value depending on IsOtpUserIdUsed. In typed mode, the typed
		/// value is written and the fill type is left as it was.
		/// </summary>
		private void RefreshOtpNameField()
		{
			// OTP username field
          	if (IsOtpUsed)
          	{
            	if (_context.DetectedOtpNameField != null && IsOtpUserIdContained)
            	{
              		_context.DetectedOtpNameField.mFillType = PasswordBankClr.FillType.ExactFill;
                    _context.DetectedOtpNameField.mFieldText = IsOtpUsed && IsOtpUserIdUsed ? OtpUserId : FilledValueInOtpUserIdField;
            	}
          	}
          	else if (_context.DetectedOtpNameField != null)
          	{
                _context.DetectedOtpNameField.mFieldText = FilledValueInOtpUserIdField;
          	}
		}

		
		public string OtpUserId
		{
		  get 
		  { 
		    // Details[1] is read only after IsOtpUserIdContained has checked the selection.
		    if (IsOtpUserIdContained)
		      return OtpTokens[_otpSelected].OtpToken.Details[1].mPropertyValue;

		    return "";
		  }
		}


		public bool IsEWalletDetected
		{
			get { return _context.DetectedEWalletFields.Count > 0; }
		}

		public string EWalletNotification
		{
			get { return InfraTools.GetString("PbrEWalletNotification"); }
		}

		public bool IsVariableDetected
		{
			get { return _context.DetectedVariableFields.Count > 0; }
		}

		public string VariableNotification
		{
			get { return InfraTools.GetString("PbrVariableNotification"); }
		}

		private void OnBack(object sender, RoutedEventArgs e)
		{
		  // The page is deactivated before it leaves, so bindings torn down during navigation
		  // cannot write to the context.
		  _isPageActive = false;
		  NavigationService.Navigate(_context._page1);
		}
		
		private void OnNext(object sender, RoutedEventArgs e)
		{
		  // Makes sure the fields match the current token selection before the next page reads
		  // them.
		  if (IsOtpUsed)
		  {
            RefreshOtpPwdField();
            RefreshOtpNameField();
		  }
		  _isPageActive = false;
		  NavigationService.Navigate(_context._page3);
		}

        private void OnCancel(object sender, RoutedEventArgs e)
		{
			_context.CancelDlg();
		}

		private void OnRadioSpgChanged(object sender, RoutedEventArgs e)
		{
          // Both radio buttons share this handler. Re-assigning the old index swaps it with the
          // current one: with old 2 and current 0, the result is current 2 and old 0. IsSpgUsed is
          // then notified so the combo's IsEnabled updates.
          if (radioSpg.IsChecked == true)
          {
              SpgSelected = _oldSpgSelected;
          }
          else
          {
              // picking a value in the user-input field
              _context.DetectedSpgField.mFieldText = FilledPassword;
          }
          OnPropertyChanged("IsSpgUsed");
		}

        private void OnRadioOtpChanged(object sender, RoutedEventArgs e)
        {
          if (radioOtp.IsChecked == true)
          {
              // Restores the earlier token choice. Both fields are then refreshed for whichever
              // mode is now active.
              OtpSelected = _oldOtpSelected;
          }
		  OnPropertyChanged("IsOtpUsed");
          RefreshOtpPwdField();
          RefreshOtpNameField();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
          // The page is activated first so the setters below take effect. The typed values are
          // then re-read from the fields so the page shows their current text after navigation.
          _isPageActive = true;
          if (IsSpgDetected && !IsSpgUsed)
            FilledPassword = _context.DetectedSpgField.mFieldText;
          if (IsOtpDetected && !IsOtpUsed)
          {
            txtOtpEntered.Text = FilledValueInOtpField = _context.DetectedOtpField.mFieldText;
            if (IsOtpUserIdDetected)
              FilledValueInOtpUserIdField = _context.DetectedOtpNameField.mFieldText;
          }
        }

        void OtpTextChanged(object sender, System.EventArgs e)
        {
          // The password input is copied only while the page is active.
          if (_isPageActive)
            FilledValueInOtpField = txtOtpEntered.Text;
        }
  } // Page2a class
} // namespace VistaReg
