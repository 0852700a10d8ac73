/*
 * One parsed log record. PcPosPacketV1 fills the properties in declaration order from fixed-width
 * fields of 2, 12, 16, 6, 12, 10 and 8 characters, with trailing spaces trimmed.
 */
namespace PcPosDll
{
    /// <summary>
    /// One of the terminal's last transactions.
    /// </summary>
    public class PosLogResult
    {
        public string ResponseCode { get; set; }
        public string Amount { get; set; }
        public string CardNo { get; set; }
        public string TransactionNo { get; set; }
        public string Rrn { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
    }
}
