/*
 * Drives the app's Bluetooth cycle and exposes commands that change shared app state.
 * OverseeBluetoothActivity loops forever: it starts scanning when allowed, waits for the work
 * conditions to decide, stops scanning, and only then runs the connection worker, so connection
 * work always starts with the scanner stopped. The focus and pause methods only write one field
 * each into the AppStateHolder state, and the disconnect stream comes straight from the device
 * manager.
 */
using System;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class ConnectionOverseer
    {
        private readonly IDeviceManager deviceManager;
        private readonly AppStateHolder appStateHolder;
        private readonly ScanningActions scanningActions;
        private readonly IWorkConditions workConditions;
        private readonly ConnectionWorker connectionWorker;

        public ConnectionOverseer(
            AppStateHolder appStateHolder,
            ScanningActions scanningActions,
            IDeviceManager deviceManager,
            IWorkConditions workConditions,
            ConnectionWorker connectionWorker)
        {
            this.connectionWorker = connectionWorker;
            this.deviceManager = deviceManager;
            this.workConditions = workConditions;
            this.scanningActions = scanningActions;
            this.appStateHolder = appStateHolder;
        }

        /// <summary>
        /// Never returns normally, so callers run it as a long-lived task. StopScanning is called
        /// whether or not work starts, so each pass begins again from a stopped scanner.
        /// </summary>
        public async Task OverseeBluetoothActivity()
        {
            Console.WriteLine("Connection Overseer is overseeing bluetooth actvity");

            while (true)
            {
                await scanningActions.StartScanningWhenPossible();

                // Scanning is still on while this waits, so advertisements keep arriving until the
                // decision is made.
                bool shouldStartWork = await workConditions.ShouldStartWork();
                await scanningActions.StopScanning();

                if (shouldStartWork)
                {
                    await connectionWorker.DoAllRequestedWork();
                }
            }
        }

        /// <summary>
        /// Each setter here mutates the state it is handed and returns it, which is the shape
        /// UpdateState expects.
        /// </summary>
        public async Task SetFocusedTracker(string trackerSerial) { 
            Console.WriteLine("Setting focused tracker to " + trackerSerial);
            await appStateHolder.UpdateState(state =>
            {
                state.FocusedTracker = trackerSerial;

                return state;
            });
        }

        /// <summary>
        /// Clearing is expressed as an empty serial rather than null, so FocusedTracker stays a
        /// string either way.
        /// </summary>
        public async Task ClearFocusedTracker()
        {
            await SetFocusedTracker("");
        }
        
        public async Task PauseBluetoothActivity()
        {
            Console.WriteLine("Pausing bluetooth activity");
            await appStateHolder.UpdateState(state =>
            {
                state.BluetoothPaused = true;

                return state;
            });
        }

        public async Task ResumeBluetoothActivity() {
            Console.WriteLine("Resuming bluetooth activity");
            await appStateHolder.UpdateState(state => {
                state.BluetoothPaused = false;

                return state;
            });
        }

        /// <summary>
        /// Forwards the manager's stream unchanged; its items are tracker serial numbers, not
        /// devices.
        /// </summary>
        public IObservable<string> DeviceDisconnectedStream()
        {
            return deviceManager.DeviceDisconnectedStream;
        }
    }
}
