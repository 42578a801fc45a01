/*
 * Lazily loads the updater's settings from a JSON file named config_up in the working directory,
 * and falls back to an empty instance when that file is missing or unreadable. The first Instance
 * access also configures log4net from the application config. DataContract names bind the
 * properties to JSON keys. Both cache path setters pass values through UpdaterUtils.ParseFolder,
 * whether they come from the file or from code. TestSave writes the shared instance to a separate
 * file.
 */
using System;
using TELVAREN.Update.Helper;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using TELVAREN.Update.Database;

namespace TELVAREN.Update
{
    [DataContract()]
    class GlobalSettings
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(GlobalSettings));
        private static GlobalSettings _Instance;
        public static GlobalSettings Instance
        {
            get
            {
                if (_Instance == null)
                {
                    // Logging is configured before LoadJson runs so that its Debug messages about
                    // a failed load are emitted.
                    log4net.Config.XmlConfigurator.Configure();
                    // A null result (missing file, parse error or wrong type) gives a default
                    // instance whose properties are all null.
                    GlobalSettings inst = GlobalSettings.LoadJson("config_up");
                    if (inst != null)
                        _Instance = inst;
                    else
                        _Instance = new GlobalSettings();
                }
                return _Instance;
            }
        }

        private string _LocalCachePath;
        private string _LocalCacheFilesPath;

        /// <summary>
        /// Private, so instances come only from Instance or deserialization;
        /// DataContractJsonSerializer does not run this constructor.
        /// </summary>
        private GlobalSettings()
        {
        }

        /// <summary>
        /// Each Name value is the JSON key, so renaming a C# property keeps the file format, but
        /// changing a Name breaks existing config files.
        /// </summary>
        [DataMember(Name = "exec")]
        public string Exec { get; set; }
        [DataMember(Name = "remote")]
        public string RemotePath { get; set; }
        [DataMember(Name = "remotefiles")]
        public string RemoteFilesPath { get; set; }
        [DataMember(Name = "appname")]
        public string ApplicationName { get; set; }
        [DataMember(Name = "installfile")]
        public string InstallFileName { get; set; }

        [DataMember(Name = "localmd5name")]
        public string LocalMd5Name { get; set; }
        [DataMember(Name = "remotemd5name")]
        public string RemoteMd5Name { get; set; }
        [DataMember(Name = "md5name_downloaded")]
        public string Md5NameDownloaded { get; set; }

        [DataMember(Name = "ignorefiles")]
        public string[] IgnoreFiles { get; set; }

        [DataMember(Name = "localcache")]
        public string LocalCachePath
        {
            get
            {
                return _LocalCachePath;
            }
            set
            {
                // Normalized on every set, including during deserialization, so the stored value
                // may differ from the JSON text.
                _LocalCachePath = UpdaterUtils.ParseFolder(value);
            }
        }

        [DataMember(Name = "localcachefiles")]
        public string LocalCacheFilesPath
        {
            get
            {
                return _LocalCacheFilesPath;
            }
            set
            {
                // Same normalization as LocalCachePath.
                _LocalCacheFilesPath = UpdaterUtils.ParseFolder(value);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the file is absent, unreadable or not valid JSON
        /// for this contract; the error goes only to the Debug log.
        /// </summary>
        public static GlobalSettings LoadJson(string filename)
        {
            Object obj = null;
            if (File.Exists(filename))
            {
                try
                {
                    using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GlobalSettings));
                        obj = serializer.ReadObject(fs);
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Problems in loading the config file for the Updater:");
                    log.Debug(e.Message);
                    log.Debug(e.StackTrace);
                }
            }
            return obj as GlobalSettings;
        }

        public static void TestSave()
        {
            // These assignments change the shared singleton, so later Instance readers see the
            // test values.
            GlobalSettings set = GlobalSettings.Instance;
            set.RemotePath = "http://updates.example/updater-test";
            set.ApplicationName = "EyeRIS";
            set.InstallFileName = "EyeRIS.exe";

            set.IgnoreFiles = new string[] { "this", "and", "that" };
            // FileMode.CreateNew throws an IOException if config_up1 already exists, and LoadJson
            // reads config_up, so this output does not become the loaded config.
            using (FileStream fs = new FileStream("config_up1", FileMode.CreateNew))
            {
                // Serializes an object.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GlobalSettings));
                serializer.WriteObject(fs, set);
            }
        }
    }
}
