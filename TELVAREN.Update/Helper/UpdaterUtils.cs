using System;
using System.IO;

namespace TELVAREN.Update.Helper
{
    public static class UpdaterUtils
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(UpdaterUtils));
        // Name of the file in the local cache that holds the installation folder.
        private const string InstallPathFile = "installpath";

        /// <summary>
        /// Turns a configured folder into a full path: environment variables (%NAME%) are expanded
        /// and a relative path is taken from the current folder. Runs while config_up is read, so
        /// it never throws; null stays null.
        /// </summary>
        public static string ParseFolder(string folder)
        {
            if (folder == null)
                return null;
            try
            {
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder));
            }
            catch (Exception)
            {
                return folder;
            }
        }

        /// <summary>
        /// Records the current folder (the installation, where the host app runs) in the local
        /// cache, so the updater finds the installation wherever it is started.
        /// </summary>
        public static void CacheInstallationPath()
        {
            try
            {
                Directory.CreateDirectory(GlobalSettings.Instance.LocalCachePath);
                File.WriteAllText(Path.Combine(GlobalSettings.Instance.LocalCachePath, InstallPathFile), Directory.GetCurrentDirectory());
            }
            catch (Exception e)
            {
                log.Error("Could not cache the installation path", e);
            }
        }

        /// <summary>
        /// The installation folder cached by CacheInstallationPath, else the current folder.
        /// </summary>
        internal static string InstallationPath
        {
            get
            {
                string cache = GlobalSettings.Instance.LocalCachePath;
                string file = cache == null ? null : Path.Combine(cache, InstallPathFile);
                return file != null && File.Exists(file) ? File.ReadAllText(file).Trim() : Directory.GetCurrentDirectory();
            }
        }

        /// <summary>
        /// The path of a file below a folder, with '/' between its parts.
        /// </summary>
        internal static string RelativePath(string folder, string file)
        {
            return file.Substring(folder.TrimEnd('/', '\\').Length + 1).Replace('\\', '/');
        }

        /// <summary>
        /// The address of a file below a remote folder.
        /// </summary>
        internal static string Url(string remote, string file)
        {
            return remote.TrimEnd('/') + "/" + file.Replace('\\', '/');
        }
    }
}
