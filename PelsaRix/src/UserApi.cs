using System.Net.Http.Headers;

namespace PelsaRix
{
    /// <summary>
    /// Provides the user-level API client. Setup stores the user token as Id and rebuilds the
    /// authentication header from that token and the latest session email.
    /// </summary>
    public class UserApi : Api, IUserApi
    {
        private AppStateHolder appStateHolder;
        public UserApi(ILogPrinter logger, Config config, AppStateHolder appStateHolder, IAppVersion appVersion, IFileAccessHelper file, ICrashReporter crashReporter) :
            base(config, appVersion, logger, file, crashReporter, appStateHolder)
        {
            this.appStateHolder = appStateHolder;
        }

        public void Setup(string userToken)
        {
            Id = userToken;
            // The header is removed first, so repeated Setup calls leave at most one. Without a
            // session email, none is added.
            Client.DefaultRequestHeaders.Remove(AUTH_KEY);
            var maybeSession = appStateHolder.LatestUserSession;
            if (maybeSession != null && maybeSession.Email != null)
            {
                var authString = "Token token=\"" + Id + "\", email=\"" + maybeSession.Email + "\"";
                Client.DefaultRequestHeaders.Add(AUTH_KEY, authString);
            }
        }
    }
}
