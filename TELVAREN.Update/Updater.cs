using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using TELVAREN.Update.Database;
using TELVAREN.Update.Helper;

namespace TELVAREN.Update
{
    public class Updater
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Updater));

        /// <summary>
        /// Raised after each downloaded file with the percentage of files done.
        /// </summary>
        public event EventHandler<int> ProgressChanged;

        /// <summary>
        /// Set from another thread to stop DownloadUpdatedFiles before its next file.
        /// </summary>
        public volatile bool CancelDownloading;

        /// <summary>
        /// Downloads the server's md5 list (remote/remotemd5name) into the local cache and tells
        /// whether any file of it is out of date. False when the list cannot be had.
        /// </summary>
        public static bool IsUpdateAvailable
        {
            get
            {
                try
                {
                    GlobalSettings settings = GlobalSettings.Instance;
                    Directory.CreateDirectory(settings.LocalCachePath);
                    using (var web = new WebClient())
                        web.DownloadFile(UpdaterUtils.Url(settings.RemotePath, settings.RemoteMd5Name), Path.Combine(settings.LocalCachePath, settings.Md5NameDownloaded));
                    return UpdaterDatabase.GetOutOfDateMd5().Count > 0;
                }
                catch (Exception e)
                {
                    log.Error("Could not check for updates", e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Downloads the out-of-date files from remotefiles into the local cache (localcachefiles),
        /// keeping their paths. True when all arrived; on cancel or error the cache is emptied.
        /// </summary>
        public bool DownloadUpdatedFiles()
        {
            string cache = GlobalSettings.Instance.LocalCacheFilesPath;
            try
            {
                ClearCache(cache);
                List<UpdaterFile> files = UpdaterDatabase.GetOutOfDateMd5();
                using (var web = new WebClient())
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        if (CancelDownloading)
                        {
                            ClearCache(cache);
                            return false;
                        }
                        string target = Path.Combine(cache, files[i].FileName.Replace('\\', '/'));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        web.DownloadFile(UpdaterUtils.Url(GlobalSettings.Instance.RemoteFilesPath, files[i].FileName), target);
                        ProgressChanged?.Invoke(this, (i + 1) * 100 / files.Count);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error("Could not download the updated files", e);
                ClearCache(cache);
                return false;
            }
        }

        /// <summary>
        /// Copies the downloaded files from the local cache into the installation folder. False
        /// when nothing was downloaded or a file cannot be copied. clearCache: empty the cache
        /// after a successful apply.
        /// </summary>
        public static bool ApplyDownloadedFiles(bool clearCache)
        {
            string cache = GlobalSettings.Instance.LocalCacheFilesPath;
            try
            {
                string[] files = Directory.Exists(cache) ? Directory.GetFiles(cache, "*", SearchOption.AllDirectories) : new string[0];
                if (files.Length == 0)
                    return false;
                string install = UpdaterUtils.InstallationPath;
                foreach (string file in files)
                {
                    string target = Path.Combine(install, UpdaterUtils.RelativePath(cache, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
                if (clearCache)
                    ClearCache(cache);
                return true;
            }
            catch (Exception e)
            {
                log.Error("Could not apply the downloaded files", e);
                return false;
            }
        }

        /// <summary>
        /// Starts the host app (exec) with the installation folder as its working folder.
        /// </summary>
        public static void StartHostApp()
        {
            try
            {
                string install = UpdaterUtils.InstallationPath;
                Process.Start(new ProcessStartInfo(Path.Combine(install, GlobalSettings.Instance.Exec)) { WorkingDirectory = install, UseShellExecute = false });
            }
            catch (Exception e)
            {
                log.Error("Could not start the host app", e);
            }
        }

        private static void ClearCache(string cache)
        {
            if (Directory.Exists(cache))
                Directory.Delete(cache, true);
        }
    }
}
