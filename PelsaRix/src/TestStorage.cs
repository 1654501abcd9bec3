/*
 * An in-memory IPersistentStorage that keeps two separate two-level maps, keyed by group and then
 * by key: one for single string values and one for lists of strings. Typed writes go through
 * Json.NET. Set<T> and SetAll<T> serialize before storing, and Get<T>, GetAll<T> and GetGroup<T>
 * deserialize on the way out through DeserializeObject. Because the maps are separate, a key
 * written with Set is invisible to GetAll and the reverse, and one group and key can hold a value
 * and a list at the same time. Missing groups or keys give null, default(T), the supplied default
 * or an empty collection rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PerpetualEngine.Storage;

namespace PelsaRix
{
    public class TestStorage : IPersistentStorage
    {
        /// <summary>
        /// Holds what Set and Set&lt;T&gt; write. Typed values are kept as their JSON text, so
        /// after Set&lt;int&gt;(g, k, 5) the plain Get(g, k) returns the string "5".
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> storage = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Holds what both SetAll overloads write. A second SetAll on the same key replaces the
        /// whole list rather than appending to it.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> listStorage = new Dictionary<string, Dictionary<string, List<string>>>();

        /// <summary>
        /// A group that holds both single values and lists appears twice in this sequence.
        /// </summary>
        public IEnumerable<string> Groups { get { return storage.Keys.Concat(listStorage.Keys); } }

        public bool ContainsKey(string group, string key)
        {
            // Only single values count here. Keys written through SetAll are never reported.
            return storage.ContainsKey(group) && storage[group].ContainsKey(key);
        }

        public void Delete(string group, string key)
        {
            // Only single values are removed. Lists stored under the same key stay.
            if (storage.ContainsKey(group))
            {
                storage[group].Remove(key);
            }
        }

        public IEnumerable<T> GetAll<T>(string group, string key)
        {
            if (listStorage.ContainsKey(group))
            {
                var dict = listStorage[group];
                if (dict.ContainsKey(key))
                {
                    // This is deferred, so the values are deserialized each time the result is
                    // enumerated.
                    return dict[key].Select(v => this.DeserializeObject<T>(v));
                }
            }

            return new List<T>();
        }
        /// <summary>
        /// The stored list itself is returned. A later SetAll on the same key puts a new list in
        /// the map, so a list the caller already holds keeps the old values.
        /// </summary>
        public IEnumerable<string> GetAll(string group, string key)
        {
            if (listStorage.ContainsKey(group))
            {
                var dict = listStorage[group];
                if (dict.ContainsKey(key))
                {
                    return dict[key];
                }
            }

            return new List<string>();
        }

        /// <summary>
        /// Set accepts a null value, so a stored null and a missing key both return null here and
        /// cannot be told apart.
        /// </summary>
        public string Get(string group, string key)
        {
            if (storage.ContainsKey(group))
            {
                var dict = storage[group];
                if (dict.ContainsKey(key))
                {
                    return dict[key];
                }
            }
            return null;
        }

        /// <summary>
        /// defaultValue is used only when the group or key is absent. A key explicitly set to null
        /// still returns null.
        /// </summary>
        public string Get(string group, string key, string defaultValue)
        {
            if (storage.ContainsKey(group))
            {
                var dict = storage[group];
                if (dict.ContainsKey(key))
                {
                    return dict[key];
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// A missing key gives default(T), so for int the result is 0, the same as a stored 0.
        /// </summary>
        public T Get<T>(string group, string key)
        {
            if (storage.ContainsKey(group))
            {
                var dict = storage[group];
                if (dict.ContainsKey(key))
                {
                    return this.DeserializeObject<T>(dict[key]);
                }
            }
            return default(T);
        }

        /// <summary>
        /// A stored value that fails to deserialize returns default(T), not defaultValue.
        /// </summary>
        public T Get<T>(string group, string key, T defaultValue)
        {
            if (storage.ContainsKey(group))
            {
                var dict = storage[group];
                if (dict.ContainsKey(key))
                {
                    return this.DeserializeObject<T> (dict [key]);
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// The first write to a group creates its inner dictionary. Later writes either overwrite
        /// the key or add it.
        /// </summary>
        public void Set(string group, string key, string value)
        {
            if (storage.ContainsKey(group))
            {
                var dict = storage[group];
                if (dict.ContainsKey(key))
                {
                    dict[key] = value;
                }
                else
                {
                    dict.Add(key, value);
                }
            }
            else {
                var dict = new Dictionary<string, string>() { {key, value} };
                storage.Add(group, dict);
            }
        }

        public void Set<T>(string group, string key, T value)
        {
            // Serialization happens before the lookup. A null reference is stored as the text
            // "null", which Get<T> later turns back into null.
            var v = this.SerializeObject<T> (value);
            if (storage.ContainsKey(group))
            {
                var dict = storage[group];
                if (dict.ContainsKey(key))
                {
                    dict[key] = v;
                }
                else
                {
                    dict.Add(key, v);
                }
            }
            else {
                var dict = new Dictionary<string, string>() { {key, v} };
                storage.Add(group, dict);
            }
        }

        public void SetAll<T>(string group, string key, IEnumerable<T> values)
        {
            // Each element is serialized to JSON on its own, so GetAll<T> deserializes them one by
            // one.
            List<string> strings = values.Select(v => this.SerializeObject(v)).ToList();
            if (listStorage.ContainsKey(group))
            {
                var dict = listStorage[group];
                if (dict.ContainsKey(key))
                {
                    dict[key] = strings;
                }
                else
                {
                    dict.Add(key, strings);
                }
            }
            else {
                listStorage.Add(group, new Dictionary<string, List<string>>() { {key, strings} });
            }
        }

        /// <summary>
        /// ToList copies the values at call time, so the caller can keep changing its own
        /// collection without affecting the stored list.
        /// </summary>
        public void SetAll(string group, string key, IEnumerable<string> values)
        {
            if (listStorage.ContainsKey(group))
            {
                var dict = listStorage[group];
                if (dict.ContainsKey(key))
                {
                    dict[key] = values.ToList();
                }
                else
                {
                    dict.Add(key, values.ToList());
                }
            }
            else
            {
                listStorage.Add(group, new Dictionary<string, List<string>>() { { key, values.ToList() } });
            }
        }

        internal string SerializeObject<T>(T o)
        {
            return JsonConvert.SerializeObject(o);
        }

        /// <summary>
        /// Bad JSON is logged and turned into default(T) instead of being thrown, so for value
        /// types a failed read looks the same as a stored zero.
        /// </summary>
        internal T DeserializeObject<T>(string str)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(str);
            }
            catch (Exception e)
            {
                Console.WriteLine("TestStorage: " + e.Message);
                return default(T);
            }
        }

        public Dictionary<string, T> GetGroup<T>(string group)
        {
            // A new dictionary is built on each call, so changes to it do not reach the store,
            // unlike the string overload of GetGroup.
            Dictionary<string, T> returnDictionary = new Dictionary<string, T>();
            if (storage.ContainsKey(group))
            {
                var dict = storage[group];
                foreach (KeyValuePair<string, string> entry in dict)
                {
                    // Each entry is deserialized on its own, so one bad entry becomes default(T)
                    // while the rest still load.
                    T value = DeserializeObject<T>(entry.Value);
                    // Add cannot hit a duplicate because the source keys are already unique within
                    // the group.
                    returnDictionary.Add(entry.Key, value);
                }
            }

            return returnDictionary;
        }

        public Dictionary<string, string> GetGroup(string group)
        {
            if (storage.ContainsKey(group))
            {
                // This returns the live inner dictionary, so changes made by the caller change the
                // store.
                return storage[group];
            }

            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Only single-value keys are listed, which matches GetGroup but not GetAll.
        /// </summary>
        public IEnumerable<string> KeysForGroup(string group)
        {
            if (storage.ContainsKey(group))
            {
                return storage[group].Keys;
            }

            return new List<string>();
        }
    }
}
