/*
 * Exposes web callbacks that wipe local data at different scopes: everything, all but
 * authentication and bluetooth data, one organization, the current user, or the selected
 * organization. Each follows the same order: app state first, then the handle repositories, then
 * the SQLite connection factory. ResetCurrentData delegates to ResetDataForOrganization.
 */
using System.Linq;
using System.Threading.Tasks;
using System;
using SimpleInjector;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Security.Cryptography;
using XLabs.Serialization;


namespace PelsaRix
{
    [HasWebCallbacks]
    public class ResetService
    {
        public ResetService(AppStateHolder appStateHolder, OrganizationHandlesRepository orgHandlesRepo, UserHandlesRepository userHandlesRepo, ISQLiteConnectionFactory sqliteConnectionFactory)
        {
            this.sqliteConnectionFactory = sqliteConnectionFactory;
            this.orgHandlesRepo = orgHandlesRepo;
            this.userHandlesRepo = userHandlesRepo;
            this.appStateHolder = appStateHolder;
        }

        private AppStateHolder appStateHolder { get; }
        private OrganizationHandlesRepository orgHandlesRepo { get; }
        private UserHandlesRepository userHandlesRepo { get; }
        private ISQLiteConnectionFactory sqliteConnectionFactory { get; }

        [WebCallback]
        public async Task<bool> ResetAll()
        {
            // Unlike ResetLocalData, bluetooth is not paused and there is no delay before
            // deleting.
            await appStateHolder.Reset();
            await orgHandlesRepo.DestroyAll();
            await userHandlesRepo.DestroyAll();
            sqliteConnectionFactory.DeleteAll();
            return true;
        }

        /// <summary>
        /// Resets all local data except that relating to authentication or bluetooth
        /// </summary>
        [WebCallback]
        public async Task<bool> ResetLocalData()
        {
            // Clears the last-updated times and pauses bluetooth before anything is deleted;
            // Unwrap awaits the inner task that UpdateState returns.
            await appStateHolder.UpdateState((state) =>
            {
                state.LastUpdatedTimes = state.LastUpdatedTimes.Clear();
                state.BluetoothPaused = true;
                return state;
            }).Unwrap();
            await Task.Delay(TimeSpan.FromSeconds(2));

            await orgHandlesRepo.DestroyAll();
            await userHandlesRepo.DestroyAll();
            sqliteConnectionFactory.DeleteAll();
            // Bluetooth resumes only if every step above completed; an exception leaves it paused.
            await appStateHolder.UpdateState((state) =>
            {
                state.BluetoothPaused = false;
                return state;
            }).Unwrap();
            return true;
        }

        /// <summary>
        /// Reset all local data relating to an organization
        /// </summary>
        /// <param name="organizationId">GUID or null </param>
        [WebCallback]
        public async Task<bool> ResetDataForOrganization(string organizationId)
        {
            await appStateHolder.ResetOrganization(organizationId);
            await orgHandlesRepo.DestroyForId(organizationId);
            sqliteConnectionFactory.DeleteForOrganization(organizationId);
            return true;
        }

        /// <summary>
        /// Reset all local data relating to the current user
        /// </summary>
        [WebCallback]
        public async Task<bool> DeleteCurrentUser()
        {
          // Takes the first session the observable emits; with no session or no token nothing is
          // reset and false is returned.
          var session = await appStateHolder.UserSession.FirstAsync();
          var token = session?.Token;
          if (token != null) {
              // Uses LatestOrganizationId, not the CurrentOrganizationId observable that
              // ResetCurrentData reads.
              await appStateHolder.ResetOrganization(appStateHolder.LatestOrganizationId);
              await userHandlesRepo.DestroyCurrentHandle();
              // The session token, not an id, selects which data the factory deletes.
              sqliteConnectionFactory.DeleteForUser(token);
              return true;
          } else {
              return false;
          }
        }

        /// <summary>
        /// Reset all local data relating to the currently selected organization
        /// </summary>
        [WebCallback]
        public async Task<bool> ResetCurrentData()
        {
            // Takes the first emitted id and passes it on even if it is null.
            var id = await appStateHolder.CurrentOrganizationId.FirstAsync();
            return await ResetDataForOrganization(id);
        }
    }
}
