// Stands in for Android.App.AlarmManager, AlarmType, PendingIntent and PendingIntentFlags of the
// Xamarin.Android bindings. An alarm is a timer: when it is due, its PendingIntent's broadcast is
// delivered on the main Looper to a new instance of the BroadcastReceiver the intent names. Setting,
// cancelling and firing an alarm each print one line ("alarm", "alarm-cancel", "broadcast").
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public class AlarmManager : Java.Lang.Object
    {
        public const long IntervalDay = 24 * 60 * 60 * 1000L;

        readonly List<(PendingIntent operation, Timer timer)> alarms = new List<(PendingIntent, Timer)>();

        /// <summary>
        /// Replaces any alarm for an equal PendingIntent. A trigger time in the past fires at once.
        /// </summary>
        public void SetRepeating(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation)
        {
            Cancel(operation, print: false);
            var due = Math.Max(0, triggerAtMillis - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var timer = new Timer(_ => operation.Send(), null, due, intervalMillis);
            lock (alarms)
            {
                alarms.Add((operation, timer));
            }
            HostOutput.Line("alarm", new
            {
                type = type.ToString(),
                triggerAt = DateTimeOffset.Now.AddMilliseconds(due).ToString("o"),
                intervalMillis,
                receiver = operation.Intent.Component?.ClassName,
                action = operation.Intent.Action,
            });
        }

        public void Cancel(PendingIntent operation)
        {
            Cancel(operation, print: true);
        }

        void Cancel(PendingIntent operation, bool print)
        {
            List<Timer> cancelled = new List<Timer>();
            lock (alarms)
            {
                alarms.RemoveAll(alarm =>
                {
                    if (!alarm.operation.Equals(operation))
                    {
                        return false;
                    }
                    cancelled.Add(alarm.timer);
                    return true;
                });
            }
            foreach (var timer in cancelled)
            {
                timer.Dispose();
                if (print)
                {
                    HostOutput.Line("alarm-cancel", new
                    {
                        receiver = operation.Intent.Component?.ClassName,
                        action = operation.Intent.Action,
                    });
                }
            }
        }
    }

    public enum AlarmType
    {
        RtcWakeup = 0,
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        readonly int requestCode;

        PendingIntent(int requestCode, Intent intent)
        {
            this.requestCode = requestCode;
            Intent = intent;
        }

        internal Intent Intent { get; }

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent(requestCode, intent);
        }

        /// <summary>
        /// Delivers the broadcast on the main Looper to a new instance of the receiver the intent
        /// names.
        /// </summary>
        public void Send()
        {
            new Handler(Looper.MainLooper).Post(() =>
            {
                HostOutput.Line("broadcast", new
                {
                    receiver = Intent.Component?.ClassName,
                    action = Intent.Action,
                });
                if (Intent.ComponentType != null)
                {
                    var receiver = (BroadcastReceiver)Activator.CreateInstance(Intent.ComponentType);
                    receiver.OnReceive(Application.Context, Intent);
                }
            });
        }

        /// <summary>
        /// Equal when made for the same request code and an equal intent, as Android matches them.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is PendingIntent other && other.requestCode == requestCode && other.Intent.FilterEquals(Intent);
        }

        public override int GetHashCode()
        {
            return requestCode ^ (Intent.Action?.GetHashCode() ?? 0) ^ (Intent.ComponentType?.GetHashCode() ?? 0);
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x04000000,
        UpdateCurrent = 0x08000000,
        CancelCurrent = 0x10000000,
        NoCreate = 0x20000000,
        OneShot = 0x40000000,
    }
}
