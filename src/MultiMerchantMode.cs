namespace PcPosDll
{
    /// <summary>
    /// How multi merchant data is laid out; the value is the mode digit at the start of Field1.
    /// </summary>
    public enum MultiMerchantMode
    {
        AmountOld,
        PercentOld,
        PercentNew,
        AmountNew
    }
}
