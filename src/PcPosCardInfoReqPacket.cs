/*
 * Builds the card info request, whose data is only the four-character function code, and reads the
 * answer's data, which is a three-digit length followed by that many characters of card info.
 */
using System;
using System.Text;

namespace PcPosDll
{
    /// <summary>
    /// The card info request and its answer.
    /// </summary>
    public class PcPosCardInfoReqPacket
    {
        #region ++ Fields ++
        /// <summary>
        /// Starts empty, so a FunctionCode that was never set is sent as four spaces.
        /// </summary>
        private string functionCode = "";
        #endregion

        #region ++ Propertise ++
        /// <summary>
        /// Both the getter and the setter pad to four characters but never cut, so a longer code
        /// makes the request longer than four bytes, and setting null throws from PadRight.
        /// </summary>
        public String FunctionCode { get { return functionCode.PadRight(4, ' '); } set { functionCode = value.PadRight(4, ' '); } }
        #endregion

        #region ++ Public Methods ++
        public byte[] SerializeRequestData()
        {
            try
            {
                // For example, FunctionCode "3" becomes the four ASCII bytes "3   ".
                return Encoding.ASCII.GetBytes(FunctionCode);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public PosCardInfoResult DeSerializeResponseData(byte[] response)
        {
            try
            {
                string temp = Encoding.ASCII.GetString(response);
                // For example, data "0166037991234561234" gives length 16 and CardInfo
                // "6037991234561234"; data shorter than 3 plus the length makes Substring throw.
                // PcPosStatusCode is left at 0.
                int length = int.Parse(temp.Substring(0, 3));
                return new PosCardInfoResult { CardInfo = temp.Substring(3, length) };
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion
    }
}
