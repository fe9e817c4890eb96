/*
 * Acts as a network modem toward a remote server over TCP. After connecting it sends an
 * AUTHENTICATE message with the IMEI and waits up to 30 s for an "OK". It then uploads queued
 * debug text in pieces of at most 2048 characters, waiting for an "OK" after each piece. A single
 * worker thread runs this through the Status state machine, polled every 50 ms. An async read
 * callback runs on another thread: it sets ResponseOK, answers heartbeats, passes AT commands to
 * the ATCommand event, and stores any read error in Exception. The worker rethrows that stored
 * error, so every failure ends in the same path: drop the link, wait 2 s, reconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NimbusConfigurator
{
    public class GatewaySimulator
    {
        /// <summary>
        /// Every message starts with a 4-byte header. An AT command's text starts after two such
        /// headers, at byte 8.
        /// </summary>
        const int GPRS_COMMS_HEADER = 4;
        const int NUM_MSG_HEADER = 4;

        public string IMEI;
        public bool AlreadyExisted;
        public delegate void ConnectEventHandler();
        public delegate void DisconnectEventHandler(DateTime ConnectedTime);
        public delegate void EventUploadedEventHandler();
        public delegate void LogExceptionEventHandler(string ModemName, Exception e);
        public delegate void ATCommandEventHandler(string sATCommand);
        public event ConnectEventHandler Connected;
        public event DisconnectEventHandler Disconnected;
        public event EventUploadedEventHandler EventUploaded;
        public event LogExceptionEventHandler LogException;
        public event ATCommandEventHandler ATCommand;
        ModemStatus Status;
        protected bool ResponseOK;
        /// <summary>
        /// A single read buffer shared by every read on the current link. Each completed read is
        /// treated as one whole message.
        /// </summary>
        protected byte[] Buffer = new byte[8192];
        protected bool m_bHalt;
        protected System.Net.Sockets.TcpClient Client;
        protected NetworkStream Stream;
        /// <summary>
        /// Set by the read callback and thrown by the worker thread, which moves read errors onto
        /// the thread that reconnects.
        /// </summary>
        protected Exception Exception;
        protected DateTime ResponseTimer;
        /// <summary>
        /// Holds the time of the last upload. Starting at MinValue means the first upload is not
        /// held back by the 2 s spacing.
        /// </summary>
        protected DateTime NextUpload;
        protected DateTime ActivityTimer;
        protected DateTime StartTimer;
        protected int BundleIndex;

        protected Thread m_Thread;
        protected internal Random m_Rand;
        protected StringBuilder m_DebugLog;
        protected bool m_bPause;
        protected string m_sHost;
        protected int m_iPort;
        protected Exception m_LastException;

        protected void OnConnected()
        {
            if (Connected != null)
                Connected();
        }

        protected void OnEventUploaded()
        {
            if (EventUploaded != null)
                EventUploaded();
        }
        protected void OnATCommand(string sATCommand)
        {
            if (ATCommand != null)
                ATCommand(sATCommand);
        }

        protected void OnDisconnected()
        {
            // Passes the time the link was made, not the time it was lost.
            if (Disconnected != null)
                Disconnected(StartTimer);
        }

        public GatewaySimulator(string IMEI, string sHost, int iPort)
        {
            this.IMEI = IMEI;
            NextUpload = DateTime.MinValue;
            m_DebugLog = new StringBuilder();
            m_sHost = sHost;
            m_iPort = iPort;
        }

        public void Start()
        {
            m_Thread = new Thread(ModemSimulationThread);
            m_Thread.Start();
        }

        public void WriteDebugLog(string sDebugLog)
        {
            lock (m_DebugLog)
            {
                m_DebugLog.Append(sDebugLog);
            }

        }

        /// <summary>
        /// Waits for the worker thread to exit. That can take up to the 2 s error sleep, after
        /// which the thread disconnects if a link is still open.
        /// </summary>
        public void Stop()
        {
            m_bHalt = true;
            if(m_Thread!=null)
                m_Thread.Join();
        }


        public void Encrypt_DecryptData(byte[] data)
        {
            Encrypt_DecryptData(data, 0, data.Length);
        }


        /// <summary>
        /// XORs each byte in place with one fixed value, so the same call both encodes and decodes.
        /// A null array throws.
        /// </summary>
        public void Encrypt_DecryptData(byte[] data, int offset, int len)
        {
            for (int i = offset; i < offset + len; i++)
            {
                data[i] ^= 0x7c;
            }
        }

        protected virtual void ModemSimulationThread()
        {
            while (!m_bHalt)
            {
                try
                {
                    // A failed connect throws into the catch below, so connecting is retried about
                    // every 2 s.
                    if (Client == null)
                    {
                        Connect();
                    }
                    else
                    {
                        if (Exception != null)
                            throw Exception;
                        switch (Status)
                        {
                            case ModemStatus.AuthenticateWait:
                                if (ResponseOK)
                                {
                                    Status = ModemStatus.Idle;
                                }
                                else
                                {
                                    if ((DateTime.Now - ResponseTimer).TotalSeconds > 30)
                                        throw new Exception("Authentication Timeout!");
                                }
                                break;
                            case ModemStatus.Idle:
                                byte[] data = null;
                                if (m_bPause == false)
                                {
                                    // An upload needs more than 2 s since the last one and some
                                    // text waiting. For example, 5000 queued characters go out as
                                    // 2048, 2048 and then 904, each after the previous "OK".
                                    if (((DateTime.Now - NextUpload).TotalSeconds > 2) && (m_DebugLog.Length > 0))
                                    {
                                        string Message;
                                        lock (m_DebugLog)
                                        {
                                            if (m_DebugLog.Length > 2048)
                                            {
                                                Message = m_DebugLog.ToString(0, 2048);
                                                m_DebugLog.Remove(0, 2048);
                                            }
                                            else
                                            {
                                                Message = m_DebugLog.ToString();
                                                m_DebugLog.Length = 0;
                                            }
                                        }
                                        data = Encoding.ASCII.GetBytes(Message);
                                        Encrypt_DecryptData(data);
                                        // The header and payload are written under the stream lock
                                        // so the callback's heartbeat reply cannot land between
                                        // them.
                                        lock (Stream)
                                        {
                                            SendCommand(COMMAND.DEBUG_LOG_UPLOAD, data.Length);
                                            Stream.Write(data, 0, data.Length);
                                        }
                                        // Moving to ResponseWait holds back further uploads until
                                        // SendCommand's cleared ResponseOK is set again by an
                                        // "OK".
                                        Status = ModemStatus.ResponseWait;
                                        NextUpload = DateTime.Now;
                                    }
                                }
                                break;
                            case ModemStatus.ResponseWait:
                                if (ResponseOK)
                                {
                                    Status = ModemStatus.Idle;
                                    OnEventUploaded();

                                    BundleIndex++;

                                }
                                else
                                {
                                    if ((DateTime.Now - ResponseTimer).TotalSeconds > 30)
                                        throw new Exception("Upload Timeout!");
                                }
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    OnDisconnected();
                    // Clearing the stored error keeps it from being rethrown on the next link.
                    Exception = null;
                    m_LastException = e;
                    if (LogException != null)
                        LogException(IMEI, e);
                    if (Client != null)
                    {
                        var Dead = Client;
                        Client = null;
                        Dead.Close();
                    }
                    Thread.Sleep(2000);
                }
                Thread.Sleep(50);
            }
            if (Client != null)
                Disconnect();
        }


        void Connect()
        {
            // The constructor connects right away and throws if the host cannot be reached.
            Client = new TcpClient(m_sHost, m_iPort);
            Stream = Client.GetStream();
            OnConnected();

            // The IMEI plus a fixed suffix is the AUTHENTICATE payload, and AuthenticateWait waits
            // for the "OK" to it.
            byte[] data = Encoding.ASCII.GetBytes(IMEI + ",-1.-1.-1");
            SendCommand(COMMAND.AUTHENTICATE, data.Length);
            Stream.Write(data, 0, data.Length);
            Status = ModemStatus.AuthenticateWait;
            StartTimer = DateTime.Now;
            Exception = null;

            // Passing Stream as the state lets the callback ignore reads that belong to a link
            // already replaced.
            Stream.BeginRead(Buffer, 0, Buffer.Length, AsyncReadCallback, Stream);
        }

        public void SendCommand(COMMAND command)
        {
            SendCommand(command, 0);
        }

        /// <summary>
        /// The header is the command byte followed by the length as three little-endian bytes. For
        /// example, 2048 gives 0x00, 0x08, 0x00. Lengths above 16,777,215 lose their high bits.
        /// Every send restarts the 30 s timer and clears ResponseOK.
        /// </summary>
        public void SendCommand(COMMAND command, int dataLength)
        {
            Stream.Write(new byte[] { (byte)command, (byte)dataLength, (byte)(dataLength >> 8), (byte)(dataLength >> 16) }, 0, 4);
            Stream.Flush();
            ResponseTimer = DateTime.Now;
            ResponseOK = false;
        }


        private void Disconnect()
        {
            OnDisconnected();

            try
            {
                SendCommand(COMMAND.DISCONNECT);
            }
            catch (Exception)
            {
                // The link is already broken, so the server cannot be told.
            }
            var Dead = Client;
            Client = null;
            Dead.Close();
        }


        void AsyncReadCallback(IAsyncResult ar)
        {
            // A read of an earlier link ends after that link was closed and is no part of this one.
            if (ar.AsyncState != Stream)
                return;
            // A 2-byte read of "OK" acknowledges the last command. Any other read is taken as a
            // command whose first byte is the COMMAND value.
            if (ar.IsCompleted)
            {
                try
                {
                    int BytesRead = Stream.EndRead(ar);
                    if (BytesRead > 0)
                    {
                        ActivityTimer = DateTime.Now;
                        if (BytesRead == 2)
                        {
                            if (Encoding.ASCII.GetString(Buffer, 0, BytesRead) == "OK")
                            {
                                ResponseOK = true;
                            }
                        }
                        else
                        {
                            COMMAND cmd = (COMMAND)Buffer[0];
                            switch (cmd)
                            {
                                case COMMAND.HEARTBEAT:
                                    {
                                        byte[] dataBuffer = Encoding.ASCII.GetBytes("OK");
                                        lock (Stream)
                                        {
                                            Stream.Write(dataBuffer, 0, dataBuffer.Length);
                                        }
                                    }
                                    break;
                                case COMMAND.AT_CMD:
                                    int iDataOffset = GPRS_COMMS_HEADER + NUM_MSG_HEADER;
                                    // The AT text runs from byte 8 up to, but not including, the
                                    // final byte read. For example, a 20-byte read gives 11 bytes
                                    // of text, which are decoded in place before being turned into
                                    // a string.
                                    Encrypt_DecryptData(Buffer, iDataOffset, BytesRead - iDataOffset - 1);

                                    string sATCommand = Encoding.ASCII.GetString(Buffer, iDataOffset, BytesRead - iDataOffset - 1);
                                    // The handler runs on the read-callback thread.
                                    OnATCommand(sATCommand);

                                    break;
                            }
                        }
                    }
                    else
                    {
                        // The server closed the link.
                        Exception = new Exception("Connection closed!");
                        // Returning here skips issuing a new read, so this link stays silent until
                        // the worker throws the stored error and reconnects.
                        return;
                    }
                }
                catch (Exception e)
                {
                    Exception = e;
                }
            }
            // A new read is only issued while a link exists, and a failure to issue it is passed
            // to the worker like any other read error.
            if (Client != null)
            {
                try
                {
                    Stream.BeginRead(Buffer, 0, Buffer.Length, AsyncReadCallback, Stream);
                    
                }
                catch (Exception e2)
                {
                    Exception = e2;
                }
            }
        }
    }
}
