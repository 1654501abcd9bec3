/*
 * Streams QR scans; callers report valid codes with a running count, or invalid ones.
 */
using System;

namespace PelsaRix {
    public interface IQRCodeScanner {
        IObservable<QRCodeScan> ScanForQRCodes();
        void ValidCodeScanned(int currentValidCodeCount);
        void InvalidCodeScanned();
    }
}
