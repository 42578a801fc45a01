using System;
using System.IO;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    public class GlobalSettings
    {
        /// <summary>
        /// The dedicated per-user folder of the calibration files and the log. CleanSystem deletes
        /// it with everything in it, so it is never empty, never a shared root, and the same for
        /// every program.
        /// </summary>
        public static string ExternalConfigBasePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TELVAREN", "EyeRIS"); }
        }
    }
}
