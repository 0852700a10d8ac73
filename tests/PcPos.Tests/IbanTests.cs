/*
 * Runs the IbanService stub on a free loopback port over accounts.csv and points the library at it
 * through PCPOS_WEBSERVICE_URL. xUnit builds a new instance per test, so each test starts and
 * disposes its own service. Held takes the fields of the file's first line after the first two, as
 * IBANs the service knows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PcPosStubs;
using Xunit;

namespace PcPosDll.Tests
{
    public class IbanTests : IDisposable
    {
        private const string Terminal = "13000001", Merchant = "000000111222333";
        private static readonly string[] Held = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "accounts.csv")).First().Split(',').Skip(2).ToArray();
        private readonly IbanService _service = new IbanService(Path.Combine(AppContext.BaseDirectory, "accounts.csv"));

        public IbanTests()
        {
            // A listener on port 0 yields a free port, which is released before the service takes
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _service.Start(port);
            Environment.SetEnvironmentVariable("PCPOS_WEBSERVICE_URL", _service.Url);
        }

        public void Dispose() => _service.Dispose();

        private static List<MultiMerchantPosDeviderEx> Shares() => new List<MultiMerchantPosDeviderEx>
        {
            new MultiMerchantPosDeviderEx { Iban = Held[2], Value = "5000" },
            new MultiMerchantPosDeviderEx { Iban = Held[0], Value = "2500" }
        };

        [Fact]
        public void Ibans_become_row_numbers_in_request_order()
        {
            var pos = new PcPosBusiness();
            // Each IBAN maps to its 1-based place in Held and an unknown one to 0, in request
            // order.
            Assert.Equal(new[] { 3, 1, 0 }, pos.ConvertIbans(Terminal, Merchant, new List<string> { Held[2], Held[0], "IR000000000000000000000000" }));

            var rows = pos.ConvertIbans(Terminal, Merchant, Shares());
            Assert.Equal(new[] { (3, "5000"), (1, "2500") }, rows.Select(r => (r.Index, r.Value)));
        }

        [Fact]
        public void Multi_merchant_data_by_iban()
        {
            var pos = new PcPosBusiness();
            Assert.True(pos.SetMultiMerchantsData(Terminal, Merchant, Shares(), MultiMerchantMode.AmountNew));
            // Length 37, mode 3, count 02, then for each share 100, the two-digit row and the
            // amount in 12 digits.
            Assert.Equal(" 37" + "3" + "02" + "10003000000005000" + "10001000000002500", pos.Field1);
        }

        [Fact]
        public void Empty_ids_or_list_are_refused_before_any_request()
        {
            var pos = new PcPosBusiness();
            // Empty IDs or an empty share list throw ArgumentNullException before the service is
            // asked.
            Assert.Throws<ArgumentNullException>(() => pos.ConvertIbans("", Merchant, new List<string> { Held[0] }));
            Assert.Throws<ArgumentNullException>(() => pos.ConvertIbans(Terminal, "", Shares()));
            Assert.Throws<ArgumentNullException>(() => pos.SetMultiMerchantsData(Terminal, Merchant, new List<MultiMerchantPosDeviderEx>(), MultiMerchantMode.AmountNew));
        }
    }
}
