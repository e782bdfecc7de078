/*
 * Collects pending settings edits in a table and writes them all in one Save pass, mostly through
 * a shared QlClr.Settings object whose target location is switched before each write. Property
 * getters read current values from policies or from the BioFrame, while setters only record
 * entries in the table, so nothing changes until Save runs. Keys starting with an underscore get
 * custom handling in Save: BioFrame updates, sound value rules, paired security levels, and logon
 * provider switching through LogonManager. Other keys are written as plain string or number
 * settings unless a policy overrides them. After the loop, Save recomputes the credential provider
 * filter and wrapping masks from policies.
 */
using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections;
using Microsoft.Win32;
using System.Windows.Markup;
using System.Windows.Threading;
using QlClr;

namespace ControlCenter
{
    /// <summary>
    /// Switches the Winlogon GINA registry value between this product's logon library and the
    /// previous one, keeping the previous one under a backup value while this product is active.
    /// </summary>
    class LogonManager
    {
        /// <summary>
        /// Returns true when the caller should warn that the logon change needs a restart: when
        /// enabling with no GINA set before, or after removing ours when disabling. bForce only
        /// matters when disabling, where it skips restoring the backup GINA and leaves the backup
        /// value in place. Returns false without touching the registry when the Vista check passes
        /// or when the CSS component owns the logon.
        /// </summary>
        public static bool Enable(bool bEnable, bool bForce)
        {
            if (onlyconnect.VistaTools.IsVista()) return false;

            bool notSetWarning = false;

            // The CSS checks are made only when its API reports presence; otherwise the method
            // goes on to edit the registry.
            CssApi css = new CssApi();
            if( css.isCssPresent )
               if (css.IsCSSLogon() || css.IsTVTGina()) return false; // We should not try to deal with logon in this case

            using RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.LOGON_KEY, true);
            // A missing GINA value reads as an empty string, which drives both the backup decision
            // and the warning below.
            string prevGina = key.GetValue(Constants.GINA_VALUE, "") as string;
            if (bEnable)
            {
                // If we are not the current provider, set the old one as backup, letting it the chance to authenticate the machine
                if (prevGina.Length > 0 && !prevGina.Equals(Constants.OUR_LOGON, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Our own name is never saved as backup, so enabling twice keeps the earlier
                    // provider as the one to restore.
                    key.SetValue(Constants.BASE_GINA, prevGina);
                }

                if (prevGina.Length == 0) notSetWarning = true;

                // Set us as the machine provider
                key.SetValue(Constants.GINA_VALUE, Constants.OUR_LOGON);
                key.DeleteValue("Background", false); // If null, the default background won't be created when password is set
            }
            else
            {
                // When another GINA is current, disabling changes nothing and returns false.
                if (prevGina.Equals(Constants.OUR_LOGON, StringComparison.InvariantCultureIgnoreCase))
                {
                    // REMOVE OURSELVES FROM ACTING AS PROVIDER
                    key.DeleteValue(Constants.GINA_VALUE, false);

                    if (!bForce)
                    {
                        // Put the backup value if and only if we are not forcing
                        prevGina = key.GetValue(Constants.BASE_GINA, "") as string;
                        // Use the sme value if not null, or reset to windows default 
                        if (prevGina.Length > 0 && !prevGina.Equals(Constants.OUR_LOGON, StringComparison.InvariantCultureIgnoreCase))
                        {
                            try
                            {
                                // Constructing the library object serves as a load check: if it
                                // throws, the name is cleared and no GINA value is written, so the
                                // value deleted above stays absent.
                                UnmanagedLibrary lib = new UnmanagedLibrary(prevGina);
                            }
                            catch (Exception)
                            {
                                prevGina = "";
                            }

                            // Set the base gina as current provider
                            if (prevGina.Length > 0) key.SetValue(Constants.GINA_VALUE, prevGina);
                        }
                        // The backup is removed whether or not it was restored.
                        key.DeleteValue(Constants.BASE_GINA, false);
                    }

                    // Set on every removal of our GINA, forced or not.
                    notSetWarning = true;
                }
            }

            return notSetWarning;
        }
    }


    //////////////////////////
    /// SAVE SETTINGS METHODS

    public class SettingsStorage : SettingsStorage.IStorage
    {
        /// <summary>The logon settings the Windows 7 logon page writes.</summary>
        public interface IStorage
        {
            TLogonType LogonType { get; set; }
            bool LogonBypass { get; set; }
            bool IsPOAEnabled { get; set; }
            bool IsTBXEnabled { get; set; }
            bool PBASSOEnabled { get; set; }
            bool Save();
        }

        /// <summary>
        /// Logon choice handed from the LogonType setter to Save, where each value maps to a
        /// different LogonManager.Enable call.
        /// </summary>
        public enum TLogonType
        {
            FINGEPRINT, FUS, WINDOWS, PASSWORD = WINDOWS
        }

        /// <summary>
        /// How our credential provider treats other providers; ConfigureLogonFromPolicies maps each
        /// state to a pair of filter and wrap masks.
        /// </summary>
        private enum TristateType
        {
            ENABLED, DISABLED, WRAPPED
        }

        /// <summary>
        /// Bit flags for logon scenarios; ANY is 0x1F, the OR of all five.
        /// </summary>
        private enum ScenarioType
        {
            NONE = 0x0000,
            LOGON = 0x0001,
            UNLOCK = 0x0002,
            CHANGE_PASSWORD = 0x0004,
            CREDUI = 0x0008,
            PLAP = 0x0010,
            ANY = LOGON | UNLOCK | CHANGE_PASSWORD | CREDUI | PLAP
        }

        /// <summary>
        /// Pending changes keyed by setting name. Keys starting with an underscore go to the custom
        /// cases in Save, and the rest are written as settings. Setting a property twice overwrites
        /// the earlier entry.
        /// </summary>
        Hashtable _changes = null;
        /// <summary>
        /// Shared writer whose target is chosen by SetLocation; each write in Save sets the
        /// location first because an earlier step may have moved it.
        /// </summary>
        QlClr.Settings _sett = null;
        bool _elevated = false;
        BioFrame _bioFrame = null;

        /// <summary>
        /// Starts with no pending changes and not elevated; Elevate has to be called separately.
        /// </summary>
        public SettingsStorage(BioFrame bioFrame)
        {
            _bioFrame = bioFrame;
            _changes = new Hashtable();
            _sett = new QlClr.Settings();
            _elevated = false;
        }

        /// <summary>
        /// Sets IsElevated only when the settings object elevates. A COMException, as raised when
        /// the UAC prompt is cancelled, leaves it false, while other exceptions propagate.
        /// </summary>
        public void Elevate()
        {
            try
            {
                _sett.Elevate();
                _elevated = true;
            }
            // The user cancelled the UAC dialog
            catch (System.Runtime.InteropServices.COMException)
            {
                _elevated = false;
            }
        }
      
        public bool IsElevated
        {
            get { return _elevated; }
        }

        // --------------------------------------------
        // --------------------------------------------

        public bool Save()
        {
            // Only the FINGEPRINT and FUS logon cases can set this, since the WINDOWS case
            // discards LogonManager's result.
            bool notSetWarning = false;

            // Hashtable enumeration order is not defined, so no case may rely on another key
            // having been applied first; the security case reads its partner value straight from
            // the table instead.
            foreach (object key in _changes.Keys)
            {
                string sKey = key as string;
                // Some keys are "private", so not saved in settings file
                if (sKey[0] == '_')
                {
                    switch (sKey)
                    {
                        // KeyCare
                        case "_IsTBXEnabled":
                            {
                                _bioFrame.IsTBXEnabled = (bool)_changes[key];
                                break;
                            }
                        // Configure Power On Authentication
                        case "_POA":
                            {
                                _bioFrame.IsPOAEnabled = (bool)_changes[key];
                                break;
                            }
                        // Configure Led
                        case "_LED":
                            {
                                _bioFrame.IsLEDEnabled = (bool)_changes[key];
                                break;
                            }
                        // Configure Logon type
                        case "_logonType":
                            {
                                // The value stored by the LogonType setter; the matching PSLOGON
                                // flag is saved as a plain setting in this same loop.
                                TLogonType type = (TLogonType )_changes[key];
                                // Opened read-only, only to check the account values that decide
                                // the FUS prompt below.
                                using RegistryKey winlogon = Registry.LocalMachine.OpenSubKey(Constants.LOGON_KEY);
                                switch (type)
                                {
                                    case TLogonType.FINGEPRINT:
                                        notSetWarning = LogonManager.Enable(true, false);
                                        break;
                                    case TLogonType.FUS:
                                        notSetWarning = LogonManager.Enable(false, true);
                                        // Both values must equal 1 for the prompt to be skipped; a
                                        // missing value reads as 0 and triggers it.
                                        bool admins = ((int)winlogon.GetValue(Constants.TYPE, 0) == 1);
                                        if ((int)winlogon.GetValue(Constants.ALLOW_MSESSION, 0) != 1 || !admins)
                                        {
                                            if (MessageBoxResult.Yes == MessageBox.Show(Application.Current.MainWindow, 
                                                InfraTools.GetString("FusOn"), InfraTools.GetString("Caption"), 
                                                MessageBoxButton.YesNo, MessageBoxImage.Question))
                                            {
                                                // If the user agrees, the Windows user accounts
                                                // control panel is opened through rundll32, and Save
                                                // does not wait for it.
                                                ProcessStartInfo start2 = new ProcessStartInfo();
                                                start2.FileName = "rundll32";
                                                start2.Arguments = "shell32.dll,Control_RunDLL nusrmgr.cpl";
                                                start2.Verb = "open";
                                                start2.UseShellExecute = true;
                                                using Process p = new Process();
                                                p.StartInfo = start2;
                                                p.Start();
                                            }
                                        }
                                        break;
                                    case TLogonType.WINDOWS:
                                        LogonManager.Enable(false, false);
                                        break;
                                }
                                break;
                            }
                        // Configure sounds
                        case "_sndSuccess":
                            {
                                _sett.SetLocation("Protector Suite QL\\1.0\\settings");
                                string sound = (string)_changes[key];
                                // SoundNone stores an empty string, SoundSystem removes the value,
                                // and any other text is stored as given.
                                if (sound == Constants.SoundNone) _sett.SetString(Constants.SuccessSound, "");
                                else
                                    if (sound == Constants.SoundSystem) _sett.DeleteValue(Constants.SuccessSound);
                                    else _sett.SetString(Constants.SuccessSound, sound);
                                break;
                            }
                        case "_sndFailure":
                            {
                                _sett.SetLocation("Protector Suite QL\\1.0\\settings");
                                string sound = (string)_changes[key];
                                if (sound == Constants.SoundNone) _sett.SetString(Constants.FailureSound, "");
                                else
                                    if (sound == Constants.SoundSystem) _sett.DeleteValue(Constants.FailureSound);
                                    else _sett.SetString(Constants.FailureSound, sound);
                                break;
                            }
                        // Configure security levels
                        case "_AdminSecurity":
                            {
                                // Both levels are set in one call; a user level that is not
                                // pending keeps its current value.
                                uint admin = (uint)_changes[key];
                                if (_changes.ContainsKey("_" + Constants.UserSecurity))
                                {
                                    uint user = (uint)_changes["_" + Constants.UserSecurity];
                                    _sett.SetSecurity(admin, user);
                                }
                                else _sett.SetSecurity(admin, UserSecurity);
                                break;
                            }
                        case "_UserSecurity":
                            {
                                // Alone, the user level is set with the current admin level; with
                                // an admin level pending, that case sets both.
                                if (!_changes.ContainsKey("_" + Constants.AdminSecurity))
                                    _sett.SetSecurity(AdminSecurity, (uint)_changes[key]);
                                break;
                            }
                        case "_DeviceLock":
                            {
                                _sett.SetLocation("Protector Suite QL\\1.0\\settings");
                                _sett.SetNumber(Constants.DeviceLock, (int)_changes[key]);
                                // Notifies the BioFrame only after the new mode is stored.
                                _bioFrame.DeviceLockModeChanged();
                                break;
                            }
                    }
                }
                // Configure back to settings
                else
                {
                    // Keys fixed by policy are skipped silently. A value that is not a string is
                    // cast to int, so setters store booleans as 1 or 0 before they reach this
                    // point.
                    if( !InfraTools.IsOverridenByPolicy( sKey ) ) 
                    {
                        object val = _changes[key];
                        if (val is string) 
                        { 
                            _sett.SetLocation("Protector Suite QL\\1.0\\settings"); 
                            _sett.SetString(sKey, val as string); 
                        }
                        else
                        {
                            _sett.SetLocation("Protector Suite QL\\1.0\\settings");
                            _sett.SetNumber(sKey, (int)val);
                        }
                    }
                }
            }

            // Configure logon from policies if any
            ConfigureLogonFromPolicies();

            // Return value to know if we have to warn the user to restart service to apply logon change
            return notSetWarning;
        }

        // --------------------------------------------
        // --------------------------------------------

        public TLogonType LogonType
        {
            // With PSLOGON at "1", the result is FINGEPRINT when our GINA is current or FUS is not
            // possible, and FUS otherwise; any other policy value gives WINDOWS. Example: policy
            // "1", another GINA current and FUS possible gives FUS.
            get
            {
                if (InfraTools.GetPolicy<string>(Constants.PSLOGON, "0") == "1")
                {
                    RegistryKey key = Registry.LocalMachine;
                    using RegistryKey winlogon = key.OpenSubKey(Constants.LOGON_KEY);
                    string gina = winlogon.GetValue(Constants.GINA_VALUE, "") as string;
                    bool isUs = gina.Equals(Constants.OUR_LOGON, StringComparison.InvariantCultureIgnoreCase);
                    if (isUs || !IsFUSPossible)
                        return TLogonType.FINGEPRINT;
                    else
                        return IsFUSPossible ? TLogonType.FUS : TLogonType.WINDOWS;
                }
                else return TLogonType.WINDOWS;
            }
            set
            {
                // Both FINGEPRINT and FUS store PSLOGON as "1"; the second entry carries the exact
                // choice for the custom case in Save.
                _changes[Constants.PSLOGON] = (value != TLogonType.WINDOWS) ? "1" : "0";
                _changes["_logonType"] = (TLogonType)value;
            }
        }

        // --------------------------------------------
        // --------------------------------------------

        public bool LogonBypass
        {
            // A missing policy counts as allowed, through the default of 1.
            get { return InfraTools.GetPolicy<int>(Constants.AllowPasswordLogon, 1) == 1; }
            set { _changes[Constants.AllowPasswordLogon] = value ? 1 : 0; }
        }

        // --------------------------------------------
        // --------------------------------------------

        public bool PBASSOEnabled
        {
            get { return InfraTools.GetPolicy<int>(Constants.PowerOnSecuritySSO, 1) == 1; }
            set { _changes[Constants.PowerOnSecuritySSO] = value ? 1 : 0; }
        }

        // --------------------------------------------
        // --------------------------------------------

        public bool IsFUSPossible
        {
            get
            {
                // Passes only for NT major version 5 with minor at least 1, because the later
                // check also demands a major version below 6. Example: version 5.1, no joined
                // domain and product type 1 gives true; any 6.x gives false.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && ( Environment.OSVersion.Version.Major >= 5   
                    && Environment.OSVersion.Version.Minor >= 1)) // XP and following
                {
                    if (string.IsNullOrEmpty(UnmanagedUtils.GetJoinedDomain()) &&
                         UnmanagedUtils.GetVersion().wProductType == 1 &&
                         Environment.OSVersion.Version.Major < 6)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Queues any named number for Save; a name starting with an underscore would go to the
        /// custom cases instead of a plain write.
        /// </summary>
        public void SetCustomPolicy( string name, int value ) 
        {
            _changes[ name ] = value;
        }

        // --------------------------------------------
        // --------------------------------------------

        public bool IsTBXEnabled
        {
            get
            {
                return _bioFrame.IsTBXEnabled;
            }
            set
            {
                // Applied to the BioFrame in Save; until then the getter keeps returning the
                // BioFrame's current value.
                _changes["_IsTBXEnabled"] = value;
            }
        }

        // --------------------------------------------
        // --------------------------------------------

        private void ConfigureLogonFromPolicies()
        {
            // Runs after every Save, but does nothing for expert users or when the really-Vista
            // check fails.
            if (InfraTools.GetPolicy<int>("ExpertUser", 0) == 1 || !onlyconnect.VistaTools.IsReallyVista()) return;

            bool isCPE = InfraTools.GetPolicy<int>("AllowPasswordLogon", 1) == 1;
            bool hasToDelScenarios = InfraTools.GetPolicy<int>("DisableMsPasswordProviderWhenNeeded", 0) == 1;
            bool showUsersPictures = InfraTools.GetPolicy<int>("MarkEnrolledUserPictures", 0) == 1;

            // Password logon allowed gives WRAPPED when enrolled user pictures are marked, else
            // ENABLED. Password logon disallowed gives DISABLED when the Microsoft password
            // provider may be removed, else WRAPPED.
            TristateType state = isCPE ? (showUsersPictures ? TristateType.WRAPPED : TristateType.ENABLED) : 
                                        (hasToDelScenarios ? TristateType.DISABLED : TristateType.WRAPPED);
            // 31 minus PLAP 16 gives 15, and minus CREDUI 8 gives 7, so the mask keeps only LOGON,
            // UNLOCK and CHANGE_PASSWORD.
            int filter = (int)ScenarioType.ANY - (int)ScenarioType.PLAP;
            filter -= (int)ScenarioType.CREDUI;
            int filterVal, wrapVal;
            filterVal = wrapVal = 0;
            // Resulting filter and wrap values: ENABLED 0 and 0, DISABLED 7 and 0, WRAPPED 7 and
            // 7.
            switch (state)
            {
                case TristateType.ENABLED: 
                    break;
                case TristateType.DISABLED: 
                    filterVal = filter; 
                    break;
                case TristateType.WRAPPED: 
                    filterVal = wrapVal = filter; 
                    break;
            }

            // Both masks are written with this GUID as the value name, one under the filters key
            // and one under the wrappings key.
            string ourGuid = "{6f45dc1e-5384-457a-bc13-2cd81b0d28ed}";
            _sett.SetLocation("Protector Suite QL\\1.0\\settings\\Provider\\ProviderFilters");
            _sett.SetNumber(ourGuid, filterVal);
            _sett.SetLocation("Protector Suite QL\\1.0\\settings\\Provider\\ProviderWrappings");
            _sett.SetNumber(ourGuid, wrapVal);

            // Restores the base location so later writes through _sett land in the main settings
            // key.
            _sett.SetLocation("Protector Suite QL\\1.0\\settings");
        }

        // --------------------------------------------
        // --------------------------------------------

        public bool IsAntispoofingSecureLevel
        {
            get
            {
                // Only a stored 1 counts as secure; a missing value reads as 0.
                return (InfraTools.GetPolicy<int>(Constants.AntispoofingLevel, 0) == 1);
            }
            set
            {
                _changes[Constants.AntispoofingLevel] = value ? 1 : 0;
            }
        }

        // --------------------------------------------
        // --------------------------------------------

        public int LockoutCount
        {
            get { return InfraTools.GetPolicy<int>(Constants.LockoutCount, Constants.LockoutCountDefault); }
            set { _changes[Constants.LockoutCount] = value; }
        }

        // --------------------------------------------
        // --------------------------------------------

        public int LockoutTime
        {
            // Kept in milliseconds and shown in seconds: setting 30 stores 30000, and a stored
            // 1500 reads back as 1 by integer division.
            get { return InfraTools.GetPolicy<int>(Constants.LockoutTime, Constants.LockoutTimeDefault) / 1000; }
            set { _changes[Constants.LockoutTime] = value * 1000; }
        }

        // --------------------------------------------
        // --------------------------------------------

        public string SuccessSound
        {
            get
            {
                // Without a stored value the system sound is reported, which matches Save deleting
                // the value when SoundSystem is chosen.
                return InfraTools.GetPolicy<string>(Constants.SuccessSound, Constants.SoundSystem);
            }
            set
            {
                // The underscore prefix keeps the value out of the plain write branch of Save.
                _changes["_" + Constants.SuccessSound] = value;
            }
        }

        // --------------------------------------------
        // --------------------------------------------

        public string FailureSound
        {
            get
            {
                return InfraTools.GetPolicy<string>(Constants.FailureSound, Constants.SoundSystem);
            }
            set
            {
                _changes["_" + Constants.FailureSound] = value;
            }
        }

        // --------------------------------------------
        // --------------------------------------------

        public int ScrollSpeed
        {
            get
            {
                // Falls back to the default from Constants when neither policy nor setting holds a
                // value.
                return InfraTools.GetPolicy<int>(Constants.ScrollSpeed, Constants.ScrollSpeedDefault);
            }
            set
            {
                _changes[Constants.ScrollSpeed] = value;
            }
        }

        // --------------------------------------------
        // --------------------------------------------

        public int ScrollAccel
        {
            get
            {
                return InfraTools.GetPolicy<int>( Constants.ScrollAccel, Constants.ScrollAccelDefault);
            }
            set
            {
                _changes[Constants.ScrollAccel] = value;
            }
        }

        // --------------------------------------------
        // --------------------------------------------

        public int ScrollHotkey
        {
            get
            {
                return InfraTools.GetPolicy<int>(Constants.ScrollHotkey, Constants.ScrollHotkeyDefault);
            }
            set
            {
                _changes[Constants.ScrollHotkey] = value;
            }
        }

        // --------------------------------------------
        // --------------------------------------------

        public uint AdminSecurity
        {
            // Read live from the BioFrame. The new value waits in the table under an underscore
            // key until Save, which writes it with the user level.
            get { return _bioFrame.GetSecurity(true); }
            set { _changes["_" + Constants.AdminSecurity] = value; }
        }

        // --------------------------------------------
        // --------------------------------------------

        public uint UserSecurity
        {
            get { return _bioFrame.GetSecurity(false); }
            set { _changes["_" + Constants.UserSecurity] = value; }
        }
        // --------------------------------------------
        // --------------------------------------------

        public bool UpdateCheckAuto
        {
            get 
            { 
                // Any nonzero stored value counts as on; only 0 turns it off.
                return !(InfraTools.GetPolicy<int>(Constants.UpdateCheckAuto, Constants.UpdateCheckAutoDefault) == 0); 
            }
            set 
            { 
                _changes[Constants.UpdateCheckAuto] = (value ? 1 : 0); 
            }
        }

        // --------------------------------------------
        // --------------------------------------------

        public int DeviceLock
        {
            get
            {
                return InfraTools.GetPolicy<int>(Constants.DeviceLock, Constants.DeviceLockDefault);
            }
            set
            {
                // The underscore key keeps this number out of the plain write branch of Save.
                _changes["_" + Constants.DeviceLock] = value;
            }
        }

        public bool IsLedEnabled 
        {
            get { return _bioFrame.IsLEDEnabled; }
            // Queued under an underscore key; the getter still reports the BioFrame's current
            // state until Save.
            set { _changes["_" + Constants.IsLedEnabled] = value; }
        }

        public bool IsPOAEnabled 
        {
            get { return _bioFrame.IsPOAEnabled; }
            set { _changes["_" + Constants.IsPoaEnabled] = value; }
        }
    }


    /// <summary>A string of the loaded string dictionaries by id, in XAML: {local:String Apply}.</summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class StringExtension : MarkupExtension
    {
        public StringExtension(string id) { Id = id; }
        public string Id { get; set; }
        public override object ProvideValue(IServiceProvider serviceProvider) { return InfraTools.GetString(Id); }
    }

    // Converts text to current locale
    [MarkupExtensionReturnType(typeof(string))]
    [Localizability(LocalizationCategory.Text)]
    public class ResourceString : MarkupExtension
    {
        /// <summary>
        /// Holds the text given through Content in XAML.
        /// </summary>
        private string _string = null;
        
        public string Content
        {
            get { return _string; }
            set { _string = value; } 
        }

        /// <summary>
        /// Returns Content unchanged, with no lookup or translation here; a null Content is
        /// returned as null.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _string;
        }

        /// <summary>
        /// Lets a ResourceString be used wherever a string is expected, yielding its Content.
        /// </summary>
        public static implicit operator string(ResourceString str)
        {
            return str.Content;
        }
    }
}
