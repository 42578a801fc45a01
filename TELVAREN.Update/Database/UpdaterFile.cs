/*
 * Represents one file entry as a name, a hash and a timestamp, round-tripped through a single
 * pipe-separated line by ToString and Parse.
 */
using System;

namespace TELVAREN.Update.Database
{
    public class UpdaterFile
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(UpdaterFile));
        public string FileName { get; set; }
        public string Md5Hash { get; set; }
        public DateTime Date { get; set; }


        public UpdaterFile(string file, string hash, DateTime date)
        {
            this.FileName = file;
            this.Md5Hash = hash;
            this.Date = date;
        }

        public override string ToString()
        {
            // The date keeps only seconds and the UTC offset, so fractions of a second are lost on
            // the round trip.
            return FileName + "|" + Md5Hash + "|" + Date.ToString("yyyy-MM-dd HH:mm:ss zzz");
        }

        public static UpdaterFile Parse(string str)
        {
            string[] strsplit = str.Split('|');

            // A name or hash containing '|' changes the count and yields null; a malformed date
            // still throws from DateTime.Parse.
            if(strsplit.Length == 3)
            {
                return new UpdaterFile(strsplit[0], strsplit[1], DateTime.Parse(strsplit[2]));
            }
            return null;
        }
    }
}
