// Stands in for Android.App.Service, IntentService, ServiceAttribute and IntentFilterAttribute of
// the Xamarin.Android bindings. Context.StartService creates the service (or reuses the running
// one) and calls OnStartCommand on the main Looper; an IntentService handles its intents one by one
// on its own worker thread and stops itself when none is left.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public abstract class Service : ContextWrapper
    {
        static readonly Dictionary<Type, Service> running = new Dictionary<Type, Service>();
        static int lastStartId;

        int latestStartId;

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnDestroy()
        {
        }

        /// <summary>
        /// Stops the service unless it was started again after startId.
        /// </summary>
        public void StopSelf(int startId)
        {
            lock (running)
            {
                if (startId != latestStartId || !running.TryGetValue(GetType(), out var service) || service != this)
                {
                    return;
                }
                running.Remove(GetType());
            }
            // OnDestroy runs at once on the caller's thread; Android delivers it later on the main
            // thread.
            OnDestroy();
        }

        internal static ComponentName Start(Intent intent)
        {
            var type = intent.ComponentType ?? throw new ArgumentException("Service Intent must be explicit: " + intent.Action);
            new Handler(Looper.MainLooper).Post(() =>
            {
                Service service;
                bool created = false;
                int startId = Interlocked.Increment(ref lastStartId);
                lock (running)
                {
                    if (!running.TryGetValue(type, out service))
                    {
                        service = (Service)Activator.CreateInstance(type);
                        running.Add(type, service);
                        created = true;
                    }
                    service.latestStartId = startId;
                }
                if (created)
                {
                    service.OnCreate();
                }
                service.OnStartCommand(intent, 0, startId);
            });
            // The component is returned without checking that such a service exists; Android
            // returns null when none is found.
            return intent.Component;
        }
    }

    public abstract class IntentService : Service
    {
        readonly string name;
        readonly Queue<(Intent intent, int startId)> pending = new Queue<(Intent, int)>();
        bool working;

        protected IntentService(string name)
        {
            this.name = name;
        }

        protected abstract void OnHandleIntent(Intent intent);

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            lock (pending)
            {
                pending.Enqueue((intent, startId));
                if (!working)
                {
                    working = true;
                    // This worker thread ends when the queue empties, and the next intent starts a
                    // new one; Android's IntentService keeps one worker thread from OnCreate until
                    // OnDestroy.
                    new Thread(Work) { Name = "IntentService[" + name + "]", IsBackground = true }.Start();
                }
            }
            return StartCommandResult.NotSticky;
        }

        void Work()
        {
            while (true)
            {
                (Intent intent, int startId) next;
                lock (pending)
                {
                    if (pending.Count == 0)
                    {
                        working = false;
                        return;
                    }
                    next = pending.Dequeue();
                }
                OnHandleIntent(next.intent);
                new Handler(Looper.MainLooper).Post(() => StopSelf(next.startId));
            }
        }
    }

    public enum StartCommandResult
    {
        StickyCompatibility = 0,
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }
}
