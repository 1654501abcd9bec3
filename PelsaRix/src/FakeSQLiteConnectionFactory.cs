/*
 * Implements ISQLiteConnectionFactory without deleting or migrating anything: the delete methods
 * have empty bodies, and each open method returns a new async connection at once. The two demo
 * methods and OpenAndMigrateForOrganization ignore their arguments and share one fixed database
 * name. OpenAndMigrateOrgForUser uses the token itself as the database name.
 */
using SQLite;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class FakeSQLiteConnectionFactory : ISQLiteConnectionFactory
    {
        /// <summary>
        /// Defaults to /tmp; the open methods do not build their names from it.
        /// </summary>
        public string RootDatabasePath { get; set; } = "/tmp";

        public void DeleteAll()
        {
        }

        public void DeleteForOrganization(string organizationId)
        {
        }

        public void DeleteForUser(string token)
        {
        }

        public Task<SQLiteAsyncConnection> OpenAndMigrateForDemo(string demoOrgId, bool forceReset)
        {
            return Task.FromResult<SQLiteAsyncConnection>(new SQLiteAsyncConnection("raptor", true));
        }

        public Task<SQLiteAsyncConnection> OpenAndMigrateForOrganization(string organizationId)
        {
            return Task.FromResult(new SQLiteAsyncConnection("raptor", true));
        }

        public Task<SQLiteAsyncConnection> OpenAndMigrateUserForDemo(string userToken, bool forceReset)
        {
            return Task.FromResult(new SQLiteAsyncConnection("raptor", true));
        }

        public Task<SQLiteAsyncConnection> OpenAndMigrateOrgForUser(string token)
        {
            return Task.FromResult(new SQLiteAsyncConnection(token, true));
        }
    }
}
