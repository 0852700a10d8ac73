namespace PcPosDll
{
    /// <summary>
    /// The outcome of checking a received frame.
    /// </summary>
    public enum PacketError
    {
        MsgSuccessError,
        MsgSyncError,
        MsgLenError,
        MsgFooterError,
        MsgLrcError
    }
}
