// Stand-in for the biometric engine's managed wrapper (QlClr). The real engine talks to a
// fingerprint device and a system service; this one is a plain device that always reads one of
// the user's enrolled fingers (and a swipe for the tutorial), keeps its users and the fingers
// deleted from the device in a file under the local application data, writes settings to the
// registry where the program reads them, and finds updates in a local folder. The licence is
// never valid here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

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
        public ApplicationRecord() { }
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
        private GuiEventDelegate _onGuiEvent;
        private UserReadyDelegate _onUserVerified;
        private Timer _reader;
        /// <summary>The user's fingers deleted from the device.</summary>
        internal HashSet<uint> DeletedFromDevice = new HashSet<uint>();
        public UserId(string userName, string domainName) { UserName = userName; DomainName = domainName; }
        public string UserName { get; private set; }
        public string DomainName { get; private set; }
        public bool IsEnrolled { get { return Data != null; } }
        /// <summary>True when one of the user's fingers is stored on the device.</summary>
        public bool HasTemplateOnDevice
        {
            get { return BioFrame.GetBioFrame().DeviceFingerprints.Any(f => f.UserName == UserName && f.Domain == DomainName); }
        }
        public bool IsMultifactorUsed { get { return Data != null && !string.IsNullOrEmpty(Data.MultiFactor); } }
        public bool HasBackupPassword { get { return Data != null && Data.HasBackupPassword; } }
        public List<string> NotifiedUpdatesId { get; set; } = new List<string>();
        public List<string> DownloadedUpdatesId { get; set; } = new List<string>();
        public bool? LastAutoUpdateCheck { get; private set; }
        public event GuiEventDelegate OnGuiEvent { add { _onGuiEvent += value; } remove { _onGuiEvent -= value; } }

        /// <summary>Awaiting a verification starts the reader: a few seconds later it reads one of the user's fingers.</summary>
        public event UserReadyDelegate OnUserVerified
        {
            add
            {
                _onUserVerified += value;
                if (_reader != null) _reader.Dispose();
                _reader = new Timer(ReadFinger, null, 4000, Timeout.Infinite);
            }
            remove { _onUserVerified -= value; }
        }

        private void ReadFinger(object state)
        {
            UserReadyDelegate verified = _onUserVerified;
            if (verified == null) return;
            Event begin = new Event("bioframe/process/begin");
            begin.Attributes["process"] = "verify";
            if (_onGuiEvent != null) _onGuiEvent(begin);
            if (Data != null && Data.EnrolledFingers.Count > 0) verified(Data, null);
            else verified(null, new InvalidOperationException("No enrolled finger of " + UserName + " was read."));
        }

        public void AutoUpdateCheckDone(bool success) { LastAutoUpdateCheck = success; }

        /// <summary>Returns the user's data, enrolling the user first.</summary>
        public User Verify()
        {
            if (Data == null) Data = new User(this);
            return Data;
        }

        /// <summary>Accepts the user's backup password, or the Windows password when the OS accepts it.</summary>
        public User Verify(string password)
        {
            if (Data == null || !(Data.HasBackupPassword && Data.BackupPassword == password || IsWindowsPassword(password)))
                throw new UnauthorizedAccessException("The password does not match.");
            return Data;
        }

        private bool IsWindowsPassword(string password)
        {
            IntPtr token;
            if (!OperatingSystem.IsWindows() || !LogonUser(UserName, DomainName, password, 2, 0, out token)) return false;
            CloseHandle(token);
            return true;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LogonUserW")]
        private static extern bool LogonUser(string user, string domain, string pwd, int type, int provider, out IntPtr token);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>Restores the user's whole record that User.ExportUser wrote; a wrong password is refused.</summary>
        public User ImportUser(byte[] data, string password)
        {
            StoredUser record;
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = User.ExportKey(password, data.Take(16).ToArray());
                    record = JsonSerializer.Deserialize<StoredUser>(aes.DecryptCbc(data.Skip(32).ToArray(), data.Skip(16).Take(16).ToArray()), StoredUser.Json);
                }
            }
            catch (Exception e) when (e is CryptographicException || e is JsonException || e is ArgumentException) { record = null; }
            if (record == null || !record.Enrolled || record.DomainName != DomainName || record.UserName != UserName)
                throw new UnauthorizedAccessException("The password does not match, or the file holds another user's data.");
            record.RestoreTo(this);
            return Data;
        }

        /// <summary>Deletes the user's enrolment: the user's data is dropped.</summary>
        public void DeleteUser() { Data = null; }
    }

    public class User : IDisposable
    {
        private string _backupPassword = "", _windowsPassword = "", _protectedWindowsPassword, _protectedFor = "";
        public User(UserId id) { UserIdentity = id; EnrolledFingers = new FingerList(id); }
        public UserId UserIdentity { get; private set; }
        /// <summary>Unset reads as the empty string, as the engine hands it.</summary>
        public string BackupPassword { get { return _backupPassword; } set { _backupPassword = value ?? ""; } }
        public string WindowsPassword { get { return _windowsPassword; } set { _windowsPassword = value ?? ""; } }
        public FingerList EnrolledFingers { get; }
        public List<ApplicationRecord[]> Applications { get; set; } = new List<ApplicationRecord[]>();
        public string MultiFactor { get; internal set; } = "";
        /// <summary>While an extra factor is set without the backup password, the stored one is not offered.</summary>
        public bool HasBackupPassword { get { return !string.IsNullOrEmpty(BackupPassword) && (UseBackupPassword || MultiFactor.Length == 0); } }
        public bool IsAddFingerInProgress { get; set; }
        internal string Csp = "", Pin = "";
        internal bool UseBackupPassword = true;

        /// <summary>The Windows password encrypted for the current Windows user (null where there is none), made again only when it changes.</summary>
        internal string ProtectedWindowsPassword
        {
            get
            {
                if (_protectedFor != _windowsPassword)
                {
                    _protectedWindowsPassword = _windowsPassword.Length == 0 || !OperatingSystem.IsWindows() ? null :
                        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(_windowsPassword), null, DataProtectionScope.CurrentUser));
                    _protectedFor = _windowsPassword;
                }
                return _protectedWindowsPassword;
            }
            set
            {
                string plain = "";
                try
                {
                    if (!string.IsNullOrEmpty(value) && OperatingSystem.IsWindows())
                        plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
                }
                catch (Exception e) when (e is CryptographicException || e is FormatException) { }
                _protectedWindowsPassword = value;
                _windowsPassword = _protectedFor = plain;
            }
        }

        public void SetMultifactor(string id, bool useBackupPassword, string cspName, string pin)
        {
            MultiFactor = id ?? "";
            UseBackupPassword = useBackupPassword;
            Csp = cspName ?? "";
            Pin = pin ?? "";
        }

        public void GetCspData(ref string cspName, ref string pin, ref byte[] hash, ref byte[] salt)
        {
            cspName = Csp;
            pin = Pin;
            salt = salt ?? RandomNumberGenerator.GetBytes(16);
            hash = SHA256.HashData(salt.Concat(Encoding.UTF8.GetBytes(Pin)).ToArray());
        }

        internal static byte[] ExportKey(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 10000, HashAlgorithmName.SHA256, 32);
        }

        /// <summary>The user's whole stored record, encrypted with a key derived from the password.</summary>
        public byte[] ExportUser(string password)
        {
            byte[] record = JsonSerializer.SerializeToUtf8Bytes(StoredUser.Of(UserIdentity), StoredUser.Json);
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            using (Aes aes = Aes.Create())
            {
                aes.Key = ExportKey(password, salt);
                byte[] cipher = aes.EncryptCbc(record, aes.IV);
                return salt.Concat(aes.IV).Concat(cipher).ToArray();
            }
        }

        public void Dispose() { }
    }

    /// <summary>The user's enrolled fingers: a finger enrolled, first or again, is stored on the device.</summary>
    public class FingerList : Collection<uint>
    {
        private readonly UserId _owner;
        internal FingerList(UserId owner) { _owner = owner; }

        protected override void InsertItem(int index, uint finger)
        {
            base.InsertItem(index, finger);
            _owner.DeletedFromDevice.Remove(finger);
        }
    }

    /// <summary>What the engine keeps of a user: one a user in the users' file, the user's own in an export.</summary>
    internal class StoredUser
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        public string UserName { get; set; }
        public string DomainName { get; set; }
        public List<string> NotifiedUpdatesId { get; set; }
        public List<string> DownloadedUpdatesId { get; set; }
        public List<uint> DeletedFromDevice { get; set; }
        public bool Enrolled { get; set; }
        public string BackupPassword { get; set; }
        public bool UseBackupPassword { get; set; } = true;
        /// <summary>Encrypted for the current Windows user, never plain.</summary>
        public string WindowsPassword { get; set; }
        public List<uint> EnrolledFingers { get; set; }
        public List<ApplicationRecord[]> Applications { get; set; }
        public string MultiFactor { get; set; }
        public string Csp { get; set; }
        public string Pin { get; set; }

        public static StoredUser Of(UserId id)
        {
            return new StoredUser
            {
                UserName = id.UserName, DomainName = id.DomainName, NotifiedUpdatesId = id.NotifiedUpdatesId,
                DownloadedUpdatesId = id.DownloadedUpdatesId, DeletedFromDevice = id.DeletedFromDevice.OrderBy(f => f).ToList(), Enrolled = id.Data != null,
                BackupPassword = id.Data?.BackupPassword, UseBackupPassword = id.Data == null || id.Data.UseBackupPassword, WindowsPassword = id.Data?.ProtectedWindowsPassword,
                EnrolledFingers = id.Data?.EnrolledFingers.ToList(), Applications = id.Data?.Applications, MultiFactor = id.Data?.MultiFactor, Csp = id.Data?.Csp, Pin = id.Data?.Pin
            };
        }

        /// <summary>Gives the user all that the record holds; a record of a user not enrolled drops the user's data.</summary>
        public void RestoreTo(UserId id)
        {
            id.NotifiedUpdatesId = NotifiedUpdatesId ?? new List<string>();
            id.DownloadedUpdatesId = DownloadedUpdatesId ?? new List<string>();
            if (Enrolled) RestoreUser(id.Data ?? (id.Data = new User(id)));
            else id.Data = null;
            // After the fingers: the record's fingers deleted from the device stay deleted.
            id.DeletedFromDevice = new HashSet<uint>(DeletedFromDevice ?? new List<uint>());
        }

        private void RestoreUser(User user)
        {
            user.BackupPassword = BackupPassword;
            user.UseBackupPassword = UseBackupPassword;
            user.ProtectedWindowsPassword = WindowsPassword;
            user.EnrolledFingers.Clear();
            foreach (uint finger in EnrolledFingers ?? new List<uint>()) user.EnrolledFingers.Add(finger);
            user.Applications = Applications ?? new List<ApplicationRecord[]>();
            user.MultiFactor = MultiFactor ?? "";
            user.Csp = Csp ?? "";
            user.Pin = Pin ?? "";
        }
    }

    /// <summary>Writes values under HKEY_LOCAL_MACHINE\Software\(location), where the program reads its settings.</summary>
    public class Settings
    {
        private const string PolicyKey = @"Software\policies\BRALAZO\fingerprint";
        private string _location = "";
        /// <summary>The engine's service obtains the rights here; this stand-in writes with the process's own.</summary>
        public void Elevate() { }
        public void SetLocation(string location) { _location = location; }
        private RegistryKey Key() { return Registry.LocalMachine.CreateSubKey(@"Software\" + _location); }
        public void SetString(string name, string value) { using (RegistryKey key = Key()) key.SetValue(name, value); }
        public void SetNumber(string name, int value) { using (RegistryKey key = Key()) key.SetValue(name, value, RegistryValueKind.DWord); }
        public void DeleteValue(string name) { using (RegistryKey key = Key()) key.DeleteValue(name, false); }
        public void SetSecurity(uint admin, uint user) { BioFrame.GetBioFrame().Security = new[] { admin, user }; }

        /// <summary>The policy (name + "Admin" or "User") from the policy keys, then the settings; 1 when none is set.</summary>
        public int GetUserPolicy(string name, bool admin)
        {
            name += admin ? "Admin" : "User";
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                using (RegistryKey key = root.OpenSubKey(PolicyKey))
                    if (key != null && key.GetValue(name) is int value) return value;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Protector Suite QL\1.0\settings"))
                return key != null && key.GetValue(name) is int value ? value : 1;
        }
    }

    public class Updater
    {
        public class UpdateInfo
        {
            public string Id { get; set; }
            public string Location { get; set; }
        }

        /// <summary>The local update source: QLCLR_UPDATE_SOURCE, else the folder QlClr\Updates under the local application data.</summary>
        public static string Source
        {
            get
            {
                return Environment.GetEnvironmentVariable("QLCLR_UPDATE_SOURCE") ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QlClr", "Updates");
            }
        }

        /// <summary>Each file of the update source is one update: its name the id, its path the location.</summary>
        public UpdateInfo[] Check()
        {
            if (!Directory.Exists(Source)) return new UpdateInfo[0];
            return Directory.GetFiles(Source).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new UpdateInfo { Id = Path.GetFileName(f), Location = f }).ToArray();
        }
    }

    public class BioFrame
    {
        private static BioFrame _frame;
        private readonly Dictionary<string, UserId> _users = new Dictionary<string, UserId>();
        private string _saved;
        private TutorGuiEventDelegate _onTutorGuiEvent;
        private Timer _tutor;
        internal uint[] Security = { 0, 0 };

        /// <summary>The users' file: what the engine keeps of its users between starts.</summary>
        public static string UsersFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QlClr", "users.json"); }
        }

        private BioFrame()
        {
            if (File.Exists(UsersFile))
                foreach (StoredUser stored in JsonSerializer.Deserialize<List<StoredUser>>(File.ReadAllText(UsersFile), StoredUser.Json))
                {
                    UserId id = new UserId(stored.UserName, stored.DomainName);
                    stored.RestoreTo(id);
                    _users[UserKey(stored.DomainName, stored.UserName)] = id;
                }
            _saved = Users();
            AppDomain.CurrentDomain.ProcessExit += delegate { Save(); };
        }

        private string Users() { return JsonSerializer.Serialize(_users.Values.Select(StoredUser.Of).ToList(), StoredUser.Json); }

        /// <summary>Writes the users to UsersFile when this process changed them, so that it keeps what another process saved meanwhile.</summary>
        public void Save()
        {
            string users = Users();
            if (users == _saved) return;
            Directory.CreateDirectory(Path.GetDirectoryName(UsersFile));
            File.WriteAllText(UsersFile, users);
            _saved = users;
        }

        public static BioFrame GetBioFrame()
        {
            return _frame ?? (_frame = new BioFrame());
        }

        /// <summary>The operating-system user that runs this process.</summary>
        public UserId CurrentUser
        {
            get
            {
                string key = UserKey(Environment.UserDomainName, Environment.UserName);
                UserId id;
                if (!_users.TryGetValue(key, out id))
                    _users[key] = id = new UserId(Environment.UserName, Environment.UserDomainName);
                return id;
            }
        }

        /// <summary>A plain swipe device, always present.</summary>
        public DeviceInfo CurrentDevice { get; } = new DeviceInfo { Version = 0x04020000, Type = (uint)Bio.DeviceType.DT_SWIPE };
        public int DeviceBio { get; set; }
        public bool IsTBXPresent { get { return true; } }
        public bool IsTBXAvailable { get { return true; } }
        public bool IsPoaPossible { get { return false; } }
        public bool IsAreaSensor { get { return false; } }
        public bool ShowLicense { get { return false; } }
        public bool IsOemLicense { get { return false; } }
        public bool IsTBXEnabled { get; set; }
        public bool IsPOAEnabled { get; set; }
        public bool IsLEDEnabled { get; set; }
        public int DeviceLockChanges { get; private set; }
        public List<TBXPasswordStatus> TBXPasswordStatuses { get { return new List<TBXPasswordStatus>(); } }

        public List<Multifactor> AvailableMultiFactors
        {
            get
            {
                return new List<Multifactor>
                {
                    new Multifactor { Id = "CID_PassportSecurity::ScModulePin", Name = "Smart card with PIN", Description = "A finger and a smart card with its PIN.", BackupAllowed = true },
                    new Multifactor { Id = "CID_PassportSecurity::ScModuleNoPin", Name = "Smart card", Description = "A finger and a smart card.", BackupAllowed = true }
                };
            }
        }

        /// <summary>The enrolled fingers of the users, less those deleted from the device.</summary>
        public List<DeviceFingerprint> DeviceFingerprints
        {
            get
            {
                return _users.Values.Where(id => id.Data != null).SelectMany(id => id.Data.EnrolledFingers.Select(f => new DeviceFingerprint
                {
                    FingerIndex = f, UserName = id.UserName, Domain = id.DomainName, App = true, PowerOn = IsPOAEnabled
                }).Where(f => !id.DeletedFromDevice.Contains(f.FingerIndex))).ToList();
            }
        }

        /// <summary>While the tutorial listens, the device reads a swipe a few seconds after it subscribes and again after each read.</summary>
        public event TutorGuiEventDelegate OnTutorGuiEvent
        {
            add
            {
                _onTutorGuiEvent += value;
                if (_tutor != null) _tutor.Dispose();
                _tutor = new Timer(ReadTutorSwipe, null, 4000, 4000);
            }
            remove
            {
                _onTutorGuiEvent -= value;
                if (_onTutorGuiEvent == null && _tutor != null) { _tutor.Dispose(); _tutor = null; }
            }
        }

        private void ReadTutorSwipe(object state)
        {
            foreach (string type in new[] { "bioframe/process/begin", "bioframe/feedback/process/success", "bioframe/process/end" })
            {
                TutorGuiEventDelegate tutor = _onTutorGuiEvent;
                if (tutor == null) return;
                Event e = new Event(type);
                e.Attributes["process"] = "tutorpane";
                tutor(e, null);
            }
        }

        /// <summary>Removes the fingerprints at the given positions of DeviceFingerprints.</summary>
        public void DeleteDeviceFingerprints(List<uint> fingerIndices, bool isTpm)
        {
            List<DeviceFingerprint> stored = DeviceFingerprints;
            foreach (uint index in fingerIndices)
                _users[UserKey(stored[(int)index].Domain, stored[(int)index].UserName)].DeletedFromDevice.Add(stored[(int)index].FingerIndex);
        }

        private static string UserKey(string domain, string user) { return domain + "\\" + user; }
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
