// Stands in for the company's REST API that the app syncs with (PelsaRix/src: Api.cs, SyncWorker.cs,
// OrgSyncEngine.cs, UserSyncEngine.cs, OrganizationApi.cs, UserApi.cs). A small working server on a
// loopback address: it stores per organisation what the app posts and answers every call the app
// makes (records, memberships, the bulk pull, the firmware download, the version gate).
//
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
//       [--data FILE.json] [--firmware FOLDER] [--min-app-version X] [--recommended-app-version Y]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dalrador.SemVer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Main runs the server; Build makes it for a test to start in-process (StartAsync, then read
/// app.Urls for the bound address, which gives the real port after "--urls http://127.0.0.1:0").
/// </summary>
public static class ApiServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// A resource path of Api.cs's map and the key its records are wrapped in (Api.SerializeResource:
    /// the snake-cased type name). Global resources belong to users, the others to the organisation
    /// named by org_id in the Authorization header.
    /// </summary>
    class Resource
    {
        public string Path;
        public string Key;
        public bool Global;
        public string ListKey => Path.Contains('/') ? Key : Path;
    }

    const string EventDataPath = "maintenance_events/data";

    static readonly Resource[] Resources = new[]
    {
        new Resource { Path = "tags", Key = "tag" },
        new Resource { Path = "batteries", Key = "battery" },
        new Resource { Path = "chargers", Key = "charger" },
        new Resource { Path = "battery_statuses", Key = "battery_status" },
        new Resource { Path = "battery_exceptions", Key = "battery_exception" },
        new Resource { Path = "battery_readings", Key = "battery_reading" },
        new Resource { Path = "battery_trackers", Key = "battery_tracker" },
        new Resource { Path = "maintenance_events", Key = "maintenance_event" },
        new Resource { Path = "maintenance_tasks", Key = "maintenance_task" },
        new Resource { Path = EventDataPath, Key = "maintenance_event_data" },
        new Resource { Path = "scheduled_maintenance_tasks", Key = "scheduled_maintenance_task" },
        new Resource { Path = "battery_tracker_configurations", Key = "battery_tracker_configuration" },
        new Resource { Path = "invites", Key = "invite" },
        new Resource { Path = "organization_memberships", Key = "membership", Global = true },
        new Resource { Path = "organizations", Key = "organization", Global = true },
        new Resource { Path = "users", Key = "user", Global = true },
    };

    /// <summary>
    /// Longest first, so "maintenance_events/data" is found before "maintenance_events".
    /// </summary>
    static readonly Resource[] ResourcesByPathLength = Resources.OrderByDescending(r => r.Path.Length).ToArray();

    /// <summary>
    /// The file name pattern BatteryTrackerFirmwareRepository reads the version from.
    /// </summary>
    static readonly Regex FirmwareName = new Regex(@"_(?<major>\d+)_(?<minor>\d+)_(?<patch>\d+)\.bin$");

    static readonly Regex AuthField = new Regex(@"(\w+)\s*=\s*""([^""]*)""");

    class Caller
    {
        public string Email;
        public string OrgId;
    }

    class Firmware
    {
        public string File;
        public string Name;
        public string Version;
    }

    public static int Main(string[] args)
    {
        WebApplication app;
        try
        {
            app = Build(args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine("ApiServer: " + e.Message);
            return 2;
        }
        app.Run();
        return 0;
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(ApiServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var config = builder.Configuration;

        var urls = config["urls"] ?? DefaultUrl;
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            Uri uri;
            IPAddress address;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                !IPAddress.TryParse(uri.Host.Trim('[', ']'), out address) || !IPAddress.IsLoopback(address))
            {
                throw new ArgumentException($"--urls {url}: only a loopback address such as {DefaultUrl} is allowed");
            }
        }
        builder.WebHost.UseUrls(urls);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        SemanticVersion minAppVersion = default;
        var minText = config["min-app-version"];
        if (minText != null && !TryParseVersion(minText, out minAppVersion))
        {
            throw new ArgumentException($"--min-app-version {minText} is not a semantic version");
        }
        var recommended = config["recommended-app-version"];
        var store = new ApiStore(config["data"] == null ? null : Path.GetFullPath(config["data"]));
        var firmwareFolder = config["firmware"] == null ? null : Path.GetFullPath(config["firmware"]);

        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            if (recommended != null)
            {
                context.Response.Headers["X-PelsaRix-Recommended-App-Version"] = recommended;
            }
            SemanticVersion appVersion;
            if (minText != null &&
                !(TryParseVersion(context.Request.Headers["X-PelsaRixAppVersion"], out appVersion) && appVersion >= minAppVersion))
            {
                context.Response.StatusCode = 426;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync("{\"errors\":{\"code\":426}}");
                return;
            }
            await next(context);
        });

        app.MapGet("/bulk", (HttpContext context) => Bulk(context, store, firmwareFolder));
        app.MapGet("/organization_memberships", (HttpContext context) => Memberships(context, store));
        app.MapGet("/battery_tracker_firmware", (HttpContext context) => FirmwareDownload(context, firmwareFolder));
        app.Map("/{**path}", (HttpContext context, string path) => Records(context, path, store));
        return app;
    }

    static bool TryParseVersion(string text, out SemanticVersion version)
    {
        version = default;
        try
        {
            return text != null && SemanticVersion.TryParse(text.Trim(), out version);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    static IResult Json(JToken body, int status = 200)
    {
        return Results.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);
    }

    /// <summary>
    /// The answer SyncWorker.ParseResponse(s) reads: errors (empty, or keyed by field, or for a
    /// batch by record id) and updates (property → value to set on the app's record).
    /// </summary>
    static IResult Answer(JObject errors, JObject updates, int status)
    {
        return Json(new JObject { { "errors", errors }, { "updates", updates } }, status);
    }

    /// <summary>
    /// A refusal of the whole request. For a batch it is given to each record by id, as the app
    /// only sees errors keyed by the ids it posted.
    /// </summary>
    static IResult Refuse(int status, JObject errors, JArray batch)
    {
        if (batch != null)
        {
            var byRecord = new JObject();
            foreach (var record in batch.OfType<JObject>())
            {
                byRecord[ApiStore.Str(record["id"]) ?? ""] = errors.DeepClone();
            }
            errors = byRecord;
        }
        return Answer(errors, new JObject(), status);
    }

    /// <summary>
    /// Reads Authorization: Token token="…", email="…"[, org_id="…"]; any token is accepted, the
    /// e-mail names the user. Null without an e-mail.
    /// </summary>
    static Caller ReadCaller(HttpRequest request)
    {
        string header = request.Headers.Authorization;
        if (header == null || !header.TrimStart().StartsWith("Token ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var fields = new Dictionary<string, string>();
        foreach (Match match in AuthField.Matches(header))
        {
            fields[match.Groups[1].Value] = match.Groups[2].Value;
        }
        string email, orgId;
        fields.TryGetValue("email", out email);
        fields.TryGetValue("org_id", out orgId);
        return string.IsNullOrEmpty(email) ? null : new Caller { Email = email, OrgId = string.IsNullOrEmpty(orgId) ? null : orgId };
    }

    static IResult NoCaller(JArray batch = null)
    {
        return Refuse(401, ApiStore.Errors("authorization", "must be Token token=\"…\", email=\"…\""), batch);
    }

    static IResult NoOrganization(JArray batch = null)
    {
        return Refuse(400, ApiStore.Errors("org_id", "is required in the Authorization header"), batch);
    }

    /// <summary>
    /// POST/PUT/DELETE/GET of {path}[/{id}] for every resource of the map.
    /// </summary>
    static async Task<IResult> Records(HttpContext context, string path, ApiStore store)
    {
        path = path ?? "";
        var resource = ResourcesByPathLength.FirstOrDefault(r => path == r.Path || path.StartsWith(r.Path + "/", StringComparison.Ordinal));
        var id = resource == null || path == resource.Path ? null : path.Substring(resource.Path.Length + 1);
        if (resource == null || (id != null && (id.Length == 0 || id.Contains('/'))))
        {
            return Json(new JObject { { "errors", ApiStore.Errors("path", $"no resource at /{path}") } }, 404);
        }
        var method = context.Request.Method;

        // The body is {"<key>": {record}}, or {"<keys>": [records]} for a batch (Api.SerializeResources).
        JToken sent = null;
        if (HttpMethods.IsPost(method) || HttpMethods.IsPut(method))
        {
            string text;
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
            {
                text = await reader.ReadToEndAsync();
            }
            try
            {
                var body = ApiStore.Parse(text) as JObject;
                sent = body?[resource.Key] ?? body?[resource.ListKey] ?? (body?.Count == 1 ? body.Properties().First().Value : null);
            }
            catch (JsonException)
            {
            }
            if (!(sent is JObject) && !(sent is JArray && HttpMethods.IsPost(method)))
            {
                return Answer(ApiStore.Errors(resource.Key, "is missing from the body"), new JObject(), 400);
            }
        }
        var batch = sent as JArray;

        var caller = ReadCaller(context.Request);
        if (caller == null)
        {
            return NoCaller(batch);
        }
        var orgId = resource.Global ? null : caller.OrgId;
        if (!resource.Global && orgId == null)
        {
            return NoOrganization(batch);
        }

        lock (store)
        {
            if (HttpMethods.IsGet(method))
            {
                if (id == null)
                {
                    return Json(new JObject { { resource.ListKey, new JArray(ApiStore.Live(store.Table(orgId, resource.Path))) } });
                }
                var found = store.Find(orgId, resource.Path, id);
                return found == null
                    ? Json(new JObject { { "errors", ApiStore.Errors("id", "not found") } }, 404)
                    : Json(new JObject { { resource.Key, found } });
            }
            if (HttpMethods.IsPost(method) && id == null)
            {
                JObject updates;
                if (batch == null)
                {
                    var recordErrors = store.Create(orgId, resource.Path, (JObject)sent, caller.Email, out updates);
                    if (recordErrors != null)
                    {
                        return Answer(recordErrors, new JObject(), 422);
                    }
                    store.Save();
                    return Answer(new JObject(), updates, 201);
                }
                var errors = new JObject();
                var allUpdates = new JObject();
                var created = 0;
                foreach (var item in batch)
                {
                    var record = item as JObject;
                    var recordId = record == null ? null : ApiStore.Str(record["id"]);
                    updates = null;
                    var recordErrors = record == null
                        ? ApiStore.Errors("record", "must be an object")
                        : store.Create(orgId, resource.Path, record, caller.Email, out updates);
                    if (recordErrors != null)
                    {
                        errors[recordId ?? ""] = recordErrors;
                        continue;
                    }
                    created++;
                    if (updates.Count > 0)
                    {
                        allUpdates[recordId] = updates;
                    }
                }
                store.Save();
                return Answer(errors, allUpdates, errors.Count == 0 ? 201 : created > 0 ? 200 : 422);
            }
            if (HttpMethods.IsPut(method) && id != null)
            {
                int status;
                var errors = store.Update(orgId, resource.Path, id, (JObject)sent, out status);
                if (errors == null)
                {
                    store.Save();
                }
                return Answer(errors ?? new JObject(), new JObject(), status);
            }
            if (HttpMethods.IsDelete(method) && id != null)
            {
                var errors = store.Delete(orgId, resource.Path, id);
                if (errors == null)
                {
                    store.Save();
                }
                return Answer(errors ?? new JObject(), new JObject(), errors == null ? 200 : 404);
            }
        }
        return Json(new JObject { { "errors", ApiStore.Errors("method", $"{method} is not allowed on /{path}") } }, 405);
    }

    /// <summary>
    /// With organization_id (OrgSyncEngine.SyncUsers): that organisation's users and memberships.
    /// Without (UserSyncEngine.Sync): the caller's organisations and memberships.
    /// </summary>
    static IResult Memberships(HttpContext context, ApiStore store)
    {
        var caller = ReadCaller(context.Request);
        if (caller == null)
        {
            return NoCaller();
        }
        string orgId = context.Request.Query["organization_id"];
        lock (store)
        {
            if (!string.IsNullOrEmpty(orgId))
            {
                var memberships = store.MembershipsOfOrganization(orgId).ToList();
                return Json(new JObject
                {
                    { "users", new JArray(MemberUsers(store, memberships)) },
                    { "organization_memberships", new JArray(memberships) },
                });
            }
            var mine = store.MembershipsOfUser((string)store.UserFor(caller.Email)["id"]).ToList();
            var organizations = mine.Select(m => store.Find(null, "organizations", ApiStore.Str(m["organization_id"])))
                                    .Where(o => o != null).Distinct();
            return Json(new JObject
            {
                { "organizations", new JArray(organizations) },
                { "organization_memberships", new JArray(mine) },
            });
        }
    }

    static IEnumerable<JObject> MemberUsers(ApiStore store, IEnumerable<JObject> memberships)
    {
        return memberships.Select(m => store.Find(null, "users", ApiStore.Str(m["user_id"])))
                          .Where(u => u != null).Distinct();
    }

    /// <summary>
    /// bulk?groups=…&amp;latest_battery_tracker_firmware=…&amp;updated_after=… (OrgSyncEngine.FetchBulk):
    /// each group named (all when none is) with its records changed at or after updated_after,
    /// deletions included as "deleted_at": true; without updated_after the live records. Event data
    /// is grouped by its maintenance_type as "&lt;type&gt;_maintenance_event_data"; "users" brings
    /// the members with organization_memberships. latest_battery_tracker_firmware is the newest
    /// firmware the server holds.
    /// </summary>
    static IResult Bulk(HttpContext context, ApiStore store, string firmwareFolder)
    {
        var caller = ReadCaller(context.Request);
        if (caller == null)
        {
            return NoCaller();
        }
        var orgId = caller.OrgId;
        if (orgId == null)
        {
            return NoOrganization();
        }
        DateTime? after;
        if (!TryParseTime(context.Request.Query["updated_after"], out after))
        {
            return Json(new JObject { { "errors", ApiStore.Errors("updated_after", "is not a time") } }, 400);
        }
        var groups = ReadGroups(context.Request.Query);

        var result = new JObject();
        lock (store)
        {
            var eventData = store.Table(orgId, EventDataPath);
            groups = groups ?? Resources.Where(r => !r.Global && r.Path != EventDataPath).Select(r => r.Path)
                                        .Concat(ApiStore.All(eventData).Select(EventDataGroup).Distinct())
                                        .Append("users").ToList();
            foreach (var group in groups)
            {
                if (group == "users" || group == "organization_memberships")
                {
                    var memberships = store.MembershipsOfOrganization(orgId).ToList();
                    result["users"] = new JArray(MemberUsers(store, memberships));
                    result["organization_memberships"] = new JArray(memberships);
                    continue;
                }
                IEnumerable<JObject> records = Enumerable.Empty<JObject>();
                if (Resources.Any(r => !r.Global && r.Path == group && r.Path != EventDataPath))
                {
                    records = ApiStore.All(store.Table(orgId, group));
                }
                else if (group.EndsWith("maintenance_event_data", StringComparison.Ordinal))
                {
                    records = ApiStore.All(eventData).Where(r => EventDataGroup(r) == group);
                }
                result[group] = new JArray(records.Where(r => after == null ? !ApiStore.IsDeleted(r) : ApiStore.UpdatedAt(r) >= after.Value));
            }
        }
        var firmware = NewestFirmware(firmwareFolder);
        if (firmware != null)
        {
            result["latest_battery_tracker_firmware"] = firmware.Version;
        }
        return Json(result);
    }

    static string EventDataGroup(JObject record)
    {
        var type = ApiStore.Str(record["maintenance_type"]);
        return type == null ? "maintenance_event_data" : type + "_maintenance_event_data";
    }

    /// <summary>
    /// groups[]=a&amp;groups[]=b, as ApiParams sends them; null when none is named.
    /// </summary>
    static List<string> ReadGroups(IQueryCollection query)
    {
        var names = query["groups[]"].ToList();
        return names.Count == 0 ? null : names;
    }

    /// <summary>
    /// Empty gives null (no lower bound); otherwise UTC ISO 8601 as ApiParams sends it.
    /// </summary>
    static bool TryParseTime(string text, out DateTime? time)
    {
        time = null;
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }
        var parsed = DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value);
        time = value;
        return parsed;
    }

    /// <summary>
    /// GET battery_tracker_firmware: the newest .bin with the file name the app saves it under
    /// (HttpContentExtensions.ReadAsFileAsync reads Content-Disposition).
    /// </summary>
    static IResult FirmwareDownload(HttpContext context, string firmwareFolder)
    {
        if (ReadCaller(context.Request) == null)
        {
            return NoCaller();
        }
        var firmware = NewestFirmware(firmwareFolder);
        if (firmware == null)
        {
            return Json(new JObject { { "errors", ApiStore.Errors("firmware", "none is available") } }, 404);
        }
        context.Response.Headers.ContentDisposition = "attachment; filename=" + firmware.Name;
        return Results.Bytes(File.ReadAllBytes(firmware.File), "application/octet-stream");
    }

    /// <summary>
    /// The .bin named like "raptor_1_37_0.bin" with the highest version, in the folder given with
    /// --firmware, else in PelsaRix/assets/firmware found above the current or the app's
    /// directory. Null when there is none.
    /// </summary>
    static Firmware NewestFirmware(string folder)
    {
        folder = folder ?? FindFirmwareFolder();
        if (folder == null || !Directory.Exists(folder))
        {
            return null;
        }
        Firmware newest = null;
        var newestVersion = default(SemanticVersion);
        foreach (var file in Directory.GetFiles(folder, "*.bin").OrderBy(f => f, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(file);
            var match = FirmwareName.Match(name);
            int major, minor, patch;
            if (!match.Success ||
                !int.TryParse(match.Groups["major"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out major) ||
                !int.TryParse(match.Groups["minor"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out minor) ||
                !int.TryParse(match.Groups["patch"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out patch))
            {
                continue;
            }
            var version = new SemanticVersion(major, minor, patch);
            if (newest == null || version >= newestVersion)
            {
                // The version text is the file's own digits, as the app reads them from the name.
                newest = new Firmware
                {
                    File = file,
                    Name = name,
                    Version = $"{match.Groups["major"].Value}.{match.Groups["minor"].Value}.{match.Groups["patch"].Value}",
                };
                newestVersion = version;
            }
        }
        return newest;
    }

    static string FindFirmwareFolder()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            for (var directory = new DirectoryInfo(start); directory != null; directory = directory.Parent)
            {
                var candidate = Path.Combine(directory.FullName, "PelsaRix", "assets", "firmware");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        return null;
    }
}
