using System;
using System.Collections.Generic;

namespace PelsaRix
{
    /// <summary>
    /// Base of the packet framings: Split cuts a message into framed packets, Parse and ParseAll
    /// read framed packets back.
    /// </summary>
    public abstract class PacketDecoder
    {
        public abstract int HeaderSize { get; }
        public abstract int PacketPayloadSize { get; set; }

        /// <summary>
        /// 0 for framings without a start byte.
        /// </summary>
        public virtual byte StartByte { get; }

        public abstract PacketResponse Parse(byte[] rawPayload);
        public abstract IEnumerable<PacketResponse> ParseAll(byte[] rawBytes);
        public abstract IEnumerable<byte[]> Split(IEnumerable<byte> bytesToSplit);

        /// <summary>
        /// Cuts bytes into pieces of size bytes, in order; only the last piece may be shorter. No
        /// bytes give no pieces.
        /// </summary>
        public static IEnumerable<byte[]> Chunk(byte[] bytes, int size)
        {
            var chunks = new List<byte[]>();
            for (int offset = 0; offset < bytes.Length; offset += size)
            {
                var chunk = new byte[Math.Min(size, bytes.Length - offset)];
                Array.Copy(bytes, offset, chunk, 0, chunk.Length);
                chunks.Add(chunk);
            }
            return chunks;
        }
    }
}
