/*
 * Wraps PerpetualEngine SimpleStorage groups and keeps an in-memory index of which keys were
 * written to which group. The index is persisted in storage itself: group schema, key groups holds
 * the group names, and for each group G the group GKeys, key keys holds that group's keys. The
 * constructor reloads the index from these entries, the Set and SetAll methods add to it before
 * writing, and Delete removes from it. Get reads go straight to storage, while ContainsKey,
 * KeysForGroup and GetGroup see only keys in the index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PerpetualEngine.Storage;
using System.Collections.Concurrent;

namespace PelsaRix
{
    public class SimpleStorage : IPersistentStorage
    {
        public SimpleStorage()
        {
            // Reading schema first tells the constructor which GKeys groups to load.
            var groups = PerpetualEngine.Storage.SimpleStorage.EditGroup ("schema").Get<string[]>("groups");
            // The first time SimpleStorage is touched, the schema groups might not be created yet.
            if(groups == null){
                Console.WriteLine("Groups was null when initializing SimpleStorage");
                return;
            }
            if (groups.Any())
            {
                foreach (var group in groups)
                {
                    // Each listed group needs a stored keys array, because ToList on a null array
                    // throws and ends construction.
                    var keys = PerpetualEngine.Storage.SimpleStorage.EditGroup(group + "Keys").Get<string[]>("keys");
                    // TryAdd keeps the first list if schema repeats a group name.
                    groupMappings.TryAdd(group, keys.ToList());
                }
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this dictionary exists when the
        /// constructor fills it. Its values are the live key lists that the add and remove helpers
        /// edit and write back.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> groupMappings = new ConcurrentDictionary<string, List<string>>();

        public IEnumerable<string> Groups { get { return groupMappings.Keys; } }

        /// <summary>
        /// Answers from the index, not from storage, so a value written by other code outside this
        /// class is reported missing.
        /// </summary>
        public bool ContainsKey(string group, string key)
        {
            List<string> keys = new List<string>();
            // TryGetValue replaces the initial list, and an unknown group gives false before
            // Contains runs.
            return groupMappings.TryGetValue(group, out keys) && keys.Contains(key);
        }

        /// <summary>
        /// The key leaves the index before the value is deleted. The group keeps its place in
        /// schema even when its last key goes.
        /// </summary>
        public void Delete(string group, string key)
        {
            TryRemoveGroupAndKey(group, key);
            PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Delete(key);
        }

        public string Get(string group, string key)
        {
            return PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Get(key);
        }

        public string Get(string group, string key, string defaultValue)
        {
            return PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Get(key, defaultValue);
        }

        public T Get<T>(string group, string key)
        {
            return PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Get<T>(key);
        }

        public T Get<T>(string group, string key, T defaultValue)
        {
            return PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Get<T>(key, defaultValue);
        }

        /// <summary>
        /// Explicit implementation, reachable only through an IPersistentStorage reference.
        /// </summary>
        IEnumerable<T> IPersistentStorage.GetAll<T>(string group, string key)
        {
            return PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Get<T[]>(key);
        }

        public IEnumerable<string> GetAll(string group, string key)
        {
            return PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Get<string[]>(key);
        }

        public void Set(string group, string key, string value)
        {
            // The key enters the index before the value is written.
            TryAddGroupAndKey(group, key);
            PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Put(key, value);
        }

        public void Set<T>(string group, string key, T value)
        {
            TryAddGroupAndKey(group, key);
            PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Put<T>(key, value);
        }

        public void SetAll<T>(string group, string key, IEnumerable<T> values)
        {
            TryAddGroupAndKey(group, key);
            // The values are copied into an array and stored under one key.
            PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Put<T[]>(key, values.ToArray());
        }

        public void SetAll(string group, string key, IEnumerable<string> values)
        {
            TryAddGroupAndKey(group, key);
            PerpetualEngine.Storage.SimpleStorage.EditGroup(group).Put<string[]>(key, values.ToArray());
        }

        /// <summary>
        /// Builds one entry per indexed key in index order, reading each value from storage. A
        /// group missing from the index gives an empty dictionary.
        /// </summary>
        public Dictionary<string, T> GetGroup<T>(string group)
        {
            Dictionary<string, T> groupDictionary = new Dictionary<string, T>();
            var simpleStorage = PerpetualEngine.Storage.SimpleStorage.EditGroup(group);
            IEnumerable<string> keys = KeysForGroup(group);
            if (keys != null && keys.Any())
            {
                foreach (var key in keys)
                {
                    T value = simpleStorage.Get<T>(key);
                    groupDictionary.Add(key, value);
                }
            }

            return groupDictionary;
        }

        /// <summary>
        /// Same as the generic GetGroup, with string values.
        /// </summary>
        public Dictionary<string, string> GetGroup(string group)
        {
            Dictionary<string, string> groupDictionary = new Dictionary<string, string>();
            var simpleStorage = PerpetualEngine.Storage.SimpleStorage.EditGroup(group);
            IEnumerable<string> keys = KeysForGroup(group);
            if (keys != null && keys.Any())
            {
                foreach (var key in keys)
                {
                    string value = simpleStorage.Get(key);
                    groupDictionary.Add(key, value);
                }
            }

            return groupDictionary;
        }

        /// <summary>
        /// An unknown group is left alone; otherwise the remaining keys are written back to GKeys.
        /// </summary>
        private void TryRemoveGroupAndKey(string group, string key)
        {
            List<string> keys = new List<string>();
            if (groupMappings.TryGetValue(group, out keys))
            {
                keys.Remove(key);
                PerpetualEngine.Storage.SimpleStorage.EditGroup(group + "Keys").Put<string[]>("keys", keys.ToArray());
            }
        }

        /// <summary>
        /// Example from an empty index: Set(a, x) creates the list [x] and writes schema groups as
        /// [a] and aKeys as [x]. Set(a, y) then writes aKeys as [x, y]. A repeat Set(a, x) writes
        /// nothing to the index.
        /// </summary>
        private void TryAddGroupAndKey(string group, string key)
        {
            List<string> keys = new List<string>();
            if (groupMappings.TryGetValue(group, out keys))
            {
                // For known groups, null and repeated keys are skipped, so each key appears once.
                if (!keys.Contains(key) && key != null)
                {
                    keys.Add(key);
                    PerpetualEngine.Storage.SimpleStorage.EditGroup(group + "Keys").Put<string[]>("keys", keys.ToArray());
                }
            }
            else
            {
                List<string> groupList = new List<string> {key};
                groupMappings.TryAdd(group, groupList);
                // The full group list is rewritten from the dictionary each time a group is added.
                var groupKeys = groupMappings.Select(g => g.Key);
                PerpetualEngine.Storage.SimpleStorage.EditGroup("schema").Put<string[]>("groups", groupKeys.ToArray());
                PerpetualEngine.Storage.SimpleStorage.EditGroup(group + "Keys").Put<string[]>("keys", groupList.ToArray());
            }
        }

        /// <summary>
        /// For a known group this returns the live index list, so later Set and Delete calls change
        /// what a caller holds. An unknown group gets a new empty list.
        /// </summary>
        public IEnumerable<string> KeysForGroup(string group)
        {
            List<string> keys = new List<string>();
            if (groupMappings.TryGetValue(group, out keys))
            {
                return keys;
            }

            return new List<string>();
        }
    }
}
