/*
 * Runs one PC-to-terminal session on top of the frame transport held in P3500. ConnectToPos opens
 * a serial or TCP stream. One of RequestTransaction, RequestCardInfo or RequestTransactionV1 then
 * sends an Inm frame, sends a Request frame built from its own request packet field, and waits for
 * the reply frame. DisconnectFromPos sends an Eot frame. Each step runs inside a Job and blocks on
 * the transport's inner jobs with Wait. Each request outcome, failures included, is raised through
 * the matching handler and also returned in the job's tuple. The request methods dispose the
 * stream on every path that returns, and every catch block logs the exception and rethrows it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net;
using Newtonsoft.Json.Converters;

namespace PcPosDll
{
    public class PcPosCommand : IDisposable
    {
        /// <summary>
        /// Full path of the append-only log file, built in the constructor from the user's
        /// ApplicationData folder; each catch block appends the exception message and stack trace
        /// to it through Utility.LogPcPos.
        /// </summary>
        private readonly string _logPath;
        private bool _disposed;
        /// <summary>
        /// Raised by RequestTransactionV1 with the parsed logs, and by ConnectToPos on a failed
        /// connect when pEvent is LastTransaction; on any failure the log list is empty and only
        /// PcPosStatusCode is set.
        /// </summary>
        public EventHandler<PosLogsResult> OnLogResult;
        /// <summary>
        /// Raised only by RequestCardInfo; on a failed stage the result carries an empty CardInfo.
        /// </summary>
        public EventHandler<PosCardInfoResult> OnCardInfoResult;
        /// <summary>
        /// Raised by RequestTransaction for every outcome, and by ConnectToPos on a failed connect
        /// when pEvent is Transactions.
        /// </summary>
        public EventHandler<PosResult> OnTransactionResult;
        public string ComPortName;

        public PcPosConnectionType ConnectionType;
        public string Ip;
        public int Port;
        /// <summary>
        /// Frame transport used by every method here: it builds frames with CreatePcPosFrame, moves
        /// them with Send and Receive, opens the link in Connect, and is released by Dispose.
        /// </summary>
        public PcPosMessage P3500 = new PcPosMessage();
        /// <summary>
        /// Request packet for RequestTransaction: it is serialized into the Request frame and
        /// parses the reply, and its Amount is copied into each failure result; callers fill it
        /// before the call.
        /// </summary>
        public PcPosPacket SaleDetailes = new PcPosPacket();
        /// <summary>
        /// Request packet for RequestTransactionV1; its DeSerializeResponseData turns the reply
        /// into a list of PosLogResult.
        /// </summary>
        public PcPosPacketV1 RequestDetailes = new PcPosPacketV1();
        /// <summary>
        /// Request packet for RequestCardInfo, serialized into its Request frame and used to parse
        /// the reply into a PosCardInfoResult.
        /// </summary>
        public PcPosCardInfoReqPacket RequestCardInfoDetailes = new PcPosCardInfoReqPacket();
        /// <summary>
        /// Version stamped on frames by RequestTransaction and DisconnectFromPos and kept in step
        /// with PosSerialNo by its setter; RequestCardInfo and RequestTransactionV1 pass "002"
        /// instead.
        /// </summary>
        public string PcPosMessageVersion = "000";


        /// <summary>
        /// Points the AppDomain's DataDirectory at ApplicationData and makes sure the log folder
        /// exists before any catch block appends to the log file.
        /// </summary>
        public PcPosCommand()
        {
            AppDomain.CurrentDomain.SetData(
                "DataDirectory",
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            );

            _logPath = Environment.GetFolderPath(
                           Environment.SpecialFolder.ApplicationData
                       ) +
                       @"\Sadad\PcPos\Log\PcPosDllLog.Dat";

            // Appending \..\ to the file path names its parent folder, so the Log folder is
            // created rather than a folder named after the file; File.AppendText in the catch
            // blocks needs that folder to exist.
            if (!Directory.Exists(_logPath + @"\..\"))
                Directory.CreateDirectory(_logPath + @"\..\");
        }

        /// <summary>
        /// The serial number lives in P3500, and every frame built here carries it. A non-empty
        /// value switches the frame version to "001", and "" switches it back to "000". A null
        /// value is not equal to "", so it also selects "001".
        /// </summary>
        public string PosSerialNo
        {
            get { return P3500.PosSerialNo; }
            set
            {
                if (value != "")
                {
                    P3500.PosSerialNo = value;
                    PcPosMessageVersion = "001";
                }
                else
                {
                    PcPosMessageVersion = "000";
                    P3500.PosSerialNo = "";
                }
            }
        }
        /// <param name="pEvent">Used For Error Checking Result</param>
        public Job<Tuple<FrameExchangeResponse, Stream, PosResult>> ConnectToPos(string pComPortName,
            IPEndPoint pEndPoint,
            int[] pTimeout, JobCancellationTokenSource pCancel,
            PcPosConnectionType pConnectionType, PosEvents pEvent)
        {
            // Connects through P3500.Connect and, on success, returns the status with the open
            // stream and no result; that stream is what the request methods take. On failure it
            // raises the handler chosen by pEvent, disposes any partly opened stream and returns a
            // null stream. Item3 is filled only for a Transactions failure, so callers must check
            // Item1 before using Item2.
            return Job.Run(() =>
            {
                try
                {
                    // Used only to format the failure date and time below; the request methods
                    // take theirs from Utility.GetPersianPcDate and GetPersianPcTime.
                    var cultureInfo = new CultureInfo("fa-Ir");
                    PosResult posResult = null;
                    Job<Tuple<FrameExchangeResponse, Stream>> connectJob =
                        P3500.Connect(pComPortName, pEndPoint, pTimeout, pCancel, pConnectionType);
                    connectJob.Wait();
                    if (connectJob.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        switch (pEvent)
                        {
                            case PosEvents.Transactions:
                                // Both status fields hold the numeric FrameExchangeResponse: a
                                // status whose enum value is 3 gives PcPosStatusCode 3 and
                                // ResponseCode "3".
                                posResult = new PosResult
                                {
                                    Amount = SaleDetailes.Amount,
                                    ApprovalCode = "",
                                    CardNo = "",
                                    Merchant = "",
                                    PcPosStatusCode = (int)connectJob.Result.Item1,
                                    ResponseCode = ((int)connectJob.Result.Item1).ToString(),
                                    OptionalField = "",
                                    TransactionDate = DateTime.Now.ToString("yyyy/MM/dd", cultureInfo),
                                    TransactionTime = DateTime.Now.ToString("HH:mm:ss", cultureInfo)
                                };
                                OnTransactionResult?.Invoke(this, posResult);
                                break;
                            case PosEvents.LastTransaction:
                                // An empty log list; only the status code tells the handler why
                                // the connect failed.
                                var posLogsResult = new PosLogsResult(new List<PosLogResult>())
                                {
                                    PcPosStatusCode = (int)connectJob.Result.Item1
                                };
                                OnLogResult?.Invoke(this, posLogsResult);
                                break;
                            default:
                                // Any other PosEvents value throws here, inside the try, so it is
                                // logged and rethrown before the stream from the failed connect is
                                // disposed.
                                throw new ArgumentOutOfRangeException(nameof(pEvent), pEvent, null);
                        }
                        // The null-conditional calls cover a failed connect that produced no
                        // result or no stream.
                        connectJob.Result?.Item2?.Dispose();
                        return new Tuple<FrameExchangeResponse, Stream, PosResult>(connectJob.Result.Item1, null,
                            posResult);
                    }

                    // On success no handler is raised; the caller gets the stream and must pass it
                    // on to a request method or to DisconnectFromPos.
                    return new Tuple<FrameExchangeResponse, Stream, PosResult>(connectJob.Result.Item1,
                        connectJob.Result.Item2, null);
                }
                catch (Exception ex)
                {
                    // Writes the exception to the console and appends it to the log; the using
                    // closes the file before the rethrow passes the same exception out of the job
                    // delegate.
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    throw;
                }
            }, "ConnectToPos");
        }

        /// <summary>
        /// Sends a single Eot frame and returns its send status. Callers use it to end a session,
        /// and the request methods call it after a client cancel. The send gets a fresh token
        /// source instead of pCancel, so a token the caller has already cancelled does not stop the
        /// Eot.
        /// </summary>
        public Job<FrameExchangeResponse> DisconnectFromPos(Stream pPcPosStream, int[] pTimeout,
            JobCancellationTokenSource pCancel, PcPosConnectionType pConnectionType)
        {
            return Job.Run(() =>
            {
                try
                {
                    //send Eot

                    var eotFrame = P3500.CreatePcPosFrame(new byte[] { }, PacketType.Eot, PosSerialNo, PcPosMessageVersion);

                    // nothing to disconnect when no connection was established.
                    if (pPcPosStream == null)
                        return FrameExchangeResponse.Success;

                    Job<Tuple<FrameExchangeResponse, byte[]>> sendEotPacket =
                        P3500.Send(pPcPosStream, eotFrame, pTimeout, new JobCancellationTokenSource(), pConnectionType,
                            false);
                    sendEotPacket.Wait();


                    // Only the send status is returned; no reply from the terminal is read.
                    return sendEotPacket.Result.Item1;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    throw;
                }
            }, "DisconnectFromPos");
        }

        /// <summary>
        /// Runs a sale on a stream from ConnectToPos. It sends Inm, then the serialized
        /// SaleDetailes as a Request frame, then receives the reply and parses it with
        /// SaleDetailes.DeSerializeResponseData. A failed stage raises OnTransactionResult with the
        /// failing status, disposes the stream and stops. Only a failed receive also returns that
        /// result in Item2; the two failed sends return null there.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, PosResult>> RequestTransaction(Stream pPcPosStream,
            int[] pTimeout, JobCancellationTokenSource pCancel,
            PcPosConnectionType pConnectionType)
        {
            return Job.Run(() =>
            {
                try
                {
                    //Inm
                    var longTimeout = new[] { 6000, 6000, 6000 };
                    var selectChannelFrame = P3500.CreatePcPosFrame(new byte[] { }, PacketType.Inm, PosSerialNo, PcPosMessageVersion);
                    // Both sends use longTimeout, three values of 6000, instead of pTimeout; only
                    // the Receive below uses the caller's timeouts.
                    var sendSelectPort = P3500.Send(pPcPosStream, selectChannelFrame, longTimeout, pCancel,
                        pConnectionType, true);
                    sendSelectPort.Wait();
                    if (sendSelectPort.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        var posResult = new PosResult
                        {
                            Amount = SaleDetailes.Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatusCode = (int)sendSelectPort.Result.Item1,
                            ResponseCode = ((int)sendSelectPort.Result.Item1).ToString(),
                            OptionalField = "",
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        };
                        OnTransactionResult?.Invoke(this, posResult);
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosResult>(sendSelectPort.Result.Item1, null);
                    }

                    //Request
                    var binaryRequestData = SaleDetailes.SerializeRequestData();
                    var sendData = P3500.CreatePcPosFrame(binaryRequestData, PacketType.Request, PosSerialNo,
                        PcPosMessageVersion);
                    var sendRequest = P3500.Send(pPcPosStream, sendData, longTimeout, pCancel, pConnectionType, true);
                    sendRequest.Wait();
                    if (sendRequest.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        // Unlike the other two failure results, this one leaves ResponseCode and
                        // OptionalField unset.
                        var posResult = new PosResult
                        {
                            Amount = SaleDetailes.Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatusCode = (int)sendRequest.Result.Item1,
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        };
                        OnTransactionResult?.Invoke(this, posResult);
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosResult>(sendRequest.Result.Item1, null);
                    }

                    //Receive Response
                    var responseJob = P3500.Receive(pPcPosStream, pTimeout, pCancel, pConnectionType);
                    responseJob.Wait();


                    if (responseJob.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        var posResult = new PosResult
                        {
                            Amount = SaleDetailes.Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatusCode = (int)responseJob.Result.Item1,
                            ResponseCode = ((int)responseJob.Result.Item1).ToString(),
                            OptionalField = "",
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        };
                        // After a client cancel the terminal is told by an Eot to end the session,
                        // with or without a handler, before the stream is disposed.
                        OnTransactionResult?.Invoke(this, posResult);
                        if (responseJob.Result.Item1 == FrameExchangeResponse.CanceledByClient)
                            DisconnectFromPos(pPcPosStream, pTimeout, new JobCancellationTokenSource(),
                                    pConnectionType)
                                .Wait();

                        pPcPosStream.Dispose();
                        // Returned together with the status, unlike the failed sends above, which
                        // return a null result.
                        return new Tuple<FrameExchangeResponse, PosResult>(responseJob.Result.Item1, posResult);
                    }

                    var transactionResult = SaleDetailes.DeSerializeResponseData(responseJob.Result.Item2);
                    // Sets the status from the transport result, which on this path is always
                    // Success.
                    transactionResult.PcPosStatusCode = (int)responseJob.Result.Item1;


                    // The handler runs before the stream is disposed and the tuple is returned.
                    OnTransactionResult?.Invoke(this, transactionResult);
                    pPcPosStream.Dispose();
                    return new Tuple<FrameExchangeResponse, PosResult>(responseJob.Result.Item1, transactionResult);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    throw;
                }
            }, "RequestTransaction");
        }

        /// <summary>
        /// The same three-frame exchange as RequestTransaction, but it uses RequestCardInfoDetailes
        /// and reports through OnCardInfoResult. Failure results carry only an empty CardInfo. As
        /// in RequestTransaction, only a failed receive returns its result; the failed sends return
        /// null.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, PosCardInfoResult>> RequestCardInfo(Stream pPcPosStream,
           int[] pTimeout, JobCancellationTokenSource pCancel,
           PcPosConnectionType pConnectionType)
        {
            return Job.Run(() =>
            {
                try
                {
                    //Inm
                    var longTimeout = new[] { 6000, 6000, 6000 };
                    // Both frames of this exchange are stamped "002" whatever PcPosMessageVersion
                    // holds.
                    var selectChannelFrame = P3500.CreatePcPosFrame(new byte[] { }, PacketType.Inm, PosSerialNo, "002");
                    var sendSelectPort = P3500.Send(pPcPosStream, selectChannelFrame, longTimeout, pCancel,
                        pConnectionType, true);
                    sendSelectPort.Wait();
                    if (sendSelectPort.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        var posResult = new PosCardInfoResult
                        {
                            CardInfo = ""
                        };
                        OnCardInfoResult?.Invoke(this, posResult);
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosCardInfoResult>(sendSelectPort.Result.Item1, null);
                    }

                    //Request
                    var binaryRequestData = RequestCardInfoDetailes.SerializeRequestData();
                    var sendData = P3500.CreatePcPosFrame(binaryRequestData, PacketType.Request, PosSerialNo,
                        "002");
                    var sendRequest = P3500.Send(pPcPosStream, sendData, longTimeout, pCancel, pConnectionType, true);
                    sendRequest.Wait();
                    if (sendRequest.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        var posResult = new PosCardInfoResult
                        {
                            CardInfo = ""
                        };
                        OnCardInfoResult?.Invoke(this, posResult);
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosCardInfoResult>(sendRequest.Result.Item1, null);
                    }

                    //Receive Response
                    var responseJob = P3500.Receive(pPcPosStream, pTimeout, pCancel, pConnectionType);
                    responseJob.Wait();


                    if (responseJob.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        var posResult = new PosCardInfoResult
                        {
                            CardInfo = ""
                        };
                        OnCardInfoResult?.Invoke(this, posResult);
                        if (responseJob.Result.Item1 == FrameExchangeResponse.CanceledByClient)
                            DisconnectFromPos(pPcPosStream, pTimeout, new JobCancellationTokenSource(),
                                    pConnectionType)
                                .Wait();

                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosCardInfoResult>(responseJob.Result.Item1, posResult);
                    }

                    var cardinfoResult = RequestCardInfoDetailes.DeSerializeResponseData(responseJob.Result.Item2);
                    // The status comes from the transport, which is always Success on this path.
                    cardinfoResult.PcPosStatusCode = (int)responseJob.Result.Item1;


                    OnCardInfoResult?.Invoke(this, cardinfoResult);
                    pPcPosStream.Dispose();
                    return new Tuple<FrameExchangeResponse, PosCardInfoResult>(responseJob.Result.Item1, cardinfoResult);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    throw;
                }
            }, "RequestCardInfo");
        }


        /// <summary>
        /// Reads logs from the terminal with the same three-frame exchange, using RequestDetailes
        /// and "002" frames. The parsed list is wrapped in a PosLogsResult for OnLogResult and also
        /// returned directly. Failed sends return a null list, a failed receive returns an empty
        /// one, and the handler gets an empty PosLogsResult with the status in each case.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, List<PosLogResult>>> RequestTransactionV1(Stream pPcPosStream,
            int[] pTimeout, JobCancellationTokenSource pCancel,
            PcPosConnectionType pConnectionType)
        {
            return Job.Run(() =>
            {
                try
                {
                    //Inm
                    var longTimeout = new[] { 6000, 6000, 6000 };
                    var selectChannelFrame = P3500.CreatePcPosFrame(new byte[] { }, PacketType.Inm, PosSerialNo,
                        "002");
                    var selectPortJob = P3500.Send(pPcPosStream, selectChannelFrame, longTimeout, pCancel,
                        pConnectionType, true);
                    selectPortJob.Wait();
                    if (selectPortJob.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        var tLogs = new List<PosLogResult>();
                        var posLogResult = new PosLogsResult(tLogs)
                        {
                            PcPosStatusCode = (int)selectPortJob.Result.Item1
                        };
                        OnLogResult?.Invoke(this, posLogResult);
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, List<PosLogResult>>(selectPortJob.Result.Item1, null);
                    }

                    //Request
                    var binaryRequestData = RequestDetailes.SerializeRequestData();
                    var sendData = P3500.CreatePcPosFrame(binaryRequestData, PacketType.Request, PosSerialNo,
                        "002");

                    var sendJob = P3500.Send(pPcPosStream, sendData, longTimeout, pCancel, pConnectionType, true);
                    sendJob.Wait();

                    if (sendJob.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        var tLogs = new List<PosLogResult>();
                        var posLogResult = new PosLogsResult(tLogs)
                        {
                            PcPosStatusCode = (int)sendJob.Result.Item1
                        };
                        OnLogResult?.Invoke(this, posLogResult);
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, List<PosLogResult>>(sendJob.Result.Item1, null);
                    }

                    //Receive Response
                    var recieveJob = P3500.Receive(pPcPosStream, pTimeout, pCancel, pConnectionType);
                    recieveJob.Wait();
                    if (recieveJob.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        var tLogs = new List<PosLogResult>();
                        var posLogResult = new PosLogsResult(tLogs)
                        {
                            PcPosStatusCode = (int)recieveJob.Result.Item1
                        };
                        OnLogResult?.Invoke(this, posLogResult);
                        if (recieveJob.Result.Item1 == FrameExchangeResponse.CanceledByClient)
                            DisconnectFromPos(pPcPosStream, pTimeout, new JobCancellationTokenSource(),
                                    pConnectionType)
                                .Wait();

                        pPcPosStream.Dispose();
                        // Returns the empty tLogs list, not null, after a failed receive.
                        return new Tuple<FrameExchangeResponse, List<PosLogResult>>(recieveJob.Result.Item1, tLogs);
                    }

                    var transactionResult = RequestDetailes.DeSerializeResponseData(recieveJob.Result.Item2);

                    // The handler gets the list wrapped with the status, and the tuple returns the
                    // bare list.
                    var posLogsResult = new PosLogsResult(transactionResult)
                    {
                        PcPosStatusCode = (int)recieveJob.Result.Item1
                    };
                    OnLogResult?.Invoke(this, posLogsResult);
                    pPcPosStream.Dispose();

                    return new Tuple<FrameExchangeResponse, List<PosLogResult>>(recieveJob.Result.Item1,
                        transactionResult);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter w = File.AppendText(_logPath))
                        Utility.LogPcPos(
                            "Exception Message : " + ex.Message + "\r" +
                            ex.StackTrace, w);
                    throw;
                }
            }, "RequestTransactionV1");
        }

        /// <summary>
        /// Releases the frame transport's TCP connection or serial port; no job is stopped.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once, so P3500 is disposed only once; the disposing flag is not
        /// read.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            P3500.Dispose();
            _disposed = true;
        }

        /// <summary>
        /// Selects which handler ConnectToPos raises on a failed connect: Transactions for
        /// OnTransactionResult, LastTransaction for OnLogResult.
        /// </summary>
        public enum PosEvents
        {
            Transactions,
            LastTransaction
        }
    }
}
