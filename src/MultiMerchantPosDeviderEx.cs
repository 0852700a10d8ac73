namespace PcPosDll
{
    /// <summary>
    /// A share of a multi merchant sale: the account's IBAN and its value.
    /// </summary>
    public class MultiMerchantPosDeviderEx
    {
        public string Iban { get; set; }
        public string Value { get; set; }
    }
}
