/*
 * Asynchronous client contract. Every uri-based call except FetchFile returns its reply as a
 * JObject, and FetchFile yields a string. Put accepts only IRecordType items, so each carries an
 * Id, and the exposed JsonSerializer is available for converting those JObjects.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaRix;

namespace PelsaRix {
    public interface IApi : IDisposable {
        JsonSerializer JsonSerializer { get; }
        Task<JObject> Get(string uri);
        Task<JObject> Get(string uri, string id);
        Task<JObject> GetWithParams(string uri, object param);
        Task<JObject> Put<T>(string uri, T item) where T : IRecordType;
        Task<JObject> Delete(string uri, string id);
        Task<JObject> Post<T>(string uri, T item);
        Task<JObject> PostMany<T>(string uri, IEnumerable<T> items);
        Task<string> FetchFile(string uri);
        void RefreshAppVersion();
    }
}
