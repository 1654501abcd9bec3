// The launcher: stands in for the Android OS starting the app. It makes a data folder the app's
// personal folder (HOME and XDG_DOCUMENTS_DIR point at it), creates the Application, plugs in the
// simulated radios, runs MainActivity through OnCreate/OnStart/OnResume on the main Looper and
// prints "ready" once the app has started. Then it plays the user and the web page, one stdin line at a time, until "quit":
//   Invoke|Subscribe|Unsubscribe <json>   what the web page sends to the app's web view
//   scan <code>                           the QR scanner shown sees this code
//   serial <text>                         the paired Bluetooth serial device sends this line
//   back                                  the back key
//   background | foreground               the user leaves the app / comes back to it
// Options: --data DIR (the data folder; default "data" in the launcher's output folder),
//          --tracker SERIAL (repeatable: a simulated tracker with this serial).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.OS;
using Newtonsoft.Json.Linq;
using PelsaRix;
using Plugin.BLE;
using ZXing.Net.Mobile.Forms;

namespace AndroidHost
{
    static class Program
    {
        static readonly Instrumentation instrumentation = new Instrumentation();
        static Handler mainHandler;
        static MainActivity activity;
        static bool inForeground;

        static int Main(string[] args)
        {
            var dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
            var trackers = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if ((args[i] == "--data" || args[i] == "--tracker") && i + 1 < args.Length)
                {
                    if (args[i] == "--data")
                    {
                        dataFolder = args[++i];
                    }
                    else
                    {
                        trackers.Add(args[++i]);
                    }
                }
                else
                {
                    Console.Error.WriteLine("usage: AndroidHost [--data DIR] [--tracker SERIAL]...");
                    return 2;
                }
            }

            dataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(dataFolder);
            // The app's personal folder is Environment.GetFolderPath(SpecialFolder.Personal): on
            // Linux $XDG_DOCUMENTS_DIR, else $HOME/Documents, and "" while that does not exist.
            // Both point at the data folder.
            Environment.SetEnvironmentVariable("HOME", dataFolder);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", dataFolder);

            Looper.PrepareMainLooper();
            mainHandler = new Handler(Looper.MainLooper);

            var application = new Android.App.Application();
            instrumentation.CallApplicationOnCreate(application);
            application.RegisterActivityLifecycleCallbacks(new ActivityWatcher());

            // The BLE radio: FakeAdapter carries the bytes between the app and the simulated
            // trackers (FakeAdapter is in stubs/Robotics.Mobile.Fake, compiled into the app).
            ((BluetoothLE)CrossBluetoothLE.Current).Adapter = new Robotics.Mobile.Fake.Bluetooth.LE.FakeAdapter();
            // The classic Bluetooth radio: one paired serial-port device, the source of "serial" lines.
            BluetoothAdapter.DefaultAdapter.AddBondedDevice("Serial Device", "00:00:00:00:00:01");

            mainHandler.Post(() =>
            {
                activity = (MainActivity)instrumentation.NewActivity(typeof(MainActivity), application);
                instrumentation.CallActivityOnCreate(activity, null);
                instrumentation.CallActivityOnStart(activity);
                instrumentation.CallActivityOnResume(activity);
                inForeground = true;
                WhenStarted(() => OnAppStarted(trackers));
            });

            try
            {
                Looper.Loop();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("FATAL EXCEPTION: main");
                Console.Error.WriteLine(e);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// MainActivity loads the app once its setup has finished; this waits, on the main thread,
        /// until the app's OnStart has run.
        /// </summary>
        static void WhenStarted(Action then)
        {
            if (activity.StartedApplication != null)
            {
                then();
            }
            else
            {
                mainHandler.PostDelayed(() => WhenStarted(then), 20);
            }
        }

        static void OnAppStarted(List<string> trackers)
        {
            // The trackers around the phone: the app's simulated tracker answers for each serial
            // and advertises it through the FakeAdapter.
            if (trackers.Any())
            {
                var container = ((App)Xamarin.Forms.Application.Current).Container;
                var fakeRaptor = container.GetInstance<FakeRaptor>();
                // A bootloaded tracker comes back on the bundled firmware, the image the app sends.
                fakeRaptor.FirmwareVersionAfterBootload = Dalrador.SemVer.SemanticVersion.Parse(
                    container.GetInstance<BatteryTrackerFirmwareRepository>().ExtractDefaultVersion());
                fakeRaptor.Start(trackers);
                trackers.ForEach(serial => fakeRaptor.Advertise(serial));
            }

            Console.WriteLine("ready");
            new Thread(ReadCommands) { Name = "stdin", IsBackground = true }.Start();
        }

        /// <summary>
        /// Web page lines are delivered on this thread, as the web view's JavaScript bridge calls
        /// back off the main thread; what the user does goes to the main thread. End of input
        /// quits like "quit".
        /// </summary>
        static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                var space = line.IndexOf(' ');
                var command = space < 0 ? line : line.Substring(0, space);
                var argument = space < 0 ? string.Empty : line.Substring(space + 1);
                try
                {
                    switch (command)
                    {
                        case "quit":
                            mainHandler.Post(Looper.MainLooper.Quit);
                            return;
                        case "Invoke":
                        case "Subscribe":
                        case "Unsubscribe":
                            // The page only ever sends JSON; the app's handlers would crash on
                            // anything else.
                            JToken.Parse(argument);
                            WebView().InvokeCallback(command, argument);
                            break;
                        case "scan":
                            mainHandler.Post(() => Scan(argument));
                            break;
                        case "serial":
                            if (BluetoothAdapter.DefaultAdapter.SendFromBondedDevices(Encoding.UTF8.GetBytes(argument + "\n")) == 0)
                            {
                                Console.Error.WriteLine("serial: no Bluetooth serial connection is open");
                            }
                            break;
                        case "back":
                            mainHandler.Post(activity.OnBackPressed);
                            break;
                        case "background":
                            mainHandler.Post(Background);
                            break;
                        case "foreground":
                            mainHandler.Post(Foreground);
                            break;
                        default:
                            Console.Error.WriteLine($"unknown command: {command}");
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"{command}: {e.GetType().Name}: {e.Message}");
                }
            }
            mainHandler.Post(Looper.MainLooper.Quit);
        }

        static PelsaRixWebView WebView()
        {
            return ((App)Xamarin.Forms.Application.Current).Container.GetInstance<PelsaRixWebView>();
        }

        static void Scan(string code)
        {
            var page = MainActivity.ShownPage();
            if (page is ZXingScannerPage scanner)
            {
                scanner.Scan(code);
            }
            else
            {
                Console.Error.WriteLine($"scan: the page shown is {page?.GetType().Name ?? "none"}, not the QR scanner");
            }
        }

        static void Background()
        {
            if (inForeground && !activity.IsFinishing)
            {
                inForeground = false;
                instrumentation.CallActivityOnPause(activity);
                instrumentation.CallActivityOnStop(activity);
            }
        }

        static void Foreground()
        {
            if (!inForeground && !activity.IsFinishing)
            {
                inForeground = true;
                instrumentation.CallActivityOnRestart(activity);
                instrumentation.CallActivityOnStart(activity);
                instrumentation.CallActivityOnResume(activity);
            }
        }

        /// <summary>
        /// When MainActivity is destroyed (closed by the app or by the back key), the launcher
        /// prints "finished" and ends.
        /// </summary>
        sealed class ActivityWatcher : Android.App.Application.IActivityLifecycleCallbacks
        {
            public void OnActivityDestroyed(Activity destroyed)
            {
                if (destroyed == activity)
                {
                    Console.WriteLine("finished");
                    Looper.MainLooper.Quit();
                }
            }

            public void OnActivityCreated(Activity created, Bundle savedInstanceState)
            {
            }

            public void OnActivityPaused(Activity paused)
            {
            }

            public void OnActivityResumed(Activity resumed)
            {
            }

            public void OnActivitySaveInstanceState(Activity saved, Bundle outState)
            {
            }

            public void OnActivityStarted(Activity started)
            {
            }

            public void OnActivityStopped(Activity stopped)
            {
            }
        }
    }
}
