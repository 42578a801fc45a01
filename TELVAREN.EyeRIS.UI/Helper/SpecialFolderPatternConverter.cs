/*
 * Supplies a path to a log4net pattern, chosen by the converter's Option text: either the log file
 * under the external configuration folder or a system special folder.
 */
using System;
using System.IO;

using log4net.Util;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN_AutoType;

namespace TELVAREN.EyeRIS.UI.Helper
{
    public class SpecialFolderPatternConverter : PatternConverter
    {
        public override void Convert(TextWriter writer, object state)
        {
            string path = "";
            // The reserved option yields log.txt under GlobalSettings.ExternalConfigBasePath,
            // joined with a backslash on Windows and a forward slash elsewhere.
            if (this.Option == "PublicEyeRISLog")
            {
                path = TELVAREN.EyeRIS.Facade.Helpers.GlobalSettings.ExternalConfigBasePath;
                if (OSHelper.GetCurrentOS() == OS.Windows)
                {
                    path += "\\log.txt";
                }
                else
                {
                    path += "/log.txt";
                }
            }
            else
            {
                // Any other option is parsed, ignoring case, as an Environment.SpecialFolder name,
                // such as "localapplicationdata". An unknown name makes Enum.Parse throw
                // ArgumentException.
                Environment.SpecialFolder specialFolder = (Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), this.Option, true);
                path = Environment.GetFolderPath(specialFolder);
            }
            Console.WriteLine("Log folder: " + path);
            writer.Write(path);
        }
    }
}
