// Stand-in for UnityEngine.PlayerPrefs: a line file "playerprefs.txt" in Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps preferences in memory, and reads them from a text file on first access. Only Save
    /// writes them back, one line per key: a kind letter, the escaped key and the escaped value.
    /// </summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (!File.Exists(FilePath)) return values;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] f = line.Split(' ');
                    if (f.Length != 3) continue;
                    string key = Uri.UnescapeDataString(f[1]), v = Uri.UnescapeDataString(f[2]);
                    var inv = CultureInfo.InvariantCulture;
                    if (f[0] == "i" && int.TryParse(v, NumberStyles.Integer, inv, out int i)) values[key] = i;
                    else if (f[0] == "f" && float.TryParse(v, NumberStyles.Float, inv, out float fl)) values[key] = fl;
                    else if (f[0] == "s") values[key] = v;
                }
                return values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static void Save()
        {
            if (values == null) return;
            var inv = CultureInfo.InvariantCulture;
            File.WriteAllLines(FilePath, values.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p =>
            {
                string kind = p.Value is int ? "i" : p.Value is float ? "f" : "s";
                string v = p.Value is float f ? f.ToString("R", inv) : Convert.ToString(p.Value, inv);
                return kind + " " + Uri.EscapeDataString(p.Key) + " " + Uri.EscapeDataString(v);
            }));
        }

        internal static void Reset() => values = null;
    }
}
