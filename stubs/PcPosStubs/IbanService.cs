// Replacement for the bank's IBAN row-number web service, which can't be reached here. It answers
// on 127.0.0.1 from the accounts in a data file (shared/PLAN.md, IBAN web service).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PcPosStubs
{
    public class IbanService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string[][] _accounts;

        /// <summary>
        /// Each line of the file: terminal id, merchant id, then the IBANs they hold in row order,
        /// split by commas.
        /// </summary>
        public IbanService(string accountsFile)
        {
            _accounts = File.ReadAllLines(accountsFile)
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.Split(',').Select(part => part.Trim()).ToArray())
                .ToArray();
        }

        public string Url { get; private set; }

        public void Start(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Factory.StartNew(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    using (context.Response)
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        var request = JsonNode.Parse(reader.ReadToEnd());
                        var answer = new JsonObject { ["Output"] = new JsonArray(RowNumbers(request).Select(row => (JsonNode)new JsonObject { ["RowNo"] = row }).ToArray()) };
                        var body = JsonSerializer.SerializeToUtf8Bytes(answer);
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// One row per requested IBAN, in request order: its 1-based row among the accounts of that
        /// terminal and merchant, 0 when they don't hold it. Nothing for an unknown terminal or
        /// merchant.
        /// </summary>
        private int[] RowNumbers(JsonNode request)
        {
            var account = _accounts.FirstOrDefault(a => a[0] == (string)request["inp_TerminalId"] && a[1] == (string)request["inp_Acq"]);
            if (account == null)
                return new int[0];
            var held = account.Skip(2).ToList();
            return request["ibans"].AsArray().Select(iban => held.IndexOf((string)iban) + 1).ToArray();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
