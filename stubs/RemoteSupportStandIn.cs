/*
 * STAND-IN for the remote-support server, a server that commands other machines. It is not that
 * server: it listens on 127.0.0.1, answers OK to the AUTHENTICATE and DEBUG_LOG_UPLOAD packets that
 * src/GatewaySimulator.cs sends, prints the IMEI and the decoded log text, sends AT commands to the
 * connected program as AT_CMD packets, and takes DISCONNECT as the end of the link.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NimbusConfigurator;

namespace StandIns
{
    public class RemoteSupportStandIn
    {
        const int HeaderLength = 4, MessageHeaderLength = 4;

        readonly TcpListener m_Listener;
        readonly TextWriter m_Output;
        // The program's own XOR, so that the stand-in encodes and decodes as it does.
        readonly GatewaySimulator m_Codec = new GatewaySimulator(null, null, 0);
        NetworkStream m_Stream;

        public int Port { get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; } }

        /// <param name="iPort">The port on 127.0.0.1; 0 takes a free one.</param>
        /// <param name="output">Where the IMEI, the log text and the end of each link are printed.</param>
        public RemoteSupportStandIn(int iPort, TextWriter output)
        {
            m_Listener = new TcpListener(IPAddress.Loopback, iPort);
            m_Output = output;
        }

        public void Start()
        {
            m_Listener.Start();
            new Thread(AcceptThread) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_Listener.Stop();
        }

        /// <summary>
        /// Sends an AT command to the connected program.
        /// </summary>
        public void SendATCommand(string sCommand)
        {
            NetworkStream stream = m_Stream;
            if (stream == null)
            {
                m_Output.WriteLine("No program connected");
                return;
            }
            byte[] command = Encoding.ASCII.GetBytes(sCommand);
            m_Codec.Encrypt_DecryptData(command);
            int iLength = MessageHeaderLength + command.Length + 1;
            byte[] packet = new byte[HeaderLength + iLength];
            packet[0] = (byte)COMMAND.AT_CMD;
            packet[1] = (byte)iLength;
            packet[2] = (byte)(iLength >> 8);
            packet[3] = (byte)(iLength >> 16);
            command.CopyTo(packet, HeaderLength + MessageHeaderLength);
            Send(stream, packet);
        }

        void AcceptThread()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Serve(client);
                }
                catch (Exception e)
                {
                    m_Output.WriteLine("Link lost: " + e.Message);
                }
                finally
                {
                    m_Stream = null;
                    client.Close();
                }
            }
        }

        void Serve(TcpClient client)
        {
            client.NoDelay = true;
            NetworkStream stream = client.GetStream();
            m_Stream = stream;
            byte[] header = new byte[HeaderLength];
            while (ReadFully(stream, header))
            {
                byte[] payload = new byte[header[1] | (header[2] << 8) | (header[3] << 16)];
                if (!ReadFully(stream, payload))
                {
                    break;
                }
                switch ((COMMAND)header[0])
                {
                    case COMMAND.AUTHENTICATE:
                        m_Output.WriteLine("IMEI: " + Encoding.ASCII.GetString(payload).Split(',')[0]);
                        SendOK(stream);
                        break;
                    case COMMAND.DEBUG_LOG_UPLOAD:
                        m_Codec.Encrypt_DecryptData(payload);
                        m_Output.Write(Encoding.ASCII.GetString(payload));
                        SendOK(stream);
                        break;
                    case COMMAND.DISCONNECT:
                        m_Output.WriteLine("DISCONNECT");
                        return;
                    default:
                        m_Output.WriteLine("Unexpected packet " + header[0]);
                        break;
                }
            }
            m_Output.WriteLine("Link closed");
        }

        static void SendOK(NetworkStream stream)
        {
            Send(stream, Encoding.ASCII.GetBytes("OK"));
        }

        /// <summary>
        /// The program takes a packet from one read, so each write is followed by a pause that keeps
        /// the next one out of that read.
        /// </summary>
        static void Send(NetworkStream stream, byte[] data)
        {
            lock (stream)
            {
                stream.Write(data, 0, data.Length);
                Thread.Sleep(100);
            }
        }

        static bool ReadFully(NetworkStream stream, byte[] buffer)
        {
            for (int iDone = 0; iDone < buffer.Length;)
            {
                int iRead = stream.Read(buffer, iDone, buffer.Length - iDone);
                if (iRead <= 0)
                {
                    return false;
                }
                iDone += iRead;
            }
            return true;
        }
    }
}
