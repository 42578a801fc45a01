using System;
using System.IO;
using System.Net;
using log4net;
using TELVAREN.Tools;

namespace LicenseControl_Logic
{
    /// <summary>
    /// Registers this installation of a product with the licence server, with no UI. The server's
    /// address is the setting LicenseServer.txt beside this library (one line).
    /// </summary>
    public static class SilentRegistration
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SilentRegistration));

        /// <summary>
        /// True unless the server reports this installation blocked, which ends the program: a
        /// missing, unreachable or refusing server does not let the caller skip the licence check.
        /// </summary>
        public static bool RegisterAndCheckBlocked(string product, WebProxy proxy = null)
        {
            string answer = Ask("register", product, null, proxy);
            log.Info("Registration of " + product + ": " + (answer ?? "no answer from the licence server"));
            if (answer?.Trim() == "blocked")
            {
                log.Error(product + " is blocked on this installation");
                Environment.Exit(1);
            }
            return true;
        }

        /// <summary>
        /// Posts a request about product (and a licence key) to the licence server: its answer, or
        /// null when there is none.
        /// </summary>
        internal static string Ask(string request, string product, string key, WebProxy proxy)
        {
            string server = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(SilentRegistration).Assembly.Location), "LicenseServer.txt")).Trim();
            string form = "product=" + Uri.EscapeDataString(product) + "&machine=" + Uri.EscapeDataString(Environment.MachineName) + "&os=" + CurrentOS();
            if (key != null)
                form += "&key=" + Uri.EscapeDataString(key);
            return WebHelper.getHTML(server + request, form, proxy);
        }

        private static OS CurrentOS()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT: return OS.Windows;
                case PlatformID.Unix: return OS.Linux;
                case PlatformID.MacOSX: return OS.OSX;
                default: return OS.Unknown;
            }
        }
    }
}
