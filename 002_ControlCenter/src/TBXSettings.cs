/*
 * Lists the fingerprints stored on the reader as TBXUser wrappers and lets the user mark some for
 * deletion, sending the deletions to the device only when changes are applied. Removing selected
 * entries, by command or the Delete key, checks policy through IsRemovePossible, moves them from
 * _tbxFingers into _removeFingers and sets IsDirty. Apply passes the pending entries' indices to
 * the device and then LoadFingers rebuilds the list, so indices are renumbered from the fresh
 * device list. OnActivated resets the page and reloads it, and IsChangePossible offers to save or
 * discard pending deletions before another page takes over.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using QlClr;

namespace ControlCenter
{
	public partial class TBXSettings : UserControl, IPage, INotifyPropertyChanged
	{
	#region IPage implementation

		public bool NeedsUserVerified()
		{
			return true;
		}

	#endregion

		/// <summary>
		/// Read once in the constructor, so a policy change takes effect only for a newly created
		/// page.
		/// </summary>
		bool	bAllowUser;
		bool	_isDirty;
		TBXUser	_selectedFinger;

		/// <summary>
		/// Entries marked for deletion but not yet sent to the device; they are already gone from
		/// _tbxFingers, and both LoadFingers and a successful Apply clear this list.
		/// </summary>
		List<TBXUser>			_removeFingers;
		ObservableCollection<TBXUser>	_tbxFingers;

		public TBXSettings()
		{
			_tbxFingers = new ObservableCollection<TBXUser>();
			_removeFingers = new List<TBXUser>();
			bAllowUser = InfraTools.GetUserPolicy("AllowFSIUse") == 1;

			InitializeComponent();
			RegisterCommands();
		}

		public bool 	IsDirty {
			get { return _isDirty; } 
			set { _isDirty = value; OnPropertyChanged(new PropertyChangedEventArgs("IsDirty")); }
		}

		public TBXUser	SelectedFinger {
			get { return _selectedFinger; }
			set { _selectedFinger = value; OnPropertyChanged(new PropertyChangedEventArgs("SelectedFinger"));}
		}

		/// <summary>
		/// Falls back to 1 when no DataSource is attached yet; otherwise 0 only when DeviceBio is
		/// 0.
		/// </summary>
		public int IsDeviceColumns {
			get {
				DataSource ds = (DataSource)DataContext;

				if( ds != null )
					return( ds.BioFrame.DeviceBio == 0 ? 0 : 1 );
				return 1;
			}
		}

		public ObservableCollection<TBXUser> TBXFingers {
			get { return _tbxFingers; }
			set { _tbxFingers = value; OnPropertyChanged(new PropertyChangedEventArgs("TBXFingers")); }
		}


		public bool IsVista {
			get { return onlyconnect.VistaTools.IsVista(); }
		}

		/// <summary>
		/// Any exception, such as a DataContext that is not a DataSource, yields false, which
		/// disables the list in the page markup.
		/// </summary>
		public bool 	IsElevated {
			get {
				try {
					DataSource ds = (DataSource)DataContext;
					return InfraTools.IsAdministrator || (ds != null && ds.Settings.IsElevated) || bAllowUser;
				} catch( Exception ) { return false; }
			}
		}

		void OnChange(object sender, System.Windows.RoutedEventArgs e) 
		{
			IsDirty = true;
		}

		/// <summary>
		/// Device indices are the positions captured by LoadFingers, so this must run before any
		/// reload that could renumber them.
		/// </summary>
		bool Apply() 
		{
			DataSource ds = (DataSource)DataContext;
			List<UInt32> fingerIndices = new List<UInt32>();

			foreach(TBXUser removeFinger in _removeFingers) {
				fingerIndices.Add(removeFinger.Index);
			}
			try {
				uint version = ds.BioFrame.CurrentDevice.Version; 
				// The upper 16 bits of the device version are compared with a fixed value, and the
				// result is passed as the isTpm flag of the delete call.
				bool isTpm = (version >> 16) == 1025; 
				ds.BioFrame.DeleteDeviceFingerprints(fingerIndices, isTpm);
			} catch (Exception ex) {
				InfraTools.ShowError(System.Windows.Application.Current.MainWindow, ex);
				// On failure _removeFingers is kept, so the hidden entries stay pending and a
				// later Apply retries them.
				return false;
			}
			_removeFingers.Clear();
			LoadFingers();
			return true;
		}

		void OnApply(object sender, System.Windows.RoutedEventArgs e) 
		{
			// IsDirty stays true when Apply fails, keeping the Apply button enabled.
			IsDirty = !Apply();
            FocusHelper.Focus(FocusHelperButton);
		}

		//commands
		public static readonly System.Windows.Input.ICommand	RemoveFingerCmd = new System.Windows.Input.RoutedCommand("RemoveFingerCmd", typeof(TBXSettings));

		/// <summary>
		/// Policies are checked in order: DeleteAnyFSIFingers allows everything, DeleteOrphans
		/// allows entries with App false, and without DeleteOtherFSIFingersA only the current
		/// user's own entries pass. An App-bound entry is allowed silently only if another entry
		/// with the same Name is neither itself nor pending removal; otherwise the user is asked
		/// before deleting what would be the last fingerprint.
		/// </summary>
		private bool IsRemovePossible(TBXUser usr) {
			DataSource ds = (DataSource)DataContext;

			if (InfraTools.GetUserPolicy("DeleteAnyFSIFingers") == 1)
				return true;
			if (!usr._finger.App && InfraTools.GetUserPolicy("DeleteFSIOrphansA") == 1)
				return true;
			if (InfraTools.GetUserPolicy("DeleteOtherFSIFingersA") != 1 && ds.UserName != usr.Name) {
				return false;
			} else {
				if (usr._finger.App) {
					foreach (TBXUser _usr in _tbxFingers) {
						bool willBeRemoved = false;

						// Entries added earlier in the same OnRemoveFinger loop count here, so
						// selecting both of a user's two fingerprints lets the first through and
						// prompts on the second.
						foreach (TBXUser rem_usr in _removeFingers) {
							if (rem_usr == _usr)
								willBeRemoved = true;
						}
						if (!willBeRemoved && _usr != usr && _usr.Name == usr.Name) {
							return true;
						}
					}
				}
				if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, InfraTools.GetString("LastFingerInTBX"), InfraTools.GetString("Caption"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
					return true;
				else return false;
			}
		}


		void RegisterCommands()
		{
			CommandBindings.Add(new System.Windows.Input.CommandBinding(RemoveFingerCmd, OnRemoveFinger, CanRemoveFinger));
			InputBindings.Add(new System.Windows.Input.InputBinding(TBXSettings.RemoveFingerCmd, new System.Windows.Input.KeyGesture(System.Windows.Input.Key.Delete)));
		}


		void OnRemoveFinger(object sender, System.Windows.RoutedEventArgs e)
		{
			TBXUser	current;

			// Marking and removing are done in two loops because removing from _tbxFingers changes
			// the list's selection, which is being enumerated here.
			foreach (object itm in listView.SelectedItems) {
				current = (TBXUser)itm;
				if (current != null) {
					if (IsRemovePossible(current)) {
						_removeFingers.Add(current);
						IsDirty = true;
					}
				}
			}

			// Runs over every pending entry, including ones removed by earlier calls; removing an
			// absent item from the collection just returns false.
			foreach (TBXUser finger in _removeFingers) {
				current = finger;
				_tbxFingers.Remove(current);
			}
			OnPropertyChanged(new PropertyChangedEventArgs("TBXFingers"));
            FocusHelper.Focus(FocusHelperButton);
		}


		void CanRemoveFinger(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = listView.SelectedItems.Count > 0;
		}

		/// <summary>
		/// Clears pending deletions as well as the list, so reloading discards unapplied removals.
		/// </summary>
		void LoadFingers()
		{
			WaitWindow	w;
			List<DeviceFingerprint>	fingers;
			DataSource ds = (DataSource)DataContext;

			_tbxFingers.Clear();
			_removeFingers.Clear();
			fingers = new List<DeviceFingerprint>();

			w = new WaitWindow();
			w.Owner = System.Windows.Application.Current.MainWindow;
			w.Wait( delegate(object sender2, DoWorkEventArgs e2) {
				fingers = ds.BioFrame.DeviceFingerprints;
			},
			(object sender2, RunWorkerCompletedEventArgs e2) => {
				if(e2.Error != null)
					InfraTools.ShowError(System.Windows.Application.Current.MainWindow, e2.Error);
			}, null);

			// The index stored for each entry is its position in the fetched list, which is what
			// Apply later sends to the device.
			foreach (DeviceFingerprint finger in fingers) {
				TBXUser u = new TBXUser(finger, (uint)fingers.IndexOf(finger));
				_tbxFingers.Add(u);
			}
			OnPropertyChanged(new PropertyChangedEventArgs("TBXFingers"));
		}



		public class  TBXUser 
		{
			uint			_index;
			public DeviceFingerprint	_finger;

			public TBXUser( DeviceFingerprint fngr , uint index) 
			{
				_finger = fngr;
				_index = index;
			}
			public UInt32 Index { 
				get { return _index; } 
			}
			public String Name { 
				get {
				    if ((_finger.Domain.Length == 0) || _finger.Domain.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase)) {
				        return _finger.UserName;
				    }
				    else
				        return _finger.Domain + "\\" + _finger.UserName; 
				}
			}
			public String PowerOn {
				get { return _finger.PowerOn ? InfraTools.GetString("YES") : InfraTools.GetString("NO"); }
			}
			public String AppBinded {
				get { return _finger.App ? InfraTools.GetString("YES") : InfraTools.GetString("NO"); }
			}
			public String KeyBinded {
				// TpmL2 takes precedence, so an entry with both TpmL2 and Key shows the TPM text.
				get { if (_finger.TpmL2) return InfraTools.GetString("TPM"); else if (_finger.Key) return InfraTools.GetString("Bio"); else return InfraTools.GetString("None"); }
			}

			public String FingerIndex {
				get {
					// Values 0 to 9 map to resource keys FingerName_0 to FingerName_9; for 3 the
					// key is FingerName_3.
					if (_finger.FingerIndex >= 0 && _finger.FingerIndex < 10)
						return InfraTools.GetString("FingerName_" + _finger.FingerIndex);
					else
						return InfraTools.GetString("Unknown");
				}
			}
		}

		void OnEdit(object sender, System.Windows.RoutedEventArgs e) 
		{
			DataSource ds = (DataSource)DataContext;

			// The change notification lets the bindings reread IsElevated after elevation.
			ds.Elevate();
			OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
		}

		void OnVisibilityChange(object sender, System.Windows.DependencyPropertyChangedEventArgs e) 
		{
            FocusHelper.Focus(FocusHelperButton);
		}

		#region IPage implementation
		
		public void OnActivated(IPage lastPage)
		{
			OnPropertyChanged(new PropertyChangedEventArgs("IsDeviceColumns"));
			DataSource ds = (DataSource)DataContext;

			ds.Instructions = String.Empty;
			// The Applications link and its trailing separator are included only when that page
			// reports it will activate.
			ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r\r" +
				"/" + ds.GetPage("Identity").GetName() + "|Identity/\r" +
				"/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "") + 
				ds.GetPage("Settings").GetName() + "|Settings/\r" +
				"/" + ds.GetPage("Help").GetName() + "|Help/";
			// Pending deletions are dropped on every activation because LoadFingers clears them.
			IsDirty = false;
			LoadFingers();
			OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
            FocusHelper.Focus(FocusHelperButton);
		}

		/// <summary>
		/// No discards pending deletions and allows leaving; Yes applies them and allows leaving
		/// only if Apply succeeds; Cancel or any other result keeps this page.
		/// </summary>
		public bool IsChangePossible(ref object page)
		{
			if (_isDirty) {
				switch (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), System.Windows.MessageBoxButton.YesNoCancel)) {
					case System.Windows.MessageBoxResult.No:
						IsDirty = false;
						return true;
					case System.Windows.MessageBoxResult.Yes:
						IsDirty = !Apply();
						return !IsDirty;
					case System.Windows.MessageBoxResult.Cancel:
						return false;
					default : return false;
				}
			}
			return true;
		}

		public bool WillActivate()
		{
			DataSource ds = (DataSource)DataContext;
			return true;
		}

		public string GetName()
		{
			DataSource ds = (DataSource)DataContext;
			return InfraTools.GetString("StorageInspector");
		}

		public string GetDescription()
		{
			DataSource ds = (DataSource)DataContext;
			return InfraTools.GetString("StorageInspectorDesc");
		}

		public Array GetLinks()
		{
			// Returns ten null entries.
			String[] result = new String[10];
			return result;
		}

		public System.Windows.Media.Imaging.BitmapSource GetIcon()
		{
			System.Windows.Media.Imaging.BitmapImage bmp = new System.Windows.Media.Imaging.BitmapImage();
			bmp.BeginInit();
			bmp.UriSource = new Uri(Skin.GetSkinPath() + "/csstrins.png", UriKind.RelativeOrAbsolute);
			bmp.EndInit();
			return bmp;
		}

		public System.Windows.Media.Imaging.BitmapSource GetIcon2()
		{
			return null;
		}

		public void LinkFired(byte number)
		{
		}

		public PagePresenter GetPresenter()
		{
			PagePresenter presenter = new PagePresenter();
			presenter.ChildPage = this;
			return presenter;
		}

		public void Initialize(DataSource ds)
		{
			this.DataContext = ds;
		}

		public double GetMaxHeight()
		{
			// Measuring with unbounded space makes DesiredSize the content's natural size.
			this.Measure(new System.Windows.Size( double.PositiveInfinity, double.PositiveInfinity));
			return this.DesiredSize.Height;
		}

		public double GetMaxWidth()
		{
			this.Measure(new System.Windows.Size( double.PositiveInfinity, double.PositiveInfinity));
			return this.DesiredSize.Width;
		}
		
		public String GetId()
		{
			return "TBXSettings";
		}

		public virtual void CustomAction( String param )
		{
			return;
		}
		public virtual bool IsAvailable( )
		{
			DataSource ds = (DataSource)DataContext;

			// The page is hidden while a fingerprint enrolment is running or when no biometric
			// device and no TBX are available or present.
			if(ds.IdentifiedUser != null && ds.IdentifiedUser.IsAddFingerInProgress)
				return false;

			QlClr.BioFrame bioframe = QlClr.BioFrame.GetBioFrame( );
			if( bioframe.DeviceBio == 0 && bioframe.IsTBXAvailable == false && bioframe.IsTBXPresent == false )
				return false;

			return true;
		}

		#endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised for every bound property of this page, including TBXFingers after the list is
        /// edited in place.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        #endregion
	}
}
