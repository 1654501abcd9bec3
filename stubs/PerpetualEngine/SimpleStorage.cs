// Stand-in for PerpetualEngine.SimpleStorage (PerpetualEngine.Storage.SimpleStorage, the phone's
// key-value preferences): a key-value store per group, kept in the JSON file SimpleStorage.json in
// the personal folder, so values survive a restart. Strings are stored as they are, other values
// as their JSON. Putting null removes the key.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PerpetualEngine.Storage
{
    public class SimpleStorage
    {
        private const string FileName = "SimpleStorage.json";

        /// <summary>
        /// Guards every read and write of the groups and the file.
        /// </summary>
        private static readonly object sync = new object();

        /// <summary>
        /// The groups (group name to key to stored string) read from loadedPath; they are read
        /// again when the personal folder changes.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> groups;
        private static string loadedPath;

        private readonly string groupName;

        private SimpleStorage(string groupName)
        {
            this.groupName = groupName;
        }

        public static SimpleStorage EditGroup(string groupName)
        {
            return new SimpleStorage(groupName);
        }

        /// <summary>
        /// The stored string, or null when the key is not stored.
        /// </summary>
        public string Get(string key)
        {
            lock (sync)
            {
                Dictionary<string, string> group;
                string value;
                if (Load().TryGetValue(groupName, out group) && group.TryGetValue(key, out value))
                {
                    return value;
                }
                return null;
            }
        }

        public string Get(string key, string defaultValue)
        {
            return Get(key) ?? defaultValue;
        }

        public T Get<T>(string key)
        {
            return Get<T>(key, default(T));
        }

        public T Get<T>(string key, T defaultValue)
        {
            var value = Get(key);
            if (value == null)
            {
                return defaultValue;
            }
            if (typeof(T) == typeof(string))
            {
                return (T)(object)value;
            }
            return JsonConvert.DeserializeObject<T>(value);
        }

        public void Put(string key, string value)
        {
            lock (sync)
            {
                var all = Load();
                Dictionary<string, string> group;
                if (!all.TryGetValue(groupName, out group))
                {
                    group = new Dictionary<string, string>();
                    all.Add(groupName, group);
                }
                if (value == null)
                {
                    group.Remove(key);
                }
                else
                {
                    group[key] = value;
                }
                Save();
            }
        }

        public void Put<T>(string key, T value)
        {
            if (value == null || value is string)
            {
                Put(key, value as string);
            }
            else
            {
                Put(key, JsonConvert.SerializeObject(value));
            }
        }

        public void Delete(string key)
        {
            Put(key, null);
        }

        /// <summary>
        /// In the personal folder, which Save creates when it does not exist yet (unverified, the
        /// folder's path is known before the folder exists).
        /// </summary>
        private static string FilePath
        {
            get
            {
                var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify);
                return Path.Combine(personal, FileName);
            }
        }

        /// <summary>
        /// Call with sync held.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            var path = FilePath;
            if (groups == null || path != loadedPath)
            {
                // Stored strings are read back unchanged, even those that look like dates.
                groups = File.Exists(path)
                    ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(
                        File.ReadAllText(path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })
                    : new Dictionary<string, Dictionary<string, string>>();
                loadedPath = path;
            }
            return groups;
        }

        /// <summary>
        /// Call with sync held, after Load. Writes a temporary file and moves it over the old one,
        /// so a crash mid-write leaves the previous file whole.
        /// </summary>
        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(loadedPath));
            var temporaryPath = loadedPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(groups, Formatting.Indented));
            File.Move(temporaryPath, loadedPath, true);
        }
    }
}
