/*
 * All fields of a transaction's answer are kept as strings. PcPosStatusCode is an int that stays 0
 * until it is set.
 */
namespace PcPosDll
{
    /// <summary>
    /// The result of a sale, bill payment or identified sale.
    /// </summary>
    public class PosResult
    {
        /// <summary>
        /// The example program treats only "00" here as an approved sale and exits with 0; any
        /// other code gives exit code 2.
        /// </summary>
        public string ResponseCode { get; set; }
        public string Amount { get; set; }
        public string CardNo { get; set; }
        public string ProccessingCode { get; set; }
        public string TransactionNo { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
        public string Rrn { get; set; }
        public string ApprovalCode { get; set; }
        public string TerminalId { get; set; }
        public string Merchant { get; set; }
        public string OptionalField { get; set; }
        public int PcPosStatusCode { get; set; }
    }
}
