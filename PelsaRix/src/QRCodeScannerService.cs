/*
 * Runs a scanning session for one resource type and streams the barcodes accepted so far. The
 * known codes for that type are read once, at the start. Depending on isSelecting, a scan is
 * accepted only if it is already known, or only if it is new; a rejected scan triggers the
 * scanner's invalid-code feedback. Accepted scans collect in one set per session, and every
 * accepted scan emits the whole set. The session ends when the app goes to the background or the
 * page switch signal names a page containing "ZXingScannerPage".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace PelsaRix
{
  [HasWebCallbacks]
  public class QRCodeScannerService
  {
    IQRCodeScanner scanner { get; }
    BatteryRepository batteryRepo { get; }
    ChargerRepository chargerRepo { get; }
    BackgroundManager backgroundManager;
    BatteryTrackerRepository batteryTrackerRepo { get; }

    public QRCodeScannerService(
      IQRCodeScanner scanner,
      BatteryRepository batteryRepo,
      ChargerRepository chargerRepo,
      BackgroundManager backgroundManager,
      BatteryTrackerRepository batteryTrackerRepo
    )
    {
      this.scanner = scanner;
      this.batteryRepo = batteryRepo;
      this.chargerRepo = chargerRepo;
      this.batteryTrackerRepo = batteryTrackerRepo;
      this.backgroundManager = backgroundManager;
    }

    [WebEvent]
    public async Task<IObservable<IEnumerable<QRCodeScan>>> ScanBarcodes(string resourceType, bool isSelecting)
    {
      return await RequestBarcodes(resourceType, isSelecting);
    }

    /// <summary>
    /// Behaves the same as ScanBarcodes; both start the same kind of session.
    /// </summary>
    [WebEvent]
    public async Task<IObservable<IEnumerable<QRCodeScan>>> ScanBarcode(string resourceType, bool isSelecting)
    {
      return await RequestBarcodes(resourceType, isSelecting);
    }

    /// <summary>
    /// Battery and charger barcodes skip blank strings. Tracker codes are the serials of installed
    /// trackers. Any other resource type gives an empty list.
    /// </summary>
    async Task<IList<string>> FindExistingQRCodes(string resourceType)
    {
      switch (resourceType) {
        case "battery":
          return (await batteryRepo.FindAll()).Select(b => b.BarcodeString).Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
        case "charger":
          return (await chargerRepo.FindAll()).Select(c => c.BarcodeString).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        case "tracker":
          return (await batteryTrackerRepo.FindInstalledTrackers()).Select(m => m.Serial).ToList();
        default:
          return new List<string>();
      }
    }

    async Task<IObservable<IEnumerable<QRCodeScan>>> RequestBarcodes(string resourceType, bool isSelecting)
    {
      var existingCodes = await FindExistingQRCodes(resourceType);
      // With an empty code list, selecting rejects every scan, while not selecting accepts every
      // scan.
      var shouldReject = isSelecting
        ? new Func<string, bool>(code => !existingCodes.Contains(code))
        : new Func<string, bool>(existingCodes.Contains);

      // One set per session. The equality of QRCodeScan decides which repeat scans count as new.
      var seenQRCodes = new HashSet<QRCodeScan>();

      return scanner.ScanForQRCodes()
        .Do(scan =>
        {
          if (shouldReject(scan.Barcode))
          {
            scanner.InvalidCodeScanned();
          }
        })
        .Where(scan => !shouldReject(scan.Barcode))
        .Select(scan => CollectScannedResult(seenQRCodes, scan))
        .Where(scans => scans.Any())
        .Do(scans => Console.WriteLine("Got the one"))

        .TakeUntil(backgroundManager.AppDidEnterBackground
          .Do(_ => Console.WriteLine("App backgrounded"))
          .Select(_ => new Unit()))
        .TakeUntil(
          App.instance.PageSwitchSignal
            .Where(pageName => pageName.Contains("ZXingScannerPage"))
            .Do(_ => {
              Console.WriteLine("Scan sequence detected back button pressed");
            })
            .Select(_ => Unit.Default)
        )
        .Do(
          n => Console.WriteLine($"Sequence returning {n.Count()} barcodes to subscriber"),
          e => Console.WriteLine("GOT ERROR!"))
        .Finally(() => Console.WriteLine("Sequence completed"));
    }

    /// <summary>
    /// Returns the same set instance every time, so each emission holds every code accepted so far.
    /// For example, scanning X, X, Y emits {X}, {X}, {X, Y} and reports counts 1 and 2 only.
    /// </summary>
    IEnumerable<QRCodeScan> CollectScannedResult(HashSet<QRCodeScan> seenQRCodes, QRCodeScan scan)
    {
      if (seenQRCodes.Add(scan))
      {
        scanner.ValidCodeScanned(seenQRCodes.Count());
      }
      return seenQRCodes;
    }
  }
}
