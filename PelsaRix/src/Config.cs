/*
 * Supplies the API base URI, taken from the host stored in app state or, when none is stored, from
 * the default set in the constructor. Load is exposed to the web layer and writes the host into
 * app state and sets Environment.
 */
using System;
using System.Threading.Tasks;

namespace PelsaRix
{
    [HasWebCallbacks]
    public class Config
    {
        private AppStateHolder appStateHolder;
        private string defaultApiHost;

        public class Data
        {
            public string Environment { get; set; }

            public string ApiHost { get; set; }
        }

        public Uri ApiBaseUri { get { return new Uri(appStateHolder.LatestApiHost ?? this.defaultApiHost); } }

        public string Environment { get; set; }

        public Config(AppStateHolder appStateHolder)
        {
            this.appStateHolder = appStateHolder;
            this.defaultApiHost = "https://app.service.example";
        }

        [WebCallback]
        public async Task<bool> Load(Data data)
        {
            await appStateHolder.UpdateState((state) =>
            {
                // Parsing through Uri first means a malformed host throws before the state is
                // changed; ToString yields the normalized form.
                state.ApiHost = new Uri(data.ApiHost).ToString();
                return state;
            }).Unwrap();

            Environment = data.Environment;
            return true;
        }
    }
}
