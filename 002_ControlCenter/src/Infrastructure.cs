/*
 * The Control Center's own helpers that the pages call: native calls into Windows (each answers
 * harmlessly where Windows is absent), the skin folder, focus and wait helpers, setting names and
 * the help settings.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace QlTools { }
namespace AddNextPageLib { }
namespace ControlCenter.Resources.Components { }
namespace ControlCenter.Infrastructure.StaticData { }
namespace ControlCenter.CommonControls { }

namespace ControlCenter.Infrastructure.Tools
{
    public static class Win7Tools
    {
        /// <summary>True on Windows 7 and later, where the Windows Biometric Framework drives the sensor.</summary>
        public static bool IsWinBio()
        {
            // A version passes from 6.1 on. For example, 6.0 gives false, while 6.1 and 10.0 give
            // true.
            Version v = Environment.OSVersion.Version;
            return OperatingSystem.IsWindows() && (v.Major > 6 || v.Major == 6 && v.Minor >= 1);
        }
    }
}

namespace ControlCenter
{
    /// <summary>
    /// Each public method checks OperatingSystem.IsWindows before any native call. Off Windows it
    /// returns a neutral value or leaves its out and ref values as they were.
    /// </summary>
    public static class UnmanagedUtils
    {
        /// <summary>
        /// The flags that callers pass to DoExitWin.
        /// </summary>
        public enum ExitWindows { EWX_LOGOFF = 0, EWX_SHUTDOWN = 1, EWX_REBOOT = 2 }

        /// <summary>
        /// Laid out field by field in order, with szCSDVersion as a fixed 128-character buffer.
        /// GetVersion stores Marshal.SizeOf of this layout in dwOSVersionInfoSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
            public short wServicePackMajor, wServicePackMinor, wSuiteMask;
            public byte wProductType, wReserved;
        }

        /// <summary>
        /// SetLastError lets LogonUser read the native error right after the call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LogonUserW")]
        private static extern bool NativeLogonUser(string user, string domain, string pwd, int type, int provider, out IntPtr token);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX info);
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr name, out int status);
        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);
        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        private static extern bool TranslateName(string name, int from, int to, StringBuilder result, ref int size);
        [DllImport("user32.dll")]
        private static extern bool ExitWindowsEx(int flags, int reason);

        /// <summary>
        /// The error from the last LogonUser call, returned by GetLastError. No other method here
        /// changes it.
        /// </summary>
        private static int _lastError;

        /// <summary>Nothing to set up beyond the runtime itself.</summary>
        public static void InfraInitialize() { }

        /// <summary>The UI language of the user, as a culture id.</summary>
        public static int InfraGetLangId()
        {
            // The invariant culture has no language, so a fixed id stands in for it. Any other UI
            // culture's LCID is returned as it is.
            return CultureInfo.CurrentUICulture.LCID == CultureInfo.InvariantCulture.LCID ? 0x0409 : CultureInfo.CurrentUICulture.LCID;
        }

        public static int GetLastError() { return _lastError; }

        public static bool LogonUser(string user, string domain, string pwd, int type, int provider, out IntPtr token)
        {
            // Set first, so the token is zero on the path off Windows.
            token = IntPtr.Zero;
            // Off Windows the logon fails with a fixed error code, without calling the system.
            if (!OperatingSystem.IsWindows()) { _lastError = 1326; return false; }
            bool ok = NativeLogonUser(user, domain, pwd, type, provider, out token);
            // Read straight after the call, before another call on this thread can replace the
            // last error.
            _lastError = Marshal.GetLastWin32Error();
            return ok;
        }

        /// <summary>
        /// fullName keeps its old value when the lookup fails or when not on Windows. The buffer
        /// has a capacity of 256, and size passes that capacity in.
        /// </summary>
        public static void AccountGetFullName(string domain, string user, ref string fullName)
        {
            if (!OperatingSystem.IsWindows()) return;
            StringBuilder sb = new StringBuilder(256);
            int size = sb.Capacity;
            // NameSamCompatible (2) to NameDisplay (3)
            if (TranslateName(domain + "\\" + user, 2, 3, sb, ref size)) fullName = sb.ToString();
        }

        /// <summary>The domain the machine is joined to, or an empty string.</summary>
        public static string GetJoinedDomain()
        {
            if (!OperatingSystem.IsWindows()) return "";
            IntPtr name;
            int status;
            // A nonzero return means the call failed, and an empty string is returned.
            if (NetGetJoinInformation(null, out name, out status) != 0) return "";
            // The name is kept only when the join status is 3. For any other status it is dropped,
            // and the buffer is freed in either case.
            string result = status == 3 ? Marshal.PtrToStringUni(name) : "";
            NetApiBufferFree(name);
            return result;
        }

        public static OSVERSIONINFOEX GetVersion()
        {
            OSVERSIONINFOEX info = new OSVERSIONINFOEX();
            // The size field is filled in before the call. Off Windows the struct comes back with
            // only this field set.
            info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            if (OperatingSystem.IsWindows()) GetVersionEx(ref info);
            return info;
        }

        public static void DoExitWin(int flags)
        {
            // Passes a reason of 0 with the given ExitWindows flags.
            if (OperatingSystem.IsWindows()) ExitWindowsEx(flags, 0);
        }
    }

    public static class Skin
    {
        /// <summary>The skin folder beside the program.</summary>
        public static string GetSkinPath()
        {
            // Uses BaseDirectory rather than the current directory, so the path is the same
            // wherever the program is started from.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Skin");
        }

        /// <summary>Merges the skin's resources (Skin/skin.xaml) into the application.</summary>
        public static void LoadDefault()
        {
            string file = Path.Combine(GetSkinPath(), "skin.xaml");
            // Without a running application or a skin.xaml, nothing is merged and the built-in
            // look stays.
            if (Application.Current == null || !File.Exists(file)) return;
            // Resources defined directly in Application.Resources are found before those in merged
            // dictionaries.
            using (FileStream stream = File.OpenRead(file))
                Application.Current.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(stream));
        }
    }

    public static class FocusHelper
    {
        /// <summary>Focuses the element once it can take focus.</summary>
        public static void Focus(UIElement element)
        {
            if (element == null) return;
            // Deferred at Input priority, which runs after the loaded and render work queued at
            // higher priority, so an element that was just shown can take focus.
            element.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // Sets both logical focus and keyboard focus.
                element.Focus();
                Keyboard.Focus(element);
            }));
        }
    }

    /// <summary>A small window shown while work runs in the background.</summary>
    public class WaitWindow : Window
    {
        public WaitWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            // Centres on the owner when there is one. WaitFor sets the owner only when the main
            // window is visible.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Content = new TextBlock { Text = InfraTools.GetString("PleaseWait"), Margin = new Thickness(24) };
        }

        /// <summary>Runs work on a worker thread, shows the window until it ends, then calls completed.</summary>
        public void Wait(DoWorkEventHandler work, RunWorkerCompletedEventHandler completed, object argument)
        {
            // The work starts before ShowDialog. ShowDialog blocks the caller but keeps the
            // dispatcher running, so RunWorkerCompleted, raised on the caller's thread, can close
            // the window even if the work ends at once.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += work;
            worker.RunWorkerCompleted += (s, e) =>
            {
                Close();
                if (completed != null) completed(s, e);
            };
            worker.RunWorkerAsync(argument);
            ShowDialog();
        }

        /// <summary>Waits for the work and rethrows its error.</summary>
        public static void WaitFor(DoWorkEventHandler work, object argument)
        {
            // The completed handler captures the work's error, which is thrown on the calling
            // thread after the window has closed. For example, an IOException in the work comes
            // out of WaitFor.
            Exception error = null;
            WaitWindow window = new WaitWindow();
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
                window.Owner = Application.Current.MainWindow;
            window.Wait(work, (s, e) => error = e.Error, argument);
            if (error != null) throw error;
        }
    }

    public static class HelpProvider
    {
        /// <summary>
        /// App sets HelpNamespace at startup to the localized help file that
        /// InfraTools.GetAvailableLocale picks.
        /// </summary>
        public static string HelpNamespace { get; set; }
        public static bool ShowHelp { get; set; }
        public static string NotFoundTopic { get; set; }
    }

    /// <summary>
    /// Registry key paths, setting value names and the defaults used when a value is absent.
    /// </summary>
    public static class Constants
    {
        public const string LOGON_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        public const string GINA_VALUE = "GinaDLL";
        public const string BASE_GINA = "BaseGinaDLL";
        public const string OUR_LOGON = "psqlgina.dll";
        public const string ALLOW_MSESSION = "AllowMultipleTSSessions";
        public const string TYPE = "LogonType";
        public const string PSLOGON = "PSLogon";
        public const string APPNAME = "AppName";
        public const string MUI_KEY = @"SOFTWARE\Protector Suite QL\1.0\MUI";
        public const string AllowPasswordLogon = "AllowPasswordLogon";
        public const string PowerOnSecuritySSO = "PowerOnSecuritySSO";
        public const string AntispoofingLevel = "AntispoofingLevel";
        public const string LockoutCount = "LockoutCount";
        public const int LockoutCountDefault = 5;
        public const string LockoutTime = "LockoutTime";
        public const int LockoutTimeDefault = 30000;
        public const string ScrollSpeed = "ScrollSpeed";
        public const int ScrollSpeedDefault = 5;
        public const string ScrollAccel = "ScrollAccel";
        public const int ScrollAccelDefault = 5;
        public const string ScrollHotkey = "ScrollHotkey";
        public const int ScrollHotkeyDefault = 0;
        public const string UpdateCheckAuto = "UpdateCheckAuto";
        public const int UpdateCheckAutoDefault = 1;
        public const string DeviceLock = "DeviceLock";
        public const int DeviceLockDefault = 0;
        public const string DoNotReportUpdate = "DoNotReportUpdate";
        public const int DoNotReportUpdateDefault = 0;
        public const string DoNotReportUpdateUser = "DoNotReportUpdateUser";
        public const int DoNotReportUpdateUserDefault = 0;
        public const string UpgradeWebPage = "UpgradeWebPage";
        public const string UpgradeWebPageDefault = "http://www.bralazo.com/upgrade";
        public const string SoundNone = "(None)";
        public const string SoundSystem = "(System)";
        // SettingsStorage queues these under "_" + name and its Save() handles them by that name.
        public const string IsLedEnabled = "LED";
        public const string IsPoaEnabled = "POA";
        public const string SuccessSound = "sndSuccess";
        public const string FailureSound = "sndFailure";
        public const string AdminSecurity = "AdminSecurity";
        public const string UserSecurity = "UserSecurity";

        /// <summary>
        /// Policy value names, with their defaults in Defaults below.
        /// </summary>
        public static class Policies
        {
            public const string PbDisableGoogle = "PbDisableGoogle";
            public const string PbGoogleDefaultIconHash = "PbGoogleDefaultIconHash";
        }

        public static class Defaults
        {
            public const int PbDisableGoogle = 0;
            public const int PbGoogleDefaultIconHash = 0;
        }
    }
}
