/*
 * Runs the remote-support link end to end: a GatewaySimulator joined to a gateway and to
 * RemoteSupportStandIn carries the server's AT command to the gateway and the gateway's answer
 * back as an uploaded log. A second test checks that a link the server closes raises Disconnected
 * once and is opened again. Printed reads what the server wrote, for polling with Harness.Until.
 */
extern alias stubs;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using stubs::StandIns;
using Xunit;

namespace NimbusConfigurator.Tests
{
    public class RemoteSupportTests
    {
        [Fact]
        public void ServerCommandsReachTheGatewayAndItsAnswersAreUploaded()
        {
            StringWriter output = new StringWriter();
            // The server writes from its accept thread while the test reads; the synchronized
            // wrapper is also the object Printed locks.
            TextWriter console = TextWriter.Synchronized(output);
            // Port 0 takes a free port, read back through server.Port.
            RemoteSupportStandIn server = new RemoteSupportStandIn(0, console);
            server.Start();
            try
            {
                using (Harness h = new Harness())
                {
                    h.LogIn();
                    Harness.Until(() => h.Comms.IMEI != null);

                    // Joined as RemoteSupportWindow joins them.
                    GatewaySimulator simulator = new GatewaySimulator(h.Comms.IMEI, "127.0.0.1", server.Port);
                    simulator.ATCommand += sATCommand => h.Comms.SendRequest(sATCommand);
                    simulator.Start();
                    h.Comms.ReceiveDebugEvent += sReceived => simulator.WriteDebugLog(sReceived + "\n");
                    h.Comms.DisableResponseProcessing = true;

                    // The server prints the IMEI when the simulator's AUTHENTICATE arrives, so
                    // this waits for the link before a command is sent.
                    Harness.Until(() => Printed(console, output).Contains("IMEI: " + h.Gateway.IMEI + "\n"));
                    server.SendATCommand("AT+PGPRS=\"remote.example\",\"\",\"\"");
                    Harness.Until(() => h.Gateway.Apn == "remote.example");
                    // The gateway's answer comes back through ReceiveDebugEvent and WriteDebugLog,
                    // and the server prints it after decoding the upload.
                    Harness.Until(() => Printed(console, output).Contains("+PGPRS: OK\n"));

                    simulator.Stop();
                    Harness.Until(() => Printed(console, output).Contains("DISCONNECT"));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ALinkTheServerClosesIsSeenAsLostAndJoinedAgain()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            GatewaySimulator simulator = new GatewaySimulator("350000000000001", "127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
            int iDisconnects = 0;
            simulator.Disconnected += connectedTime => Interlocked.Increment(ref iDisconnects);
            try
            {
                simulator.Start();
                using (TcpClient link = server.AcceptTcpClient())
                {
                    // Takes the AUTHENTICATE packet and answers it, then closes the link.
                    byte[] header = new byte[4];
                    link.GetStream().ReadExactly(header);
                    link.GetStream().ReadExactly(new byte[header[1]]);
                    // Answers the AUTHENTICATE; the pause lets the OK be read before leaving the
                    // using block closes the link.
                    link.GetStream().Write(Encoding.ASCII.GetBytes("OK"));
                    Thread.Sleep(200);
                }
                Harness.Until(() => iDisconnects == 1, 10);
                // A pending connection shows the simulator joined again after the loss.
                Harness.Until(() => server.Pending(), 10);
            }
            finally
            {
                simulator.Stop();
                server.Stop();
            }
        }

        static string Printed(TextWriter console, StringWriter output)
        {
            lock (console)
            {
                return output.ToString();
            }
        }
    }
}
