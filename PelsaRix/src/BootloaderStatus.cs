/*
 * Two bootloader outcomes; Success is zero, the default value.
 */
namespace PelsaRix {
    public enum BootloaderStatus {
        Success,
        Error
    }
}
