namespace PcPosDll
{
    /// <summary>
    /// The frame type byte.
    /// </summary>
    public enum PacketType : byte
    {
        Stx = 0x02,
        Etx = 0x03,
        Eot = 0x04,
        Ack = 0x06,
        Nack = 0x15,
        Request = 0x19,
        Response = 0x1A,
        Inm = 0xF1,
        Unkonwn = 0xFF
    }
}
