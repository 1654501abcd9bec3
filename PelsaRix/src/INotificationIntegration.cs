/*
 * Notification contract: cancel synchronously, schedule or show asynchronously, and take void
 * callbacks when the time, organizations or data change.
 */
using System;
using PelsaRix;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaRix {
    public interface INotificationIntegration {
        void CancelNotifications();
        Task ScheduleNotifications();
        Task ShowNotifications();
        void NotificationTimeChanged(DateTime newTime);
        void NotificationOrganizationsChanged(IEnumerable<Organization> orgs);
        void DataChanged();
    }
}
