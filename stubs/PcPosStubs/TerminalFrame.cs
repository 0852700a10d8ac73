// Stand-in for the POS terminal: the frames it reads and writes (shared/PLAN.md, Frames).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PcPosStubs
{
    public class TerminalFrame
    {
        public const byte Ack = 0x06, Nack = 0x15, Eot = 0x04, Request = 0x19, Response = 0x1A, Inm = 0xF1;

        public string Version;
        public byte Type;
        public byte[] Data;
        public bool Valid;

        /// <summary>Reads one frame; null when the stream has ended.</summary>
        public static TerminalFrame Read(Stream stream, string serialNo)
        {
            int value;
            while ((value = stream.ReadByte()) != 0x02)
                if (value < 0)
                    return null;
            var lengthField = ReadExactly(stream, 3);
            if (lengthField == null)
                return null;
            if (!int.TryParse(Encoding.ASCII.GetString(lengthField), out var length) || length < 6)
                return new TerminalFrame();
            var rest = ReadExactly(stream, length);
            if (rest == null)
                return null;
            var frame = new TerminalFrame
            {
                Version = Encoding.ASCII.GetString(rest, 0, 3),
                Type = rest[3],
                Data = rest.Skip(4).Take(length - 6).ToArray()
            };
            frame.Valid = rest[length - 2] == 0x03 && rest[length - 1] == Lrc(lengthField.Concat(rest.Take(length - 2)));
            if (frame.Valid && frame.Version == "001")
                frame.Valid = Decrypt(frame, serialNo);
            return frame;
        }

        /// <summary>
        /// Builds a frame with plain data: the terminal answers in plain frames, so a "001" frame
        /// (or one whose version could not be read) is answered as "000".
        /// </summary>
        public static byte[] Create(byte type, byte[] data, string version)
        {
            version = version == null || version == "001" ? "000" : version;
            var frame = new List<byte> { 0x02 };
            frame.AddRange(Encoding.ASCII.GetBytes((data.Length + 6).ToString().PadLeft(3, ' ')));
            frame.AddRange(Encoding.ASCII.GetBytes(version));
            frame.Add(type);
            frame.AddRange(data);
            frame.Add(0x03);
            frame.Add(Lrc(frame.Skip(1).Take(frame.Count - 2)));
            return frame.ToArray();
        }

        private static byte Lrc(IEnumerable<byte> bytes)
        {
            return (byte)(bytes.Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b)) ^ 0x03);
        }

        /// <summary>
        /// Version "001" data is TripleDES (ECB, zero padding) of [length as 3 digits | data | LRC
        /// of data], keyed by the terminal's serial number.
        /// </summary>
        private static bool Decrypt(TerminalFrame frame, string serialNo)
        {
            if (serialNo == null || frame.Data.Length == 0 || frame.Data.Length % 8 != 0)
                return false;
            var serial = Encoding.ASCII.GetBytes(serialNo.ToLower().PadRight(16, ' '));
            var key = new byte[16];
            for (var i = 0; i < 16; i++)
                key[i] = (byte)((i + 1) * serial[i]);
            using var des = TripleDES.Create();
            des.Key = key;
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            var plain = des.CreateDecryptor().TransformFinalBlock(frame.Data, 0, frame.Data.Length);
            if (!int.TryParse(Encoding.ASCII.GetString(plain, 0, 3), out var length) || length + 4 > plain.Length)
                return false;
            frame.Data = plain.Skip(3).Take(length).ToArray();
            return plain[3 + length] == Lrc(frame.Data);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }
    }
}
