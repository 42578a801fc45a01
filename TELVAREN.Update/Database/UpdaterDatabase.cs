using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TELVAREN.Update.Helper;

namespace TELVAREN.Update.Database
{
    public static class UpdaterDatabase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(UpdaterDatabase));

        /// <summary>
        /// Writes the md5 list of the installation (one UpdaterFile line per file, ignorefiles
        /// skipped) to localmd5name in the installation folder. False on error, which is logged.
        /// </summary>
        public static bool SaveMd5FromInstallation()
        {
            try
            {
                string install = UpdaterUtils.InstallationPath;
                List<UpdaterFile> files = CreateMd5List(install);
                File.WriteAllLines(Path.Combine(install, GlobalSettings.Instance.LocalMd5Name), files.Select(f => f.ToString()));
                return true;
            }
            catch (Exception e)
            {
                log.Error("Could not save the md5 list", e);
                return false;
            }
        }

        /// <summary>
        /// The files of the list downloaded from the server (md5name_downloaded in the local cache)
        /// that are missing in the installation or differ from it.
        /// </summary>
        public static List<UpdaterFile> GetOutOfDateMd5()
        {
            GlobalSettings settings = GlobalSettings.Instance;
            Dictionary<string, string> local = CreateMd5List(UpdaterUtils.InstallationPath).ToDictionary(f => f.FileName, f => f.Md5Hash);
            return File.ReadAllLines(Path.Combine(settings.LocalCachePath, settings.Md5NameDownloaded))
                .Select(UpdaterFile.Parse)
                .Where(f => f != null && !IsIgnored(f.FileName.Replace('\\', '/')))
                .Where(f => !local.TryGetValue(f.FileName.Replace('\\', '/'), out string hash) || !hash.Equals(f.Md5Hash, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static List<UpdaterFile> CreateMd5List(string folder)
        {
            var files = new List<UpdaterFile>();
            using (MD5 md5 = MD5.Create())
            {
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    string name = UpdaterUtils.RelativePath(folder, file);
                    if (IsIgnored(name))
                        continue;
                    using (FileStream stream = File.OpenRead(file))
                    {
                        string hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                        files.Add(new UpdaterFile(name, hash, File.GetLastWriteTime(file)));
                    }
                }
            }
            return files;
        }

        // An ignorefiles entry names a file or a folder of the installation.
        private static bool IsIgnored(string name)
        {
            return (GlobalSettings.Instance.IgnoreFiles ?? new string[0]).Any(i => name == i || name.StartsWith(i.TrimEnd('/') + "/"));
        }
    }
}
