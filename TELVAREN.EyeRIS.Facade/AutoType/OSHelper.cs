using System;
using System.IO;

namespace TELVAREN_AutoType
{
    /// <summary>
    /// The operating systems the program tells apart.
    /// </summary>
    public enum OS
    {
        Windows,
        Linux,
        Mac,
    }

    public static class OSHelper
    {
        /// <summary>
        /// The system the program runs on. Mono reports macOS as Unix too, so a Unix system with the
        /// macOS core services folder counts as Mac.
        /// </summary>
        public static OS GetCurrentOS()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.MacOSX:
                    return OS.Mac;
                case PlatformID.Unix:
                    return Directory.Exists("/System/Library/CoreServices") ? OS.Mac : OS.Linux;
                default:
                    return OS.Windows;
            }
        }
    }
}
