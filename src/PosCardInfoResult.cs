namespace PcPosDll
{
    /// <summary>
    /// The result of a card info request.
    /// </summary>
    public class PosCardInfoResult
    {
        public string CardInfo { get; set; }
        public int PcPosStatusCode { get; set; }
    }
}
