/*
 * Saves a list of hit actions to an XML file with ObjectXMLWriter and loads it back with
 * ObjectXMLReader, giving the reader the list type to rebuild.
 */
using System.Collections.Generic;
using TELVAREN.Tools;
using System.IO;

namespace TELVAREN.EyeRIS.UI
{
    public class ActionFileManager
    {
        public static List<HitAction> ReadFile(string filename)
        {
            // Stays null when the file is missing, when the reader returns null, or when the
            // result is not a List<HitAction>, so callers must check for null.
            List<HitAction> output = null;

            if (File.Exists(filename))
            {
                object o = ObjectXMLReader.read(filename, typeof(List<HitAction>));
                if (o != null)
                {
                    output = o as List<HitAction>;
                }
            }
            return output;
        }

        public static void WriteFile(List<HitAction> hitactions, string filename)
        {
            ObjectXMLWriter.write(hitactions, filename, hitactions.GetType());            
        }
    }
}
