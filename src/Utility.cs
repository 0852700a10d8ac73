using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PcPosDll
{
    public static class Utility
    {
        /// <summary>
        /// Writes one log line that starts with the PC's Persian date and time.
        /// </summary>
        public static void LogPcPos(string message, TextWriter writer)
        {
            writer.WriteLine("{0} {1} : {2}", GetPersianPcDate(), GetPersianPcTime(), message);
        }

        /// <summary>
        /// The PC's date in the Persian calendar, as "yyyy/MM/dd".
        /// </summary>
        public static string GetPersianPcDate()
        {
            var calendar = new PersianCalendar();
            var now = DateTime.Now;
            return string.Format("{0:0000}/{1:00}/{2:00}", calendar.GetYear(now), calendar.GetMonth(now), calendar.GetDayOfMonth(now));
        }

        /// <summary>
        /// The PC's time, as "HH:mm:ss".
        /// </summary>
        public static string GetPersianPcTime()
        {
            return DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static IEnumerable<byte> SkipWhile(byte[] bytes, Func<byte, bool> predicate)
        {
            return bytes.SkipWhile(predicate);
        }

        /// <summary>
        /// Reads one whole frame from the stream: everything before STX is skipped, then the length
        /// field tells how many bytes follow it. Returns the frame's length.
        /// </summary>
        public static int ReadDataLine(Stream stream, out byte[] frame, JobCancellationTokenSource source)
        {
            var data = new List<byte>();
            var total = -1;
            while (total < 0 || data.Count < total)
            {
                source?.Token.ThrowIfCancellationRequested();
                var value = stream.ReadByte();
                if (value < 0)
                    throw new EndOfStreamException();
                if (data.Count == 0 && value != 0x02)
                    continue;
                data.Add((byte)value);
                if (data.Count == FramePduLen.Header + FramePduLen.Length)
                    total = data.Count + int.Parse(Encoding.ASCII.GetString(data.ToArray(), FramePduLen.Header, FramePduLen.Length));
            }
            frame = data.ToArray();
            return frame.Length;
        }

        /// <summary>
        /// Gives each device once: devices whose fields are all equal count as one.
        /// </summary>
        public static IEnumerable<PosDevice> Distinct(List<PosDevice> devices)
        {
            return devices.ToArray()
                .GroupBy(d => string.Join(":", d.Header, d.MerchantName, d.IpAdress, d.Port, d.TerminalId, d.MerchantId))
                .Select(g => g.First())
                .ToList();
        }
    }
}
