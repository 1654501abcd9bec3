/*
 * Reads and writes the device's six-byte Bluetooth address, which travels in the reverse of the
 * caller's order. The get reply is reversed before it is returned. The set request reverses the
 * address and copies it after the two header bytes.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{
    public class GetBluetoothAddressCommand : ConfigurationCommand
    {
	    protected override byte CommandId { get; set; } = (byte)UartCommandId.GetBluetoothAddress;
        protected override int ResponseLength { get; } = 6;
        protected override UartResponse ParseResult(IEnumerable<byte> message)
        {
            var address = message.ToList().ConvertAll<byte>(b => b).ToArray();
            Array.Reverse(address);
            return new GetBluetoothAddressResponse()
            {
                Address = address,
                WasSuccessful = true
            };
        }
    }

    public class SetBluetoothAddressCommand : ConfigurationCommand
    {
        public void Setup(byte[] address)
        {
            this.BytesToSend = new byte[8];

            this.BytesToSend[0] = (byte)this.SubSystemId;
            this.BytesToSend[1] = this.CommandId;
            // Array.Reverse works in place, so the caller's array comes back reversed. An array
            // shorter than six bytes makes Array.Copy throw.
            Array.Reverse(address);
            Array.Copy(address, 0, this.BytesToSend, 2, 6);
        }

        protected override byte CommandId { get; set; } = (byte)UartCommandId.SetBluetoothAddress;
    }
}
