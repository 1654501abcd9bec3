/*
 * Two states for advertising data; Invalid is the zero default.
 */
namespace PelsaRix {
    public enum AdvertisingDataStatus {
        Invalid,
        AdvertisementAndScanResponse
    }
}
