// Stand-in for the POS terminal, which these machines lack. It serves the library over TCP or a
// serial line, answers each request from what it receives (shared/PLAN.md) and announces itself
// by UDP to 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PcPosStubs
{
    public class PosTerminal : IDisposable
    {
        public string SerialNo = "pos0000000000001";
        public string TerminalId = "13000001";
        public string MerchantId = "000000111222333";
        public string MerchantName = "Shop 1";
        public string CardNo = "6037991234561234";
        public long Balance = 1000000;
        public int CustomerDelay = 300;
        public int TcpPort;

        /// <summary>Counts of what reached the terminal, for the tests.</summary>
        public int Requests, CardInfoRequests, Eots;

        private readonly List<string[]> _transactions = new List<string[]>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private TcpListener _listener;
        private SerialPort _serial;
        private UdpClient _announcer;

        public void StartTcp(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            TcpPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Loop(() =>
            {
                var client = _listener.AcceptTcpClient();
                client.NoDelay = true;
                Loop(() => Serve(client.GetStream()), client.Dispose);
            });
        }

        public void StartSerial(string device)
        {
            _serial = new SerialPort(device, 115200);
            _serial.Open();
            Loop(() => Serve(_serial.BaseStream));
        }

        /// <summary>Sends the announcement to 127.0.0.1 on the given port every second.</summary>
        public void StartAnnouncing(int port)
        {
            _announcer = new UdpClient();
            Loop(() =>
            {
                var persianName = new string(MerchantName.Select(c => c >= '0' && c <= '9' ? (char)('۰' + c - '0') : c).ToArray());
                var text = string.Join(":", "PCPOS", persianName, "127.0.0.1", TcpPort, TerminalId, MerchantId);
                var datagram = Encoding.UTF8.GetBytes(text);
                _announcer.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
                _stop.Token.WaitHandle.WaitOne(1000);
            });
        }

        /// <summary>Runs body on its own thread until the stand-in stops, or once when end is given.</summary>
        private void Loop(Action body, Action end = null)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    do body(); while (end == null && !_stop.IsCancellationRequested);
                }
                catch (Exception) when (_stop.IsCancellationRequested || end != null)
                {
                }
                end?.Invoke();
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// One session: ACK good Inm and Request frames, NACK bad ones, answer a Request after the
        /// customer delay, send the Response again on NACK, end on EOT or when the stream ends.
        /// </summary>
        private void Serve(Stream stream)
        {
            Task<TerminalFrame> pending = null;
            TerminalFrame request = null;
            byte[] response = null;
            var due = DateTime.MaxValue;
            while (true)
            {
                var read = pending ?? Task.Factory.StartNew(() => TerminalFrame.Read(stream, SerialNo), TaskCreationOptions.LongRunning);
                pending = null;
                if (request != null && !read.Wait(Math.Max(0, (int)(due - DateTime.Now).TotalMilliseconds)))
                {
                    pending = read;
                    response = Answer(request);
                    request = null;
                    stream.Write(response, 0, response.Length);
                    continue;
                }
                var frame = read.Result;
                if (frame == null)
                    return;
                if (!frame.Valid)
                {
                    Write(stream, TerminalFrame.Nack, frame.Version);
                    continue;
                }
                switch (frame.Type)
                {
                    case TerminalFrame.Inm:
                        Write(stream, TerminalFrame.Ack, frame.Version);
                        break;
                    case TerminalFrame.Request:
                        Write(stream, TerminalFrame.Ack, frame.Version);
                        Interlocked.Increment(ref Requests);
                        request = frame;
                        due = DateTime.Now.AddMilliseconds(CustomerDelay);
                        break;
                    case TerminalFrame.Nack:
                        if (response != null)
                            stream.Write(response, 0, response.Length);
                        break;
                    case TerminalFrame.Ack:
                        response = null;
                        break;
                    case TerminalFrame.Eot:
                        Interlocked.Increment(ref Eots);
                        return;
                }
            }
        }

        private static void Write(Stream stream, byte type, string version)
        {
            var frame = TerminalFrame.Create(type, new byte[0], version);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>Builds the Response frame for a request, in plain data.</summary>
        private byte[] Answer(TerminalFrame request)
        {
            var data = Encoding.ASCII.GetString(request.Data);
            if (request.Version == "002" && data.StartsWith("0003"))
            {
                Interlocked.Increment(ref CardInfoRequests);
                return TerminalFrame.Create(TerminalFrame.Response, Encoding.ASCII.GetBytes(CardNo.Length.ToString().PadLeft(3, ' ') + CardNo), request.Version);
            }
            if (request.Version == "002" && data.StartsWith("0001"))
                return TerminalFrame.Create(TerminalFrame.Response, Encoding.ASCII.GetBytes(Logs(int.Parse(data.Substring(4, 2)), data.Substring(6, 1))), request.Version);
            return TerminalFrame.Create(TerminalFrame.Response, Sale(request.Data), request.Version);
        }

        /// <summary>
        /// Sale, bill payment and identified sales: Amount 13 | InvoiceNumber 10 | FunctionCode 4 |
        /// MessageType 4 | ProccessingCode 6 | BitMap | the optional fields that the bitmap names.
        /// </summary>
        private byte[] Sale(byte[] request)
        {
            var text = Encoding.ASCII.GetString(request);
            var amount = text.Substring(0, 13).TrimEnd('\0');
            var processingCode = text.Substring(31, 6);
            var options = new Dictionary<int, string>();
            var offset = 38;
            for (var i = 0; i < 8; i++)
                if ((request[37] & (1 << i)) != 0)
                {
                    var length = int.Parse(text.Substring(offset, 3));
                    options[i + 1] = text.Substring(offset + 3, length);
                    offset += 3 + length;
                }
            var responseCode = !long.TryParse(amount, out var value) ? "13"
                : processingCode == "170000" && !options.ContainsKey(3) ? "12"
                : value > Balance ? "51" : "00";
            var optional = processingCode == "170000" && options.ContainsKey(3) ? options[3].Split(',')[0]
                : options.GetValueOrDefault(2, "");
            var card = Masked();
            var now = DateTime.Now;
            var calendar = new PersianCalendar();
            string transactionNo;
            lock (_transactions)
            {
                transactionNo = (_transactions.Count + 1).ToString("000000");
                _transactions.Insert(0, new[]
                {
                    responseCode, amount, card, transactionNo, transactionNo.PadLeft(12, '0'),
                    string.Format("{0:0000}/{1:00}/{2:00}", calendar.GetYear(now), calendar.GetMonth(now), calendar.GetDayOfMonth(now)),
                    now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                });
            }
            var date = new short[]
            {
                (short)calendar.GetYear(now), (short)calendar.GetMonth(now), (short)calendar.GetDayOfWeek(now), (short)calendar.GetDayOfMonth(now),
                (short)now.Hour, (short)now.Minute, (short)now.Second, (short)now.Millisecond
            };
            var fields = Field(responseCode, 4) + Field(amount, 13) + Field(card, 17) + Field(processingCode, 7) + Field(transactionNo, 7) + Field("", 6);
            var bytes = new List<byte>(Encoding.Unicode.GetBytes(fields));
            foreach (var part in date)
                bytes.AddRange(BitConverter.GetBytes(part));
            bytes.AddRange(Encoding.Unicode.GetBytes(Field(transactionNo.PadLeft(12, '0'), 13) + Field(transactionNo, 7) + Field(TerminalId, 9) + Field(MerchantId, 16) + Field(optional, 30)));
            return bytes.ToArray();
        }

        /// <summary>The newest answered transactions of the asked type: 0 all, 1 successful, 2 failed.</summary>
        private string Logs(int count, string type)
        {
            string[][] logs;
            lock (_transactions)
                logs = _transactions.Where(t => type == "0" || (type == "1") == (t[0] == "00")).Take(Math.Min(count, 15)).ToArray();
            var widths = new[] { 2, 12, 16, 6, 12, 10, 8 };
            return logs.Length.ToString("00") + string.Concat(logs.Select(t => string.Concat(t.Select((v, i) => v.PadRight(widths[i]).Substring(0, widths[i])))));
        }

        private string Masked()
        {
            return CardNo.Substring(0, 6) + new string('*', CardNo.Length - 10) + CardNo.Substring(CardNo.Length - 4);
        }

        private static string Field(string value, int width)
        {
            return value.PadRight(width, '\0').Substring(0, width);
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener?.Stop();
            _serial?.Close();
            _announcer?.Close();
        }
    }
}
