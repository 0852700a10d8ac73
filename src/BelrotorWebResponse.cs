namespace PcPos.PcPosBusiness
{
    /// <summary>
    /// The IBAN web service's answer: one row per IBAN, in request order.
    /// </summary>
    public class BelrotorWebResponse
    {
        public Row[] Output { get; set; }

        public class Row
        {
            public int RowNo { get; set; }
        }
    }
}
