/*
 * Starts MainActivity through Android Instrumentation lifecycle calls on the main thread and waits
 * for the app it starts. It then sends two bridge calls to the app's web view and reads the
 * JavaScript replies from captured console output, one while the activity is resumed and one after
 * it is paused and stopped. The environment variables, the Forms application and the Bluetooth
 * adapter are saved first and restored in finally, and the temporary data folder is deleted, so
 * later tests see the same process-wide state.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using NUnit.Framework;
using Plugin.BLE;

namespace PelsaRix
{
    /// <summary>
    /// The program's start: MainActivity on the Android stand-in, as the launcher runs it.
    /// </summary>
    public class StartTests
    {
        [Test]
        public async Task MainActivityStartsAndItsWebViewAnswersTheWebPage()
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            var documents = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");
            var previousApp = Xamarin.Forms.Application.Current;
            var previousAdapter = CrossBluetoothLE.Current.Adapter;
            // The app's personal folder, where its storage and databases go.
            var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelsarix-start-" + Guid.NewGuid())).FullName;
            var instrumentation = new Instrumentation();
            MainActivity activity = null;
            try
            {
                // Both variables point at the folder, so paths built from either land inside it.
                Environment.SetEnvironmentVariable("HOME", data);
                Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", data);
                ((BluetoothLE)CrossBluetoothLE.Current).Adapter = previousAdapter ?? new Robotics.Mobile.Fake.Bluetooth.LE.FakeAdapter();
                using (var console = new CapturedConsole())
                {
                    MainThread.Ensure();
                    // Lifecycle order as Android runs it: application OnCreate, then the activity
                    // is created, gets OnCreate with no saved state, then OnStart and OnResume.
                    await MainThread.Run(() =>
                    {
                        var application = new Application();
                        instrumentation.CallApplicationOnCreate(application);
                        activity = (MainActivity)instrumentation.NewActivity(typeof(MainActivity), application);
                        instrumentation.CallActivityOnCreate(activity, null);
                        instrumentation.CallActivityOnStart(activity);
                        instrumentation.CallActivityOnResume(activity);
                    });
                    // StartedApplication can be set after the lifecycle calls return, so it is
                    // polled every 20 ms, failing once 30000 ms have been waited.
                    for (var waited = 0; activity.StartedApplication == null; waited += 20)
                    {
                        Assert.Less(waited, 30000, "The app did not start.");
                        await Task.Delay(20);
                    }
                    var webView = ((App)activity.StartedApplication).Container.GetInstance<PelsaRixWebView>();

                    // Asks for AppStateService.GetFullAppVersion with an empty payload and
                    // callback id "1".
                    webView.InvokeCallback("Invoke", "{\"FuncName\":\"AppStateService.GetFullAppVersion\",\"Payload\":\"[]\",\"Callback\":\"1\"}");
                    // The reply is found by its prefix, which carries the callback id, and must
                    // hold null and the version JSON.
                    Assert.AreEqual("xamarinCallbacks.returnValues([\"1\",null,[\"{\\\"version\\\":\\\"1.0.0\\\",\\\"build\\\":\\\"1\\\"}\"]])",
                        await console.Line("xamarinCallbacks.returnValues([\"1\","));

                    // The user leaves the app.
                    await MainThread.Run(() =>
                    {
                        // Pause then stop, as when the user leaves; AppIsInTheForeground must then
                        // answer false.
                        instrumentation.CallActivityOnPause(activity);
                        instrumentation.CallActivityOnStop(activity);
                    });
                    webView.InvokeCallback("Invoke", "{\"FuncName\":\"AppStateService.AppIsInTheForeground\",\"Payload\":\"[]\",\"Callback\":\"2\"}");
                    Assert.AreEqual("xamarinCallbacks.returnValues([\"2\",null,[\"false\"]])", await console.Line("xamarinCallbacks.returnValues([\"2\","));
                }
            }
            finally
            {
                if (activity != null)
                {
                    // The activity is finished on the main thread, only if it was created.
                    await MainThread.Run(activity.Finish);
                }
                Xamarin.Forms.Application.Current = previousApp;
                ((BluetoothLE)CrossBluetoothLE.Current).Adapter = previousAdapter;
                Environment.SetEnvironmentVariable("HOME", home);
                Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
                // A folder still in use may refuse deletion; that IOException is ignored so
                // cleanup does not hide the test's own result.
                try
                {
                    Directory.Delete(data, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
