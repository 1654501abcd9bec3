using System;
using Newtonsoft.Json;
using SQLite;

namespace PelsaRix
{
    public class QRCodeScan
    {
        /// <summary>
        /// Barcode and ScannedAt have only getters, so a scan cannot change after construction.
        /// </summary>
        public string Barcode { get; }
        public DateTime ScannedAt { get; }

        public QRCodeScan(string barcode, long scannedAtInTicks)
        {
            Barcode = barcode;
            // new DateTime(ticks) has Kind Unspecified, which ToLocalTime treats as UTC, so the
            // stored time is the local time for that UTC instant.
            ScannedAt = DateTimeFromTicks(scannedAtInTicks);
        }

        public override bool Equals(object obj)
        {
            var scan = obj as QRCodeScan;
            // Only Barcode is compared, so two scans of the same code at different times are equal
            // and count once in a hash set.
            return scan != null && Barcode == scan.Barcode;
        }

        public override int GetHashCode()
        {
            return Barcode.GetHashCode();
        }

        DateTime DateTimeFromTicks(long ticks)
        {
            DateTime utcDateTime = new DateTime(ticks);
            return utcDateTime.ToLocalTime();
        }
    }
}
