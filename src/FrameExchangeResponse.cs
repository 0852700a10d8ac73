namespace PcPosDll
{
    /// <summary>
    /// How a frame exchange with the terminal ended. The value is reported as PcPosStatusCode.
    /// </summary>
    public enum FrameExchangeResponse
    {
        NoResponse = 0,
        MaxRetry = 1,
        CanceledByClient = 2,
        CanceledByRemote = 3,
        Success = 4
    }
}
