/*
 * Finds terminals on the local network by listening on a UDP port for a set time. SearchPos binds
 * a UdpClient and turns each colon-separated UTF-8 datagram into a PosDevice, appending it to a
 * list the caller supplies. Each SearchPcPos method creates a new _cancelSearch, waits on
 * SearchPos for timeOut milliseconds, filters and deduplicates the devices with Utility.Distinct,
 * raises OnSearchPcPos and closes the socket through CleanSearchOperation. _cancelSearch and
 * _searchClient are shared fields, so a search started before the last one ends replaces both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PcPosDll
{
    public class PcPosDiscovery : IDisposable
    {
        /// <summary>
        /// Same log file as the command class; each catch block appends the exception message and
        /// stack trace to it.
        /// </summary>
        private readonly string _logPath;
        private bool _disposed;
        /// <summary>
        /// Token source of the current search: each SearchPcPos method creates it,
        /// AborSearchOperation cancels it, and CleanSearchOperation disposes it and sets it to
        /// null.
        /// </summary>
        private JobCancellationTokenSource _cancelSearch;
        public delegate void SearchPcPosResult<in T>(object sender, T e);
        /// <summary>
        /// Raised once per search with the filtered, deduplicated devices, just before the socket
        /// is closed.
        /// </summary>
        public event SearchPcPosResult<IEnumerable<PosDevice>> OnSearchPcPos;
        /// <summary>
        /// Socket bound by SearchPos; closed and set to null by CleanSearchOperation.
        /// </summary>
        private UdpClient _searchClient;

        /// <summary>
        /// Sets DataDirectory to ApplicationData and creates the log folder, since the catch blocks
        /// append to a file there.
        /// </summary>
        public PcPosDiscovery()
        {
            AppDomain.CurrentDomain.SetData(
                "DataDirectory",
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            );

            _logPath = Environment.GetFolderPath(
                           Environment.SpecialFolder.ApplicationData
                       ) +
                       @"\Sadad\PcPos\Log\PcPosDllLog.Dat";

            if (!Directory.Exists(_logPath + @"\..\"))
                Directory.CreateDirectory(_logPath + @"\..\");
        }
        /// <summary>
        /// Releases the search's token source and socket and sets both to null, so a second call
        /// does nothing.
        /// </summary>
        private void CleanSearchOperation()
        {
            if (_cancelSearch != null)
            {
                _cancelSearch.Dispose();
                _cancelSearch = null;
            }

            if (_searchClient != null)
            {
                // Closing the client ends a Receive still pending inside SearchPos.
                _searchClient.Close();
                _searchClient = null;
            }
        }

        /// <summary>
        /// Ends the current search early; the SearchPcPos method still filters, raises
        /// OnSearchPcPos and cleans up with what it has collected. It does nothing when no token
        /// source is set.
        /// </summary>
        public void AborSearchOperation()
        {
            _cancelSearch?.Cancel();
        }

        /// <summary>
        /// Appends devices to searchResult, the caller's list. The caller's Wait(timeOut) can
        /// return while this loop is still running, so the caller reads the list as it is at that
        /// moment. On exit, and after any logged exception, the job returns a copy of the list
        /// instead of throwing.
        /// </summary>
        public Job<IEnumerable<PosDevice>> SearchPos(int port, List<PosDevice> searchResult,
            JobCancellationTokenSource cancelSearch)
        {
            return Job.Run<IEnumerable<PosDevice>>(() =>
            {
                try
                {
                    // Binds on all local addresses; if the port cannot be bound, the catch below
                    // returns the list, which is still empty.
                    _searchClient =
                        new UdpClient(new IPEndPoint(IPAddress.Any, port));
                    while (true)
                    {
                        // Receive fills this endpoint with the sender's address, and a fresh one
                        // is made for each datagram.
                        var currentIpPoint = new IPEndPoint(IPAddress.Any, port);
                        // Receive runs in its own job tied to cancelSearch, so the wait below can
                        // end on cancellation while the call is still blocked.
                        var searchJob = Job.Run(() =>
                        {
                            return _searchClient.Receive(ref currentIpPoint);
                        }, "searchClient.Receive", cancelSearch);
                        // A false result means cancellation, and an empty payload means that
                        // CleanSearchOperation closed the socket under the receive; these are the
                        // normal ways out of this loop.
                        if (!searchJob.Wait(cancelSearch) || searchJob.Result.Length == 0)
                            break;
                        // A payload "a:b:c" fills the first three properties, in the order
                        // GetProperties returns them, with "a", "b" and "c". Extra fields are
                        // ignored, and properties without a field keep their defaults.
                        var fields = Encoding.UTF8.GetString(searchJob.Result ?? new byte[0]).Split(':')
                            .GetEnumerator();
                        // Each datagram fills a fresh device, so a shorter one keeps no field of
                        // the one before.
                        var device = new PosDevice();
                        foreach (var info in device.GetType().GetProperties())
                        {
                            if (!fields.MoveNext()) break;
                            info.SetValue(device, fields.Current ?? "127.0.0.1");
                        }

                        // Repeated announcements are kept here; only the SearchPcPos methods
                        // remove duplicates.
                        searchResult.Add(device);
                    }

                    return searchResult.ToArray();
                }
                catch (Exception ex)
                {
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    return searchResult.ToArray();
                }
            }, "SearchPos");
        }

        /// <summary>
        /// Listens for timeOut milliseconds and returns every distinct device heard. The token
        /// source is stored before the job starts, so AborSearchOperation can cancel it at once.
        /// </summary>
        public Job<IEnumerable<PosDevice>> SearchPcPos(int port, int timeOut)
        {
            _cancelSearch = new JobCancellationTokenSource();
            return Job.Run(() =>
            {
                var devices = new List<PosDevice>();
                try
                {
                    // Whether the wait timed out or the listener stopped, the devices collected so
                    // far are used.
                    SearchPos(port, devices, _cancelSearch).Wait(timeOut);
                    OnSearchPcPos?.Invoke(this, Utility.Distinct(devices));

                    CleanSearchOperation();
                    return Utility.Distinct(devices);
                }
                catch (Exception ex)
                {
                    // Cancels the listener first, so it stops receiving before the partial list is
                    // reported and the socket is closed.
                    _cancelSearch.Cancel();
                    OnSearchPcPos?.Invoke(this, Utility.Distinct(devices));
                    CleanSearchOperation();
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    return Utility.Distinct(devices);
                }
            }, "SearchPcPos");
        }

        /// <summary>
        /// Keeps devices whose MerchantName equals merchantName after its Latin digits are turned
        /// into Persian ones, so "Shop 12" matches a device that reports "Shop ۱۲". A null
        /// merchantName throws in ConvertEnToFaString before any job starts.
        /// </summary>
        public Job<IEnumerable<PosDevice>> SearchPcPosByMerchantName(int port, int timeOut,
            string merchantName)
        {
            var convertedMerchantName = ConvertEnToFaString(merchantName);
            _cancelSearch = new JobCancellationTokenSource();
            return Job.Run(() =>
            {
                var devices = new List<PosDevice>();
                try
                {
                    SearchPos(port, devices, _cancelSearch).Wait(timeOut);
                    var findAll = devices.FindAll(
                        delegate(PosDevice device)
                        {
                            // Exact, case-sensitive match. A device whose MerchantName is null
                            // does not match.
                            return string.Equals(device.MerchantName, convertedMerchantName);
                        }
                    );
                    OnSearchPcPos?.Invoke(this, Utility.Distinct(findAll));

                    CleanSearchOperation();
                    return Utility.Distinct(findAll);
                }
                catch (Exception ex)
                {
                    var findAll = devices.FindAll(
                        delegate(PosDevice device)
                        {
                            return string.Equals(device.MerchantName, convertedMerchantName);
                        }
                    );
                    OnSearchPcPos?.Invoke(this, Utility.Distinct(findAll));
                    CleanSearchOperation();
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    return Utility.Distinct(findAll);
                }
            }, "SearchPcPosByMerchantName");
        }

        /// <summary>
        /// Replaces each ASCII digit with the Persian digit at the same index. Convert.ToInt32 on a
        /// char gives its code and '0' is 48, so '7' (55) selects persianDigits[7]; all other
        /// characters stay as they are.
        /// </summary>
        private string ConvertEnToFaString(string merchantName)
        {
            char[] persianDigits = { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
            char[] latinDigits = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
            var merchantNameResult = merchantName;
            foreach (var digit in latinDigits)
                merchantNameResult =
                    merchantNameResult.Replace(digit, persianDigits[Convert.ToInt32(digit) - 48]);

            return merchantNameResult;
        }

        public Job<IEnumerable<PosDevice>> SearchPcPosByIp(int port, int timeOut, string ip)
        {
            _cancelSearch = new JobCancellationTokenSource();
            return Job.Run(() =>
            {
                var devices = new List<PosDevice>();
                try
                {
                    SearchPos(port, devices, _cancelSearch).Wait(timeOut);
                    var findAll = devices.FindAll(
                        delegate(PosDevice device)
                        {
                            return string.Equals(device.IpAdress, ip);
                        }
                    );
                    OnSearchPcPos?.Invoke(this, Utility.Distinct(findAll));
                    CleanSearchOperation();
                    return Utility.Distinct(findAll);
                }
                catch (OperationCanceledException ex)
                {
                    var findAll = devices.FindAll(
                        delegate(PosDevice device)
                        {
                            return string.Equals(device.IpAdress, ip);
                        }
                    );
                    OnSearchPcPos?.Invoke(this, Utility.Distinct(findAll));
                    CleanSearchOperation();
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    return Utility.Distinct(findAll);
                }
            }, "SearchPcPosByIp");
        }

        /// <summary>
        /// Keeps devices whose TerminalId equals terminalId under an exact, case-sensitive
        /// comparison; otherwise it works like SearchPcPos.
        /// </summary>
        public Job<IEnumerable<PosDevice>> SearchPcPosByTerminalId(int port, int timeOut, string terminalId)
        {
            _cancelSearch = new JobCancellationTokenSource();
            return Job.Run(() =>
            {
                var devices = new List<PosDevice>();
                try
                {
                    SearchPos(port, devices, _cancelSearch).Wait(timeOut);
                    var findAll = devices.FindAll(
                        delegate(PosDevice device)
                        {
                            return string.Equals(device.TerminalId, terminalId);
                        }
                    );
                    OnSearchPcPos?.Invoke(this, Utility.Distinct(findAll));
                    CleanSearchOperation();
                    return Utility.Distinct(findAll);
                }
                catch (OperationCanceledException ex)
                {
                    var findAll = devices.FindAll(
                        delegate(PosDevice device)
                        {
                            return string.Equals(device.TerminalId, terminalId);
                        }
                    );
                    OnSearchPcPos?.Invoke(this, Utility.Distinct(findAll));
                    CleanSearchOperation();
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    return Utility.Distinct(findAll);
                }
            }, "SearchPcPosByTerminalId");
        }

        /// <summary>
        /// Keeps devices whose MerchantId equals merchantId under an exact, case-sensitive
        /// comparison; otherwise it works like SearchPcPos.
        /// </summary>
        public Job<IEnumerable<PosDevice>> SearchPcPosByMerchantId(int port, int timeOut, string merchantId)
        {
            _cancelSearch = new JobCancellationTokenSource();
            return Job.Run(() =>
            {
                var devices = new List<PosDevice>();
                try
                {
                    SearchPos(port, devices, _cancelSearch).Wait(timeOut);
                    var findAll = devices.FindAll(
                        delegate(PosDevice device)
                        {
                            return string.Equals(device.MerchantId, merchantId);
                        }
                    );
                    OnSearchPcPos?.Invoke(this, Utility.Distinct(findAll));
                    CleanSearchOperation();
                    return Utility.Distinct(findAll);
                }
                catch (OperationCanceledException ex)
                {
                    var findAll = devices.FindAll(
                        delegate(PosDevice device)
                        {
                            return string.Equals(device.MerchantId, merchantId);
                        }
                    );
                    OnSearchPcPos?.Invoke(this, Utility.Distinct(findAll));
                    CleanSearchOperation();
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    return Utility.Distinct(findAll);
                }
            }, "SearchPcPosByMerchant");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag; the socket and token source are released by CleanSearchOperation
        /// when each search finishes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;


            _disposed = true;
        }
    }
}
