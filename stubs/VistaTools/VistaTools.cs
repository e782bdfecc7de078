// Stand-in for onlyconnect.VistaTools: answers from the running operating system.
using System;

namespace onlyconnect
{
    public enum TOKEN_ELEVATION_TYPE { TokenElevationTypeDefault = 1, TokenElevationTypeFull, TokenElevationTypeLimited }

    public static class VistaTools
    {
        public static bool IsVista() { return OperatingSystem.IsWindows() && Environment.OSVersion.Version.Major >= 6; }
        public static bool IsReallyVista() { return OperatingSystem.IsWindows() && Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 0; }
        public static bool IsElevated() { return Environment.IsPrivilegedProcess; }
        /// <summary>
        /// Never gives TokenElevationTypeLimited, which a real token query returns for filtered
        /// administrator tokens.
        /// </summary>
        public static TOKEN_ELEVATION_TYPE GetElevationType()
        {
            return IsElevated() ? TOKEN_ELEVATION_TYPE.TokenElevationTypeFull : TOKEN_ELEVATION_TYPE.TokenElevationTypeDefault;
        }
    }
}
