using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    /// <summary>
    /// Marks a property that is not written to file: state of the running program, or another
    /// view of a saved property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class NotSavedAttribute : Attribute
    {
    }

    /// <summary>
    /// The plain files of the settings and the calibrations: one "Name = value" line per property,
    /// '#' starts a comment. Lists are separated by spaces, points are "x,y" and dictionary
    /// entries "key:value".
    /// </summary>
    internal static class PlainFile
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static IEnumerable<PropertyInfo> Saved(object o)
        {
            return o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && !p.IsDefined(typeof(NotSavedAttribute), false));
        }

        /// <summary>
        /// Sets the properties named in the file; the others keep their values. False when the file
        /// does not exist.
        /// </summary>
        public static bool Read(object target, string path)
        {
            if (!File.Exists(path))
                return false;
            Dictionary<string, PropertyInfo> props = Saved(target).ToDictionary(p => p.Name);
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                PropertyInfo p;
                if (!line.TrimStart().StartsWith("#") && eq > 0 && props.TryGetValue(line.Substring(0, eq).Trim(), out p))
                    p.SetValue(target, Parse(line.Substring(eq + 1).Trim(), p.PropertyType));
            }
            return true;
        }

        public static void Write(object source, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, Saved(source).Select(p => p.Name + " = " + Format(p.GetValue(source))));
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case double d:
                    return d.ToString("R", Inv);
                case IEnumerable<double> list:
                    return string.Join(" ", list.Select(d => Format(d)));
                case IEnumerable<KeyValuePair<string, double>> dict:
                    return string.Join(" ", dict.Select(e => e.Key + ":" + Format(e.Value)));
                case IEnumerable<EVector> points:
                    return string.Join(" ", points.Select(v => Format(v.X) + "," + Format(v.Y)));
                default:
                    return Convert.ToString(value, Inv);
            }
        }

        private static object Parse(string text, Type type)
        {
            string[] items = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type.IsAssignableFrom(typeof(List<double>)))
                return items.Select(i => double.Parse(i, Inv)).ToList();
            if (type.IsAssignableFrom(typeof(List<EVector>)))
                return items.Select(i => i.Split(',')).Select(xy => new EVector(double.Parse(xy[0], Inv), double.Parse(xy[1], Inv))).ToList();
            if (type.IsAssignableFrom(typeof(Dictionary<string, double>)))
                return items.Select(i => i.Split(':')).ToDictionary(kv => kv[0], kv => double.Parse(kv[1], Inv));
            return Convert.ChangeType(text, type, Inv);
        }
    }
}
