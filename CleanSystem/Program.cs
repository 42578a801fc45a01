/*
 * Deletes a stored configuration folder recursively, then deletes any remaining per-module files
 * inside it, printing errors instead of stopping.
 */
using System;
using System.IO;
using TELVAREN.EyeRIS.Facade.Helpers;

namespace CleanSystem
{
    class Program
    {
        static void Main(string[] args)
        {
            // Indexes run from 0 through 4, so eeprom4 and MCSRC4.calib are the highest names
            // tried.
            const int maxModules = 5;
            if (Directory.Exists(GlobalSettings.ExternalConfigBasePath))
            {
                try
                {
                    // If this throws, the folder stays and the loop below still removes the named
                    // files it can.
                    Directory.Delete(GlobalSettings.ExternalConfigBasePath, true);
                }
                catch(Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
            }

            for (int i = 0; i < maxModules; ++i)
            {
                // One try covers an index's three files, so a failure on eeprom skips that index's
                // ACSRC and MCSRC files.
                try
                {
                    // For index 2 this checks the base path followed by /eeprom2.
                    if (File.Exists(GlobalSettings.ExternalConfigBasePath + "/eeprom" + i))
                    {
                        File.Delete(GlobalSettings.ExternalConfigBasePath + "/eeprom" + i);
                    }
                    if (File.Exists(GlobalSettings.ExternalConfigBasePath + "/ACSRC" + i))
                    {
                        File.Delete(GlobalSettings.ExternalConfigBasePath + "/ACSRC" + i);
                    }
                    if (File.Exists(GlobalSettings.ExternalConfigBasePath + "/MCSRC" + i + ".calib"))
                    {
                        File.Delete(GlobalSettings.ExternalConfigBasePath + "/MCSRC" + i + ".calib");
                    }
                }
                catch (Exception ex)
                {
                    // A file that can't be deleted is printed, and the next index is still tried.
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
