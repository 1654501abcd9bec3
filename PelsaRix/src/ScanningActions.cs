/*
 * Waits until the scanning conditions report true and then asks the device manager to start
 * scanning; stopping is passed straight to the device manager.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class ScanningActions
    {
        readonly ScanningConditions scanningConditions;
        readonly IDeviceManager deviceManager;

        public ScanningActions(ScanningConditions scanningConditions, IDeviceManager deviceManager)
        {
            this.deviceManager = deviceManager;
            this.scanningConditions = scanningConditions;
        }

        public virtual async Task StartScanningWhenPossible()
        {
            // ToTask subscribes at once, so a true value that arrives before the log line is not
            // missed. Take(1) completes after the first true. If the source completes without ever
            // emitting true, LastAsync fails and StartScanning is never reached.
            var nextTimeToStartScanning = scanningConditions.ShouldBeScanning()
                                                            .WhereTrue()
                                                            .Take(1)
                                                            .Debug("readyToStartScanning")
                                                            .LastAsync()
                                                            .ToTask();

            Console.WriteLine($@"Waiting for conditions to be right to start scanning...");
            await nextTimeToStartScanning;

            await deviceManager.StartScanning();
        }

        public virtual async Task StopScanning()
        {
            await deviceManager.StopScanning();
        }
    }
}
