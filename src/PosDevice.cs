namespace PcPosDll
{
    /// <summary>
    /// A terminal found by discovery. The properties keep the order of the announced fields.
    /// </summary>
    public class PosDevice
    {
        public string Header { get; set; }
        public string MerchantName { get; set; }
        public string IpAdress { get; set; }
        public string Port { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
    }
}
