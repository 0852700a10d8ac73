/*
 * Holds the fields of one point-of-sale request, turns them into a request payload, and parses a
 * fixed-layout response payload into a PosResult. Setting any of Opt1 to Opt8 stores the value
 * with a length prefix and raises one bit in BitMap. SerializeRequestData writes the fixed fields,
 * the BitMap byte and then every flagged option in bit order, and clears BitMap afterwards.
 * DeSerializeResponseData reads the response as UTF-16 text at fixed character offsets and uses
 * ByteArrayToInt16Array and GetPersianPosDate for the embedded date.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PcPosDll
{
    public class PcPosPacket
    {
        #region ++ Fields ++
        /// <summary>
        /// The setters store these either padded or as given, and the getters pad again, so a field
        /// never set is written as all padding.
        /// </summary>
        private string amount = "";
        private string invoiceNumber = "";
        private string functionCode = "";
        private string messageType = "";
        private string proccessingCode = "";
        private string opt1 = "";
        private string opt2 = "";
        private string opt3 = "";
        private string opt4 = "";
        private string opt5 = "";
        private string opt6 = "";
        private string opt7 = "";
        private string opt8 = "";
        #endregion

        /// <summary>
        /// Bit n (0 to 7) marks Opt(n+1) as set, from 0x01 for Opt1 through 0x80 for Opt8;
        /// SerializeRequestData resets it to zero after writing.
        /// </summary>
        public byte BitMap;
        #region ++ Fileds ++
        public Byte PacketType { get; set; }
        #endregion

        #region ++ Propertise ++
        /// <summary>
        /// Always written as at least 13 characters, right-padded with '\0'. The setter's PadRight
        /// applies only at 13 characters or more, where it changes nothing, because PadRight never
        /// truncates; a longer value is written at full length and shifts every later field.
        /// </summary>
        public String Amount { get { return amount.PadRight(13, '\0'); } set { if (value.Length >= 13) amount = value.PadRight(13, '\0'); else amount = value; } }
        /// <summary>
        /// Right-padded with spaces to 10 characters, with longer values kept whole; FunctionCode,
        /// MessageType and ProccessingCode follow the same rule at 4, 4 and 6 characters.
        /// </summary>
        public String InvoiceNumber { get { return invoiceNumber.PadRight(10, ' '); } set { invoiceNumber = value.PadRight(10, ' '); } }
        public String FunctionCode { get { return functionCode.PadRight(4, ' '); } set { functionCode = value.PadRight(4, ' '); } }
        public String MessageType { get { return messageType.PadRight(4, ' '); } set { messageType = value.PadRight(4, ' '); } }
        public String ProccessingCode { get { return proccessingCode.PadRight(6, ' '); } set { proccessingCode = value.PadRight(6, ' '); } }
        /// <summary>
        /// The stored text is a three-character, left-space-padded length followed by the value, so
        /// "AB" becomes "  2AB". The prefix is capped at 99 but the value is not cut, so a
        /// 150-character value gets the prefix " 99" and all 150 characters. A null value throws
        /// NullReferenceException before the bit is set.
        /// </summary>
        public String Opt1
        {
            get { return opt1; }
            set
            {
                try
                {
                    opt1 = (value.Length > 99 ? 99 : value.Length).ToString().PadLeft(3, ' ') + value;
                    // Assigning again keeps the bit set; only SerializeRequestData clears it.
                    BitMap |= 0x01;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        public String Opt2
        {
            get { return opt2; }
            set
            {
                try
                {
                    opt2 = (value.Length > 99 ? 99 : value.Length).ToString().PadLeft(3, ' ') + value;
                    // Same rule as Opt1, flagged with bit 0x02; Opt3 to Opt7 use 0x04 through 0x40
                    // in turn.
                    BitMap |= 0x02;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        public String Opt3
        {
            get { return opt3; }
            set
            {
                try
                {
                    opt3 = (value.Length > 99 ? 99 : value.Length).ToString().PadLeft(3, ' ') + value;
                    BitMap |= 0x04;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        public String Opt4
        {
            get { return opt4; }
            set
            {
                try
                {
                    opt4 = (value.Length > 99 ? 99 : value.Length).ToString().PadLeft(3, ' ') + value;
                    BitMap |= 0x08;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        public String Opt5
        {
            get { return opt5; }
            set
            {
                try
                {
                    opt5 = (value.Length > 99 ? 99 : value.Length).ToString().PadLeft(3, ' ') + value;
                    BitMap |= 0x10;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        public String Opt6
        {
            get { return opt6; }
            set
            {
                try
                {
                    opt6 = (value.Length > 99 ? 99 : value.Length).ToString().PadLeft(3, ' ') + value;
                    BitMap |= 0x20;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        public String Opt7
        {
            get { return opt7; }
            set
            {
                try
                {
                    opt7 = (value.Length > 99 ? 99 : value.Length).ToString().PadLeft(3, ' ') + value;
                    BitMap |= 0x40;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        public String Opt8
        {
            get { return opt8; }
            set
            {
                try
                {
                    opt8 = (value.Length > 99 ? 99 : value.Length).ToString().PadLeft(3, ' ') + value;
                    // Opt8 uses the top bit, 0x80, the last bit SerializeRequestData checks.
                    BitMap |= 0x80;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        #endregion

        #region ++ Helper Methods ++
        /// <summary>
        /// Reads consecutive byte pairs as Int16 values in the machine's byte order, as
        /// BitConverter does, so 16 bytes give 8 values. An odd length makes the final step read
        /// past the last pair and throw.
        /// </summary>
        public short[] ByteArrayToInt16Array(byte[] bytes)
        {
            try
            {
                short[] BytesArray = new short[bytes.Length / 2];
                for (int x = 0; x < bytes.Length; x += 2)
                    BytesArray[x / 2] = BitConverter.ToInt16(bytes, x);
                return BytesArray;
            }
            catch (Exception)
            {
                throw;
            }
      
        }

        /// <summary>
        /// Formats Date[0] as the year, right-aligned in four characters, Date[1] and Date[3] as
        /// two-digit month and day, and Date[4] to Date[6] as the time; Date[2] is skipped.
        /// Example: {1402, 7, 0, 15, 9, 5, 30, 0} gives "1402/07/15" and " 9:05:30". Fewer than
        /// seven elements throws IndexOutOfRangeException.
        /// </summary>
        public static Tuple<string, string> GetPersianPosDate(short[] Date)
        {
            try
            {
                return new Tuple<string, string>(string.Format("{0,4}/{1:D2}/{2:D2}", Date[0], Date[1], Date[3])
                                             , string.Format("{0,2}:{1:D2}:{2:D2}", Date[4], Date[5], Date[6]));
            }
            catch (Exception)
            {

                throw;
            }
   
        }
        #endregion

        #region ++ Public Methods ++
        /// <summary>
        /// Layout: Amount (13), InvoiceNumber (10), FunctionCode (4), MessageType (4),
        /// ProccessingCode (6), then the BitMap byte, then the prefixed text of each flagged
        /// option. ASCII encoding writes the '\0' padding as 0x00 bytes and any non-ASCII character
        /// as '?'.
        /// </summary>
        public byte[] SerializeRequestData()
        {
            try
            {
                List<byte> temp = new List<byte>();

                temp.AddRange(Encoding.ASCII.GetBytes(Amount));
                temp.AddRange(Encoding.ASCII.GetBytes(InvoiceNumber));
                temp.AddRange(Encoding.ASCII.GetBytes(FunctionCode));
                temp.AddRange(Encoding.ASCII.GetBytes(MessageType));
                temp.AddRange(Encoding.ASCII.GetBytes(ProccessingCode));

                temp.Add(BitMap);

                // Bit order fixes option order, Opt1 first and Opt8 last; options whose bit is
                // clear are skipped even if their text was set earlier.
                for (int i = 0; i < 8; i++)
                {
                    if ((BitMap & (1 << i)) != 0)
                    {
                        switch (i)
                        {
                            case 0:
                                temp.AddRange(Encoding.ASCII.GetBytes(Opt1));
                                break;
                            case 1:
                                temp.AddRange(Encoding.ASCII.GetBytes(Opt2));
                                break;
                            case 2:
                                temp.AddRange(Encoding.ASCII.GetBytes(Opt3));
                                break;
                            case 3:
                                temp.AddRange(Encoding.ASCII.GetBytes(Opt4));
                                break;
                            case 4:
                                temp.AddRange(Encoding.ASCII.GetBytes(Opt5));
                                break;
                            case 5:
                                temp.AddRange(Encoding.ASCII.GetBytes(Opt6));
                                break;
                            case 6:
                                temp.AddRange(Encoding.ASCII.GetBytes(Opt7));
                                break;
                            case 7:
                                temp.AddRange(Encoding.ASCII.GetBytes(Opt8));
                                break;
                            default: break;
                        }
                    }
                }
                // After BitMap is cleared, a second call without setting options again sends no
                // optional fields, although the Opt texts are still stored.
                BitMap = 0x00;
                return temp.ToArray();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Decodes the response as UTF-16 little-endian, two bytes per character, so every offset
        /// below counts characters. The layout spans 137 characters (274 bytes), and a shorter
        /// response makes GetRange throw. Each text field has trailing '\0' characters trimmed.
        /// </summary>
        public PosResult DeSerializeResponseData(byte[] response)
        {
            try
            {
                PosResult ret = new PosResult();
                List<char> temp = new List<char>();
                temp.AddRange(Encoding.Unicode.GetChars(response));

                int offset = 0;
                ret.ResponseCode = new string(temp.GetRange(offset, 4).ToArray()).TrimEnd('\0');
                offset += 4;
                ret.Amount = new string(temp.GetRange(offset, 13).ToArray()).TrimEnd('\0');
                offset += 13;
                ret.CardNo = new string(temp.GetRange(offset, 17).ToArray()).TrimEnd('\0');
                offset += 17;
                ret.ProccessingCode = new string(temp.GetRange(offset, 7).ToArray()).TrimEnd('\0');
                offset += 7;
                ret.TransactionNo = new string(temp.GetRange(offset, 7).ToArray()).TrimEnd('\0');
                offset += 7;
                byte[] TransDate = new byte[16];
                // Six characters after TransactionNo are skipped, so the date block starts at
                // character 54, which is byte 108.
                offset += 6;
                // When all eight characters of the date block are '\0', the date and time come
                // from Utility's PC-side helpers instead.
                if (new string(temp.GetRange(offset, 8).ToArray()).Trim('\0').Length == 0)
                {
                    ret.TransactionDate = Utility.GetPersianPcDate();
                    ret.TransactionTime = Utility.GetPersianPcTime();
                }
                else
                {
                    // The same eight characters are read again as 16 raw bytes at offset * 2 and
                    // split into eight Int16 values for GetPersianPosDate.
                    Array.Copy(response, offset * 2, TransDate, 0, 16);
                    var TransDateTime = ByteArrayToInt16Array(TransDate);
                    Tuple<string, string> dateTime = GetPersianPosDate(TransDateTime);
                    ret.TransactionDate = dateTime.Item1;
                    ret.TransactionTime = dateTime.Item2;
                }
                offset += 8;
                ret.Rrn = new string(temp.GetRange(offset, 13).ToArray()).TrimEnd('\0');
                offset += 13;
                ret.ApprovalCode = new string(temp.GetRange(offset, 7).ToArray()).TrimEnd('\0');
                offset += 7;
                ret.TerminalId = new string(temp.GetRange(offset, 9).ToArray()).TrimEnd('\0');
                offset += 9;
                ret.Merchant = new string(temp.GetRange(offset, 16).ToArray()).TrimEnd('\0');
                offset += 16;
                // OptionalField is the last 30 characters; anything after character 137 is
                // ignored.
                ret.OptionalField = new string(temp.GetRange(offset, 30).ToArray()).TrimEnd('\0');
                offset += 30;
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
