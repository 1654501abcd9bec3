/*
 * Provides two things. The first is an HttpContent extension that saves a response body to a file
 * named by its Content-Disposition header, refusing names that resolve outside the target folder.
 * The second is the organization API client, which keeps its authentication header in step with
 * the user session. Setup sets the org id and subscribes to session changes. Each change removes
 * the old header and adds a new one only when both email and token are non-empty.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
    public static class HttpContentExtensions
    {
        /// <summary>
        /// Quotes are trimmed from the header file name, and the combined path is then resolved.
        /// For example, path downloads with name ../x.bin resolves outside downloads and throws. An
        /// existing file also throws unless overwrite is set. The returned path is the combined
        /// one, not the fully resolved one.
        /// </summary>
        public static async Task<string> ReadAsFileAsync(this HttpContent content, string path, bool overwrite = false)
        {
            string filename = content.Headers.ContentDisposition.FileName.Trim('"');
            string pathname = Path.Combine(path, filename);

            string basePath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            // The trailing separator makes a sibling such as /data/dl2 fail the prefix test for
            // /data/dl.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPathname = Path.GetFullPath(pathname);
            if (!fullPathname.StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"File name {filename} does not resolve inside {path}.");
            }

            if (!overwrite && File.Exists(pathname))
            {
                throw new InvalidOperationException($"File {pathname} already exists.");
            }

            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(pathname, FileMode.Create, FileAccess.Write, FileShare.None);
                // The stream is closed whether the copy succeeds or fails; a failed copy then
                // throws.
                await content.CopyToAsync(fileStream).ContinueWith(
                    (copyTask) =>
                    {
                        fileStream.Close();
                        copyTask.GetAwaiter().GetResult();
                    });
                return pathname;
            }
            catch
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                    // A partly written file is not kept, so it is not taken for that version.
                    File.Delete(pathname);
                }
                throw;
            }
        }
    }

    public class OrganizationApi : Api, IOrganizationApi
    {
        private CompositeDisposable disposables { get;  set; }

        // Note: calling Setup() is required, as calling AppStateHolder while the DI container is being created
        // is circular (because the OrganizationApis may not be constructed at this time).
        public OrganizationApi(ILogPrinter logger, Config config, AppStateHolder appStateHolder, IAppVersion appVersion, IFileAccessHelper file, ICrashReporter crashReporter) :
            base(config, appVersion, logger, file, crashReporter, appStateHolder)
        {
        }

        /// <summary>
        /// Earlier subscriptions are disposed first, so calling Setup again leaves only one session
        /// subscription.
        /// </summary>
        public void Setup(string orgId)
        {
            Id = orgId;

            disposables?.Dispose();
            disposables = new CompositeDisposable();
            disposables.Add(AppStateHolder.UserSession.Subscribe(SessionChanged));
        }

        public override void Dispose()
        {
            disposables?.Dispose();
            base.Dispose();
        }

        ~OrganizationApi()
        {
            Dispose();
        }

        void SessionChanged(ApplicationState.UserSession session)
        {
            Logger.Print("Session changed for org {0}: email: {1}", Id, session?.Email);
            // The header is removed before the checks, so an incomplete session leaves the client
            // with no authentication header.
            Client.DefaultRequestHeaders.Remove(AUTH_KEY);
            var email = session?.Email;
            var token = session?.Token;
            if (session == null ||
                email == null || email == "" ||
                token == null || token == "")
            {
                Console.WriteLine("Got some empty values");
                Console.WriteLine("email: " + email);
                // Only whether the token is set is printed, never its value.
                Console.WriteLine("token: " + (string.IsNullOrEmpty(token) ? "(empty)" : "(set)"));
                Console.WriteLine($"session: {session}");
                return;
            }
            // For example, token t, email e and org 5 give Token token="t", email="e", org_id="5".
            var authString = "Token token=\"" + token + "\", email=\"" + email + "\", org_id=\"" + Id + "\"";
            Client.DefaultRequestHeaders.Add(AUTH_KEY, authString);
        }
    }
}
