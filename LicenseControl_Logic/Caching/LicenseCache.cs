using System;
using System.Globalization;
using System.IO;

namespace LicenseControl_Logic.Caching
{
    /// <summary>
    /// The licence state of one product kept for the user, one "name=value" line each in
    /// &lt;ApplicationData&gt;/TELVAREN/LicenseControl/&lt;product&gt;: when its trial started, the latest
    /// time a start has seen, and the key the licence server activated. A product with no record
    /// starts its trial now; a value that can't be read counts as long past.
    /// </summary>
    internal class LicenseCache
    {
        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TELVAREN", "LicenseControl");

        private readonly string file;

        public DateTime TrialStart { get; set; }

        public DateTime LastSeen { get; set; }

        public string ActivatedKey { get; set; }

        public LicenseCache(string product)
        {
            file = Path.Combine(Folder, product);
            if (!File.Exists(file))
            {
                TrialStart = LastSeen = DateTime.UtcNow;
                return;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                string value = pair.Length == 2 ? pair[1] : "";
                if (pair[0] == "start")
                    TrialStart = ReadDate(value);
                else if (pair[0] == "last")
                    LastSeen = ReadDate(value);
                else if (pair[0] == "activated")
                    ActivatedKey = value;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            string text = "start=" + TrialStart.ToString("o", CultureInfo.InvariantCulture) + "\nlast=" + LastSeen.ToString("o", CultureInfo.InvariantCulture) + "\n";
            if (ActivatedKey != null)
                text += "activated=" + ActivatedKey + "\n";
            File.WriteAllText(file, text);
        }

        private static DateTime ReadDate(string value)
        {
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime date);
            return date;
        }
    }
}
