using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using PcPos.Properties;

namespace PcPosDll
{
    /// <summary>
    /// Provides methods and properties to communicate with POS.
    /// </summary>
    public class PcPosBusiness : IDisposable
    {
        /// <summary>
        /// Gets the dll's file version.
        /// </summary>
        public static string PcPosDllVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        #region ==================== Private Members ====================

        private static readonly ResourceSet ResourceSet = Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);

        private readonly string _logPath;
        private readonly string URL;
        private JobCancellationTokenSource _cancelTransaction;
        private readonly PcPosCommand _posCommand;
        private int[] _connectionTimeOut;
        private int[] _responseTimeOut;
        private bool _isInProgress;

        #endregion

        #region ==================== Public Methods and Properties ====================

        #region Public Properties

        /// <summary>
        /// Provides a stream that either fired on initialization of the connection (physical or logical methods).
        /// </summary>
        public  Stream ConnectionStream { get; set; }

        /// <summary>
        /// Sets or gets COM port name.
        /// </summary>
        public virtual string ComPortName
        {
            get
            {
                return _posCommand.ComPortName;
            }
            set
            {
                // When the port name changes while the old port is open, the serial connection is
                // closed so that the next connect opens the new port. When no port was set or opened
                // before, there is nothing to close.
                if (_posCommand.ComPortName != value && _posCommand.ComPortName != null && _posCommand.P3500.SerialComm?.IsOpen == true)//reset connection
                    _posCommand.P3500.SerialComm.Close();
                _posCommand.ComPortName = value;
            }
        }

        /// <summary>
        /// Sets or sets whether serial or lan will be used.
        /// </summary>
        public virtual PcPosConnectionType ConnectionType
        {
            get
            {
                return _posCommand.ConnectionType;
            }
            set
            {
                _posCommand.ConnectionType = value;
            }
        }

        /// <summary>
        /// Sets or gets psp.
        /// </summary>
        public virtual string Psp { get; set; }

        /// <summary>
        /// Sets or gets POS ip.
        /// </summary>
        public virtual string Ip
        {
            get
            {
                return _posCommand.Ip;
            }
            set
            {
                // Null, empty or unparsable addresses are rejected before being stored.
                // IPAddress.TryParse also accepts short forms such as "1", which is read as
                // 0.0.0.1.
                if (!CheckIpValid(value))
                    throw new PcPosBadInputException(ResourceSet.GetString("InvalidIPException")); //Invalid Ip Address
                _posCommand.Ip = value;
            }
        }

        /// <summary>
        /// Sets or gets POS port.
        /// </summary>

        public virtual int Port
        {
            get
            {
                return _posCommand.Port;
            }
            set
            {
                _posCommand.Port = value;
            }
        }

        /// <summary>
        /// Sets or gets POS serial number. Received from PCPOS.
        /// </summary>
        public virtual string SerialNo
        {
            get
            {
                return _posCommand.PosSerialNo;
            }
            set
            {
                try
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (value.Length > 0)
                        {
                            // The serial is lowercased and right-padded with spaces to 16
                            // characters: "AB12" becomes "ab12" followed by 12 spaces. A longer
                            // value is kept whole. Setting a serial switches both command objects
                            // to message version "001".
                            _posCommand.PosSerialNo = value.ToLower().PadRight(16, ' ');
                            _posCommand.PcPosMessageVersion = "001";
                            _posCommand.P3500.PcPosMessageVersion = "001";
                        }
                        else
                        {
                            _posCommand.PcPosMessageVersion = "000";
                            _posCommand.P3500.PcPosMessageVersion = "000";
                            _posCommand.PosSerialNo = "";
                        }

                    }
                    else
                    {
                        // An empty or null serial switches both command objects back to message
                        // version "000" and clears the stored serial.
                        _posCommand.PcPosMessageVersion = "000";
                        _posCommand.P3500.PcPosMessageVersion = "000";
                        _posCommand.PosSerialNo = "";
                    }

                }
                catch (Exception ex)
                {
                    // If storing fails, the object falls back to the version "000" state. The
                    // exception is logged and not rethrown.
                    _posCommand.PcPosMessageVersion = "000";
                    _posCommand.P3500.PcPosMessageVersion = "000";
                    _posCommand.PosSerialNo = "";
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Gets or sets value array connection TimeoutsS retry.
        /// This value indicates three timeout in different stage.
        /// First time for connect to POS, second for write operation and finally read operation.
        /// </summary>
        public virtual int[] RetryTimeOut
        {
            get
            {
                return _connectionTimeOut;
            }
            set
            {
                // No length or range check is done here. The array is passed as is to every
                // ConnectToPos call.
                _connectionTimeOut = value;
            }
        }

        /// <summary>
        /// Gets or sets value array response Timeouts.
        /// This value indicates three timeout in different stage.
        /// First time for connection, second for write operation and finally read operation.
        /// </summary>
        public virtual int[] ResponseTimeout
        {
            get
            {
                return _responseTimeOut;
            }
            set
            {
                // Used by the asynchronous requests and by the card-info wait; the synchronous
                // transactions use fixed values instead. The card-info wait adds up every element,
                // so all of them count.
                _responseTimeOut = value;

            }
        }

        /// <summary>
        /// Gets or sets amount.
        /// </summary>
        public virtual string Amount
        {
            get
            {
                // Trailing NUL padding from the stored field is trimmed off on read.
                return _posCommand.SaleDetailes.Amount.TrimEnd('\0');
            }
            set
            {
                try
                {
                    // Rules: at most 12 characters, parses as a long, greater than zero.
                    // "000000005000" is accepted, "0" and "-5" are rejected. Every rejection is
                    // logged and rethrown.
                    if (value?.Length > 12)
                        throw new PcPosBadInputException(ResourceSet.GetString("BigAmountException"));//Big Amount
                    if (string.IsNullOrEmpty(value))
                        throw new PcPosBadInputException(ResourceSet.GetString("EmptyAmountException"));//Empty Amount
                    long tempResult;
                    if (!long.TryParse(value, out tempResult)) //Cast Exception
                        throw new InvalidCastException(ResourceSet.GetString("AmountCastException"));
                    if (tempResult <= 0)
                        throw new PcPosBadInputException(ResourceSet.GetString("SmallAmountException"));
                    _posCommand.SaleDetailes.Amount = value;

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);

                    throw;
                }
            }
        }

        /// <summary>
        /// Gets or sets proccesing code.
        /// </summary>
        public virtual string ProccesingCode
        {
            get
            {
                return _posCommand.SaleDetailes.ProccessingCode;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.ProccessingCode = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Returns invoince number.
        /// </summary>
        public virtual string InvoiceNumber
        {
            get
            {
                return _posCommand.SaleDetailes.InvoiceNumber;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.InvoiceNumber = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Sets or gets function code.
        /// For sale and bill payment transaction, function code set "0001", for get card infromation function code set "0003".
        /// </summary>
        public virtual string FunctionCode
        {
            get
            {
                return _posCommand.SaleDetailes.FunctionCode;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.FunctionCode = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Sets or gets message type.
        /// </summary>
        public virtual string MessageType
        {
            get
            {
                return _posCommand.SaleDetailes.MessageType;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.MessageType = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Sets or gets multi merchant data. All the params generated by the SetMultiMerchantsData method and the inputs are placed in this property.
        /// </summary>
        public virtual string Field1
        {
            get
            {
                return _posCommand.SaleDetailes.Opt1;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.Opt1 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Sets or gets unique sale id. An empty value is stored as an empty string.
        /// </summary>
        public virtual string Field2
        {
            get
            {
                return _posCommand.SaleDetailes.Opt2;
            }
            set
            {
                try
                {
                    // Null is stored as an empty string so the field is never null.
                    _posCommand.SaleDetailes.Opt2 = (!string.IsNullOrEmpty(value)) ? value : string.Empty;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Sets or sets unique bill id and pay id. Where from there is a need to separate with a comma.
        /// For bill payment bill id (first param) is required.
        /// For bill payment pay id (second param) optional.
        /// </summary>
        public virtual string Field3
        {
            get
            {
                return _posCommand.SaleDetailes.Opt3;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.Opt3 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Returns last four digit.
        /// </summary>
        public virtual string Field4
        {
            get
            {
                return _posCommand.SaleDetailes.Opt4;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.Opt4 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Returns issuer defined fields.
        /// </summary>
        public virtual string Field5
        {
            get
            {
                return _posCommand.SaleDetailes.Opt5;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.Opt5 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Sets or gets multi merchant.
        /// </summary>
        public virtual string Field6
        {
            get
            {
                return _posCommand.SaleDetailes.Opt6;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.Opt6 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Returns 8 bit dukpt key serial number (KSN) (DATAQUIP).
        /// </summary>
        public virtual string Field7
        {
            get
            {
                return _posCommand.SaleDetailes.Opt7;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.Opt7 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Returns service number.
        /// </summary>

        public virtual string Field8
        {
            get
            {
                return _posCommand.SaleDetailes.Opt8;
            }
            set
            {
                try
                {
                    _posCommand.SaleDetailes.Opt8 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
            }
        }

        /// <summary>
        /// Returns last transaction count.
        /// </summary>
        public virtual string LastTransactionCount { get; set; }

        /// <summary>
        /// Get or sets last transaction type.
        /// </summary>
        public virtual LogTransactionType LastTransactionType { get; set; }
        #endregion

        #region Public Event Methods

        /// <summary>
        /// Sale result event.
        /// </summary>
        public event EventHandler<PosResult> OnSaleResult;

        /// <summary>
        /// Bill payment result event.
        /// </summary>
        public event EventHandler<PosResult> OnBillPaymentResult;

        /// <summary>
        /// Inquiried Identified Sale Result event.
        /// </summary>
        public event EventHandler<PosResult> OnInquiriedIdentifiedSaleResult;

        /// <summary>
        /// Government Inquiried Identified Sale Result event.
        /// </summary>
        public event EventHandler<PosResult> OnOrganizationInquiriedIdentifiedSaleResult;

        /// <summary>
        /// Card info result event.
        /// </summary>
        public event EventHandler<PosCardInfoResult> OnCardInfoResult;

        /// <summary>
        /// Get last transaction result event.
        /// </summary>
        public event EventHandler<PosLogsResult> OnLogResult;

        #endregion

        #region Public Constructor

        /// <summary>
        /// dll constructor.
        /// </summary>
        public PcPosBusiness()
        {
            // DataDirectory points to the user's application data folder for this AppDomain.
            AppDomain.CurrentDomain.SetData("DataDirectory", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // The log file lives under the user's application data folder.
            _logPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                @"\Sadad\PcPos\Log\PcPosDllLog.Dat";
            // path + "\..\" resolves to the folder that holds the log file, so this creates the
            // Log directory, not a directory named after the file.
            if (!Directory.Exists(_logPath + "\\..\\"))
                Directory.CreateDirectory(_logPath + "\\..\\");
            // A new instance starts at message version "000" until a SerialNo is set.
            _posCommand = new PcPosCommand { PcPosMessageVersion = "000" };
            URL = Environment.GetEnvironmentVariable("PCPOS_WEBSERVICE_URL") ?? @"https://merchant-portal.example/api/PcPos";
        }

        #endregion

        #region Public Dispose

        /// <summary>
        /// Releases unmanaged and/or managed resources allocated by the PCPOS DLL. 
        /// </summary>
        public void Dispose()
        {
            // Stopping card-info polling comes first, so the loop cannot open a new connection
            // while the command object and the stream are being disposed.
            StopGettingCardInfo();
            AbortPcPosOperation();
            _cancelTransaction?.Dispose();
            _posCommand?.Dispose();
            ConnectionStream?.Dispose();
        }

        #endregion

        #region Private methods

        private static bool CheckIpValid(string pIp)
        {
            IPAddress tempIpAddress;
            // Null and empty are rejected before parsing.
            return !string.IsNullOrEmpty(pIp) && IPAddress.TryParse(pIp, out tempIpAddress);
        }

        #endregion

        #region Pos Physical Methods
        /// <summary>
        /// Returns a list of aviable serial port in the system.
        /// </summary>
        /// <returns></returns>
        public virtual List<string> GetSerialPort()
        {
            // Names come from the system port list and are returned in the order the system gives
            // them.
            var ports = SerialPort.GetPortNames();
            return new List<string>(ports);
        }
        #endregion

        #region Operational Methods

        /// <summary>
        /// Sends the IBANs with the terminal and merchant ids to the web service and returns the
        /// row number the service reports for each one, in response order. An empty id or an empty
        /// list throws ArgumentNullException before any request is made.
        /// </summary>
        public virtual List<int> ConvertIbans(string terminalId, string merchantId, List<string> ibans)
        {
            if (string.IsNullOrEmpty(terminalId)) throw new ArgumentNullException("terminalId");
            if (string.IsNullOrEmpty(merchantId)) throw new ArgumentNullException("merchantId");
            if (ibans == null || ibans.Count == 0) throw new ArgumentNullException("ibans");
            string json;
            var result = new List<int>();
            json = JsonConvert.SerializeObject(new IbanRowNumberRequest
            {
                inp_Acq = merchantId,
                inp_TerminalId = terminalId,
                ibans = ibans.ToArray()
            });

            var webRequest = (HttpWebRequest)WebRequest.Create(URL);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/json";
            // ContentLength is the character count. The ASCII writer below emits one byte per
            // character, so the count matches the bytes actually sent.
            webRequest.ContentLength = json.Length;
            using (var stream = webRequest.GetRequestStream())
            {
                // Disposing the writer flushes and closes the request stream. That must happen
                // before GetResponse, or the declared length will not be reached.
                using (var streamWriter = new StreamWriter(stream, Encoding.ASCII))
                {
                    streamWriter.Write(json);
                }
            }
            try
            {
                using (var responseStream = webRequest.GetResponse().GetResponseStream())
                    if (responseStream != null)
                        using (var responseReader = new StreamReader(responseStream))
                        {
                            // If the body deserializes to null or has no Output array, the loop
                            // below throws and the exception propagates to the caller.
                            var response = JsonConvert.DeserializeObject<global::PcPos.PcPosBusiness.BelrotorWebResponse>(responseReader.ReadToEnd());
                            for (int i = 0; i < response.Output.Length; i++)
                                result.Add(response.Output[i].RowNo);
                        }
                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Same lookup as the other ConvertIbans overload. Here each returned row number is paired
        /// with the value at the same position in the input list.
        /// </summary>
        public virtual List<MultiMerchantPosDevider> ConvertIbans(string terminalId, string merchantId, List<MultiMerchantPosDeviderEx> multiMerchantValueEx)
        {
            try
            {
                if (string.IsNullOrEmpty(terminalId)) throw new ArgumentNullException("terminalId");
                if (string.IsNullOrEmpty(merchantId)) throw new ArgumentNullException("merchantId");
                if (multiMerchantValueEx == null || multiMerchantValueEx.Count == 0) throw new ArgumentNullException("multiMerchantValueEx");
                string json;
                var result = new List<MultiMerchantPosDevider>();
                var ibans = new List<string>();
                multiMerchantValueEx.ForEach(mv =>
                {
                    ibans.Add(mv.Iban);
                });
                json = JsonConvert.SerializeObject(new IbanRowNumberRequest
                {
                    inp_Acq = merchantId,
                    inp_TerminalId = terminalId,
                    ibans = ibans.ToArray()
                });

                var webRequest = (HttpWebRequest)WebRequest.Create(URL);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                webRequest.ContentLength = json.Length;
                using (var stream = webRequest.GetRequestStream())
                {
                    using (var streamWriter = new StreamWriter(stream, Encoding.ASCII))
                    {
                        streamWriter.Write(json);
                    }
                }
                try
                {
                    using (var responseStream = webRequest.GetResponse().GetResponseStream())
                        if (responseStream != null)
                            using (var responseReader = new StreamReader(responseStream))
                            {
                                var response = JsonConvert.DeserializeObject<global::PcPos.PcPosBusiness.BelrotorWebResponse>(responseReader.ReadToEnd());
                                // Response rows are paired with the inputs by position. This
                                // assumes the service returns one row per IBAN, in the same order
                                // they were sent. If it returns more rows than inputs, indexing
                                // multiMerchantValueEx throws.
                                for (int i = 0; i < response.Output.Length; i++)
                                    result.Add(new MultiMerchantPosDevider { Index = response.Output[i].RowNo, Value = multiMerchantValueEx[i].Value });
                            }
                    return result;
                }
                catch
                {
                    throw;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Sets sale ID. maximum length is 40.
        /// </summary>
        /// <param name="saleId">a number with maximum length of 40 but can not be empty or null. Note! in any transaction sets. This should not be used by the external itself.</param>
        /// <returns>Return false if ""Sale Or Bill Payment Transaction"" is in progress.</returns>
        public virtual bool SetSaleId(string saleId)
        {
            try
            {
                // Rules: non-empty, at most 40 characters, digits only. For example, "123456" is
                // accepted and "12a" is rejected. The regex \d also matches non-ASCII Unicode
                // digits.
                if (string.IsNullOrEmpty(saleId))
                    throw new ArgumentNullException("saleId");//Null Or Empty
                if (saleId.Length > 40)
                    throw new PcPosBadInputException(ResourceSet.GetString("BigSaleIdException"));//Big Sale Id
                var valid = Regex.IsMatch(saleId, @"^\d+$");
                if (!valid)
                    throw new InvalidCastException(ResourceSet.GetString("InvalidSaleIdException"));//Cast Exception
                // Validation runs before the in-progress check, so bad input throws even while a
                // transaction is running. Valid input returns false and leaves Field2 unchanged.
                if (_isInProgress)
                    return false;
                Field2 = saleId;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                throw;
            }
        }

        /// <summary>
        /// Sets bill ID and optional pay ID.
        /// </summary>
        /// <param name="billId">a number without maximum length but can not be empty or null. Note! in any transaction sets. This should not be used by the external itself.</param>
        /// <param name="payId">a number without maximum length. both billId and payId will be concatinate.</param>
        /// <returns>Return false if ""Sale Or Bill Payment Transaction"" is in progress.</returns>
        public virtual bool SetBillInfo(string billId, string payId)
        {
            try
            {
                // Both ids are required here and must be digits only.
                if (string.IsNullOrEmpty(billId))
                    throw new ArgumentNullException("billId");//Null Or Empty
                if (string.IsNullOrEmpty(payId))
                    throw new ArgumentNullException("payId");//Null Or Empty
                var valid = Regex.IsMatch(billId, @"^\d+$");
                if (!valid)
                    throw new InvalidCastException(ResourceSet.GetString("InvalidSaleIdException"));//Cast Exception
                var valid2 = Regex.IsMatch(payId, @"^\d+$");
                if (!valid2)
                    throw new InvalidCastException(ResourceSet.GetString("InvalidPayIdException"));//Cast Exception
                if (_isInProgress)
                    return false;
                // The ids are joined with a comma: bill "1234" and pay "56" give "1234,56".
                Field3 = billId + "," + payId;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                throw;
            }
        }

        /// <summary>
        /// Sets The EMV Card Information
        /// </summary>
        /// <param name="cardInfo">a number without maximum length but can not be empty or null. Note! in any transaction sets. This should not be used by the external itself.</param>
        /// <returns>Return false if ""Sale Or Bill Payment Transaction"" is in progress.</returns>
        public virtual bool SetCardInfo(string cardInfo)
        {
            try
            {
                // Only null or empty is rejected. The content is stored unchecked in Field4.
                if (string.IsNullOrEmpty(cardInfo))
                    throw new ArgumentNullException("cardInfo");//Null Or Empty
                if (_isInProgress)
                    return false;
                Field4 = cardInfo;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                throw;
            }
        }

        /// <summary>
        /// Sets multi merchant data.
        /// </summary>
        /// <param name="multiMerchantValue">Account value list. First must be account's index and then account's value. If account value is multiple MultiMerchantMode.<see cref="MultiMerchantMode"/> then Value must bu fill based on it logic.</param>
        /// <param name="multiMerchantMode">Type of MultiMerchantMode <see cref="MultiMerchantMode"/> enum.</param>
        /// <returns>Return false if ""Sale Or Bill Payment Transaction"" is in progress.</returns>
        public virtual bool SetMultiMerchantsData(List<MultiMerchantPosDevider> multiMerchantValue, MultiMerchantMode multiMerchantMode)
        {
            var result = "";
            // The in-progress check comes first, so nothing is validated and Field1 keeps its old
            // value while a transaction runs.
            if (_isInProgress)
                return false;
            // An index of zero or below refuses the whole list, and Field1 keeps its old value.
            if (multiMerchantValue.Exists(mmpd => mmpd.Index <= 0))
                return false;
            try
            {
                switch (multiMerchantMode)
                {
                    case MultiMerchantMode.AmountOld:
                        result = result + Convert.ToByte(MultiMerchantMode.AmountOld);
                        // The mode prefix is the enum's numeric value written as decimal digits,
                        // followed by the entry count padded to at least two digits. In AmountOld
                        // each entry is a two-digit index and a 12-digit amount. For example, two
                        // entries (3, "5000") and (7, "2500") give the count "02", then
                        // "03000000005000", then "07000000002500". An index or count above 99 is
                        // not cut down, so that part takes three or more characters and the rest
                        // of the layout shifts.
                        result += string.Format("{0,2:00}", multiMerchantValue.Count);
                        foreach (var mmpd in multiMerchantValue)
                        {
                            var tempResult = new StringBuilder();
                            // "{0,2:00}" pads to two digits: 7 becomes "07", and 123 stays "123".
                            tempResult.Append(string.Format("{0,2:00}", mmpd.Index));
                            // A value longer than 12 characters is not truncated by PadLeft, so a
                            // field can come out longer than the fixed width.
                            tempResult.Append(mmpd.Value.PadLeft(12, '0'));
                            result += tempResult.ToString();
                        }
                        Field1 = result;
                        break;
                    // PercentOld uses the same index layout as AmountOld, but each value is a
                    // two-digit percentage: (3, "40") gives "0340".
                    case MultiMerchantMode.PercentOld:
                        result = result + Convert.ToByte(MultiMerchantMode.PercentOld);
                        result += string.Format("{0,2:00}", multiMerchantValue.Count);
                        foreach (var mmpd in multiMerchantValue)
                        {
                            var tempResult = new StringBuilder();
                            tempResult.Append(string.Format("{0,2:00}", mmpd.Index));
                            // A percentage of 100 is three characters and is not cut down, so only
                            // values of 0 to 99 keep this two-digit slot.
                            tempResult.Append(mmpd.Value.PadLeft(2, '0'));
                            result += tempResult.ToString();
                        }
                        Field1 = result;
                        break;
                    // In PercentNew each entry is "1", then a four-digit index, then a three-digit
                    // percentage: (12, "40") gives "10012040".
                    case MultiMerchantMode.PercentNew:
                        result = result + Convert.ToByte(MultiMerchantMode.PercentNew);
                        result += string.Format("{0,2:00}", multiMerchantValue.Count);
                        foreach (var mmpd in multiMerchantValue)
                        {
                            var tempResult = new StringBuilder();
                            tempResult.Append("1");
                            // "{0,4:0000}" pads the index to four digits: 12 becomes "0012".
                            tempResult.Append(string.Format("{0,4:0000}", mmpd.Index));
                            tempResult.Append(mmpd.Value.PadLeft(3, '0'));
                            result += tempResult.ToString();
                        }
                        Field1 = result;
                        break;
                    // AmountNew uses the PercentNew entry layout with a 12-digit amount instead:
                    // (12, "5000") gives "10012000000005000".
                    case MultiMerchantMode.AmountNew:
                        result = result + Convert.ToByte(MultiMerchantMode.AmountNew);
                        result += string.Format("{0,2:00}", multiMerchantValue.Count);
                        foreach (var mmpd in multiMerchantValue)
                        {
                            var tempResult = new StringBuilder();
                            tempResult.Append("1");
                            tempResult.Append(string.Format("{0,4:0000}", mmpd.Index));
                            tempResult.Append(mmpd.Value.PadLeft(12, '0'));
                            result += tempResult.ToString();
                        }
                        Field1 = result;
                        break;
                    default:
                        // Any mode outside the four handled ones throws here. The catch below logs
                        // the exception and rethrows it.
                        throw new ArgumentOutOfRangeException(nameof(multiMerchantMode), multiMerchantMode, $"Parameter {nameof(multiMerchantMode)} is null or invalid,");
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                throw;
            }
        }

        /// <summary>
        /// Looks up the row number for each IBAN through the web service, then stores the multi
        /// merchant data the same way as the overload that takes row numbers directly. Both ids
        /// must be non-empty and the list must be non-empty.
        /// </summary>
        public virtual bool SetMultiMerchantsData(string terminalId, string merchantId, List<MultiMerchantPosDeviderEx> multiMerchantValueEx, MultiMerchantMode multiMerchantMode)
        {
            try
            {
                if (string.IsNullOrEmpty(terminalId)) throw new ArgumentNullException("terminalId");
                if (string.IsNullOrEmpty(merchantId)) throw new ArgumentNullException("merchantId");
                if (multiMerchantValueEx == null || multiMerchantValueEx.Count == 0) throw new ArgumentNullException("multiMerchantValue");
                string json;
                var result = new List<MultiMerchantPosDevider>();
                var ibans = new List<string>();
                multiMerchantValueEx.ForEach(mv =>
                {
                    ibans.Add(mv.Iban);
                });
                json = JsonConvert.SerializeObject(new IbanRowNumberRequest
                {
                    inp_Acq = merchantId,
                    inp_TerminalId = terminalId,
                    ibans = ibans.ToArray()
                });

                var webRequest = (HttpWebRequest)WebRequest.Create(URL);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                webRequest.ContentLength = json.Length;
                using (var stream = webRequest.GetRequestStream())
                {
                    using (var streamWriter = new StreamWriter(stream, Encoding.ASCII))
                    {
                        streamWriter.Write(json);
                    }
                }
                try
                {
                    using (var responseStream = webRequest.GetResponse().GetResponseStream())
                        if (responseStream != null)
                            using (var responseReader = new StreamReader(responseStream))
                            {
                                var response = JsonConvert.DeserializeObject<global::PcPos.PcPosBusiness.BelrotorWebResponse>(responseReader.ReadToEnd());
                                // Row i of the response is matched to input i, so the service must
                                // return rows in the order the IBANs were sent. The resulting list
                                // is then encoded by the mode-based overload.
                                for (int i = 0; i < response.Output.Length; i++)
                                    result.Add(new MultiMerchantPosDevider { Index = response.Output[i].RowNo, Value = multiMerchantValueEx[i].Value });
                            }
                }
                catch
                {
                    throw;
                }
                // The web lookup only turns IBANs into row numbers. The encoding rules and the
                // in-progress check all live in the overload called here.
                return SetMultiMerchantsData(result, multiMerchantMode);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Cancel the current operation.
        /// </summary>
        /// <returns>If the cancellation is successful, it returns FrameExchangeResponse.Success.</returns>
        public virtual FrameExchangeResponse AbortPcPosOperation()
        {
            try
            {
                // The flag is cleared before cancelling, so a new transaction can start even if
                // Cancel throws. Cancel throws when no operation has created a token source yet,
                // and that path returns NoResponse.
                _isInProgress = false;
                _cancelTransaction.Cancel();
                return FrameExchangeResponse.Success;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                return FrameExchangeResponse.NoResponse;
            }
        }

        #region Sale Methods

        /// <summary>
        /// Initiates and performs a synchronous sale operation and returns the result of it.
        /// </summary>
        /// <returns> An instance of ""PosResult"" class containing the status of the operation along with some information received such as the last four digits of the card, invoice number and etc.</returns>
        public virtual PosResult SyncSaleTransaction()
        {
            try
            {
                if (_isInProgress)
                {
                    // A second sale while one is running is reported through OnSaleResult with
                    // status 6 and returns null. The running transaction is left untouched.
                    OnSaleResult?.Invoke(this, new PosResult
                    {
                        Amount = Amount,
                        ApprovalCode = "",
                        CardNo = "",
                        Merchant = "",
                        PcPosStatusCode = 6,
                        TransactionDate = Utility.GetPersianPcDate(),
                        TransactionTime = Utility.GetPersianPcTime()
                    });
                    return null;
                }
                // The flag is raised before connecting and is lowered again on every exit path
                // below, including the exception handler. If it stayed set, every later call would
                // report status 6.
                _isInProgress = true;
                // Each transaction gets a fresh token source, so an abort only cancels the
                // operation that is current when it is called.
                _cancelTransaction = new JobCancellationTokenSource();
                _posCommand.SaleDetailes.MessageType = "0200";
                // Message type 0200 with processing code 000000 is what the sale methods send.
                // Bill payment uses 170000, identified sale 240000 and organization identified
                // sale 270000.
                _posCommand.SaleDetailes.ProccessingCode = "000000";
                // The synchronous call clears the result callback, so the caller gets the result
                // only through the return value.
                _posCommand.OnTransactionResult = null;
                // An endpoint is built only for a network connection. For serial, null is passed
                // and the COM port name is used instead. An unparsable Ip throws here and ends up
                // in the catch.
                var connectTo =
                    _posCommand.ConnectToPos(ComPortName,
                                             ConnectionType == PcPosConnectionType.Lan
                                                 ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                 : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.Transactions);
                connectTo.Wait();
                if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                {
                    _isInProgress = false;
                    return connectTo.Result.Item3;
                }
                // Synchronous transactions use fixed timeouts of 180000, 5000 and 5000 ms and
                // ignore ResponseTimeout.
                var saleTransaction = _posCommand.RequestTransaction(connectTo.Result.Item2, new[] { 180000, 5000, 5000 }, _cancelTransaction, ConnectionType);
                saleTransaction.Wait();
                // The bitmap is reset after every request so the next request starts from an empty
                // bitmap.
                _posCommand.SaleDetailes.BitMap = 0;
                _isInProgress = false;
                return saleTransaction.Result.Item2;
            }
            catch (Exception ex)
            {
                _isInProgress = false;
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                return null;
            }
        }

        /// <summary>
        /// Initiates and performs an asynchronous sale operation and returns the result of it.
        /// </summary>
        /// <returns>A Job that run an asynchronous sale operation and returns its result as an instance of ""PosResult"" class containing the status of the operation along with some information received such as the last four digits of the card, invoice number and etc.</returns>
        public virtual Job<PosResult> AsyncSaleTransaction()
        {
            // The job runs the whole exchange. Its result is also delivered through OnSaleResult,
            // because the callback is handed to the command object before connecting.
            var job = Job.Run(() =>
            {
                try
                {
                    if (_isInProgress)
                    {
                        OnSaleResult?.Invoke(this, new PosResult
                        {
                            Amount = Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatusCode = 6,
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        });
                        return null;
                    }
                    _isInProgress = true;
                    _cancelTransaction = new JobCancellationTokenSource();
                    _posCommand.OnTransactionResult = OnSaleResult;
                    _posCommand.SaleDetailes.MessageType = "0200";
                    _posCommand.SaleDetailes.ProccessingCode = "000000";
                    var connectTo =
                        _posCommand.ConnectToPos(ComPortName,
                                                 ConnectionType == PcPosConnectionType.Lan
                                                     ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                     : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.Transactions);
                    connectTo.Wait();
                    if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        _isInProgress = false;
                        // The connection failure code is passed on so that a paused card-info loop
                        // can resume. A ResponseCode that is not numeric makes int.Parse throw,
                        // and the catch then reports status 5.
                        SignalAutoResetEvent(int.Parse(connectTo.Result.Item3.ResponseCode));
                        return connectTo.Result.Item3;
                    }
                    // The stream is kept on the object so that Dispose can release it.
                    ConnectionStream = connectTo.Result.Item2;
                    // Unlike the synchronous path, the asynchronous one uses the caller's
                    // ResponseTimeout. If that is unset, null is passed on.
                    var saleTransaction = _posCommand.RequestTransaction(connectTo.Result.Item2, _responseTimeOut,
                                                                         _cancelTransaction, ConnectionType);

                    saleTransaction.Wait();
                    _posCommand.SaleDetailes.BitMap = 0;
                    _isInProgress = false;
                    // Signalling happens after the flag is cleared, so a card-info loop woken here
                    // can start the next sale straight away.
                    SignalAutoResetEvent(int.Parse(saleTransaction.Result.Item2.ResponseCode));
                    return saleTransaction.Result.Item2;
                }
                catch (Exception ex)
                {
                    _isInProgress = false;
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                    // Any exception is reported through OnSaleResult with status 5 as well as a
                    // null job result.
                    OnSaleResult?.Invoke(this, new PosResult
                    {
                        Amount = Amount,
                        ApprovalCode = "",
                        CardNo = "",
                        Merchant = "",
                        PcPosStatusCode = 5,
                        TransactionDate = Utility.GetPersianPcDate(),
                        TransactionTime = Utility.GetPersianPcTime()
                    });
                    return null;
                }
            }, nameof(AsyncSaleTransaction));
            return job;
        }

        /// <summary>
        /// Starts a task to communicate with PCPOS to ask card information by sending specific commands periodically. This task can be run in parallel.
        /// </summary>
        public virtual void StartGettingCardInfo()
        {
            // The polling loop reports each result through OnCardInfoResult, so starting without a
            // handler is refused up front.
            if (OnCardInfoResult == null)
                throw new NullReferenceException("OnCardInfoResult event must be set.");
            // The sale result handler is also attached, so a sale started after a card tap reports
            // through the same command object.
            _posCommand.OnTransactionResult = OnSaleResult;
            _posCommand.OnCardInfoResult = OnCardInfoResult;
            _isWaitingForCardInfo = true;
            _isWaitingForTransaction = false;
            // The wait after a card tap is the sum of ResponseTimeout in whole seconds: {180000,
            // 5000, 5000} ms gives 190000 / 1000 = 190 s. Integer division drops any remainder
            // below one second. A null ResponseTimeout throws here.
            var totalTime = 0;
            Array.ForEach(ResponseTimeout, t =>
            {
                totalTime += t;
            });
            totalTime /= 1000;
            var timeOut = new TimeSpan(0, 0, 0, totalTime);
            Job.Run(() =>
            {
                // The loop polls the terminal with SyncCardInfo for as long as the static flag
                // stays set. StopGettingCardInfo clears it, and the loop exits after the call in
                // flight returns. A null result from SyncCardInfo is no tap, and polling goes on.
                while (_isWaitingForCardInfo)
                    if (SyncCardInfo()?.PcPosStatusCode == 4) //Card tap
                    {
                        // The flags are flipped before waiting, because SignalAutoResetEvent only
                        // sets the event while a transaction is awaited and card info is not.
                        _isWaitingForCardInfo = false;
                        _isWaitingForTransaction = true;
                        AutoResetEvent.WaitOne(timeOut);
                        // After the wait polling resumes, even if no transaction result arrived in
                        // time, unless StopGettingCardInfo cleared the transaction flag meanwhile:
                        // then this loop ends and leaves the flags to a loop started since.
                        if (!_isWaitingForTransaction)
                            break;
                        _isWaitingForCardInfo = true;
                        _isWaitingForTransaction = false;
                    }
            }, nameof(AsyncCardInfo));
        }

        /// <summary>
        /// The event and both flags are static, so every PcPosBusiness instance in the process
        /// shares one card-info polling state.
        /// </summary>
        private static readonly AutoResetEvent
                AutoResetEvent = new AutoResetEvent(false);

        private static bool _isWaitingForTransaction = false;
        private static bool _isWaitingForCardInfo = false;

        /// <summary>
        /// Called when an asynchronous sale finishes, with the terminal's response code, to wake
        /// the card-info polling loop.
        /// </summary>
        private static void SignalAutoResetEvent(int pPosResponseCode)
        {
            // For response code 366 the call waits 3 seconds, then marks a transaction as awaited
            // so that the event below fires even if polling had not paused.
            if (pPosResponseCode.Equals(366))
            {
                try
                {
                    Thread.Sleep(TimeSpan.FromSeconds(3));
                }
                catch
                { }
                _isWaitingForTransaction = true;
            }

            // The event is set only while the polling loop is paused for a transaction. Otherwise
            // a stale signal would cut the next wait short.
            if (_isWaitingForTransaction && !_isWaitingForCardInfo)
                AutoResetEvent.Set();
        }

        /// <summary>
        /// Stops the task that communicate with PCPOS to ask card information by sending specific commands periodically.
        /// </summary>
        public virtual void StopGettingCardInfo()
        {
            try
            {
                try
                {
                    // Clearing both flags ends the polling loop, also when it is paused waiting
                    // for a transaction. The shared static event stays open for every instance.
                    _isWaitingForCardInfo = false;
                    _isWaitingForTransaction = false;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                }
                // The abort runs even if clearing the flags failed, so the inner failure is logged
                // and not rethrown.
                AbortPcPosOperation();
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Initiates and performs a synchronous transaction to ask card information from PCPOS and returns the result of it.
        /// </summary>
        /// <returns> An instance of ""PosCardInfoResult"" class containing the  status of the operation along with the card information.</returns>
        public virtual PosCardInfoResult SyncCardInfo()
        {
            try
            {
                // The card-info request does not check or set the in-progress flag, so it can run
                // while StartGettingCardInfo polls. It replaces the current token source, and a
                // later abort cancels only this request.
                _cancelTransaction = new JobCancellationTokenSource();
                _posCommand.SaleDetailes.MessageType = "0200";
                _posCommand.SaleDetailes.ProccessingCode = "000000";
                _posCommand.OnTransactionResult = null;
                // Function code 0003 is set on the card-info request details, not on the sale
                // details.
                _posCommand.RequestCardInfoDetailes.FunctionCode = "0003";
                var connectTo =
                    _posCommand.ConnectToPos(ComPortName,
                                             ConnectionType == PcPosConnectionType.Lan
                                                 ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                 : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.Transactions);
                connectTo.Wait();
                // If the connection fails, an empty card info is returned with the connection's
                // status code instead of null.
                if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                    return new PosCardInfoResult
                    {
                        CardInfo = string.Empty,
                        PcPosStatusCode = connectTo.Result.Item3.PcPosStatusCode
                    };
                ConnectionStream = connectTo.Result.Item2;
                var cardInfoTransaction = _posCommand.RequestCardInfo(connectTo.Result.Item2, _responseTimeOut, _cancelTransaction, ConnectionType);
                cardInfoTransaction.Wait();
                _posCommand.SaleDetailes.BitMap = 0;
                return cardInfoTransaction.Result.Item2;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                // Any exception gives null. Callers that read PcPosStatusCode directly, such as
                // the polling loop, must expect that.
                return null;
            }
        }

        /// <summary>
        /// Initiates and performs an asynchronous transaction to ask card information from PCPOS and returns the result of it.
        /// </summary>
        /// <returns> A Job that run an asynchronous task to ask card information from PCPOS and returns its result as an instance of ""PosCardInfoResult"" class containing the  status of the operation along with the card information.</returns>
        public virtual Job<PosCardInfoResult> AsyncCardInfo()
        {
            // Asynchronous card-info request. The card-info handler is attached before connecting,
            // and exceptions are reported through OnCardInfoResult with an empty CardInfo.
            var job = Job.Run(() =>
            {
                try
                {
                    _cancelTransaction = new JobCancellationTokenSource();
                    _posCommand.OnTransactionResult = OnSaleResult;
                    _posCommand.OnCardInfoResult = OnCardInfoResult;
                    _posCommand.SaleDetailes.MessageType = "0200";
                    _posCommand.SaleDetailes.ProccessingCode = "000000";
                    _posCommand.RequestCardInfoDetailes.FunctionCode = "0003";
                    var connectTo =
                        _posCommand.ConnectToPos(ComPortName,
                                                 ConnectionType == PcPosConnectionType.Lan
                                                     ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                     : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.Transactions);
                    connectTo.Wait();
                    if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                        return new PosCardInfoResult
                        {
                            CardInfo = string.Empty,
                            PcPosStatusCode = connectTo.Result.Item3.PcPosStatusCode
                        };
                    ConnectionStream = connectTo.Result.Item2;
                    var cardInfoTransaction = _posCommand.RequestCardInfo(connectTo.Result.Item2, _responseTimeOut, _cancelTransaction, ConnectionType);
                    cardInfoTransaction.Wait();
                    _posCommand.SaleDetailes.BitMap = 0;
                    return cardInfoTransaction.Result.Item2;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                    OnCardInfoResult?.Invoke(this, new PosCardInfoResult
                    {
                        CardInfo = ""
                    });
                    return null;
                }
            }, nameof(AsyncCardInfo));
            return job;
        }

        #region Bill Payment Methods

        /// <summary>
        /// Initiates and performs a synchronous bill payment operation and returns the result of it.
        /// </summary>
        /// <returns> An instance of ""PosResult"" class containing the status of the operation along with some information received such as the last four digits of the card, invoice number and etc.</returns>
        public virtual PosResult SyncBillPaymentTransaction()
        {
            try
            {
                // Unlike the asynchronous variant, the synchronous bill payment returns the
                // status-6 result to the caller instead of raising an event.
                if (_isInProgress)
                    return new PosResult
                    {
                        Amount = Amount,
                        ApprovalCode = "",
                        CardNo = "",
                        Merchant = "",
                        PcPosStatusCode = 6,
                        TransactionDate = Utility.GetPersianPcDate(),
                        TransactionTime = Utility.GetPersianPcTime()
                    };
                _isInProgress = true;
                _cancelTransaction = new JobCancellationTokenSource();
                _posCommand.SaleDetailes.MessageType = "0200";
                // Processing code 170000 marks the request as a bill payment. The bill and pay ids
                // are taken from Field3, set by SetBillInfo.
                _posCommand.SaleDetailes.ProccessingCode = "170000";
                _posCommand.OnTransactionResult = null;
                var connectTo =
                    _posCommand.ConnectToPos(ComPortName,
                                             ConnectionType == PcPosConnectionType.Lan
                                                 ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                 : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.Transactions);
                connectTo.Wait();
                if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                {
                    _isInProgress = false;
                    return connectTo.Result.Item3;
                }
                var billTransaction = _posCommand.RequestTransaction(connectTo.Result.Item2, new[] { 180000, 5000, 5000 }, _cancelTransaction, ConnectionType);
                billTransaction.Wait();
                _posCommand.SaleDetailes.BitMap = 0;
                _isInProgress = false;
                return billTransaction.Result.Item2;
            }
            catch (Exception ex)
            {
                _isInProgress = false;
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                return null;
            }
        }

        /// <summary>
        /// Initiates and performs an asynchronous bill payment operation and returns the result of it.
        /// </summary>
        /// <returns>A Job that run an asynchronous bill payment operation and returns its result as an instance of ""PosResult"" class containing the status of the operation along with some information received such as the last four digits of the card, invoice number and etc.</returns>
        public virtual Job<PosResult> AsyncBillPaymentTransaction()
        {
            var job = Job.Run(() =>
            {
                try
                {
                    if (_isInProgress)
                    {
                        var result = new PosResult
                        {
                            Amount = Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatusCode = 6,
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        };
                        // A second bill payment while one is running is reported through
                        // OnBillPaymentResult with status 6.
                        OnBillPaymentResult?.Invoke(this, result);
                        return null;
                    }
                    _isInProgress = true;
                    _cancelTransaction = new JobCancellationTokenSource();
                    // The bill payment handler receives the terminal's result through the command
                    // object.
                    _posCommand.OnTransactionResult = OnBillPaymentResult;
                    _posCommand.SaleDetailes.MessageType = "0200";
                    _posCommand.SaleDetailes.ProccessingCode = "170000";
                    var connectTo =
                        _posCommand.ConnectToPos(ComPortName,
                                                 ConnectionType == PcPosConnectionType.Lan
                                                     ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                     : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.Transactions);
                    connectTo.Wait();
                    if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        _isInProgress = false;
                        return connectTo.Result.Item3;
                    }
                    var billTransaction = _posCommand.RequestTransaction(connectTo.Result.Item2, _responseTimeOut, _cancelTransaction, ConnectionType);
                    billTransaction.Wait();
                    _posCommand.SaleDetailes.BitMap = 0;
                    _isInProgress = false;
                    return billTransaction.Result.Item2;
                }
                catch (Exception ex)
                {
                    _isInProgress = false;
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                    OnBillPaymentResult?.Invoke(this, new PosResult
                    {
                        Amount = Amount,
                        ApprovalCode = "",
                        CardNo = "",
                        Merchant = "",
                        PcPosStatusCode = 5,
                        TransactionDate = Utility.GetPersianPcDate(),
                        TransactionTime = Utility.GetPersianPcTime()
                    });
                    return null;
                }
            }, nameof(AsyncBillPaymentTransaction));
            return job;
        }

        #endregion

        #region Inquiried Identified Methods

        /// <summary>
        /// Initiates and performs a synchronous inquiriedIdentified operation and returns the result of it.
        /// </summary>
        /// <returns> An instance of ""PosResult"" class containing the status of the operation along with some information received such as the last four digits of the card, invoice number and etc.</returns>
        public virtual PosResult SyncInquiriedIdentifiedTransaction()
        {
            try
            {
                if (_isInProgress) 
                        return new PosResult
                        {
                            Amount = Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatusCode = 6,
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        };
                _isInProgress = true;
                _cancelTransaction = new JobCancellationTokenSource();
                _posCommand.SaleDetailes.MessageType = "0200";
                // Processing code 240000 is what the identified sale methods send.
                _posCommand.SaleDetailes.ProccessingCode = "240000";
                _posCommand.OnTransactionResult = null;
                var connectTo =
                    _posCommand.ConnectToPos(ComPortName,
                                             ConnectionType == PcPosConnectionType.Lan
                                                 ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                 : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.Transactions);
                connectTo.Wait();
                if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                {
                    _isInProgress = false;
                    return connectTo.Result.Item3;
                }
                var inquiriedIdentifiedTransaction = _posCommand.RequestTransaction(connectTo.Result.Item2, new[] { 180000, 5000, 5000 }, _cancelTransaction, ConnectionType);
                inquiriedIdentifiedTransaction.Wait();
                _posCommand.SaleDetailes.BitMap = 0;
                _isInProgress = false;
                return inquiriedIdentifiedTransaction.Result.Item2;
            }
            catch (Exception ex)
            {
                _isInProgress = false;
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                return null;
            }
        }

        /// <summary>
        /// Initiates and performs an asynchronous inquiriedIdentified operation and returns the result of it.
        /// </summary>
        /// <returns>A Job that run an asynchronous inquiriedIdentified operation and returns its result as an instance of ""PosResult"" class containing the status of the operation along with some information received such as the last four digits of the card, invoice number and etc.</returns>
        public virtual Job<PosResult> AsyncInquiriedIdentifiedTransaction()
        {
            var job = Job.Run(() =>
            {
                try
                {
                    if (_isInProgress)
                    {
                        var result = new PosResult
                        {
                            Amount = Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatusCode = 6,
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        };
                        // A busy result with status 6 goes to OnInquiriedIdentifiedSaleResult, and
                        // the job returns null.
                        OnInquiriedIdentifiedSaleResult?.Invoke(this, result);
                        return null;
                    }
                    _isInProgress = true;
                    _cancelTransaction = new JobCancellationTokenSource();
                    _posCommand.OnTransactionResult = OnInquiriedIdentifiedSaleResult;
                    _posCommand.SaleDetailes.MessageType = "0200";
                    _posCommand.SaleDetailes.ProccessingCode = "240000";
                    var connectTo =
                        _posCommand.ConnectToPos(ComPortName,
                                                 ConnectionType == PcPosConnectionType.Lan
                                                     ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                     : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.Transactions);
                    connectTo.Wait();
                    if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        _isInProgress = false;
                        return connectTo.Result.Item3;
                    }
                    var inquiriedIdentifiedTransaction = _posCommand.RequestTransaction(connectTo.Result.Item2, _responseTimeOut, _cancelTransaction, ConnectionType);
                    inquiriedIdentifiedTransaction.Wait();
                    _posCommand.SaleDetailes.BitMap = 0;
                    _isInProgress = false;
                    return inquiriedIdentifiedTransaction.Result.Item2;
                }
                catch (Exception ex)
                {
                    _isInProgress = false;
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                    OnInquiriedIdentifiedSaleResult?.Invoke(this, new PosResult
                    {
                        Amount = Amount,
                        ApprovalCode = "",
                        CardNo = "",
                        Merchant = "",
                        PcPosStatusCode = 5,
                        TransactionDate = Utility.GetPersianPcDate(),
                        TransactionTime = Utility.GetPersianPcTime()
                    });
                    return null;
                }
            }, nameof(AsyncInquiriedIdentifiedTransaction));
            return job;
        }

        #endregion

        #region Organization Identified Methods

        /// <summary>
        /// Initiates and performs a synchronous governmentInquiriedIdentified operation and returns the result of it.
        /// </summary>
        /// <returns> An instance of ""PosResult"" class containing the status of the operation along with some information received such as the last four digits of the card, invoice number and etc.</returns>
        public virtual PosResult SyncGovernmentInquiriedIdentifiedTransaction()
        {
            try
            {
                if (_isInProgress)
                    return new PosResult
                    {
                        Amount = Amount,
                        ApprovalCode = "",
                        CardNo = "",
                        Merchant = "",
                        PcPosStatusCode = 6,
                        TransactionDate = Utility.GetPersianPcDate(),
                        TransactionTime = Utility.GetPersianPcTime()
                    };
                _isInProgress = true;
                _cancelTransaction = new JobCancellationTokenSource();
                _posCommand.SaleDetailes.MessageType = "0200";
                // Processing code 270000 is what the organization identified sale methods send.
                _posCommand.SaleDetailes.ProccessingCode = "270000";
                _posCommand.OnTransactionResult = null;
                var connectTo =
                    _posCommand.ConnectToPos(ComPortName,
                                             ConnectionType == PcPosConnectionType.Lan
                                                 ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                 : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.Transactions);
                connectTo.Wait();
                if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                {
                    _isInProgress = false;
                    return connectTo.Result.Item3;
                }
                var governmentInquiriedIdentifiedTransaction = _posCommand.RequestTransaction(connectTo.Result.Item2, new[] { 180000, 5000, 5000 }, _cancelTransaction, ConnectionType);
                governmentInquiriedIdentifiedTransaction.Wait();
                _posCommand.SaleDetailes.BitMap = 0;
                _isInProgress = false;
                return governmentInquiriedIdentifiedTransaction.Result.Item2;
            }
            catch (Exception ex)
            {
                _isInProgress = false;
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                return null;
            }
        }

        /// <summary>
        /// Initiates and performs an asynchronous governmentInquiriedIdentified operation and returns the result of it.
        /// </summary>
        /// <returns>A Job that run an asynchronous governmentInquiriedIdentified operation and returns its result as an instance of ""PosResult"" class containing the status of the operation along with some information received such as the last four digits of the card, invoice number and etc.</returns>
        public virtual Job<PosResult> AsyncGovernmentInquiriedIdentifiedTransaction()
        {
            var job = Job.Run(() =>
            {
                try
                {
                    if (_isInProgress)
                    {
                        var result = new PosResult
                        {
                            Amount = Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatusCode = 6,
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        };
                        // A busy result with status 6 goes to
                        // OnOrganizationInquiriedIdentifiedSaleResult, and the job returns null.
                        OnOrganizationInquiriedIdentifiedSaleResult?.Invoke(this, result);
                        return null;
                    }
                    _isInProgress = true;
                    _cancelTransaction = new JobCancellationTokenSource();
                    _posCommand.OnTransactionResult = OnOrganizationInquiriedIdentifiedSaleResult;
                    _posCommand.SaleDetailes.MessageType = "0200";
                    _posCommand.SaleDetailes.ProccessingCode = "270000";
                    var connectTo =
                        _posCommand.ConnectToPos(ComPortName,
                                                 ConnectionType == PcPosConnectionType.Lan
                                                     ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                     : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.Transactions);
                    connectTo.Wait();
                    if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        _isInProgress = false;
                        return connectTo.Result.Item3;
                    }
                    var inquiriedIdentifiedTransaction = _posCommand.RequestTransaction(connectTo.Result.Item2, _responseTimeOut, _cancelTransaction, ConnectionType);
                    inquiriedIdentifiedTransaction.Wait();
                    _posCommand.SaleDetailes.BitMap = 0;
                    _isInProgress = false;
                    return inquiriedIdentifiedTransaction.Result.Item2;
                }
                catch (Exception ex)
                {
                    _isInProgress = false;
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                    OnOrganizationInquiriedIdentifiedSaleResult?.Invoke(this, new PosResult
                    {
                        Amount = Amount,
                        ApprovalCode = "",
                        CardNo = "",
                        Merchant = "",
                        PcPosStatusCode = 5,
                        TransactionDate = Utility.GetPersianPcDate(),
                        TransactionTime = Utility.GetPersianPcTime()
                    });
                    return null;
                }
            }, nameof(AsyncGovernmentInquiriedIdentifiedTransaction));
            return job;
        }

        #endregion

        #region Last Transaction Methods

        /// <summary>
        /// Initiates and performs a synchronous transaction to ask last transaction operation from PCPOS and returns the result of it.
        /// </summary>
        /// <returns> An instance of ""PosLogsResult"" class containing the  status of the operation along with the transaction logs.</returns>
        public virtual PosLogsResult SyncLastTransactions()
        {
            try
            {
                // A busy terminal gives an empty log list with status 6 instead of null.
                if (_isInProgress)
                    return new PosLogsResult(new List<PosLogResult>())
                    {
                        PcPosStatusCode = 6
                    };
                _isInProgress = true;
                _cancelTransaction = new JobCancellationTokenSource();
                // The synchronous call clears the log callback, so results come back only through
                // the return value.
                _posCommand.OnLogResult = null;
                _posCommand.SaleDetailes.MessageType = "0200";
                _posCommand.SaleDetailes.ProccessingCode = "000000";
                _posCommand.RequestDetailes.FunctionCode = "0001";
                // When no count is set, five transactions are requested ("05"). A value that is
                // given is passed on unchecked.
                _posCommand.RequestDetailes.LastTransactionCount = string.IsNullOrEmpty(LastTransactionCount) ? "05" : LastTransactionCount;
                _posCommand.RequestDetailes.LastTransactionType = LastTransactionType;
                var connectTo =
                    _posCommand.ConnectToPos(ComPortName,
                                             ConnectionType == PcPosConnectionType.Lan
                                                 ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                 : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.LastTransaction);
                connectTo.Wait();
                // A connection failure gives null, not a PosLogsResult with a status.
                if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                {
                    _isInProgress = false;
                    return null;
                }
                ConnectionStream = connectTo.Result.Item2;
                var lastTransaction = _posCommand.RequestTransactionV1(connectTo.Result.Item2, _responseTimeOut, _cancelTransaction, ConnectionType);
                lastTransaction.Wait();
                _posCommand.SaleDetailes.BitMap = 0;
                // Both branches return the logs with the exchange status cast to int. A caller
                // tells success from failure by PcPosStatusCode only.
                if (lastTransaction.Result.Item1 != FrameExchangeResponse.Success)
                {
                    _isInProgress = false;
                    return new PosLogsResult(lastTransaction.Result.Item2)
                    {
                        PcPosStatusCode = (int)lastTransaction.Result.Item1
                    };
                }
                _isInProgress = false;
                return new PosLogsResult(lastTransaction.Result.Item2)
                {
                    PcPosStatusCode = (int)lastTransaction.Result.Item1
                };
            }
            catch (Exception ex)
            {
                _isInProgress = false;
                Console.WriteLine(ex.ToString());
                using (var w = File.AppendText(_logPath))
                    Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                return null;
            }
        }

        /// <summary>
        /// Initiates and performs an asynchronous transaction to ask last transaction operation from PCPOS and returns the result of it.
        /// </summary>
        /// <returns> A Job that runs an asynchronous task to ask the last transactions from PCPOS and returns its result as an instance of ""PosLogsResult"" class containing the  status of the operation along with the transaction logs.</returns>
        public virtual Job<PosLogsResult> AsyncLastTransactions()
        {
            var job = Job.Run(() =>
            {
                try
                {
                    if (_isInProgress)
                    {
                        // A busy result goes to OnLogResult with status 6 and an empty list, and
                        // the job returns null.
                        var result = new PosLogsResult(new List<PosLogResult>()) { PcPosStatusCode = 6 };
                        OnLogResult?.Invoke(this, result);
                        return null;
                    }
                    _isInProgress = true;
                    _cancelTransaction = new JobCancellationTokenSource();
                    // Log results are also delivered through OnLogResult by the command object.
                    _posCommand.OnLogResult = OnLogResult;
                    _posCommand.RequestDetailes.FunctionCode = "0001";
                    _posCommand.RequestDetailes.LastTransactionCount = string.IsNullOrEmpty(LastTransactionCount) ? "05" : LastTransactionCount;
                    _posCommand.RequestDetailes.LastTransactionType = LastTransactionType;
                    var connectTo =
                        _posCommand.ConnectToPos(ComPortName,
                                                 ConnectionType == PcPosConnectionType.Lan
                                                     ? new IPEndPoint(IPAddress.Parse(_posCommand.Ip), _posCommand.Port)
                                                     : null, _connectionTimeOut, _cancelTransaction, ConnectionType, PcPosCommand.PosEvents.LastTransaction);
                    connectTo.Wait();
                    if (connectTo.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        _isInProgress = false;
                        return null;
                    }
                    ConnectionStream = connectTo.Result.Item2;
                    var lastTransaction = _posCommand.RequestTransactionV1(connectTo.Result.Item2, _responseTimeOut, _cancelTransaction, ConnectionType);
                    lastTransaction.Wait();
                    _posCommand.SaleDetailes.BitMap = 0;
                    if (lastTransaction.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        _isInProgress = false;
                        return new PosLogsResult(lastTransaction.Result.Item2)
                        {
                            PcPosStatusCode = (int)lastTransaction.Result.Item1
                        };
                    }
                    _isInProgress = false;
                    return new PosLogsResult(lastTransaction.Result.Item2)
                    {
                        PcPosStatusCode = (int)lastTransaction.Result.Item1
                    };
                }
                catch (Exception ex)
                {
                    _isInProgress = false;
                    Console.WriteLine(ex.ToString());
                    using (var w = File.AppendText(_logPath))
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, w);
                    // Exceptions here are reported through OnLogResult with status 5 and an empty list.
                    OnLogResult?.Invoke(this, new PosLogsResult(new List<PosLogResult>()) { PcPosStatusCode = 5 });
                    return null;
                }
            }, nameof(AsyncLastTransactions));
            return job;
        }

        #endregion

        #endregion

        #endregion
    }
}
