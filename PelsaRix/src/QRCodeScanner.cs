/*
 * Requests camera permission once per subscription, then either shows a ZXing scanner page that
 * emits each decoded QR code, or shows an alert and completes with no scans. The page and overlay
 * are created on each subscription and kept in fields, so ValidCodeScanned and InvalidCodeScanned
 * act on the overlay of the latest scan. Disposing the subscription stops scanning and pops the
 * page. The overlay's close action completes the stream, which also triggers that teardown.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace PelsaRix
{
    public class QRCodeScanner:IQRCodeScanner
    {
        private ZXingScannerPage page;
        private ScannerOverlayView overlayView;
        private readonly IVibrator vibrator;
        private readonly IPermissionRequests permissionRequests;

        public QRCodeScanner(IVibrator vibrator, IPermissionRequests permissionRequests)
        {
            this.permissionRequests = permissionRequests;
            this.vibrator = vibrator;
        }

        public IObservable<QRCodeScan> ScanForQRCodes()
        {
            // FromAsync starts the permission request when subscribed, and Take(1) keeps its
            // single result.
            var cameraPermissionRequest = Observable.FromAsync(permissionRequests.RequestCameraPermission).Take(1);
            // Nothing inside runs until SelectMany subscribes after permission is granted, so no
            // page is built without camera access.
            var scanForCodes = Observable.Create<QRCodeScan>(observer =>
                {
                    var options = new MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<BarcodeFormat> {BarcodeFormat.QR_CODE}, //just try to read QR codes for now
                        DelayBetweenContinuousScans = 500, //half a second
                    };

                    // The torch callback reads the page field, which is assigned just below,
                    // before the page is shown.
                    overlayView = new ScannerOverlayView(()=>
                    {
                        page.ToggleTorch();
                    },()=>
                    {
                        observer.OnCompleted();
                    });
                    page = new ZXingScannerPage(options, overlayView);
                    NavigationPage.SetHasBackButton(page,false);
                    NavigationPage.SetHasNavigationBar(page,false);
                    
                    //this is never called if we don't have permission.
                    page.OnScanResult += r =>
                    {
                        observer.OnNext(new QRCodeScan(r.Text,r.Timestamp));   
                    };

                    // Navigation must run on the UI thread; PushAsync is started there and its
                    // task is not awaited.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Application.Current.MainPage.Navigation.PushAsync(page);
                    });


                    // The teardown stops scanning first, then pops the page on the UI thread.
                    return () =>
                    {
                        page.IsScanning = false; 
                        Device.BeginInvokeOnMainThread(() =>
                        {
                         Application.Current.MainPage.Navigation.PopAsync();
                        });
                    };
                });
            
            return cameraPermissionRequest.SelectMany(canUseCamera =>
            {
                if (canUseCamera)
                {
                    return scanForCodes;
                }
                else
                {
                    // The alert is shown as soon as permission is denied, before the returned
                    // observable is subscribed.
                    var alertTask = Application.Current.MainPage.DisplayAlert("Permission Needed",
                    "PelsaRix needs access to the camera in order to scan QR codes. You can grant this permission in your device settings.",
                    "Dismiss");
                    
                    // Defer completes the stream empty only after the user dismisses the alert.
                    return Observable.Defer(async () =>
                    {
                        await alertTask;
                        return Observable.Empty<QRCodeScan>();
                    });
                }
            });
        }

        /// <summary>
        /// Relies on overlayView set by a prior ScanForQRCodes subscription; before that the field
        /// is null.
        /// </summary>
        public void ValidCodeScanned(int currentValidCodeCount)
        {
            overlayView.UpdateCodesScannedText(currentValidCodeCount);
            vibrator.VibrateAffirm();
            Console.WriteLine(string.Format("{0} Valid Code(s) Scanned",currentValidCodeCount));
        }

        public void InvalidCodeScanned()
        {
            overlayView.ShowInvalidCodeScanned();
            vibrator.VibrateReject();
            Console.WriteLine("InvalidCodeScanned");
        }
    }
}
