/*
 * Reads a command from the first argument and runs one update step: hashing the installed files,
 * checking for updates, downloading changed files into a cache, or copying them into the
 * installation. Each step is a separate run, and the printed hints chain them in the order check,
 * download, apply. The work is done by static Updater and UpdaterDatabase members, and only the
 * download step creates an Updater instance. Every path except -apply ends by waiting for Enter.
 */
using System;
using TELVAREN.Update.Database;
using System.Collections.Generic;

namespace TELVAREN.Update.Run {
    class Program {
        static void Main(string[] args) {
            // Only args[0] selects the command; further arguments are ignored, except a second one
            // after -apply.
            if (args.Length > 0 && args[0] == "-md5") {
                bool result = UpdaterDatabase.SaveMd5FromInstallation();
                if (result == false) {
                    Console.WriteLine("An error occured, see logfile in TELVAREN/Updater/log.txt in the application data folder.");
                }
                else {
                    Console.WriteLine("Successfully finished! Look for 'md5' in the same folder and upload it to the server");
                }

            } else if (args.Length > 0 && args[0] == "-check") {
                if (Updater.IsUpdateAvailable) {
                    Console.WriteLine("An update is available!");
                    // This runs only after IsUpdateAvailable is true, and only the size of the
                    // returned list is used.
                    List<UpdaterFile> updatedFiles = UpdaterDatabase.GetOutOfDateMd5();
                    Console.WriteLine(updatedFiles.Count + " file(s) are out-of-date. Run `> updater.exe -download`.");
                }
                else {
                    Console.WriteLine("No Updates!");
                }
            }
            else if (args.Length > 0 && args[0] == "-download") {
                Console.WriteLine("Checking if update is available...");
                if (Updater.IsUpdateAvailable)
                {
                    Console.WriteLine("Yes, an update is available, start downloading...");
                    Updater updater = new Updater();
                    // If no update is available, or if this returns false, nothing more is printed
                    // for this command.
                    bool result = updater.DownloadUpdatedFiles();
                    if (result)
                    {
                        Console.WriteLine("All files downloaded. Run `> updater.exe -apply`");
                    }
                }
            }
            else if (args.Length > 0 && args[0] == "-apply") {
                int exitCode = 0;
                bool result = Updater.ApplyDownloadedFiles(true);
                // Success gives exit code 1 and failure gives 0, and the code is also printed so
                // console output shows it.
                exitCode = result ? 1 : 0;
                Console.WriteLine(exitCode);
                // Arg 2 indicates whether updater should restart the app
                if (args.Length > 1 && args[1] == "-restartapp") {
                    Updater.StartHostApp();
                }
                
                // Exit ends the process here, so -apply never reaches the Enter prompt below, and
                // the child started by -runapply finishes without input.
                System.Environment.Exit(exitCode);
            }
            else if (args.Length > 0 && args[0] == "-runapply") {
                // Runs `updater.exe -apply` (this program) as its own process and waits for it.
                var apply = new System.Diagnostics.ProcessStartInfo(System.Reflection.Assembly.GetEntryAssembly().Location, "-apply") { UseShellExecute = false };
                // WaitForExit blocks until the child has exited, and this process then falls
                // through to the Enter prompt.
                System.Diagnostics.Process.Start(apply).WaitForExit();
            }
            else {
                Console.WriteLine("Commands: ");
                Console.WriteLine("-md5: Generates a md5 file from the installed files and saves it (same folder as updater.exe).");
                Console.WriteLine("-check: Checks, if there are updated files on the server.");
                Console.WriteLine("-download: Downloads updated files, if available into a cache folder locally.");
                Console.WriteLine("-apply: Applies the downloaded files, means they are copied from cache into the installation directory. Required admin rights.");
                Console.WriteLine("-runapply: Starts updater.exe with `-apply` flag");
            }

            Console.WriteLine("Press [Enter] to close this.");
            // This keeps the console open until Enter is pressed.
            Console.ReadLine();
        }
    }
}
