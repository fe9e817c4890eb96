/*
 * Drives a serial modem with line-based AT commands on its own background thread. Start creates
 * the port and thread. The thread first opens the port and sends "at". It then reads reply blocks
 * and hands each one to OnReceive. The link counts as alive once a block starting with "OK"
 * arrives. Read timeouts re-send "at" until the device answers. Other read errors rebuild the port
 * object and start connecting again. Subclasses hook OnConnect, OnDisconnect, OnReceive and
 * OnError. Every line read is also raised through ReceiveDebugEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;

namespace NimbusConfigurator
{
    public class ATSerialPort
    {
        /// <summary>
        /// Raised on the port thread with each raw line read, including a final empty line that
        /// ends a reply block.
        /// </summary>
        public delegate void ReceiveDebugEventHandler(string sReceived);
        public event ReceiveDebugEventHandler ReceiveDebugEvent;

        bool m_bHalt;
        bool m_bStarting;
        bool m_bIsAlive;
        bool m_bConnecting;
        bool m_bRestarting;
        Thread m_SerialPortThread;
        protected SerialPort m_SerialPort;
        string m_PortName;
        int m_BaudRate;
        int m_DataBits;
        Parity m_Parity;
        StopBits m_StopBits;

        /// <summary>
        /// True from Start until the first "OK" block (m_bStarting) and while the link is alive, so
        /// it stays true across the gap before the device answers.
        /// </summary>
        public bool Running { get { return m_bStarting || m_bIsAlive; } }
        public bool Restarting { get { return m_bRestarting; } set { m_bRestarting = value; } }
        public bool Ready { get { return m_bIsAlive; } set { m_bIsAlive = value; } }
        /// <summary>
        /// Reads the SerialPort object that Start creates, so Start must have run first.
        /// </summary>
        public string PortName { get { return m_SerialPort.PortName; } }

        public ATSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            m_PortName = portName;
            m_BaudRate = baudRate;
            m_Parity = parity;
            m_DataBits = dataBits;
            m_StopBits = stopBits;
        }

        /// <summary>
        /// Only builds and configures the port object and does not open it; Connect opens it on the
        /// port thread. Lines end with "\r\n", and a read gives up after 2000 ms with a
        /// TimeoutException, which also bounds how long Stop waits.
        /// </summary>
        protected void OpenSerialPort()
        {
            m_SerialPort = new SerialPort(m_PortName, m_BaudRate, m_Parity, m_DataBits, m_StopBits);
            m_SerialPort.NewLine = "\r\n";
            m_SerialPort.ReadTimeout = 2000;
        }

        /// <summary>
        /// The flags are reset before the thread starts, so its first pass sees the port as not
        /// alive and not connecting, and calls Connect.
        /// </summary>
        public virtual void Start()
        {
            m_bHalt = false;
            m_bIsAlive = false;
            m_bStarting = true;

            OpenSerialPort();

            m_SerialPortThread = new Thread(SerialPortThread);
            m_SerialPortThread.Start();
        }

        /// <summary>
        /// The loop only checks m_bHalt between passes, so a pending read can delay shutdown by up
        /// to the 2000 ms timeout. Join is skipped when Stop is called from the port thread itself,
        /// because a thread that joins itself never returns. The thread's finally block closes the
        /// port.
        /// </summary>
        public virtual void Stop()
        {
            m_bHalt = true;

            if (Thread.CurrentThread.ManagedThreadId != m_SerialPortThread.ManagedThreadId)
            {
                m_SerialPortThread.Join();
            }
        }

        /// <summary>
        /// Any write failure is swallowed and reported only as false.
        /// </summary>
        bool InternalSend(string sData)
        {
            try
            {
                m_SerialPort.WriteLine(sData);
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Writes straight away on the calling thread. It refuses to send until the link is alive
        /// unless bForce is set, and returns false when it refused or when the write failed.
        /// </summary>
        public bool SendAsync(string sData, bool bForce = false)
        {
            if((m_bIsAlive || bForce) && InternalSend(sData))
                return true;

            return false;
        }

        /// <summary>
        /// A block ends on an exact "OK" or "ERROR", on a line containing ": OK" or ": ERROR", or
        /// on any line containing "+WDWL:".
        /// </summary>
        bool EndOfResponse(string sLine)
        {     
            if(sLine == "OK" || sLine == "ERROR")
            {
                return true;
            }
            if (sLine.Contains(": OK") || sLine.Contains(": ERROR"))
            {
                return true;
            }
            if (sLine.Contains("+WDWL:"))
            {
                return true;
            }
            return false;
        }

        protected void OnReceiveDebug(string sReceived)
        {
            if (ReceiveDebugEvent != null)
                ReceiveDebugEvent(sReceived);           
        }

        /// <summary>
        /// Collects lines until one ends the block or starts with "AT+" (the check ignores case).
        /// For example, "+CSQ: 20,0" then "OK" gives two lines with bError false. An empty line
        /// stops the collection early, and that empty line is what the ERROR check then sees. An
        /// empty first line gives null with bError true.
        /// </summary>
        string[] Receive(out bool bError)
        {
            string sLine = m_SerialPort.ReadLine();
            if (!string.IsNullOrEmpty(sLine))
            {                
                List<string> ResponseLines = new List<string>();

                ResponseLines.Add(sLine);
                OnReceiveDebug(sLine);

                while (!EndOfResponse(sLine) && !sLine.ToUpper().StartsWith("AT+"))
                {
                    sLine = m_SerialPort.ReadLine();
                    OnReceiveDebug(sLine);
                    if (string.IsNullOrEmpty(sLine))
                    {
                        break;
                    }
                    ResponseLines.Add(sLine);
                }
                bError = sLine.Contains("ERROR");
                return ResponseLines.ToArray();
            }
            bError = true;
            return null;
        }

        /// <summary>
        /// The worker loop pauses 50 ms between passes.
        /// </summary>
        void SerialPortThread()
        {
            try
            {
                while (!m_bHalt)
                {
                    try
                    {
                        // m_bConnecting stays true after the first Connect, so later passes read
                        // instead of reconnecting. Only a timeout or an error makes the loop try
                        // to connect again.
                        if (!m_bIsAlive && !m_bConnecting)
                        {
                            Connect();
                        }
                        else
                        {
                            bool bError;
                            var Response = Receive(out bError);                            
                            if (Response != null)
                            {
                                OnReceive(Response, bError);
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                        // While the device has not yet answered, each 2 s read timeout re-sends
                        // "at".
                        if (!m_bIsAlive)
                            Connect();
                    }
                    catch (Exception e)
                    {
                        // Any other failure throws the port object away and builds a fresh,
                        // unopened one. Clearing both flags makes the next pass call Connect,
                        // which reopens the port. The 2 s sleep spaces out these retries. OnError
                        // is skipped while Restarting is set.
                        lock (m_SerialPort)
                        {
                            try
                            {
                                m_SerialPort.Close();
                                m_SerialPort.Dispose();
                                m_SerialPort = null;
                                GC.Collect();
                                OpenSerialPort();
                            }
                            catch (Exception)
                            {
                            }
                            m_bConnecting = false;
                            m_bIsAlive = false;
                            Thread.Sleep(2000);
                        }
                        if (!Restarting)
                        {
                            OnError(e);
                        }
                    }
                    Thread.Sleep(50);
                }
            }
            catch (Exception E)
            {
                OnError(E);
            }
            finally
            {
                Disconnect();
            }

        }

        /// <summary>
        /// Opens the port only if it is not already open, then sends "at". The "OK" reply, picked
        /// up by Receive and OnReceive, is what marks the link as alive.
        /// </summary>
        void Connect()
        {
            lock (m_SerialPort)
            {
                if (!m_SerialPort.IsOpen)
                {
                    m_SerialPort.Open();
                }
                m_bConnecting = true;
                InternalSend("at");
            }
        }

        void Disconnect()
        {
            lock (m_SerialPort)
            {
                OnDisconnect();
                m_SerialPort.Close();
                m_bIsAlive = false;
            }
        }

        protected virtual void OnConnect()
        {
            Restarting = false;
        }

        protected virtual void OnDisconnect()
        {
        }

        /// <summary>
        /// OnConnect runs only on the change from not alive to alive, so a later "OK" block does
        /// not raise it again.
        /// </summary>
        protected virtual void OnReceive(string[] sData, bool bError)
        {
            if (sData[0] == "OK")
            {
                m_bStarting = false;
                if (!m_bIsAlive)
                {
                    OnConnect();
                }
                m_bIsAlive = true;
            }
        }



        protected virtual void OnError(Exception exception)
        {
        }



    }
}
