using System;
using System.IO;

namespace TELVAREN_AutoType
{
    /// <summary>
    /// The operating systems the program tells apart. The files use several spellings for each:
    /// they are one value, so every Linux branch (Linux, Lin, HAIKU), every Mac branch (Mac, MACOS)
    /// and every Windows branch (Windows, WINOS, Win7, OSWin) is taken on that system.
    /// </summary>
    public enum OS
    {
        Windows,
        Linux,
        Mac,
        WINOS = Windows,
        Win7 = Windows,
        OSWin = Windows,
        Lin = Linux,
        HAIKU = Linux,
        MACOS = Mac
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
