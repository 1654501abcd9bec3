/*
 * Opens SQLite connections per organization, per user token or for demo data, each returned as a
 * Task<SQLiteAsyncConnection>. The delete calls are synchronous and cover organization, user and
 * all scopes.
 */
using SQLite;
using Xamarin.Forms;
using System.Threading.Tasks;
using PelsaRix;

namespace PelsaRix {
    public interface ISQLiteConnectionFactory {
        Task<SQLiteAsyncConnection> OpenAndMigrateForOrganization(string organizationId);
        Task<SQLiteAsyncConnection> OpenAndMigrateOrgForUser(string token);
        Task<SQLiteAsyncConnection> OpenAndMigrateForDemo(string demoOrgId, bool forceReset);
        Task<SQLiteAsyncConnection> OpenAndMigrateUserForDemo(string userToken, bool resetFromDefault);
        void DeleteAll();
        void DeleteForOrganization(string organizationId);
        void DeleteForUser(string token);
    }
}
