/*
 * Key-value storage contract addressed by group and key. Generic typed overloads sit beside string
 * ones, in single-value and multi-value (GetAll/SetAll) forms. Whole groups can be read back as
 * dictionaries, and single keys can be deleted.
 */
using System.Collections.Generic;

namespace PelsaRix {
    public interface IPersistentStorage {
        IEnumerable<string> Groups { get; }
        IEnumerable<string> KeysForGroup(string group);
        bool ContainsKey(string group, string key);
        T Get<T>(string group, string key, T defaultValue);
        /// <summary>
        /// A call such as Get(group, key, "x") binds to this non-generic overload rather than
        /// Get&lt;T&gt;, because C# overload resolution prefers the non-generic method when both
        /// fit equally.
        /// </summary>
        string Get(string group, string key, string defaultValue);
        string Get(string group, string key);
        T Get<T>(string group, string key);
        IEnumerable<T> GetAll<T>(string group, string key);
        IEnumerable<string> GetAll(string group, string key);
        void Set<T>(string group, string key, T value);
        void Set(string group, string key, string value);
        void SetAll<T>(string group, string key, IEnumerable<T> value);
        void SetAll(string group, string key, IEnumerable<string> value);
        void Delete(string group, string key);
        Dictionary<string, T> GetGroup<T>(string group);
        Dictionary<string, string> GetGroup(string group);
    }
}
