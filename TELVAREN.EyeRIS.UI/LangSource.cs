/*
 * Looks up localized UI texts in the assembly's embedded resources, using the UI culture captured
 * at startup. Texts can be fetched one key at a time or as a complete key-to-text dictionary.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace TELVAREN.EyeRIS.UI
{
    public static class LangSource
    {
        /// <summary>
        /// Captured once when the class initializes, so later changes to the thread's UI culture
        /// are not picked up.
        /// </summary>
        public static readonly CultureInfo Culture = CultureInfo.CurrentUICulture;
        private static readonly ResourceManager ResMan = new ResourceManager("TELVAREN.EyeRIS.UI.Resource", Assembly.GetExecutingAssembly());

        public static Dictionary<string, string> GetAll()
        {
            var output = new Dictionary<string, string>();
            // With tryParents set, a culture that has no resources of its own falls back to its
            // parent culture's set.
            var set = ResMan.GetResourceSet(Culture, true, true);
            var enumerator = set.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var key = (string)enumerator.Key;
                var value = (string)enumerator.Value;
                output.Add(key, value);
            }
            return output;
        }

        public static string Get(string key)
        {
            try
            {
                return ResMan.GetString(key, Culture);
            }
            catch (System.Exception)
            {
                // Only a failed lookup yields an empty string. A key that is simply absent makes
                // GetString return null instead of throwing.
                return "";
            }
        }
    }
}
