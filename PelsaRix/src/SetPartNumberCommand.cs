/*
 * Writes and reads a 15-byte identity record made of prefix, part number, location code, serial
 * number and revision fields. PartNumberDecode holds each field's offset and width.
 * SetPartNumberCommand joins the truncated strings after the header, and GetPartNumberCommand
 * slices the reply at the same offsets, so both depend on these values.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{
	/// <summary>
	/// Field layout shared by both part-number commands; a change here moves both the request and
	/// the reply decoding.
	/// </summary>
	public class PartNumberDecode {
		public static int PrefixOffset            = 0;
	    public static int PrefixSize              = 2;
	    /// <summary>
	    /// Each offset is the previous offset plus its size, giving 0, 2, 7, 9 and 13. These
	    /// mutable statics are computed once in declaration order, so changing a size later does
	    /// not move the offsets after it.
	    /// </summary>
	    public static int PartNumberOffset        = PrefixOffset + PrefixSize;
	    public static int PartNumberSize          = 5;
	    public static int LocationCodeOffset      = PartNumberOffset + PartNumberSize;
	    public static int LocationCodeSize        = 2;
	    public static int SerialNumberOffset      = LocationCodeOffset + LocationCodeSize;
	    public static int SerialNumberSize        = 4;
	    public static int RevisionOffset          = SerialNumberOffset + SerialNumberSize;
	    public static int RevisionSize            = 2;
	}

	public class SetPartNumberCommand : ConfigurationCommand
    {
        public void Setup(string partNumber, string serialNumber, string mfgCode, string revision, string prefix)
		{

	        var setPacketBytes = new List<byte>()
	        {
	            (byte)this.SubSystemId,
	            this.CommandId
	        };

			// Fields are written in the order prefix, part number, mfg code, serial number,
			// revision, which differs from the parameter order. Take only truncates: a short
			// string is not padded, so later fields move forward and the request gets shorter than
			// 17 bytes. Convert.ToByte throws OverflowException for a char above 255.
			setPacketBytes.AddRange(prefix					.Select(Convert.ToByte)	.Take(PartNumberDecode.PrefixSize));
	        setPacketBytes.AddRange(partNumber      		.Select(Convert.ToByte) .Take(PartNumberDecode.PartNumberSize));      
	        setPacketBytes.AddRange(mfgCode					.Select(Convert.ToByte)	.Take(PartNumberDecode.LocationCodeSize));
	        setPacketBytes.AddRange(serialNumber    		.Select(Convert.ToByte) .Take(PartNumberDecode.SerialNumberSize));   
	        setPacketBytes.AddRange(revision 				.Select(Convert.ToByte) .Take(PartNumberDecode.RevisionSize));

			this.BytesToSend = setPacketBytes.ToArray();
		}

		protected override byte CommandId { get; set; } = (byte)UartCommandId.SetPartNumber;
    }

	public class GetPartNumberCommand : ConfigurationCommand
    {
		protected override byte CommandId { get; set; } = (byte)UartCommandId.GetPartNumber;
		/// <summary>
		/// 2 + 5 + 2 + 4 + 2 = 15 bytes are expected after the header.
		/// </summary>
		protected override int ResponseLength { get; } = PartNumberDecode.PrefixSize + PartNumberDecode.PartNumberSize + PartNumberDecode.LocationCodeSize + PartNumberDecode.SerialNumberSize + PartNumberDecode.RevisionSize;

		protected override UartResponse ParseResult(IEnumerable<byte> message)
		{
			// Each byte becomes one char by its numeric value, so the fields are read as
			// single-byte characters.
			var prefix = new string(message
				.Skip(PartNumberDecode.PrefixOffset)
				.Take(PartNumberDecode.PrefixSize)
				.Select(Convert.ToChar).ToArray());
			
			var partNumber = new string(message
                .Skip(PartNumberDecode.PartNumberOffset)
                .Take(PartNumberDecode.PartNumberSize)
                .Select(Convert.ToChar).ToArray());

			var manufacturingCode = new string(message
				.Skip(PartNumberDecode.LocationCodeOffset)
                .Take(PartNumberDecode.LocationCodeSize)
                .Select(Convert.ToChar).ToArray());

			var serialNumber = new string(message
				.Skip(PartNumberDecode.SerialNumberOffset)
                .Take(PartNumberDecode.SerialNumberSize)
                .Select(Convert.ToChar).ToArray());

			var revision = new string(message
				.Skip(PartNumberDecode.RevisionOffset)
                .Take(PartNumberDecode.RevisionSize)
                .Select(Convert.ToChar).ToArray());

			return new GetPartNumberResponse()
			{
				Prefix = prefix,
				PartNumber = partNumber,
				MfgCode = manufacturingCode,
				SerialNumber = serialNumber,
				Revision = revision,
				WasSuccessful = true
			};
		}
    }
}
