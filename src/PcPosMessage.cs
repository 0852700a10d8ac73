/*
 * Frames, checks and exchanges point-of-sale messages over either a TCP connection or a serial
 * port. Connect opens the link and returns its stream. Callers pass that stream to Send, which
 * writes a frame built by CreatePcPosFrame and waits for an Ack, and to Receive, which waits for a
 * Response frame and answers it with an Ack or a Nack. CheckPcPosFrame validates each incoming
 * buffer against the same layout and LRC rule that CreatePcPosFrame writes, and updates
 * IsHnadShakeOn as a side effect. Every network or port operation runs as a Job waited on with one
 * entry of the Timeout array, so that array's length is the attempt count, and Dispose closes
 * whatever TcpClient or SerialPort Connect stored.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;

namespace PcPosDll
{
    /// <summary>
    /// Holds at most one TcpClient and one SerialPort at a time; each Connect attempt replaces the
    /// stored one, and both are released only through Dispose.
    /// </summary>
    public class PcPosMessage : IDisposable
    {
        #region ++ Property Definition ++
        /// <summary>
        /// Assigned by the serial branch of Connect on every attempt; the stream Connect returns is
        /// this port's BaseStream, so closing the port ends that stream too.
        /// </summary>
        public SerialPort SerialComm { get; set; }
        /// <summary>
        /// Replaced by a new TcpClient on each Lan attempt in Connect; a timed-out attempt closes
        /// it before the next one is created.
        /// </summary>
        private TcpClient Connection;
        #endregion

        #region ++ Constructor & Destructor ++
        public PcPosMessage()
        {
        }
        #endregion

        #region ++ Implement IDisposable ++
        public void Dispose()
        {
            // Runs the virtual overload so a subclass can release its own resources, then tells
            // the runtime not to finalize this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls return at once; the disposing argument is not
            // consulted, so the same closes run on either path.
            if (disposed)
                return;
            // Null-conditional closes cover a link type that was never opened, for example a
            // Lan-only session where SerialComm stays null.
            Connection?.Close();
            SerialComm?.Close();
            disposed = true;
        }
        #endregion

        #region ++ Fields ++
        /// <summary>
        /// Written by CheckPcPosFrame for each frame whose footer and LRC pass: false when the
        /// frame's version text is "300", true for any other version text.
        /// </summary>
        public bool IsHnadShakeOn { get; set; }
        private bool disposed = false;
        /// <summary>
        /// Passed to CreatePcPosFrame when Receive builds its Ack and Nack frames; under version
        /// "001" its first 16 ASCII bytes feed the key, so it must be at least that long.
        /// </summary>
        public string PosSerialNo;
        /// <summary>
        /// Version used for Receive's Ack and Nack frames; CreatePcPosFrame handles "000", "001"
        /// and "002" and returns an empty array for any other text.
        /// </summary>
        public string PcPosMessageVersion = "000";
        #endregion

        #region ++ Methods ++
        /// <summary>
        /// Parses one frame from a raw receive buffer and returns an error kind, the packet type
        /// and the payload. Checks run in order: a start byte must exist (MsgSyncError), the ASCII
        /// length field must parse (MsgLenError), the byte it points to must be the 0x03 footer
        /// (MsgFooterError), and the byte after that must equal the recomputed LRC (MsgLrcError).
        /// Only then is the type byte read, and a type outside the switch also yields MsgSyncError.
        /// Bytes after the LRC, such as zeros left in a fixed-size buffer, are ignored.
        /// </summary>
        private Tuple<PacketError, PacketType, byte[]> CheckPcPosFrame(byte[] InBuffer)
        {
            try
            {
                int length = 0;
                List<byte> temp = new List<byte>();
                // The predicate holds for every byte except 0x02, so the frame is taken from the
                // start byte onward and leading noise is dropped; a buffer with no 0x02 leaves
                // temp empty.
                IEnumerable<byte> pduList = Utility.SkipWhile(InBuffer, value => value != 0x02);
                temp.AddRange(pduList);

                if (temp.Count == 0)
                {
                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSyncError, PacketType.Unkonwn, new byte[0]);
                }
                // The length field follows the header and may begin with the spaces that PadLeft
                // adds in CreatePcPosFrame, which int.TryParse accepts. Its value counts version,
                // type, payload, footer and LRC, so header size plus field size plus value is the
                // frame end. A buffer shorter than the decoded frame makes GetRange throw, and the
                // exception reaches the caller.
                if (int.TryParse(Encoding.ASCII.GetString(temp.GetRange(FramePduLen.Header, FramePduLen.Length).ToArray()), out length))
                {

                    // Footer position is the frame end minus the footer and LRC sizes, which is
                    // the byte right after the payload.
                    if (temp.GetRange(FramePduLen.Header + FramePduLen.Length + length - FramePduLen.Footer - FramePduLen.Lrc, FramePduLen.Footer).ToArray().GetValue(0).Equals((byte)0x03))
                    {
                        // The LRC is recomputed over the same span CreatePcPosFrame covers, from
                        // the length field through the last payload byte; the 0x03 footer is left
                        // out of the span because CalLrc folds 0x03 in itself.
                        if (temp.GetRange(FramePduLen.Header + FramePduLen.Length + length - FramePduLen.Footer, FramePduLen.Lrc).ToArray().GetValue(0)
                            .Equals(CalLrc(temp.GetRange(FramePduLen.Header, length + FramePduLen.Length - FramePduLen.Lrc - FramePduLen.Footer).ToArray())))
                        {


                            // The version text only decides IsHnadShakeOn; it does not change how
                            // the payload is sliced below, so a "001" frame's payload is returned
                            // still encrypted.
                            var version = temp.GetRange(FramePduLen.Header + FramePduLen.Length, FramePduLen.Version);
                            if (!Encoding.ASCII.GetString(version.ToArray()).Equals("300"))
                            {
                                IsHnadShakeOn = true;
                            }
                            else
                            {
                                IsHnadShakeOn = false;
                            }

                            List<byte> packetType = temp.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version, FramePduLen.PacketType);
                            // Payload length is the length value minus the footer, LRC, version
                            // and type sizes; an Ack or Nack built with an empty payload gives an
                            // empty array here.
                            byte[] data = temp.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType, length - FramePduLen.Lrc - FramePduLen.Footer - FramePduLen.Version - FramePduLen.PacketType).ToArray();

                            // Each listed PacketType maps to itself with MsgSuccessError, so the
                            // switch works as the list of accepted type bytes.
                            switch ((byte)packetType.ToArray().GetValue(0))
                            {
                                case (byte)PacketType.Ack:
                                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Ack, data);
                                case (byte)PacketType.Nack:
                                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Nack, data);
                                case (byte)PacketType.Etx:
                                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Etx, data);
                                case (byte)PacketType.Stx:
                                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Stx, data);
                                case (byte)PacketType.Inm:
                                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Inm, data);
                                case (byte)PacketType.Request:
                                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Request, data);
                                case (byte)PacketType.Response:
                                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Response, data);
                                case (byte)PacketType.Eot:
                                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Eot, data);
                                default:
                                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSyncError, PacketType.Unkonwn, new byte[0]);
                            }
                        }
                        return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgLrcError, PacketType.Unkonwn, new byte[0]);
                    }
                    return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgFooterError, PacketType.Unkonwn, new byte[0]);
                }
                return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgLenError, PacketType.Unkonwn, new byte[0]);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// XORs every byte together, then XORs in 0x03, so the result equals an XOR that also
        /// covered the footer byte. Example: {0x31, 0x32} gives 0x31 ^ 0x32 = 0x03, then 0x03 ^
        /// 0x03 = 0x00. An empty buffer yields 0x03.
        /// </summary>
        private byte CalLrc(byte[] Buffer)
        {
            try
            {
                int CheckSum = 0;
                for (int i = 0; i < Buffer.Length; i++)
                    CheckSum = (byte)(CheckSum ^ Buffer[i]);

                CheckSum = (byte)(CheckSum ^ 0x03);
                return (byte)CheckSum;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the start byte 0x02, a space-padded decimal length field, the version text, one
        /// type byte, the body, the footer 0x03 and an LRC byte. The length value is the version,
        /// LRC, footer and type sizes plus the body length, which CheckPcPosFrame subtracts back
        /// out. Versions "000" and "002" send inBuffer unchanged, "001" sends an encrypted body,
        /// and any other version returns an empty array.
        /// </summary>
        public byte[] CreatePcPosFrame(byte[] inBuffer, PacketType type, string SerialNo, string version = "000")
        {
            try
            {
                byte[] MessageKey = new byte[16];
                List<byte> temp = new List<byte>();
                byte[] Key = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10 };

                List<byte> ret = new List<byte>();

                // Under version "001" the plaintext body is a three-digit ASCII length of
                // inBuffer, then inBuffer itself, then its LRC. A payload of 1000 bytes or more
                // gives a four-digit length text, because the "000" format only sets a minimum
                // width.
                if (version.Equals("001"))
                {
                    // SerialNo must give at least 16 ASCII bytes, otherwise serial[i] throws
                    // IndexOutOfRangeException; a null SerialNo makes GetBytes throw.
                    byte[] serial = Encoding.ASCII.GetBytes(SerialNo);
                    temp.AddRange(Encoding.ASCII.GetBytes(inBuffer.Length.ToString("000")));
                    temp.AddRange(inBuffer);
                    temp.Add(CalLrc(inBuffer));

                    for (int i = 0; i < 16; i++)
                    {
                        // Each key byte is the product of the two bytes cast back to byte, which
                        // keeps only the low eight bits; for example 0x0B * 0x39 = 0x273 keeps
                        // 0x73.
                        MessageKey[i] = (byte)(Key[i] * serial[i]);
                    }


                    // ECB mode with zero padding encrypts in 8-byte blocks and fills the last
                    // block with zeros, so enData.Length is the plaintext length rounded up to a
                    // multiple of 8. For an empty Ack payload the plaintext is 4 bytes and enData
                    // is 8 bytes.
                    TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider()
                    {
                        Key = MessageKey,
                        Mode = CipherMode.ECB,
                        Padding = PaddingMode.Zeros
                    };

                    byte[] enData = des.CreateEncryptor().TransformFinalBlock(temp.ToArray(), 0, temp.ToArray().Length);

                    ret.Add(0x02);
                    // In this branch the length field counts the encrypted bytes, not inBuffer.
                    ret.AddRange(Encoding.ASCII.GetBytes((FramePduLen.Version + FramePduLen.Lrc + FramePduLen.Footer + FramePduLen.PacketType + enData.Length).ToString().PadLeft(FramePduLen.Length, ' ')));
                    ret.AddRange(Encoding.ASCII.GetBytes(version));
                    ret.Add((byte)type);
                    ret.AddRange(enData);
                    ret.Add(0x03);
                    // The LRC range skips the header and stops before the 0x03 just added, which
                    // is the span CheckPcPosFrame rechecks.
                    ret.Add(CalLrc(ret.GetRange(FramePduLen.Header, FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType + enData.Length).ToArray()));
                    return ret.ToArray();
                }
                else if (version.Equals("000"))
                {
                    ret.Add(0x02);
                    // Example: a 10-byte inBuffer gives a length value of 10 plus the version,
                    // LRC, footer and type sizes, written in decimal and left-padded with spaces
                    // to the field width.
                    ret.AddRange(Encoding.ASCII.GetBytes((FramePduLen.Version + FramePduLen.Lrc + FramePduLen.Footer + FramePduLen.PacketType + inBuffer.Length).ToString().PadLeft(FramePduLen.Length, ' ')));
                    ret.AddRange(Encoding.ASCII.GetBytes(version));
                    ret.Add((byte)type);
                    ret.AddRange(inBuffer);
                    ret.Add(0x03);
                    ret.Add(CalLrc(ret.GetRange(FramePduLen.Header, FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType + inBuffer.Length).ToArray()));
                    return ret.ToArray();
                }
                else if (version.Equals("002"))
                {
                    ret.Add(0x02);
                    ret.AddRange(Encoding.ASCII.GetBytes((FramePduLen.Version + FramePduLen.Lrc + FramePduLen.Footer + FramePduLen.PacketType + inBuffer.Length).ToString().PadLeft(FramePduLen.Length, ' ')));
                    // Writes the literal "002", which is the same text as version in this branch.
                    ret.AddRange(Encoding.ASCII.GetBytes("002"));
                    ret.Add((byte)type);
                    ret.AddRange(inBuffer);
                    ret.Add(0x03);
                    ret.Add(CalLrc(ret.GetRange(FramePduLen.Header, FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType + inBuffer.Length).ToArray()));
                    return ret.ToArray();
                }
                else
                {
                    // An unrecognised version produces an empty frame rather than an exception, so
                    // a caller that writes it sends zero bytes.
                    return ret.ToArray();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Tries to open the link once per Timeout entry, each attempt waiting up to Timeout[i]
        /// through Job.Wait with the Cancel source. Success returns the TcpClient's stream or the
        /// serial port's BaseStream; a canceled or faulted attempt returns CanceledByClient with a
        /// null stream. When every attempt times out, when Timeout is empty, or when connectionType
        /// is neither Lan nor Serial, the result is NoResponse with null.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, Stream>> Connect(string ComPortName, IPEndPoint EndPoint, Int32[] Timeout, JobCancellationTokenSource Cancel, PcPosConnectionType connectionType)
        {
            return Job.Run(() =>
            {
                try
                {
                    for (int i = 0; i < Timeout.Length; i++)
                    {
                        if (connectionType == PcPosConnectionType.Lan)
                        {
                            // A new TcpClient is created for each attempt because a timed-out
                            // attempt closes the previous one.
                            Connection = new TcpClient();
                            Job SocketConnect = Job.Run(() =>
                            {
                                Connection.Connect(EndPoint.Address, EndPoint.Port);
                            }, "  Connection.Connect " + i);
                            if (SocketConnect.Wait(Timeout[i], Cancel) == true)
                            {
                                // A true Wait without IsCompleted falls through to the next
                                // attempt without closing the client.
                                if (SocketConnect.IsCompleted)
                                {
                                    // The client stays in Connection after returning its stream,
                                    // so Dispose can later close both.
                                    return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.Success, Connection.GetStream());
                                }
                            }
                            else if (SocketConnect.IsCanceled)
                            {
                                // Cancellation and a fault both report CanceledByClient; the
                                // fault's exception is not passed on in the result.
                                return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.CanceledByClient, null);
                            }
                            else if (SocketConnect.IsFaulted)
                            {
                                return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.CanceledByClient, null);
                            }
                            else if (SocketConnect.IsTimeOut)
                            {
                                // Closing the client ends this attempt before the next iteration
                                // replaces Connection.
                                Connection.Close();
                            }
                        }
                        else if (connectionType == PcPosConnectionType.Serial)
                        {
                            Job ConnectSerialJob = Job.Run(() =>
                            {
                                // Port settings are fixed at 115200 baud, 8 data bits, no parity,
                                // one stop bit and no flow control; only the port name comes from
                                // the caller.
                                SerialComm = new SerialPort();
                                SerialComm.PortName = ComPortName;
                                SerialComm.BaudRate = 115200;
                                SerialComm.Parity = System.IO.Ports.Parity.None;
                                SerialComm.DataBits = 8;
                                SerialComm.StopBits = System.IO.Ports.StopBits.One;
                                SerialComm.Handshake = System.IO.Ports.Handshake.None;
                                SerialComm.Open();
                            },"connect.serialOpen"+i);

                            if (ConnectSerialJob.Wait(Timeout[i], Cancel) == true)
                            {
                                if (ConnectSerialJob.IsCompleted)
                                {
                                    return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.Success, SerialComm.BaseStream);
                                }
                            }
                            else if (ConnectSerialJob.IsCanceled)
                            {
                                return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.CanceledByClient, null);
                            }
                            else if (ConnectSerialJob.IsFaulted)
                            {
                                return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.CanceledByClient, null);
                            }
                            else if (ConnectSerialJob.IsTimeOut)
                            {
                                // Null-conditional because the job may time out before SerialComm
                                // is assigned, or while it still holds the previous attempt's
                                // port.
                                SerialComm?.Close();
                            }
                        }
                    }
                    // Reached after the last Timeout entry with no successful attempt.
                    return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.NoResponse, null);
                }
                catch (Exception)
                {
                    throw;
                }
            }, "Connect");
        }
        /// <summary>
        /// Writes SendBuffer and, unless Ack is false, waits for a reply frame; each Timeout entry
        /// is one full write-and-read attempt. An Ack reply returns Success with the whole raw
        /// receive buffer rather than the parsed payload, and an Eot reply returns
        /// CanceledByRemote. Any other reply, or a read or write timeout, repeats the write on the
        /// next attempt, and running out of entries gives MaxRetry. Canceled or faulted jobs return
        /// CanceledByClient.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, byte[]>> Send(Stream stream, byte[] SendBuffer, Int32[] Timeout, JobCancellationTokenSource Cancel, PcPosConnectionType connectionType, bool Ack = true)
        {
            // Allocated once and shared by every attempt; on Lan each read writes from index 0, so
            // bytes from a longer earlier reply can remain past the new data.
            byte[] ReceiveBuffer = new byte[1024];

            return Job.Run(() =>
            {
                try
                {
                    for (int i = 0; i < Timeout.Length; i++)
                    {
                        Job Writejob = Job.Run(() =>
                        {
                            stream.Write(SendBuffer, 0, SendBuffer.Length);
                        }, "stream.Write" + i);
                        // The write and the read that follows each get the same Timeout[i].
                        if (Writejob.Wait(Timeout[i], Cancel))
                        {
                            // With Ack false the call completes as soon as the write finishes, and
                            // the result carries a null buffer.
                            if (Ack == false)
                            {
                                return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.Success, null);
                            }

                            Job Readjob = Job.Run(() =>
                            {
                                if (connectionType == PcPosConnectionType.Lan)
                                {
                                    // The count Read returns is not used, so CheckPcPosFrame sees
                                    // whatever the buffer holds, including any part of a frame not
                                    // yet read.
                                    stream.Read(ReceiveBuffer, 0, ReceiveBuffer.Length);
                                }
                                else if (connectionType == PcPosConnectionType.Serial)
                                {
                                    // On serial the out argument replaces ReceiveBuffer with the
                                    // array that Utility.ReadDataLine produces.
                                    Utility.ReadDataLine(stream, out ReceiveBuffer,Cancel);
                                }
                            }, "stream.Read " + i);

                            if (Readjob.Wait(Timeout[i], Cancel))
                            {
                                Tuple<PacketError, PacketType, byte[]> FrameCheck = CheckPcPosFrame(ReceiveBuffer);

                                // Only Ack and Eot end the loop; a Nack or any other reply, valid
                                // or not, leads to another write of the same frame.
                                if ((FrameCheck.Item1 == PacketError.MsgSuccessError) && (FrameCheck.Item2 == PacketType.Ack))
                                {
                                    return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.Success, ReceiveBuffer);
                                }
                                else if ((FrameCheck.Item1 == PacketError.MsgSuccessError) && (FrameCheck.Item2 == PacketType.Eot))
                                {
                                    return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByRemote, ReceiveBuffer);
                                }
                            }
                            else if (Readjob.IsCanceled)
                            {
                                return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, new byte[0]);
                            }
                            else if (Readjob.IsFaulted)
                            {
                                return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, new byte[0]);
                            }
                            else if (Readjob.IsTimeOut)
                            {

                            }
                        }
                        else if (Writejob.IsCanceled)
                        {
                            return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, new byte[0]);
                        }
                        else if (Writejob.IsFaulted)
                        {
                            return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, new byte[0]);
                        }
                        else if (Writejob.IsTimeOut)
                        {

                        }
                    }
                    // Reached after the last Timeout entry; an empty Timeout array returns
                    // MaxRetry without writing anything.
                    return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.MaxRetry, new byte[0]);
                }
                catch (Exception)
                {
                    throw;
                }
            }, "Send");
        }
        /// <summary>
        /// Waits for a Response frame and acknowledges it, with one read per Timeout entry. A valid
        /// Response is answered with an Ack and its payload returned with Success, and an Eot
        /// returns CanceledByRemote with its payload. Any other frame, a failed check or a read
        /// timeout is answered with a Nack, and the loop reads again. Canceled or faulted reads
        /// return CanceledByClient, and MaxRetry follows the last entry.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, byte[]>> Receive(Stream stream, Int32[] Timeout, JobCancellationTokenSource Cancel, PcPosConnectionType connectionType)
        {
            // Lan reads fill at most the first 1024 of these bytes; on serial ReadDataLine
            // replaces the whole array.
            byte[] ReceiveBuffer = new byte[1024*2];
            // Assigned anew in each branch that sends a Nack, and captured by that branch's write
            // job.
            byte[] MessageNack;

            return Job.Run(() =>
            {
                try
                {
                    // A null stream, as Connect returns on failure, is reported as NoResponse with
                    // a null payload.
                    if (stream == null)
                        return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.NoResponse, null);

                    for (int i = 0; i < Timeout.Length; i++)
                    {
                        Job<int> Readjob = Job.Run(() =>
                        {
                            if (connectionType == PcPosConnectionType.Lan)
                            {
                                return stream.Read(ReceiveBuffer, 0, 1024);
                            }
                            else if (connectionType == PcPosConnectionType.Serial)
                            {
                                // The count from ReadDataLine, or from Read on Lan, becomes the
                                // job result, but neither count limits what CheckPcPosFrame scans.
                                return Utility.ReadDataLine(stream, out ReceiveBuffer, Cancel);
                            }
                            return 0;
                        }, "Receive:Stream.Read");

                        if (Readjob.Wait(Timeout[i], Cancel))
                        {
                            // CheckPcPosFrame also updates IsHnadShakeOn from this frame's version
                            // text.
                            Tuple<PacketError, PacketType, byte[]> FrameCheck = CheckPcPosFrame(ReceiveBuffer);

                            if ((FrameCheck.Item1 == PacketError.MsgSuccessError) && (FrameCheck.Item2 == PacketType.Response))
                            {
                                // The Ack carries an empty payload and uses PosSerialNo and
                                // PcPosMessageVersion, so under "001" PosSerialNo must already
                                // hold at least 16 characters.
                                byte[] MessageAck = CreatePcPosFrame(new byte[0], PacketType.Ack, PosSerialNo, PcPosMessageVersion);
                                Job WriteJob = Job.Run(() =>
                                {
                                    if (connectionType == PcPosConnectionType.Lan)
                                    {
                                        stream.Write(MessageAck, 0, MessageAck.Length);
                                    }
                                    else if (connectionType == PcPosConnectionType.Serial)
                                    {
                                        stream.Write(MessageAck, 0, MessageAck.Length);
                                    }
                                }, "Receive:Stream.Write");

                                // If the Ack write is not confirmed within Timeout[i], the
                                // Response is dropped and the next attempt reads again; the
                                // payload is returned only after a confirmed Ack write.
                                if (WriteJob.Wait(Timeout[i], Cancel) == false)
                                    continue;

                                // Returns only the parsed payload, unlike Send, which returns the
                                // raw buffer.
                                return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.Success, FrameCheck.Item3);
                            }
                            else if ((FrameCheck.Item1 == PacketError.MsgSuccessError) && (FrameCheck.Item2 == PacketType.Eot))
                            {
                                return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByRemote, FrameCheck.Item3);
                            }
                            else
                            {
                                // A Nack answers frames that failed a check or carried another
                                // type, such as an Ack; the write's wait result is ignored and the
                                // loop continues.
                                MessageNack = CreatePcPosFrame(new byte[0], PacketType.Nack, PosSerialNo, PcPosMessageVersion);
                                Job WriteNackJob = Job.Run(() =>
                                {
                                    if (connectionType == PcPosConnectionType.Lan)
                                    {
                                        stream.Write(MessageNack, 0, MessageNack.Length);
                                    }
                                    else if (connectionType == PcPosConnectionType.Serial)
                                    {
                                        stream.Write(MessageNack, 0, MessageNack.Length);
                                    }
                                }, "Receive:Stream.Write");

                                WriteNackJob.Wait(Timeout[i], Cancel);
                            }
                        }
                        else if (Readjob.IsCanceled)
                        {
                            return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, null);
                        }
                        else if (Readjob.IsFaulted)
                        {
                            return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, new byte[0]);
                        }
                        else if (Readjob.IsTimeOut)
                        {
                            // A read timeout is also answered with a Nack before the next read
                            // attempt.
                            MessageNack = CreatePcPosFrame(new byte[0], PacketType.Nack, PosSerialNo, PcPosMessageVersion);
                            Job.Run(() =>
                            {
                                stream.Write(MessageNack, 0, MessageNack.Length);
                            }, "Receive:Stream.Write").Wait(Timeout[i], Cancel);
                        }
                        else
                        {
                            // Any other Wait outcome is handled the same way as a timeout.
                            MessageNack = CreatePcPosFrame(new byte[0], PacketType.Nack, PosSerialNo, PcPosMessageVersion);
                            Job.Run(() =>
                            {
                                stream.Write(MessageNack, 0, MessageNack.Length);
                            }, "Receive:Stream.Write").Wait(Timeout[i], Cancel);
                        }
                    }
                    return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.MaxRetry, new byte[0]);
                }
                catch (Exception)
                {
                    throw;
                }
            }, "Receive");
        }

        #endregion
    }
}
