/*
 * Bluetooth manager contract that streams disconnected serials, raw advertisements and
 * advertisements with status. ConnectToDoWork turns a serial into a BatteryTrackerBLE under a
 * cancellation token. That tracker object is what Disconnect and IsTrackerConnected take back.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System.Threading;
using Xamarin.Forms.Internals;
using XLabs.Ioc;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive;
using Plugin.BLE.Abstractions;
using System.Reactive.Threading.Tasks;
using PelsaRix;
using SimpleInjector;

namespace PelsaRix {
    public interface IDeviceManager {
        IObservable<string> DeviceDisconnectedStream { get; }
        /// <summary>
        /// An IConnectableObservable shares one source subscription among subscribers and emits
        /// nothing until Connect is called on it.
        /// </summary>
        IConnectableObservable<BatteryTrackerAdvertisement> Advertisements { get; }
        IObservable<AdvertisementWithStatus> AdvertisementsWithStatuses { get; }
        int MaxConnections { get; }
        Task<BatteryTrackerBLE> ConnectToDoWork(string serial, CancellationToken cancellationToken);
        Task SetTrackerUnavailable(string serial);
        Task StartScanning();
        Task StopScanning();
        Task Disconnect(BatteryTrackerBLE tracker);
        bool IsTrackerConnected(BatteryTrackerBLE tracker);
    }
}
