using System;

namespace EyeRIS.Driver.Installer
{
    /// <summary>
    /// The Windows version, for the choices that depend on it: touch injection exists from
    /// Windows 8 (NT 6.2) on, Windows 7 is NT 6.1. Both are false on other systems.
    /// </summary>
    public class OSInfo
    {
        private static readonly OSInfo instance = new OSInfo();

        public static OSInfo Instance
        {
            get { return instance; }
        }

        private readonly Version version = Environment.OSVersion.Platform == PlatformID.Win32NT ? Environment.OSVersion.Version : new Version(0, 0);

        public bool IsWin7
        {
            get { return version.Major == 6 && version.Minor == 1; }
        }

        public bool IsWin8AndAbove
        {
            get { return version >= new Version(6, 2); }
        }
    }
}
