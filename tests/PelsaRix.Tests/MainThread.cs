using System;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;

namespace PelsaRix
{
    /// <summary>
    /// The main thread the app posts to (Device.BeginInvokeOnMainThread), as Forms.Init and the
    /// main Looper give it on the phone: started once for the test process and looping on a
    /// background thread for the rest of the run (a Looper cannot be unprepared).
    /// </summary>
    public static class MainThread
    {
        static readonly object gate = new object();

        public static void Ensure()
        {
            lock (gate)
            {
                if (Looper.MainLooper == null)
                {
                    var prepared = new ManualResetEventSlim();
                    new Thread(() =>
                    {
                        Looper.PrepareMainLooper();
                        prepared.Set();
                        while (true)
                        {
                            // An exception from a message ends Loop (on a device, the app); here it
                            // is printed and the loop goes on, so one test cannot end the run.
                            try
                            {
                                Looper.Loop();
                                return;
                            }
                            catch (Exception e)
                            {
                                Console.Error.WriteLine(e);
                            }
                        }
                    }) { Name = "main", IsBackground = true }.Start();
                    prepared.Wait();
                }
                if (!Xamarin.Forms.Forms.IsInitialized)
                {
                    Xamarin.Forms.Forms.Init(null, null);
                }
            }
        }

        public static Task Run(Action action)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            new Handler(Looper.MainLooper).Post(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }
    }
}
