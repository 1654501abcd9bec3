/*
 * Implements IQRCodeScanner with members that all throw NotImplementedException. Three of them
 * first write their own name to the console, so a test log shows which one was reached before the
 * throw.
 */
using System;
using System.Collections.Generic;

namespace PelsaRix
{
    public class FakeQRCodeScanner : IQRCodeScanner
    {
        public IObservable<QRCodeScan> ScanForQRCodes()
        {
            System.Console.WriteLine("FakeQRCodeScanner.ScanForQRCodes");
            throw new NotImplementedException();
        }

        public void InvalidCodeScanned()
        {
            System.Console.WriteLine("FakeQRCodeScanner.InvalidCodeScanned");
            throw new NotImplementedException();
        }

        public void ValidCodeScanned(int currentValidCodeCount)
        {
            System.Console.WriteLine("FakeQRCodeScanner.ValidCodeScanned");
            throw new NotImplementedException();
        }

        public void HandleScanComplete(IEnumerable<string> scannedCodes)
        {
            // Unlike the other three members, this one throws without writing anything to the
            // console.
            throw new NotImplementedException();
        }
    }
}
