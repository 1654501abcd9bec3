/*
 * Three connection failure reasons; DEVICE_NOT_DISCOVERED is the zero default.
 */
namespace PelsaRix {
	public enum ConnectionFailureCause {
		DEVICE_NOT_DISCOVERED,
		NO_CONNECTION_SLOT_AVAILABLE,
		CONNECTION_TIMED_OUT_OR_BLE_ERROR
	}
}
