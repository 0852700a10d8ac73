/*
 * Drives PcPosBusiness end to end against one stub PosTerminal that the class fixture starts on a
 * free TCP port and shares with every test in the class. Each test builds fresh library instances
 * through Pos and checks results, events and the terminal's counters. The tests expect
 * PcPosStatusCode to be 4 on success, 2 after an abort, 6 when a request is already running, and 5
 * for the log query with no address. The terminal's log and counters carry over between tests,
 * which run one at a time, so tests compare against values read first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PcPosStubs;
using Xunit;

namespace PcPosDll.Tests
{
    /// <summary>
    /// Owns the shared terminal; xUnit creates it once for the class, and port 0 lets the system
    /// choose a free port.
    /// </summary>
    public sealed class TerminalFixture : IDisposable
    {
        public readonly PosTerminal Terminal = new PosTerminal();

        public TerminalFixture()
        {
            Terminal.StartTcp(0);
        }

        public void Dispose() => Terminal.Dispose();
    }

    public class TerminalTests : IClassFixture<TerminalFixture>
    {
        private readonly PosTerminal _terminal;

        public TerminalTests(TerminalFixture fixture)
        {
            _terminal = fixture.Terminal;
            // xUnit runs this constructor before every test, so a delay raised by one test, such
            // as 10000 in the abort test, is set back to 300 ms.
            _terminal.CustomerDelay = 300;
        }

        /// <summary>
        /// Each instance talks over LAN to the shared terminal with three retry and three response
        /// timeouts; the amount defaults to 5000.
        /// </summary>
        private PcPosBusiness Pos(string amount = "5000") => new PcPosBusiness
        {
            Ip = "127.0.0.1",
            Port = _terminal.TcpPort,
            ConnectionType = PcPosConnectionType.Lan,
            RetryTimeOut = new[] { 2000, 2000, 2000 },
            ResponseTimeout = new[] { 5000, 5000, 5000 },
            Amount = amount
        };

        /// <summary>
        /// Spins for up to 5 s until the terminal has counted more requests than before, so the
        /// request is known to have arrived.
        /// </summary>
        private void WaitForRequest(int before) => Assert.True(SpinWait.SpinUntil(() => _terminal.Requests > before, 5000));

        [Fact]
        public void Sale_is_approved_sync_async_and_encrypted()
        {
            var pos = Pos();
            pos.SetSaleId("778899");
            var sale = pos.SyncSaleTransaction();
            // An approved sale has response code 00, processing code 000000 and the sale ID in the
            // optional field, and TerminalId and Merchant come from the terminal.
            Assert.Equal(("00", "5000", "000000", "778899", 4), (sale.ResponseCode, sale.Amount, sale.ProccessingCode, sale.OptionalField, sale.PcPosStatusCode));
            Assert.Equal((_terminal.TerminalId, _terminal.MerchantId, Utility.GetPersianPcDate()), (sale.TerminalId, sale.Merchant, sale.TransactionDate));

            PosResult reported = null;
            pos.OnSaleResult += (s, e) => reported = e;
            // The async call returns the same object that its OnSaleResult handler receives.
            var result = pos.AsyncSaleTransaction().Result;
            Assert.Equal(("00", 4), (result.ResponseCode, result.PcPosStatusCode));
            Assert.Same(result, reported);

            pos.SerialNo = _terminal.SerialNo;
            Assert.Equal("00", pos.SyncSaleTransaction().ResponseCode);
        }

        [Fact]
        public void Sale_is_refused_over_balance_and_fails_where_nothing_listens()
        {
            Assert.Equal("51", Pos("99999999").SyncSaleTransaction().ResponseCode);

            // A listener is started and stopped to get a port where nothing listens; one 300 ms
            // retry timeout keeps the failed connect short, and any status but 4 passes.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var pos = Pos();
            pos.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            pos.RetryTimeOut = new[] { 300 };
            Assert.NotEqual(4, pos.SyncSaleTransaction().PcPosStatusCode);
        }

        [Fact]
        public void Sale_over_serial_is_approved()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // socat, which must be installed, links two raw pseudo-terminals in a temporary
            // folder; the terminal reads one end and the library the other, and socat is killed in
            // finally.
            using var socat = Process.Start("socat", $"pty,raw,echo=0,link={folder}/pos pty,raw,echo=0,link={folder}/pc");
            using var terminal = new PosTerminal();
            try
            {
                Assert.True(SpinWait.SpinUntil(() => File.Exists(folder + "/pos") && File.Exists(folder + "/pc"), 5000));
                terminal.StartSerial(folder + "/pos");
                var pos = Pos();
                pos.ConnectionType = PcPosConnectionType.Serial;
                pos.ComPortName = folder + "/pc";
                var sale = pos.SyncSaleTransaction();
                Assert.Equal(("00", 4), (sale.ResponseCode, sale.PcPosStatusCode));
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public void Bill_payment_needs_bill_info_sync_and_async()
        {
            var pos = Pos();
            pos.SetBillInfo("1234567", "89");
            var paid = pos.SyncBillPaymentTransaction();
            // Bill payment uses processing code 170000 and reports the first bill value in the
            // optional field.
            Assert.Equal(("00", "170000", "1234567"), (paid.ResponseCode, paid.ProccessingCode, paid.OptionalField));
            // A second payment without a new SetBillInfo is not approved.
            Assert.NotEqual("00", pos.SyncBillPaymentTransaction().ResponseCode);

            PosResult reported = null;
            pos.OnBillPaymentResult += (s, e) => reported = e;
            pos.SetBillInfo("7654321", "1");
            var result = pos.AsyncBillPaymentTransaction().Result;
            Assert.Equal(("00", "7654321"), (result.ResponseCode, result.OptionalField));
            Assert.Same(result, reported);
        }

        [Fact]
        public void Identified_sales_reach_the_terminal_with_their_processing_code()
        {
            var pos = Pos();
            PosResult identified = null, organization = null;
            pos.OnInquiriedIdentifiedSaleResult += (s, e) => identified = e;
            pos.OnOrganizationInquiriedIdentifiedSaleResult += (s, e) => organization = e;

            // Identified sales use 240000 and government ones 270000, and each raises its own
            // event.
            Assert.Equal("240000", pos.SyncInquiriedIdentifiedTransaction().ProccessingCode);
            Assert.Equal("270000", pos.SyncGovernmentInquiriedIdentifiedTransaction().ProccessingCode);
            Assert.Equal(("00", "240000"), (pos.AsyncInquiriedIdentifiedTransaction().Result.ResponseCode, identified.ProccessingCode));
            Assert.Equal(("00", "270000"), (pos.AsyncGovernmentInquiriedIdentifiedTransaction().Result.ResponseCode, organization.ProccessingCode));
        }

        [Fact]
        public void Card_info_sync_async_and_polling()
        {
            var pos = Pos();
            var info = pos.SyncCardInfo();
            Assert.Equal((_terminal.CardNo, 4), (info.CardInfo, info.PcPosStatusCode));
            Assert.Equal(_terminal.CardNo, pos.AsyncCardInfo().Result.CardInfo);

            // Starting the polling loop with no OnCardInfoResult handler throws
            // NullReferenceException.
            Assert.Throws<NullReferenceException>(() => pos.StartGettingCardInfo());
            var tapped = new ManualResetEventSlim();
            pos.OnCardInfoResult += (s, e) => tapped.Set();
            pos.ResponseTimeout = new[] { 500, 500, 500 };
            pos.StartGettingCardInfo();
            Assert.True(tapped.Wait(5000));
            Thread.Sleep(500);
            pos.StopGettingCardInfo(); // while the loop waits for a sale after the tap

            // A loop started meanwhile polls on through failures, first with no address, then with
            // nothing listening, past the end of the stopped loop's wait.
            var requests = _terminal.CardInfoRequests;
            var unset = new PcPosBusiness { RetryTimeOut = new[] { 2000 }, ResponseTimeout = new[] { 500, 500, 500 } };
            var polled = new ManualResetEventSlim();
            unset.OnCardInfoResult += (s, e) => polled.Set();
            unset.StartGettingCardInfo();
            Thread.Sleep(100);
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            unset.Ip = "127.0.0.1";
            unset.Port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // The card-info count read before must not change over this sleep, so neither loop
            // reached the terminal; once Port points at the terminal, a card read must arrive
            // within 5 s.
            Thread.Sleep(2000);
            Assert.Equal(requests, _terminal.CardInfoRequests);
            unset.Port = _terminal.TcpPort;
            Assert.True(polled.Wait(5000));
            unset.StopGettingCardInfo();
        }

        [Fact]
        public void Last_transactions_newest_first_and_filtered()
        {
            // These two sales run right before the query, so they are the newest two entries in
            // the shared log, with the refused one first.
            var approved = Pos().SyncSaleTransaction();
            var refused = Pos("99999999").SyncSaleTransaction();
            var pos = Pos();
            pos.LastTransactionCount = "02";

            var logs = pos.SyncLastTransactions();
            Assert.Equal(4, logs.PcPosStatusCode);
            Assert.Equal(new[] { refused.TransactionNo, approved.TransactionNo }, logs.Logs.Select(l => l.TransactionNo));
            Assert.Equal(("51", "99999999", refused.Rrn), (logs.Logs[0].ResponseCode, logs.Logs[0].Amount, logs.Logs[0].Rrn));

            pos.LastTransactionType = LogTransactionType.Successful;
            Assert.All(pos.SyncLastTransactions().Logs, l => Assert.Equal("00", l.ResponseCode));
            pos.LastTransactionType = LogTransactionType.Failed;
            PosLogsResult reported = null;
            pos.OnLogResult += (s, e) => reported = e;
            var failed = pos.AsyncLastTransactions().Result;
            Assert.Equal(refused.TransactionNo, failed.Logs[0].TransactionNo);
            Assert.All(failed.Logs, l => Assert.NotEqual("00", l.ResponseCode));
            Assert.Equal(failed.Logs.Count, reported.Logs.Count);

            // With no address set, the async query returns null, reports status 5 through
            // OnLogResult and raises no sale event.
            var unset = new PcPosBusiness();
            PosLogsResult failure = null;
            PosResult sale = null;
            unset.OnLogResult += (s, e) => failure = e;
            unset.OnSaleResult += (s, e) => sale = e;
            Assert.Null(unset.AsyncLastTransactions().Result);
            Assert.Equal(5, failure.PcPosStatusCode);
            Assert.Null(sale);
        }

        [Fact]
        public void Abort_ends_a_held_sale_and_the_terminal_sees_the_eot()
        {
            // The terminal holds its answer for 10 s, well past the abort.
            _terminal.CustomerDelay = 10000;
            var pos = Pos();
            pos.OnSaleResult += (s, e) => { };
            var before = (_terminal.Requests, _terminal.Eots);
            var job = pos.AsyncSaleTransaction();
            WaitForRequest(before.Requests);
            Thread.Sleep(1000); // let the library read the ACK and wait for the response

            Assert.Equal(FrameExchangeResponse.Success, pos.AbortPcPosOperation());
            Assert.Equal(2, job.Result.PcPosStatusCode);
            Assert.True(SpinWait.SpinUntil(() => _terminal.Eots > before.Eots, 5000));
        }

        [Fact]
        public void Second_request_while_one_runs_gets_status_6()
        {
            // The terminal holds the first sale for 1.5 s; a bill payment on the same instance
            // gets status 6 meanwhile, and the held sale still ends with 4.
            _terminal.CustomerDelay = 1500;
            var pos = Pos();
            var before = _terminal.Requests;
            var job = pos.AsyncSaleTransaction();
            WaitForRequest(before);

            Assert.Equal(6, pos.SyncBillPaymentTransaction().PcPosStatusCode);
            Assert.Equal(4, job.Result.PcPosStatusCode);
        }

        [Fact]
        public void Disposing_one_instance_leaves_another_working()
        {
            Assert.False(string.IsNullOrEmpty(PcPosBusiness.PcPosDllVersion));
            // Disposing one instance must not stop another, whose async sale raises OnSaleResult
            // exactly once, with status 4.
            Pos().Dispose();
            var pos = Pos();
            var statuses = new List<int>();
            pos.OnSaleResult += (s, e) => statuses.Add(e.PcPosStatusCode);

            Assert.Equal(4, pos.AsyncSaleTransaction().Result.PcPosStatusCode);
            Assert.Equal(new[] { 4 }, statuses);

            var message = new PcPosMessage();
            // Connect yields a stream to the terminal, and disposing the message that opened it
            // must dispose that stream too, so the write throws ObjectDisposedException.
            var stream = message.Connect(null, new IPEndPoint(IPAddress.Loopback, _terminal.TcpPort), new[] { 2000 }, new JobCancellationTokenSource(), PcPosConnectionType.Lan).Result.Item2;
            message.Dispose();
            Assert.Throws<ObjectDisposedException>(() => stream.Write(new byte[0], 0, 0));
        }
    }
}
