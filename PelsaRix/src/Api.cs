using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Inflector;
using ModernHttpClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
    /// <summary>
    /// Wraps every REST call to the server; resource names are mapped to endpoint paths and
    /// appended to the current base URI. Failed requests are logged and turn into a null result
    /// rather than an exception, except in FetchFile.
    /// </summary>
    public class Api : IApi, IDisposable
    {
        protected const string AUTH_KEY = "Authorization";
        protected Config Config { get; set; }
        protected ILogPrinter Logger { get; set; }
        protected IFileAccessHelper FileAccessHelper { get; set; }
        protected IAppVersion AppVersion { get; set; }
        protected ICrashReporter CrashReporter { get; set; }
        protected AppStateHolder AppStateHolder { get; set; }

        public JsonSerializer JsonSerializer { get; }

        private HttpClient client { get; set; }

        public String Id { get; protected set; }

        /// <summary>
        /// Keys are model type names as passed in the uri argument; values are the endpoint paths.
        /// A key also decides whether the body is wrapped in a root object named after the
        /// resource.
        /// </summary>
        readonly Dictionary<String, String> resourceEndpointMap = new Dictionary<String, String>
        {
            {nameof(Tag), "tags"},
            {nameof(Battery), "batteries"},
            {nameof(Charger), "chargers"},
            {nameof(BatteryStatus), "battery_statuses"},
            {nameof(BatteryException), "battery_exceptions"},
            {nameof(BatteryReading), "battery_readings"},
            {nameof(BatteryTracker), "battery_trackers"},
            {nameof(MaintenanceEvent), "maintenance_events"},
            {nameof(MaintenanceTask), "maintenance_tasks"},
            {nameof(MaintenanceEventData), "maintenance_events/data"},
            {nameof(ScheduledMaintenanceTask), "scheduled_maintenance_tasks"},
            {nameof(BatteryTrackerConfiguration), "battery_tracker_configurations"},
            {nameof(Membership), "organization_memberships"},
            {nameof(Organization), "organizations"},
            {nameof(User), "users"},
            {"Bulk", "bulk"},
            {nameof(Invite), "invites"}
        };

        public Api(Config config, IAppVersion appVersion, ILogPrinter logger, IFileAccessHelper file,
                   ICrashReporter crashReporter, AppStateHolder appStateHolder)
        {
            Config = config;
            Logger = logger;
            FileAccessHelper = file;
            CrashReporter = crashReporter;
            AppVersion = appVersion;
            AppStateHolder = appStateHolder;

            // The underscore contract resolver is applied to every request body serialized here.
            JsonSerializer = new JsonSerializer
            {
                ContractResolver = new UnderscoreContractResolver()
            };
        }

        /// <summary>
        /// Built lazily so the app version header is read at first use. Headers added here go on
        /// every request this client sends.
        /// </summary>
        protected HttpClient Client
        {
            get
            {
                if (client == null)
                {
                    this.client = new HttpClient(new NativeMessageHandler());
                    this.client.DefaultRequestHeaders.Add("Accept", "application/json");
                    this.client.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
                    this.client.DefaultRequestHeaders.Add("X-PelsaRixAppVersion", AppVersion.SemanticVersion);
                }

                return this.client;
            }
        }

        /*
         * Retrieves uri, modified with the currently selected server. If there is no currently selected server,
         * returns the default uri.
         */
        public Uri getBaseUri()
        {
            // A stored host takes precedence over Config.ApiBaseUri; an unparsable stored host
            // throws UriFormatException out of this method.
            Uri currentBaseUri = null;
            var latestApiHost = AppStateHolder.LatestApiHost;
            if (latestApiHost != null)
            {
                currentBaseUri = new Uri(latestApiHost);
            }

            if (currentBaseUri != null) // If we've created a uri, return it.
            {
                return currentBaseUri;
            }

            // Or, return the default
            return Config.ApiBaseUri;
        }

        public void RefreshAppVersion()
        {
            this.Logger.Print("RefreshAppVersion rewriting HttpClient's header");
            // The user has logged in, load the correct AppVersion to the header.
            this.Client.DefaultRequestHeaders.Remove("X-PelsaRixAppVersion");
            this.Client.DefaultRequestHeaders.Add("X-PelsaRixAppVersion", AppVersion.SemanticVersion);
        }

        private string SerializeResource<T>(string resourceName, T obj)
        {
            string json = null;

            JTokenWriter writer = new JTokenWriter();
            JsonSerializer.Serialize(writer, obj);

            var data = writer.Token;

            if (this.resourceEndpointMap.ContainsKey(resourceName))
            {
                // Only mapped names are wrapped, and the wrapper key is the snake-cased type name,
                // not the endpoint path: "BatteryStatus" gives {"battery_status": {...}}.
                resourceName = resourceName.PascalCaseToSnakeCase();

                json = new JObject { { resourceName, data } }.ToString(Formatting.None);
            }
            else
            {
                // Unmapped names send the bare object with default indented formatting.
                json = data.ToString();
            }

            return json;
        }

        private string SerializeResources<T>(string resourceName, IEnumerable<T> objs)
        {
            string json = null;

            JArray jarray = new JArray();
            // One writer is reused for every item; its Token is read right after each Serialize
            // call so each array entry holds only that item.
            JTokenWriter writer = new JTokenWriter();
            foreach (var o in objs)
            {
                JsonSerializer.Serialize(writer, o);
                jarray.Add(writer.Token);
            }

            if (this.resourceEndpointMap.ContainsKey(resourceName))
            {
                // Wrapper key is snake-cased and pluralized: "BatteryReading" gives
                // {"battery_readings": [...]}. An empty sequence sends an empty array.
                resourceName = resourceName.PascalCaseToSnakeCase().Pluralize();

                json = new JObject { { resourceName, jarray } }.ToString(Formatting.None);
            }
            else
            {
                json = jarray.ToString();
            }

            return json;
        }

        private async Task<JObject> ProcessResponse(HttpResponseMessage result)
        {
            // 426 is returned as an errors object carrying the code instead of being parsed, and
            // it skips the recommended version update below.
            if (result.StatusCode == (System.Net.HttpStatusCode) 426/*Upgrade required*/)
            {
                return JObject.Parse($"{{ errors: {{ code: {(int) result.StatusCode} }} }}");
            }
            
            // If there is a new recommended app version, update it.
            IEnumerable<string> appVersion = new List<string>();
            // Only the first header value is stored; a missing or empty header leaves the stored
            // recommended version unchanged.
            if (result.Headers.TryGetValues("X-PelsaRix-Recommended-App-Version", out appVersion) &&
                appVersion.Any())
            {
                await AppStateHolder.UpdateState(state =>
                {
                    state.RecommendedAppVersion = appVersion.First();
                    return state;
                }).Unwrap();
            }

            // Workaround for Mono issue, seems to complain when you call absl errors on empty response
            if (result?.Content.Headers.ContentLength == 0)
                return new JObject();

            // Non-success statuses are not checked here; their body is parsed like any other, and
            // a body that is not a JSON object throws, which the callers catch and turn into null.
            string response = await result?.Content.ReadAsStringAsync();

            // Parsing runs on a thread pool thread to keep large responses off the calling thread.
            return await Task.Run(() => JObject.Parse(response));
        }

        public virtual async Task<JObject> Post<T>(String uri, T item)
        {
            // Serialization uses the unmapped name, so the wrapper decision happens before uri is
            // replaced by the endpoint path.
            var json = this.SerializeResource<T>(uri, item);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            // Get the proper resource name, transform Model to models, or keep model if not found
            string resourceName;
            this.resourceEndpointMap.TryGetValue(uri, out resourceName);
            // TryGetValue leaves resourceName null when there is no mapping, so the raw uri is
            // used as the path.
            uri = resourceName ?? uri; // If we have a mapping, override our original value

            // Plain string concatenation: the base URI needs a trailing slash, and uri must not
            // start with one, or the path joins wrongly.
            uri = getBaseUri() + uri; // Append our base url
            try
            {
                var result = await Client.PostAsync(uri, content);
                return await ProcessResponse(result);
            }
            catch (Exception e)
            {
                // Any failure, including a network error or a parse error, yields null, so callers
                // must treat null as failure.
                CrashReporter.LogEvent(TrackingEvents.APIFailedToPostData);
                Logger.Print("Error: Failed to post data for resource {0}: {1}", uri, e.Message);
                return null;
            }
        }

        public virtual async Task<JObject> PostMany<T>(String uri, IEnumerable<T> items)
        {
            var json = this.SerializeResources<T>(uri, items);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            // Get the proper resource name, transform Model to models, or keep model if not found
            string resourceName;
            this.resourceEndpointMap.TryGetValue(uri, out resourceName);
            uri = resourceName ?? uri; // If we have a mapping, override our original value

            uri = getBaseUri() + uri; // Append our base url
            try
            {
                var result = await Client.PostAsync(uri, content);
                return await ProcessResponse(result);
            }
            catch (Exception e)
            {
                CrashReporter.LogEvent(TrackingEvents.APIFailedToPostData);
                Logger.Print("Error: Failed to post data for resource {0}: {1}", uri, e.Message);
                return null;
            }
        }

        public virtual async Task<JObject> Put<T>(String uri, T item)
            where T : IRecordType
        {
            // Without an Id there is no record path, so nothing is sent and null is returned.
            if (Equals(item, default(T)) || item.Id == null)
            {
                return null;
            }

            var json = this.SerializeResource<T>(uri, item);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            // Get the proper resource name, transform Model to models, or keep model if not found
            string resourceName;
            this.resourceEndpointMap.TryGetValue(uri, out resourceName);
            uri = resourceName ?? uri; // If we have a resource name, override our original value

            // We've already checked that null !== item.Id, but the compiler warns (as it should) that item.Id may be null.
            uri = uri + "/" + item.Id;

            uri = getBaseUri() + uri; // Append our base url
            try
            {
                var result = await Client.PutAsync(uri, content);
                return await ProcessResponse(result);
            }
            catch (Exception e)
            {
                CrashReporter.LogEvent(TrackingEvents.APIFailedToPutData);
                Logger.Print("Error: Failed to put data: {0}", e.Message);
                return null;
            }
        }

        public virtual async Task<JObject> Delete(string uri, string id)
        {
            // A null id returns null without a request, the same result as a failed delete.
            if (id == null)
            {
                return null;
            }

            // Get the proper resource name, transform Model to models, or keep model if not found
            string resourceName;
            this.resourceEndpointMap.TryGetValue(uri, out resourceName);
            uri = resourceName ?? uri; // If we have a resource name, override our original value

            uri = uri + "/" + id;

            uri = getBaseUri() + uri; // Append our base url
            try
            {
                var result = await Client.DeleteAsync(uri);
                return await ProcessResponse(result);
            }
            catch (Exception e)
            {
                CrashReporter.LogEvent(TrackingEvents.APIFailedToDeleteData);
                Logger.Print("Warning: Failed to delete data: {0}", e.Message);
                return null;
            }
        }

        public virtual async Task<JObject> Get(string uri)
        {
            // Get the proper resource name, transform Model to models, or keep model if not found
            string resourceName;
            this.resourceEndpointMap.TryGetValue(uri, out resourceName);
            uri = resourceName ?? uri; // If we have a mapping, override our original value

            uri = getBaseUri() + uri; // Append our base url

            try
            {
                var result = await Client.GetAsync(uri);
                return await ProcessResponse(result);
            }
            catch (Exception e)
            {
                CrashReporter.LogEvent(TrackingEvents.APIFailedToFetchData);
                Logger.Print("Warning: Failed to fetch " + uri + " data: " + e.Message);
                return null;
            }
        }

        public async Task<JObject> GetWithParams(string uri, object param)
        {
            string resourceName;
            this.resourceEndpointMap.TryGetValue(uri, out resourceName);
            uri = resourceName ?? uri; // If we have a mapping, override our original uri value

            if (param != null)
            {
                // The path is already mapped here; Get then looks it up again, which finds nothing
                // for a path such as "batteries?x=1" and keeps it as is.
                uri += "?" + ApiParams.ToParamString(param);
            }

            return await Get(uri);
        }

        public virtual async Task<JObject> Get(string uri, string id)
        {
            // A null id returns null without a request, the same result as a failed fetch.
            if (id == null)
            {
                return null;
            }

            // Get the proper resource name, transform Model to models, or keep model if not found
            string resourceName;
            this.resourceEndpointMap.TryGetValue(uri, out resourceName);
            uri = resourceName ?? uri; // If we have a mapping, override our original value

            uri = uri + "/" + id;

            uri = getBaseUri() + uri; // Append our base url

            try
            {
                var result = await Client.GetAsync(uri);
                return await ProcessResponse(result);
            }
            catch (Exception e)
            {
                CrashReporter.LogEvent(TrackingEvents.APIFailedToFetchData);
                // uri already ends with the id here, so the logged path shows it twice.
                Logger.Print("Warning: Failed to fetch " + uri + "/" + id + " data: " + e.Message);
                return null;
            }
        }

        /*
         * FetchFile GETs a file from the server.
         */
        public async Task<String> FetchFile(String uri)
        {
            // Unlike the other calls there is no endpoint mapping and no exception handling, so
            // network errors reach the caller.
            uri = getBaseUri() + uri; // Append our base url
            var response = await Client.GetAsync(uri);
            if (response is {IsSuccessStatusCode:true})
            {
                // Saves the body to the helper's local path and returns what ReadAsFileAsync gives
                // back.
                return await response.Content.ReadAsFileAsync(FileAccessHelper.GetLocalPath());
            }
            else
            {
                CrashReporter.LogEvent(TrackingEvents.APIFailedToFetchFirmwareImage);
                Logger.Print("ERROR: Bad response received while fetching a firmware image: {0}",
                             response?.StatusCode);

                return null;
            }
        }

        public virtual void Dispose()
        {
            client?.Dispose();
        }
    }
}
