// Stand-in for the biometric engine's managed wrapper (QlClr). The real engine talks to a
// fingerprint device and a system service; this one has no device and keeps its users,
// fingers and settings in memory for the running process. The licence is never valid here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QlClr
{
    public delegate void GuiEventDelegate(Event e);
    public delegate void UserReadyDelegate(User user, Exception error);
    public delegate void TutorGuiEventDelegate(Event e, Exception error);

    /// <summary>Error codes a device failure carries in Exception.Data["ERRCODE"].</summary>
    public enum DPFPDD_ERROR : uint
    {
        DPFPDD_E_CANCELED = 0x05BA000D,
        DPFPDD_E_TIMEOUT = 0x05BA000E,
        DPFPDD_E_CAPTURE_CANCELED = 0x05BA000F,
    }

    public enum TBXPasswordStatus { NotSupported, NotSet, Set }

    public enum ApplicationRecordType { Application, WebRegistration, WelcomePage, Document, Folder }

    public class ApplicationRecord
    {
        public ApplicationRecordType mType;
        public string mApplication;
        public string mParameters;
        public string mTitle;
        public ApplicationRecord(ApplicationRecordType type) { mType = type; }
    }

    public class LicenseData { }

    public class Multifactor
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool BackupAllowed { get; set; }
        public string Description { get; set; }
    }

    public class DeviceInfo
    {
        public uint Version { get; set; }
        public uint Type { get; set; }
    }

    public class DeviceFingerprint
    {
        public uint FingerIndex { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public bool App { get; set; }
        public bool PowerOn { get; set; }
        public bool TpmL2 { get; set; }
        public bool Key { get; set; }
    }

    /// <summary>A GUI event of the engine: a slash-separated type and its attributes.</summary>
    public class Event
    {
        private readonly string _type;
        public Event(string type) { _type = type; Attributes = new Dictionary<string, object>(); }
        public Dictionary<string, object> Attributes { get; private set; }
        /// <summary>True when the event's type is the given one or lies below it.</summary>
        public bool IsTypeOf(string type)
        {
            return _type == type || _type.StartsWith(type + "/", StringComparison.Ordinal);
        }
    }

    public class UserId
    {
        internal User Data;
        public UserId(string userName, string domainName) { UserName = userName; DomainName = domainName; }
        public string UserName { get; private set; }
        public string DomainName { get; private set; }
        public bool IsEnrolled { get { return Data != null; } }
        public bool HasTemplateOnDevice { get { return false; } }
        public bool IsMultifactorUsed { get { return Data != null && !string.IsNullOrEmpty(Data.MultiFactor); } }
        public bool HasBackupPassword { get { return Data != null && Data.HasBackupPassword; } }
        public List<string> NotifiedUpdatesId { get; set; } = new List<string>();
        public List<string> DownloadedUpdatesId { get; set; } = new List<string>();
        public bool? LastAutoUpdateCheck { get; private set; }
        public event GuiEventDelegate OnGuiEvent;
        public event UserReadyDelegate OnUserVerified;

        public void AutoUpdateCheckDone(bool success) { LastAutoUpdateCheck = success; }

        /// <summary>Without a device there is no finger to verify: returns the user's data, enrolling it first.</summary>
        public User Verify()
        {
            if (Data == null) Data = new User(this);
            return Data;
        }

        /// <summary>Accepts the user's backup password once one was set.</summary>
        public User Verify(string password)
        {
            if (Data == null || !Data.HasBackupPassword || Data.BackupPassword != password)
                throw new UnauthorizedAccessException("The password does not match.");
            return Data;
        }
    }

    public class User : IDisposable
    {
        public User(UserId id) { UserIdentity = id; }
        public UserId UserIdentity { get; private set; }
        public string BackupPassword { get; set; }
        public string WindowsPassword { get; set; }
        public List<uint> EnrolledFingers { get; } = new List<uint>();
        public List<ApplicationRecord[]> Applications { get; set; } = new List<ApplicationRecord[]>();
        public string MultiFactor { get; private set; } = "";
        public bool HasBackupPassword { get { return !string.IsNullOrEmpty(BackupPassword); } }
        public bool IsAddFingerInProgress { get; set; }
        private string _csp = "", _pin = "";

        public void SetMultifactor(string id, bool useBackupPassword, string cspName, string pin)
        {
            MultiFactor = id ?? "";
            _csp = cspName ?? "";
            _pin = pin ?? "";
            if (!useBackupPassword) BackupPassword = null;
        }

        public void GetCspData(ref string cspName, ref string pin, ref byte[] hash, ref byte[] salt)
        {
            cspName = _csp;
            pin = _pin;
            salt = salt ?? RandomNumberGenerator.GetBytes(16);
            hash = SHA256.HashData(salt.Concat(Encoding.UTF8.GetBytes(_pin)).ToArray());
        }

        /// <summary>The user's record (name, domain, fingers), encrypted with a key derived from the password.</summary>
        public byte[] ExportUser(string password)
        {
            string record = UserIdentity.DomainName + "\\" + UserIdentity.UserName + "\n" +
                string.Join(",", EnrolledFingers) + "\n" + MultiFactor;
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 10000, HashAlgorithmName.SHA256, 32);
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(record), aes.IV);
                return salt.Concat(aes.IV).Concat(cipher).ToArray();
            }
        }

        public void Dispose() { }
    }

    /// <summary>Writes values into a key/value store, one per location.</summary>
    public class Settings
    {
        public static readonly Dictionary<string, object> Store = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private string _location = "";
        public void Elevate() { }
        public void SetLocation(string location) { _location = location; }
        public void SetString(string name, string value) { Store[_location + "\\" + name] = value; }
        public void SetNumber(string name, int value) { Store[_location + "\\" + name] = value; }
        public void DeleteValue(string name) { Store.Remove(_location + "\\" + name); }
        public void SetSecurity(uint admin, uint user) { BioFrame.GetBioFrame().Security = new[] { admin, user }; }
        public int GetUserPolicy(string name, bool admin)
        {
            object v;
            return Store.TryGetValue("policies\\" + name + (admin ? "Admin" : "User"), out v) ? (int)v : 1;
        }
    }

    public class Updater
    {
        public class UpdateInfo
        {
            public string Id { get; set; }
            public string Location { get; set; }
        }
        /// <summary>No update server is reachable: there is never an update.</summary>
        public UpdateInfo[] Check() { return new UpdateInfo[0]; }
    }

    public class BioFrame
    {
        private static BioFrame _frame;
        private readonly Dictionary<string, UserId> _users = new Dictionary<string, UserId>();
        internal uint[] Security = { 0, 0 };

        public static BioFrame GetBioFrame()
        {
            return _frame ?? (_frame = new BioFrame());
        }

        /// <summary>The operating-system user that runs this process.</summary>
        public UserId CurrentUser
        {
            get
            {
                string key = Environment.UserDomainName + "\\" + Environment.UserName;
                UserId id;
                if (!_users.TryGetValue(key, out id))
                    _users[key] = id = new UserId(Environment.UserName, Environment.UserDomainName);
                return id;
            }
        }

        public DeviceInfo CurrentDevice { get { return null; } }
        public int DeviceBio { get; set; }
        public bool IsTBXPresent { get { return false; } }
        public bool IsTBXAvailable { get { return false; } }
        public bool IsPoaPossible { get { return false; } }
        public bool IsAreaSensor { get { return false; } }
        public bool ShowLicense { get { return false; } }
        public bool IsOemLicense { get { return false; } }
        public bool IsTBXEnabled { get; set; }
        public bool IsPOAEnabled { get; set; }
        public bool IsLEDEnabled { get; set; }
        public int DeviceLockChanges { get; private set; }
        public List<TBXPasswordStatus> TBXPasswordStatuses { get { return new List<TBXPasswordStatus>(); } }
        public List<Multifactor> AvailableMultiFactors { get { return new List<Multifactor>(); } }
        public List<DeviceFingerprint> DeviceFingerprints { get { return new List<DeviceFingerprint>(); } }
        public event TutorGuiEventDelegate OnTutorGuiEvent;

        public void DeleteDeviceFingerprints(List<uint> fingerIndices, bool isTpm) { }
        public uint GetSecurity(bool admin) { return Security[admin ? 0 : 1]; }
        public void DeviceLockModeChanged() { DeviceLockChanges++; }
        /// <summary>There is no licence on this machine.</summary>
        public bool GetLicense(LicenseData data) { return false; }
        public bool IsProductRegistered() { return false; }
        public uint GetLimitationNumber(string area, string name, uint minimum) { return minimum; }
    }

    public class CssApi
    {
        public bool isCssPresent { get { return false; } }
        public bool IsCSSLogon() { return false; }
        public bool IsTVTGina() { return false; }
    }

    /// <summary>Loads a native library by name; throws when it cannot be loaded.</summary>
    public class UnmanagedLibrary
    {
        public UnmanagedLibrary(string name) { System.Runtime.InteropServices.NativeLibrary.Free(System.Runtime.InteropServices.NativeLibrary.Load(name)); }
    }

    namespace Bio
    {
        public enum DeviceType : uint { DT_SWIPE = 1, DT_TOUCH, DT_AREA, DT_EDGE_SIGNATURE, DT_SCAN_SIGNATURE, DT_STATIC_SIGNATURE }
        public class FormatType
        {
            public uint mWidth;
            public uint mHeight;
        }
        public class Image
        {
            public FormatType Format = new FormatType();
            public byte[] Data = new byte[0];
            public FormatType GetImageFormat() { return Format; }
            public byte[] GetBWImageData() { return Data; }
        }
    }

    namespace Otp
    {
        public enum ModuleType { PasswordModule, TokenModule }
        public class TokenProperty
        {
            public string mPropertyName;
            public string mPropertyValue;
        }

        public class Token
        {
            public string Id { get; set; }
            public Module OtpModule { get; set; }
            public List<TokenProperty> Details { get; set; } = new List<TokenProperty>();
        }

        public class Module
        {
            public ModuleType Type { get; set; }
            /// <summary>No OTP module is installed here.</summary>
            public static bool IsSomeAvailable() { return false; }
        }
    }
}
