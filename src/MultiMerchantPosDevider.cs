namespace PcPosDll
{
    /// <summary>
    /// A share of a multi merchant sale: the account's row number and its value.
    /// </summary>
    public class MultiMerchantPosDevider
    {
        public int Index { get; set; }
        public string Value { get; set; }
    }
}
