namespace PelsaRix
{
    /// <summary>
    /// One packet as a decoder read it. MessageLength is the length of the whole message the
    /// packet belongs to; Payload holds the packet's bytes after its framing.
    /// </summary>
    public class PacketResponse
    {
        public int MessageLength { get; set; }
        public byte[] Payload { get; set; }
    }
}
