using System.Collections.Generic;
using TELVAREN.Update.Database;

namespace TELVAREN.Update.Test
{
    class Program
    {
        static void Main(string[] args)
        {
            // Only the first argument is read; with no arguments or any other value, Main ends
            // without output.
            if (args.Length > 0)
                if (args[0] == "-md5")
                {
                    var success = UpdaterDatabase.SaveMd5FromInstallation();
                    // The logfile path in the message is fixed text, so it stays correct only
                    // while the updater writes its log there.
                    if (!success)
                        System.Console.WriteLine(
                            "An error occured, see logfile in TELVAREN/Updater/log.txt in the application data folder.");
                    else
                        System.Console.WriteLine("Successfully finished! Look for 'md5' in the same folder.");
                    System.Console.WriteLine("Press [Enter] to close this.");
                    System.Console.ReadLine();
                    // Returning here means "-md5" never falls through to the "-check" test below.
                    return;
                }
            if (args.Length > 0)
                if (args[0] == "-check")
                {
                    // When no update is reported, nothing is printed before the Enter prompt.
                    if (Updater.IsUpdateAvailable)
                    {
                        System.Console.WriteLine("An update is available!");
                        List<UpdaterFile> outOfDate = UpdaterDatabase.GetOutOfDateMd5();
                        System.Console.WriteLine(outOfDate.Count + " files are out-of-date.");
                    }
                    // Waiting for Enter keeps the console window open so the result can be read.
                    System.Console.WriteLine("Press [Enter] to close this.");
                    System.Console.ReadLine();
                }
        }
    }
}
