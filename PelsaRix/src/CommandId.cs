/*
 * Byte-sized message identifiers. Each XxxResponse is its XxxCommand plus one, from 0x01→0x02 up
 * to 0x19→0x1A. DiagnosticPassThrough 0x0D, Disconnect 0x16 and ExecuteBootload 0x1B have no
 * paired response.
 */
namespace PelsaRix {
    public enum CommandId : byte {
        AuthenticationCommand = 0x01,
        AuthenticationResponse = 0x02,
        UpdateRtcCommand = 0x03,
        UpdateRtcResponse = 0x04,
        ReadDataCommand = 0x05,
        ReadDataResponse = 0x06,
        ReadLatestCommand = 0x07,
        ReadLatestResponse = 0x08,
        WriteParameterCommand = 0x09,
        WriteParameterResponse = 0x0A,
        ReadParameterCommand = 0x0B,
        ReadParameterResponse = 0x0C,
        DiagnosticPassThroughCommand = 0x0D,
        FlashLEDCommand = 0x0E,
        FlashLEDResponse = 0x0F,
        UpdateConnectionParametersCommand = 0x10,
        UpdateConnectionParametersResponse = 0x11,
        ZeroAccelerometerAngleCommand = 0x12,
        ZeroAccelerometerAngleResponse = 0x13,
        DisconnectCommand = 0x16,
        EnterBootloadModeCommand = 0x17,
        EnterBootloadModeResponse = 0x18,
        WriteBootloadDataCommand = 0x19,
        WriteBootloadDataResponse = 0x1A,
        ExecuteBootloadCommand = 0x1B,

        /// <summary>
        /// Sits outside the sequential range. Casting an unlisted byte such as 0x14 to this enum
        /// still succeeds and gives an unnamed value.
        /// </summary>
        NackCommand = 0xFF
    }
}
