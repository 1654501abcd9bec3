/*
 * Overlay drawn over the QR scanner that shows a count of valid scans, a temporary invalid-code
 * warning, and light and done buttons. The warning is shown and hidden from a background task, so
 * every view change is posted to the main thread.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;

namespace PelsaRix
{
    public partial class ScannerOverlayView : ContentView
    {
        /// <summary>
        /// Counts invalid-scan warnings still pending; it is changed only through Interlocked
        /// because several background tasks touch it.
        /// </summary>
        int invalidCodeDebounceCounter = 0;

		public ScannerOverlayView ()
		{
            initializeComponent();
		}

        public ScannerOverlayView(Action onLightToggle, Action onDoneButton)
        {
            initializeComponent();

            lightButton.Clicked += (sender, e) => onLightToggle();
            cancelButton.Clicked += (sender, e) => onDoneButton();
        }

        /// <summary>
        /// Shared by both constructors; the effect is added after InitializeComponent because the
        /// reticle element exists only from that point.
        /// </summary>
        void initializeComponent()
        {
            InitializeComponent();
            var borderEffect = Effect.Resolve("PelsaRix.ThickBorderEffect");
            reticle.Effects.Add(borderEffect);
        }

        public void UpdateCodesScannedText(int currentValidCodeCount)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // A count of 1 gives "QR code"; 0, 2 or more give "QR codes".
                var pluralize = currentValidCodeCount == 1 ? "QR code" : "QR codes";
                this.CodesScannedLabel.Text = $"{currentValidCodeCount} {pluralize} scanned";
                this.CodesScannedLabel.IsVisible = true;
                this.cancelButton.Text = "Finished";
            });
        }

        /// <summary>
        /// Each call keeps the warning for two seconds, and only the call that brings the counter
        /// back to zero hides it. Calls at 0 s and 1 s raise it to 2; at 2 s it falls to 1 and the
        /// warning stays; at 3 s it reaches 0 and the warning hides.
        /// </summary>
        public void ShowInvalidCodeScanned()
        {
            Task.Run(async () =>
            {
                Interlocked.Increment(ref invalidCodeDebounceCounter);
                showInvalidCodeScanned();

                await Task.Delay(TimeSpan.FromSeconds(2));
                if (Interlocked.Decrement(ref invalidCodeDebounceCounter) == 0)
                {
                    hideInvalidCodeScanned();
                }
            });
        }

        void showInvalidCodeScanned()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                invalidCodeView.IsVisible = true;
            });
        }

        void hideInvalidCodeScanned()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                invalidCodeView.IsVisible = false;
            });
        }
	}
}
