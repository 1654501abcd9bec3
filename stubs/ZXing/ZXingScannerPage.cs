// Stand-in for ZXing.Net.Mobile.Forms (ZXing.Net.Mobile.Forms.ZXingScannerPage): the page that
// shows the camera and reports the codes it reads. There is no camera: the page shows only the
// overlay, and a code is "read" when Scan is called (the launcher's "scan <code>" line).
using System;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(ZXing.Result result);

        private bool torchOn;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            Content = customOverlay;
            IsScanning = true;
        }

        public event ScanResultDelegate OnScanResult;

        /// <summary>
        /// True from construction until set false; codes are reported only while true.
        /// </summary>
        public bool IsScanning { get; set; }

        /// <summary>
        /// The camera reads the QR code holding text: while scanning, raises OnScanResult.
        /// </summary>
        public void Scan(string text)
        {
            if (IsScanning)
            {
                OnScanResult?.Invoke(new ZXing.Result(text, null, null, BarcodeFormat.QR_CODE));
            }
        }

        public void ToggleTorch()
        {
            torchOn = !torchOn;
            Console.WriteLine("ZXingScannerPage: torch " + (torchOn ? "on" : "off"));
        }
    }
}
