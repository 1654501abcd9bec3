/*
 * Base class for calibration writes that send one signed offset after the two header bytes, sized
 * by each subclass's DataLength. One byte is sent as an sbyte, two bytes as an Int16 in host byte
 * order.
 */
using System;

namespace PelsaRix
{
    public abstract class SetCalibrationCommand : CalibrationCommand
    {
        public abstract int DataLength { get; }
        protected abstract override byte CommandId { get; set; }
    
        public void Setup(int offset)
        {
            BytesToSend = new byte[2+DataLength];
            BytesToSend[0] = (byte)this.SubSystemId;
            BytesToSend[1] = this.CommandId;

            if (DataLength == 1)
            {
                // Convert.ToSByte throws OverflowException outside -128 to 127, for example for an
                // offset of 200.
                sbyte sbyteValue = Convert.ToSByte(offset);
                System.Buffer.BlockCopy(new sbyte[] {  sbyteValue  }, 0, BytesToSend, 2, 1);
            }
            else if (DataLength == 2)
            {
                Array.Copy(BitConverter.GetBytes(Convert.ToInt16(offset)), 0, BytesToSend, 2, 2);
            }
            else
            {
                // Any other length only logs, so the data bytes stay zero.
                Console.WriteLine(string.Format("ERROR: DataLength of {0} not supported (You must implement this!)", DataLength));
            }
        }
    }
}
