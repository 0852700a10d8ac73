/*
 * Builds the last transactions request as ASCII text, made of a four-character function code, a
 * two-digit count and a one-digit type. It also parses the answer into PosLogResult records. The
 * answer is read left to right through one shared offset: first a two-digit record count, then for
 * each record seven fixed-width fields, 66 characters in all.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PcPosDll
{
    /// <summary>
    /// The last transactions request and the records of its answer.
    /// </summary>
    public class PcPosPacketV1
    {
        #region ++ Fields ++
        private string functionCode = "";
        private string lastTransactionCount = "";
        #endregion

        #region ++ Propertise ++
        public String FunctionCode { get { return functionCode.PadRight(4, ' '); } set { functionCode = value.PadRight(4, ' '); } }
        /// <summary>
        /// Only the getter pads, with leading zeros: "5" is sent as "05", while "123" stays three
        /// characters and moves the type digit one place.
        /// </summary>
        public String LastTransactionCount { get { return lastTransactionCount.PadLeft(2, '0'); } set { lastTransactionCount = value; } }
        /// <summary>
        /// Defaults to All, which is sent as "0".
        /// </summary>
        public LogTransactionType LastTransactionType { get; set; }
        #endregion

        #region ++ Public Methods ++
        public byte[] SerializeRequestData()
        {
            try
            {
                List<byte> temp = new List<byte>();

                temp.AddRange(Encoding.ASCII.GetBytes(FunctionCode));
                temp.AddRange(Encoding.ASCII.GetBytes(LastTransactionCount));
                // For example, function code "1", count "5" and Failed give the seven bytes "1
                // 052".
                temp.AddRange(Encoding.ASCII.GetBytes(((int)LastTransactionType).ToString()));
                return temp.ToArray();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public List<PosLogResult> DeSerializeResponseData(byte[] response)
        {
            try
            {
                List<PosLogResult> ret = new List<PosLogResult>();
                string temp = Encoding.ASCII.GetString(response);

                int offset = 0;
                // Each call takes the next length characters at the current offset and moves past
                // them, so the fields must be read in their wire order; trailing spaces are
                // trimmed.
                string Field(int length)
                {
                    string value = temp.Substring(offset, length).TrimEnd(' ');
                    offset += length;
                    return value;
                }

                // "00" gives an empty list. A count larger than the records present makes
                // Substring throw ArgumentOutOfRangeException.
                int count = int.Parse(Field(2));
                for (int i = 0; i < count; i++)
                {
                    ret.Add(new PosLogResult
                    {
                        ResponseCode = Field(2),
                        Amount = Field(12),
                        CardNo = Field(16),
                        TransactionNo = Field(6),
                        Rrn = Field(12),
                        TransactionDate = Field(10),
                        TransactionTime = Field(8)
                    });
                }
                return ret;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion
    }
}
