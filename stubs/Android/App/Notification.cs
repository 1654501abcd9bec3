// Stands in for Android.App.Notification, Notification.Builder, NotificationChannel,
// NotificationImportance and NotificationManager of the Xamarin.Android bindings, and for the
// system icon ids in Android.Resource. A posted notification is printed as one stdout line
// "notification {...}", its removal as "notification-cancel {...}".
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.App
{
    public sealed class Notification : Java.Lang.Object
    {
        internal string ChannelId { get; private set; }

        internal string Title { get; private set; }

        internal string Text { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            /// <summary>
            /// The icon is ignored, so a notification built without one is still posted; Android
            /// refuses to post a notification with no valid small icon.
            /// </summary>
            public Builder SetSmallIcon(int icon)
            {
                return this;
            }

            public Notification Build()
            {
                return notification;
            }
        }
    }

    public sealed class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; }

        public NotificationImportance Importance { get; }
    }

    public enum NotificationImportance
    {
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
    }

    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
        readonly HashSet<int> shown = new HashSet<int>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (channels)
            {
                // A channel whose id already exists is replaced outright here; Android keeps the
                // existing channel and updates only some of its settings.
                channels[channel.Id] = channel;
            }
        }

        /// <summary>
        /// Shows the notification, or replaces the one shown with the same id. As on Android 8+, a
        /// notification for a channel never created is dropped with an error in the log.
        /// </summary>
        public void Notify(int id, Notification notification)
        {
            lock (channels)
            {
                if (!channels.ContainsKey(notification.ChannelId ?? ""))
                {
                    Android.Util.Log.Error("NotificationService", $"No Channel found for notification id {id}, channel {notification.ChannelId}");
                    return;
                }
                shown.Add(id);
            }
            HostOutput.Line("notification", new
            {
                id,
                channel = notification.ChannelId,
                title = notification.Title,
                text = notification.Text,
            });
        }

        public void Cancel(int id)
        {
            bool wasShown;
            lock (channels)
            {
                wasShown = shown.Remove(id);
            }
            if (wasShown)
            {
                HostOutput.Line("notification-cancel", new { id });
            }
        }

        public void CancelAll()
        {
            int[] ids;
            lock (channels)
            {
                ids = shown.ToArray();
            }
            foreach (var id in ids)
            {
                Cancel(id);
            }
        }
    }
}

namespace Android
{
    public sealed class Resource
    {
        public sealed class Drawable
        {
            public const int IcDialogInfo = 17301659;
        }
    }
}
