namespace PcPosDll
{
    /// <summary>
    /// Which of the terminal's last transactions are asked for.
    /// </summary>
    public enum LogTransactionType
    {
        All = 0,
        Successful = 1,
        Failed = 2
    }
}
