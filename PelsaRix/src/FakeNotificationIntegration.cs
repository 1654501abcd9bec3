/*
 * Implements INotificationIntegration with members that do nothing. No notification is scheduled,
 * shown or cancelled, and the time, organization and data change callbacks are ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class FakeNotificationIntegration : INotificationIntegration
    {
        public IEnumerable<OrgNotification> NotificationOrganizations()
        {
            // A new empty list is built on each call, so callers that add to it do not affect
            // later calls.
            return new List<OrgNotification>();
        }
        void INotificationIntegration.CancelNotifications()
        {
            //no-op
        }

        /// <summary>
        /// These methods are marked async but contain no await, so the task they return is already
        /// completed.
        /// </summary>
        async Task INotificationIntegration.ScheduleNotifications()
        {
            //no-op
        }

        async Task INotificationIntegration.ShowNotifications()
        {
            //no-op
        }

        void INotificationIntegration.NotificationTimeChanged(DateTime newTime)
        {
            //no-op
        }

        void INotificationIntegration.NotificationOrganizationsChanged(IEnumerable<Organization> orgs)
        {
            //no-op
        }

        void INotificationIntegration.DataChanged()
        {
            //no-op
        }
    }
}
