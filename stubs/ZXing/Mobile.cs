// Stand-in for ZXing.Net.Mobile (ZXing.Mobile.MobileBarcodeScanningOptions): what the camera
// scanner should look for. With no camera here the scanner page does not read them.
using System.Collections.Generic;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }

        /// <summary>
        /// Milliseconds between two scans of a continuous scan.
        /// </summary>
        public int DelayBetweenContinuousScans { get; set; }
    }
}
