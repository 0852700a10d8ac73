/*
 * Starts a stub terminal that serves TCP and announces itself by UDP to a free loopback port, then
 * checks that each discovery search finds exactly that terminal. An unknown terminal ID must find
 * nothing, and an aborted search must return early.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PcPosStubs;
using Xunit;

namespace PcPosDll.Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void Search_finds_the_announcing_terminal_by_each_filter()
        {
            // Binding to port 0 lets the system pick a free port; the client is disposed so the
            // announcer and the searches can use that port.
            int port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            using var terminal = new PosTerminal { MerchantName = "Shop 12" };
            terminal.StartTcp(0);
            terminal.StartAnnouncing(port);
            var discovery = new PcPosDiscovery();

            var device = Assert.Single(discovery.SearchPcPos(port, 2500).Result);
            // The merchant name comes back with its digits as Persian digits, and the port as a
            // string.
            Assert.Equal(("Shop ۱۲", "127.0.0.1", terminal.TcpPort.ToString(), terminal.TerminalId, terminal.MerchantId),
                (device.MerchantName, device.IpAdress, device.Port, device.TerminalId, device.MerchantId));

            // A one-field datagram from another sender leaves the filtered fields unset.
            using var stranger = new UdpClient();
            // Waits 200 ms so the search is listening, sends one byte from another socket to the
            // search port, then waits for the result.
            IEnumerable<PosDevice> WithShortDatagram(Job<IEnumerable<PosDevice>> search)
            {
                Thread.Sleep(200);
                stranger.Send(new[] { (byte)'X' }, 1, new IPEndPoint(IPAddress.Loopback, port));
                return search.Result;
            }
            Assert.Single(WithShortDatagram(discovery.SearchPcPosByMerchantName(port, 1500, "Shop 12")));
            Assert.Single(WithShortDatagram(discovery.SearchPcPosByIp(port, 1500, "127.0.0.1")));
            Assert.Single(WithShortDatagram(discovery.SearchPcPosByTerminalId(port, 1500, terminal.TerminalId)));
            Assert.Single(WithShortDatagram(discovery.SearchPcPosByMerchantId(port, 1500, terminal.MerchantId)));
            Assert.Empty(discovery.SearchPcPosByTerminalId(port, 1500, "99999999").Result);

            // A 30 s search is aborted after 1.5 s; it must still hold the terminal heard so far
            // and end well under 5 s.
            var watch = Stopwatch.StartNew();
            var search = discovery.SearchPcPos(port, 30000);
            Thread.Sleep(1500);
            discovery.AborSearchOperation();
            Assert.Single(search.Result);
            Assert.True(watch.ElapsedMilliseconds < 5000);
        }
    }
}
