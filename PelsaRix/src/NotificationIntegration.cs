using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Util;

namespace PelsaRix
{
    /// <summary>
    /// A daily alarm at the notification time wakes NotificationReceiver, whose
    /// BackgroundNotificationService syncs and then calls ShowNotifications. The task counts are
    /// taken when the notifications are shown.
    /// </summary>
    public class NotificationIntegration : INotificationIntegration
    {
        const string ReminderAction = "com.peltatec.pelsarix.pelsarix.BackgroundNotificationService";
        const string ChannelId = "maintenance_reminders";
        const int OverdueNotificationId = 1;
        const int DueTodayNotificationId = 2;

        readonly Context context;
        readonly NotificationBase notificationBase;
        readonly AppStateHolder appStateHolder;
        readonly ICrashReporter crashReporter;

        public NotificationIntegration(Context context, NotificationBase notificationBase, AppStateHolder appStateHolder, ICrashReporter crashReporter)
        {
            this.context = context;
            this.notificationBase = notificationBase;
            this.appStateHolder = appStateHolder;
            this.crashReporter = crashReporter;
        }

        AlarmManager Alarms => (AlarmManager)context.GetSystemService(Context.AlarmService);

        NotificationManager Notifications => (NotificationManager)context.GetSystemService(Context.NotificationService);

        /// <summary>
        /// The same request code and intent each time, so a new schedule replaces the old alarm and
        /// Cancel finds it.
        /// </summary>
        PendingIntent ReminderIntent()
        {
            var intent = new Intent(context, typeof(NotificationReceiver)).SetAction(ReminderAction);
            return PendingIntent.GetBroadcast(context, 0, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
        }

        public Task ScheduleNotifications()
        {
            Schedule(appStateHolder.LatestNotificationTime);
            return Task.CompletedTask;
        }

        public void NotificationTimeChanged(DateTime newTime)
        {
            Schedule(newTime);
        }

        /// <summary>
        /// Only the time of day counts (a time given in UTC is taken at its local time of day); the
        /// first alarm is the next such time from now.
        /// </summary>
        void Schedule(DateTime time)
        {
            var timeOfDay = time.Kind == DateTimeKind.Utc
                ? (DateTime.UtcNow.Date + time.TimeOfDay).ToLocalTime().TimeOfDay
                : time.TimeOfDay;
            var next = DateTime.Today + timeOfDay;
            if (next <= DateTime.Now)
            {
                next = next.AddDays(1);
            }
            var triggerAtMillis = new DateTimeOffset(next).ToUnixTimeMilliseconds();
            Alarms.SetRepeating(AlarmType.RtcWakeup, triggerAtMillis, AlarmManager.IntervalDay, ReminderIntent());
        }

        /// <summary>
        /// Stops the daily alarm and takes away the notifications shown.
        /// </summary>
        public void CancelNotifications()
        {
            Alarms.Cancel(ReminderIntent());
            Notifications.CancelAll();
        }

        /// <summary>
        /// One notification for the overdue tasks and one for the tasks due today, each with the
        /// text NotificationBase builds; a count of zero takes its notification away. A failure is
        /// reported and logged, not thrown.
        /// </summary>
        public async Task ShowNotifications()
        {
            try
            {
                var overdue = await notificationBase.OverdueTaskCount(RefDate.Today);
                var dueToday = await notificationBase.DueTaskCount(RefDate.Today);

                var notifications = Notifications;
                notifications.CreateNotificationChannel(new NotificationChannel(ChannelId, "Maintenance reminders", NotificationImportance.Default));
                Show(notifications, OverdueNotificationId, DueType.Overdue, overdue);
                Show(notifications, DueTodayNotificationId, DueType.DueToday, dueToday);
            }
            catch (Exception e)
            {
                crashReporter.LogHandledException(TrackingEvents.AndroidNotificationIntegrationFailure, e);
                Log.Error("PelsaRix", $"Failed to show notifications: {e}");
            }
        }

        void Show(NotificationManager notifications, int id, DueType dueType, NotificationInfo info)
        {
            if (info.TaskCount == 0)
            {
                notifications.Cancel(id);
                return;
            }
            var notification = new Notification.Builder(context, ChannelId)
                .SetSmallIcon(Android.Resource.Drawable.IcDialogInfo)
                .SetContentTitle("PelsaRix")
                .SetContentText(notificationBase.BuildAlertString(dueType, info.TaskCount, info.OrgCount))
                .Build();
            notifications.Notify(id, notification);
        }

        /// <summary>
        /// Which organizations notify is read when the notifications are shown; nothing scheduled
        /// depends on it.
        /// </summary>
        public void NotificationOrganizationsChanged(IEnumerable<Organization> orgs)
        {
        }

        /// <summary>
        /// The counts are taken when the notifications are shown; nothing scheduled depends on the
        /// data.
        /// </summary>
        public void DataChanged()
        {
        }
    }
}
