namespace PcPosDll
{
    /// <summary>
    /// Byte lengths of the parts of a frame.
    /// </summary>
    public static class FramePduLen
    {
        public const int Header = 1;
        public const int Length = 3;
        public const int Version = 3;
        public const int PacketType = 1;
        public const int Footer = 1;
        public const int Lrc = 1;
    }
}
