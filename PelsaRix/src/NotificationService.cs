/*
 * Keeps platform notifications in step with the signed-in user, the chosen notification time and
 * changes to maintenance tasks. NotificationService caches the current user token and subscribes
 * to app-state streams: a session that lacks an email or a token cancels notifications, a new
 * token reschedules them, and a new notification time reschedules them while a user is signed in.
 * Task model changes are throttled to one second of quiet before they are passed on as
 * DataChanged. Web callbacks read and set the notification time and switch notifications on or off
 * for each organization.
 */
using System;
using System.Reactive.Linq;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaRix
{

    [Serializable]
    public class NotificationSettings
    {
        /// <summary>
        /// Sorts both lists by Id and compares them pairwise by OrgNotification's default equality,
        /// so order doesn't matter but counts do: [B, A] equals [A, B], but [A, A, B] does not
        /// equal [A, B].
        /// </summary>
        public static bool OrganizationListsAreEqual(
            IEnumerable<OrgNotification> current,
            IEnumerable<OrgNotification> updated)
        {
            var currentOrder = current.OrderBy(org => org.Id);
            var updatedOrder = updated.OrderBy(org => org.Id);

            return currentOrder.SequenceEqual(updatedOrder);
        }

        public OrgNotification[] Organizations { get; set; }
        public DateTime Time { get; set; }
    }

    [HasWebCallbacks]
    public class NotificationService : ServiceBase
    {
        protected INotificationIntegration NotificationIntegration { get; private set; }
        protected OrganizationRepository OrganizationRepository { get; private set; }
        DateTime CurrentNotificationTime { get; set; }
        /// <summary>
        /// Null means no signed-in user; the scheduling and data-change paths check this before
        /// calling the integration.
        /// </summary>
        string CurrentUserToken { get; set; }

        public NotificationService(
            AppStateHolder appStateHolder, 
            INotificationIntegration notificationIntegration,
            MaintenanceTaskRepository maintenanceTaskRepository,
            OrganizationHandlesRepository organizationHandlesRepository,
            UserHandlesRepository userHandlesRepository,
            OrganizationRepository orgRepository,
            ILogPrinter logger)
            : base(appStateHolder, organizationHandlesRepository, userHandlesRepository, logger)
        {
            this.NotificationIntegration = notificationIntegration;
            this.OrganizationRepository = orgRepository;
            // Seeded from the current state, so a later session emission carrying this same token
            // leaves notifications untouched.
            CurrentUserToken = this.AppStateHolder.LatestUserSession?.Token;
            CurrentNotificationTime = this.AppStateHolder.LatestNotificationTime;

            this.AppStateHolder.UserSession.Subscribe(SessionChanged);
            this.AppStateHolder.NotificationTime.Subscribe(NotificationTimeChanged);

            // Bursts of changes collapse into a single call after one quiet second; for example,
            // five saves 200 ms apart give one DataChanged about a second after the last save.
            var throttledChanges = maintenanceTaskRepository.ModelChangesSignal.Throttle(TimeSpan.FromSeconds(1));
            throttledChanges.Subscribe(ModelsChanged);
        }

        [WebCallback]
        public System.Threading.Tasks.Task<DateTime> GetNotificationTime()
        {
            return System.Threading.Tasks.Task.FromResult(this.AppStateHolder.LatestNotificationTime);
        }

        public void ModelsChanged(IEnumerable<string> ids)
        {
            DataChanged();
        }

        [WebCallback]
        public async System.Threading.Tasks.Task SetNotificationTime(DateTime newTime)
        {
            await this.AppStateHolder.UpdateState(state =>
            {
                state.NotificationTime = newTime;
                return state;
            }).Unwrap();
        }

        [WebCallback]
        public async System.Threading.Tasks.Task<bool> SetNotificationOrganizations(IEnumerable<Organization> organizations)
        {
            var success = false;

            if (CurrentUserToken != null)
            {
                var orgs = await this.UserModelRepositories.OrganizationRepository.FindAll();


                var changedOrgs = new List<Organization>();

                foreach (var org in organizations)
                {
                    var foundOrg = orgs.FirstOrDefault(o => o.Id == org.Id);
                    if (foundOrg != null)
                    {
                        if (foundOrg.Notify != org.Notify)
                        {
                            foundOrg.Notify = org.Notify;
                            changedOrgs.Add(foundOrg);
                        }
                    }
                }

                if (changedOrgs.Any())
                {
                    await this.UserModelRepositories.OrganizationRepository.InsertOrReplaceAll(changedOrgs);
                    this.NotificationIntegration.NotificationOrganizationsChanged(changedOrgs);
                }

                success = true;
            }

            return success;
        }

        void SessionChanged(ApplicationState.UserSession session)
        {
            // A session missing either its email or its token counts as signed out, and so does a
            // null session.
            if (session?.Email == null || session?.Token == null)
            {
                CurrentUserToken = null;
                this.NotificationIntegration.CancelNotifications();
            }
            else if (session.Token != CurrentUserToken)
            {
                // The token is stored before scheduling, because ScheduleNotifications does
                // nothing while it is null.
                CurrentUserToken = session.Token;
                ScheduleNotifications();
            }
        }

        public void ScheduleNotifications()
        {
            if (CurrentUserToken != null)
            {
                this.NotificationIntegration.ScheduleNotifications();
            }
        }

        public void DataChanged()
        {
            if (CurrentUserToken != null)
            {
                this.NotificationIntegration.DataChanged();
            }
        }

        /// <summary>
        /// The integration is asked to reschedule, but newTime is not passed to it.
        /// </summary>
        void NotificationTimeChanged(DateTime newTime)
        {
            if (CurrentUserToken != null)
            {
                this.NotificationIntegration.ScheduleNotifications();
            }
        }

        /// <summary>
        /// Unlike the other forwarding methods, this one does not check for a signed-in user.
        /// </summary>
        public void ShowNotifications()
        {
            this.NotificationIntegration.ShowNotifications();
        }
    }
}
