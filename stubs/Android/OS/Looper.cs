// Stands in for Android.OS.Looper and Android.OS.Handler: the main thread's message queue. On a
// device the OS runs it; here the launcher calls Looper.PrepareMainLooper() and Looper.Loop() on its
// main thread, and everything Android runs "on the main thread" (activity lifecycle, broadcasts,
// Device.BeginInvokeOnMainThread, Device.StartTimer) is posted to it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        [ThreadStatic]
        static Looper threadLooper;
        static Looper mainLooper;

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        volatile bool quitting;

        Looper()
        {
            Thread = Thread.CurrentThread;
        }

        public static Looper MainLooper => mainLooper;

        public Thread Thread { get; }

        public bool IsCurrentThread => Thread == Thread.CurrentThread;

        /// <summary>
        /// Makes the calling thread the main thread. Like Xamarin.Android on the UI thread, it also
        /// installs a SynchronizationContext, so an await started there resumes there.
        /// </summary>
        public static void PrepareMainLooper()
        {
            if (mainLooper != null)
            {
                throw new InvalidOperationException("The main Looper has already been prepared.");
            }
            threadLooper = mainLooper = new Looper();
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(mainLooper));
        }

        /// <summary>
        /// Runs the queued messages until Quit. An exception from a message ends the loop, as it
        /// crashes the app on a device.
        /// </summary>
        public static void Loop()
        {
            var looper = threadLooper ?? throw new InvalidOperationException("No Looper; Looper.PrepareMainLooper() wasn't called on this thread.");
            foreach (var message in looper.queue.GetConsumingEnumerable())
            {
                if (looper.quitting)
                {
                    break;
                }
                message();
            }
        }

        /// <summary>
        /// Ends Loop; messages still queued are dropped, later posts return false.
        /// </summary>
        public void Quit()
        {
            quitting = true;
            queue.CompleteAdding();
        }

        internal bool Enqueue(Action message)
        {
            try
            {
                queue.Add(message);
                return true;
            }
            catch (InvalidOperationException)
            {
                // The looper has quit.
                return false;
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;

        public Handler(Looper looper)
        {
            this.looper = looper ?? throw new ArgumentNullException(nameof(looper));
        }

        public bool Post(Action action)
        {
            return looper.Enqueue(action);
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, delayMillis)))
                .ContinueWith(_ => looper.Enqueue(action), TaskScheduler.Default);
            return true;
        }
    }

    sealed class LooperSynchronizationContext : SynchronizationContext
    {
        readonly Looper looper;

        public LooperSynchronizationContext(Looper looper)
        {
            this.looper = looper;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            looper.Enqueue(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
