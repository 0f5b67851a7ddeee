// Stand-in for Xamarin.Essentials: Preferences kept as JSON in <PRISARO_DATA>/shared_prefs/preferences.json (read on each use, written through);
// a folder of their own, as on Android, so what the app does to the files of its folder leaves them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly object gate = new object();

        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "shared_prefs", "preferences.json");

        static Dictionary<string, string> Load()
        {
            var path = FilePath;
            if (!File.Exists(path))
                return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
        }

        static void Save(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }

        static string Read(string key)
        {
            lock (gate)
                return Load().TryGetValue(key, out var value) ? value : null;
        }

        static void Write(string key, string value)
        {
            lock (gate)
            {
                var values = Load();
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                Save(values);
            }
        }

        public static bool ContainsKey(string key) => Read(key) != null;

        public static void Remove(string key) => Write(key, null);

        public static void Clear()
        {
            lock (gate)
                Save(new Dictionary<string, string>());
        }

        public static string Get(string key, string defaultValue) => Read(key) ?? defaultValue;

        public static int Get(string key, int defaultValue) =>
            int.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

        public static void Set(string key, string value) => Write(key, value);

        /// <summary>
        /// Ints are kept as invariant-culture text in the same string map, unlike the Android
        /// library, which stores them as typed int values.
        /// </summary>
        public static void Set(string key, int value) => Write(key, value.ToString(CultureInfo.InvariantCulture));
    }
}
