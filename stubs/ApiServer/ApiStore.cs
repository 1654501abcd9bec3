// Stands in for the company's REST API (see ApiServer.cs): the records that server keeps, per
// organisation, in memory, and optionally across restarts in the JSON file given with --data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// "global" holds the tables organizations, users and organization_memberships; "orgs" holds one
/// table per resource path for each organisation id. A table maps record ids to the records as the
/// app sent them, plus the "updated_at" the server sets. A deleted record stays as a tombstone with
/// "deleted_at": true (what OrgModelRepository.SyncTable reads) so that a later bulk pull tells the
/// app to drop it; memberships are removed outright. Callers lock the store around every use.
/// </summary>
public class ApiStore
{
    const string UsersPath = "users";
    const string OrganizationsPath = "organizations";
    const string MembershipsPath = "organization_memberships";
    const string InvitesPath = "invites";

    readonly string dataPath;
    readonly JObject root;

    public ApiStore(string dataPath)
    {
        this.dataPath = dataPath;
        root = dataPath != null && File.Exists(dataPath) ? (JObject)Parse(File.ReadAllText(dataPath)) : new JObject();
    }

    /// <summary>
    /// Dates stay the strings the app sent, so a record is answered back exactly as it came.
    /// </summary>
    public static JToken Parse(string json)
    {
        using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
        {
            return JToken.ReadFrom(reader);
        }
    }

    public static string Now()
    {
        return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    }

    public static string Str(JToken token)
    {
        var value = (token as JValue)?.Value;
        var text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(text) ? null : text;
    }

    public static bool IsDeleted(JObject record)
    {
        return record.Value<bool?>("deleted_at") == true;
    }

    public static DateTime UpdatedAt(JObject record)
    {
        DateTime time;
        return DateTime.TryParse(Str(record["updated_at"]), CultureInfo.InvariantCulture,
                                 DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time)
            ? time : DateTime.MinValue;
    }

    public static JObject Errors(string field, string message)
    {
        return new JObject { { field, new JArray(message) } };
    }

    /// <summary>
    /// orgId null gives the global table.
    /// </summary>
    public JObject Table(string orgId, string path)
    {
        var scope = orgId == null ? Child(root, "global") : Child(Child(root, "orgs"), orgId);
        return Child(scope, path);
    }

    static JObject Child(JObject parent, string name)
    {
        var child = parent[name] as JObject;
        if (child == null)
        {
            child = new JObject();
            parent[name] = child;
        }
        return child;
    }

    public static IEnumerable<JObject> All(JObject table)
    {
        return table.Properties().Select(p => (JObject)p.Value);
    }

    public static IEnumerable<JObject> Live(JObject table)
    {
        return All(table).Where(r => !IsDeleted(r));
    }

    public JObject Find(string orgId, string path, string id)
    {
        var record = Table(orgId, path)[id] as JObject;
        return record == null || IsDeleted(record) ? null : record;
    }

    /// <summary>
    /// The user an e-mail names; made on first sight, as sign-in is not rebuilt here.
    /// </summary>
    public JObject UserFor(string email)
    {
        var user = UserByEmail(email);
        if (user == null)
        {
            user = new JObject { { "id", Guid.NewGuid().ToString() }, { "email", email }, { "updated_at", Now() } };
            Table(null, UsersPath)[(string)user["id"]] = user;
            Save();
        }
        return user;
    }

    JObject UserByEmail(string email)
    {
        return Live(Table(null, UsersPath))
            .FirstOrDefault(u => string.Equals(Str(u["email"]), email, StringComparison.OrdinalIgnoreCase));
    }

    public IEnumerable<JObject> MembershipsOfOrganization(string orgId)
    {
        return Live(Table(null, MembershipsPath)).Where(m => Str(m["organization_id"]) == orgId);
    }

    public IEnumerable<JObject> MembershipsOfUser(string userId)
    {
        return Live(Table(null, MembershipsPath)).Where(m => Str(m["user_id"]) == userId);
    }

    /// <summary>
    /// Membership ids are integers (OrganizationRecord.MembershipId is an int).
    /// </summary>
    JObject AddMembership(string orgId, string userId, string ownership, bool admin)
    {
        var table = Table(null, MembershipsPath);
        var next = root.Value<long?>("next_membership_id") ?? 1;
        while (table[next.ToString(CultureInfo.InvariantCulture)] != null)
        {
            next++;
        }
        root["next_membership_id"] = next + 1;
        var now = Now();
        var membership = new JObject
        {
            { "id", next }, { "organization_id", orgId }, { "user_id", userId },
            { "ownership", ownership }, { "admin", admin }, { "created_at", now }, { "updated_at", now },
        };
        table[next.ToString(CultureInfo.InvariantCulture)] = membership;
        return membership;
    }

    /// <summary>
    /// Stores a new record. Returns the errors for it (an id that is missing or already taken, a
    /// user's e-mail that is missing or taken) or null; updates gets what the app must copy onto
    /// its record: a new organization makes its poster a member and answers the membership.
    /// </summary>
    public JObject Create(string orgId, string path, JObject posted, string callerEmail, out JObject updates)
    {
        updates = new JObject();
        // The app sends an invite's id as its "token" (InviteRecord.Id is not serialized).
        var id = Str(posted["id"]) ?? (path == InvitesPath ? Str(posted["token"]) : null);
        if (id == null)
        {
            return Errors("id", "can't be blank");
        }
        var table = Table(orgId, path);
        if (table[id] != null)
        {
            return Errors("id", "has already been taken");
        }
        var emailErrors = path == UsersPath ? CheckEmail(id, posted) : null;
        if (emailErrors != null)
        {
            return emailErrors;
        }

        var record = (JObject)posted.DeepClone();
        record.Remove("deleted_at");
        record["updated_at"] = Now();
        table[id] = record;

        if (path == OrganizationsPath)
        {
            var membership = AddMembership(id, (string)UserFor(callerEmail)["id"], "owner", true);
            updates["membership_id"] = membership["id"];
            updates["ownership"] = membership["ownership"];
        }
        return null;
    }

    /// <summary>
    /// Copies the posted fields onto the stored record. Returns null, or the errors with the HTTP
    /// status to answer (404 for an unknown id).
    /// </summary>
    public JObject Update(string orgId, string path, string id, JObject posted, out int status)
    {
        status = 404;
        var record = Find(orgId, path, id);
        if (record == null)
        {
            return Errors("id", "not found");
        }
        status = 422;
        var emailErrors = path == UsersPath && posted["email"] != null ? CheckEmail(id, posted) : null;
        if (emailErrors != null)
        {
            return emailErrors;
        }
        foreach (var property in posted.Properties())
        {
            if (property.Name != "id" && property.Name != "updated_at" && property.Name != "deleted_at")
            {
                record[property.Name] = property.Value.DeepClone();
            }
        }
        record["updated_at"] = Now();
        status = 200;
        return null;
    }

    public JObject Delete(string orgId, string path, string id)
    {
        var record = Find(orgId, path, id);
        if (record == null)
        {
            return Errors("id", "not found");
        }
        if (path == MembershipsPath)
        {
            Table(null, MembershipsPath).Remove(id);
        }
        else
        {
            record["deleted_at"] = true;
            record["updated_at"] = Now();
        }
        return null;
    }

    JObject CheckEmail(string userId, JObject posted)
    {
        var email = Str(posted["email"]);
        if (email == null)
        {
            return Errors("email", "can't be blank");
        }
        var owner = UserByEmail(email);
        return owner != null && Str(owner["id"]) != userId ? Errors("email", "has already been taken") : null;
    }

    public void Save()
    {
        if (dataPath == null)
        {
            return;
        }
        var temporary = dataPath + ".tmp";
        File.WriteAllText(temporary, root.ToString(Formatting.Indented));
        File.Move(temporary, dataPath, true);
    }
}
