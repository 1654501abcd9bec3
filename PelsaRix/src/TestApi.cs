/*
 * Implements IApi without any network traffic: every request method returns an already completed
 * task holding a new empty JObject, FetchFile returns a fixed path string, and RefreshAppVersion
 * and Dispose do nothing. Each instance creates its own HttpClient, which subclasses can reach
 * through Client, but none of these methods send anything through it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace PelsaRix {
  public class TestApi : IApi, IDisposable {
    public void RefreshAppVersion() {
    }

    protected HttpClient Client {
      get { return client; }
    }

    /// <summary>
    /// Has no setter and no initializer in this class, so it stays null.
    /// </summary>
    public JsonSerializer JsonSerializer { get; }

    public Task<JObject> Post<T>(string uri, T item){
      return Task.FromResult(new JObject());
    }

    HttpClient client = new HttpClient();
    
    public Task<JObject> Put<T>(string uri, T item) where T : IRecordType {
      return Task.FromResult(new JObject());
    }

    public Task<JObject> Delete(string uri, string id){
      return Task.FromResult(new JObject());
    }

    public Task<JObject> Get(string uri) {
      return Task.FromResult(new JObject());
    }

    public Task<JObject> GetWithParams(string uri, object param) {
      return Task.FromResult(new JObject());
    }

    public Task<JObject> Get(string uri, string id) {
      return Task.FromResult(new JObject());
    }

    /// <summary>
    /// Returns the same fixed path for every uri without touching the file system.
    /// </summary>
    public Task<string> FetchFile(string uri) { 
      return Task.FromResult("/tmp/test");
    }

    public void Dispose() {
    }

    public Task<JObject> PostMany<T>(string uri, IEnumerable<T> items) {
      return Task.FromResult(new JObject());
    }
  }
}
