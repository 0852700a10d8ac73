/*
 * Builds and parses frames and packet data with the library and compares them with bytes written
 * out by hand: plain and TripleDES frames, sale request and response data, last-transaction
 * records and card info. A change in a field's width, padding or order breaks an assertion here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PcPosDll;
using Xunit;

namespace PcPosDll.Tests
{
    public class FrameTests
    {
        /// <summary>
        /// XORs all bytes, then XORs with 0x03, which is the same as XORing the closing 0x03 in
        /// too; 0x41 and 0x42 give 0x03 ^ 0x03 = 0x00.
        /// </summary>
        private static byte Lrc(IEnumerable<byte> bytes) => (byte)(bytes.Aggregate(0, (a, b) => a ^ b) ^ 0x03);

        [Theory]
        [InlineData("000")]
        [InlineData("002")]
        public void Plain_frame_layout(string version)
        {
            var frame = new PcPosMessage().CreatePcPosFrame(Encoding.ASCII.GetBytes("AB"), PacketType.Request, null, version);

            // Two data bytes plus six give length 8, right-aligned in three characters; the LRC
            // covers the nine bytes from the length field through the data.
            Assert.Equal(new byte[] { 0x02, (byte)' ', (byte)' ', (byte)'8' }, frame.Take(4));
            Assert.Equal(version, Encoding.ASCII.GetString(frame, 4, 3));
            Assert.Equal(new byte[] { 0x19, (byte)'A', (byte)'B', 0x03 }, frame.Skip(7).Take(4));
            Assert.Equal(Lrc(frame.Skip(1).Take(9)), frame[11]);
        }

        [Fact]
        public void Encrypted_frame_decrypts_with_the_serial_key()
        {
            // Key byte i is (i + 1) times character i, kept to its low byte: 'a' gives 97, 'b'
            // gives 196, and the space at i = 7 gives 256, so 0.
            var serial = "ab12".PadRight(16, ' ');
            var frame = new PcPosMessage().CreatePcPosFrame(Encoding.ASCII.GetBytes("AB"), PacketType.Request, serial, "001");

            // Length 14 is one 8-byte cipher block plus six; the frame's LRC covers the length
            // field through the cipher bytes.
            Assert.Equal(" 14001", Encoding.ASCII.GetString(frame, 1, 6));
            Assert.Equal(Lrc(frame.Skip(1).Take(frame.Length - 3)), frame[^1]);
            using var des = TripleDES.Create();
            des.Key = Enumerable.Range(0, 16).Select(i => (byte)((i + 1) * serial[i])).ToArray();
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            var plain = des.CreateDecryptor().TransformFinalBlock(frame, 8, 8);
            // The plaintext is the length 002, the data, the data's LRC and two zero bytes that
            // fill the block.
            Assert.Equal(Encoding.ASCII.GetBytes("002AB").Concat(new[] { Lrc(Encoding.ASCII.GetBytes("AB")), (byte)0, (byte)0 }), plain);
        }

        [Fact]
        public void Sale_request_carries_the_set_fields()
        {
            var packet = new PcPosPacket { Amount = "5000", FunctionCode = "0001", MessageType = "0200", ProccessingCode = "000000", Opt2 = "123", Opt3 = "45,6" };

            var data = packet.SerializeRequestData();

            // The amount padded with NULs to 13 characters, then ten spaces, function code,
            // message type and processing code make 37 characters.
            Assert.Equal("5000" + new string('\0', 9) + new string(' ', 10) + "0001" + "0200" + "000000", Encoding.ASCII.GetString(data, 0, 37));
            Assert.Equal(0x06, data[37]);
            // Each optional field is a three-character, right-aligned length followed by its text.
            Assert.Equal("  3123  445,6", Encoding.ASCII.GetString(data, 38, data.Length - 38));
            Assert.Equal(0, packet.BitMap);
        }

        [Fact]
        public void Sale_response_reads_back()
        {
            string F(string value, int width) => value.PadRight(width, '\0');
            // Text fields are UTF-16, padded with NULs to fixed widths counted in characters.
            var data = new List<byte>(Encoding.Unicode.GetBytes(F("00", 4) + F("5000", 13) + F("603799******1234", 17) + F("000000", 7) + F("000042", 7) + F("", 6)));
            // Of these eight little-endian shorts, the first, second and fourth make the date and
            // the fifth to seventh the time; the 6 and the last 0 show in neither string.
            foreach (short part in new short[] { 1403, 9, 6, 24, 14, 5, 9, 0 })
                data.AddRange(BitConverter.GetBytes(part));
            data.AddRange(Encoding.Unicode.GetBytes(F("000000000042", 13) + F("000042", 7) + F("13000001", 9) + F("000000111222333", 16) + F("778899", 30)));
            data.AddRange(new byte[] { 0x03, 0x55 });

            var result = new PcPosPacket().DeSerializeResponseData(data.ToArray());

            Assert.Equal(("00", "5000", "603799******1234", "000042"), (result.ResponseCode, result.Amount, result.CardNo, result.TransactionNo));
            Assert.Equal(("1403/09/24", "14:05:09"), (result.TransactionDate, result.TransactionTime));
            Assert.Equal(("000000000042", "000042", "13000001", "000000111222333", "778899"), (result.Rrn, result.ApprovalCode, result.TerminalId, result.Merchant, result.OptionalField));
        }

        [Fact]
        public void Last_transactions_request_and_records()
        {
            var packet = new PcPosPacketV1 { FunctionCode = "0001", LastTransactionCount = "5", LastTransactionType = LogTransactionType.Failed };
            // Count 5 is sent as 05 and Failed as 2, after the function code.
            Assert.Equal("0001052", Encoding.ASCII.GetString(packet.SerializeRequestData()));

            // Count 02, then records of 66 characters each: response code 2, amount 12
            // (space-padded and trimmed on reading), card 16, transaction number 6, RRN 12, date
            // 10 and time 8.
            var answer = "02" + "51" + "99000000    " + "603799******1234" + "000002" + "000000000002" + "1403/09/24" + "14:05:09"
                       + "00" + "5000        " + "603799******1234" + "000001" + "000000000001" + "1403/09/23" + "09:00:00" + "\u0003U";
            var logs = packet.DeSerializeResponseData(Encoding.ASCII.GetBytes(answer));

            Assert.Equal(2, logs.Count);
            Assert.Equal(("51", "99000000", "603799******1234", "000002", "000000000002", "1403/09/24", "14:05:09"),
                (logs[0].ResponseCode, logs[0].Amount, logs[0].CardNo, logs[0].TransactionNo, logs[0].Rrn, logs[0].TransactionDate, logs[0].TransactionTime));
            Assert.Equal(("00", "5000", "000001"), (logs[1].ResponseCode, logs[1].Amount, logs[1].TransactionNo));
        }

        [Fact]
        public void Card_info_request_and_answer()
        {
            var packet = new PcPosCardInfoReqPacket { FunctionCode = "0003" };
            Assert.Equal("0003", Encoding.ASCII.GetString(packet.SerializeRequestData()));
            Assert.Equal("12345", packet.DeSerializeResponseData(Encoding.ASCII.GetBytes("  512345\u0003U")).CardInfo);
        }
    }
}
