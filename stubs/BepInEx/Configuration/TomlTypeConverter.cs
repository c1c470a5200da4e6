// Stand-in for BepInEx's value conversion between settings and the text of the .cfg file, in the
// invariant culture: bool, int, float, double, string and enums.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads and writes only bool, string, enums, int, float and double, though writing takes any
    /// IFormattable; BepInEx also converts other number types and Unity's Color and vector types.
    /// </summary>
    internal static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (type == typeof(string)) return Escape((string)value);
            if (type.IsEnum) return value.ToString();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            throw new NotSupportedException("Settings of type " + type.Name + " are not supported.");
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            throw new NotSupportedException("Settings of type " + type.Name + " are not supported.");
        }

        // A value must stay on one line of the file.
        private static string Escape(string s) =>
            s == null ? "" : s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
