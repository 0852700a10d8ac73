namespace PcPosDll
{
    /// <summary>
    /// The body posted to the IBAN web service.
    /// </summary>
    public class IbanRowNumberRequest
    {
        public string inp_Acq { get; set; }
        public string inp_TerminalId { get; set; }
        public string[] ibans { get; set; }
    }
}
