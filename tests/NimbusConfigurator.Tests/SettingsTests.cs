/*
 * Checks setting edits through GatewayComms against the GatewayStandIn: APN fields, Ethernet
 * switched to static and back to DHCP, refusals without the Ethernet part or for Dual Path below
 * V1.40, a ping, an ADAM scan and the upload mode, each after a Harness login.
 */
using Xunit;

namespace NimbusConfigurator.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Static Ethernet values in the order UpdateEthernetSettings takes them: IP, subnet,
        /// gateway, then two DNS servers.
        /// </summary>
        static readonly string[] Static = { "192.0.2.30", "255.255.255.0", "192.0.2.1", "192.0.2.53", "192.0.2.54" };

        [Fact]
        public void EditApn()
        {
            using (Harness h = new Harness())
            {
                h.LogIn(2);
                // A comma is an ordinary character of a quoted field.
                Assert.True(Harness.Call(handler => h.Comms.UpdateAPNSettings("apn.example", "bob,smith", "pw", handler)).Item1);
                Assert.Equal(new[] { "apn.example", "bob,smith", "pw" }, new[] { h.Gateway.Apn, h.Gateway.ApnUser, h.Gateway.ApnPassword });
                // GatewayComms' own values already match once the callback has run, with no wait.
                Assert.Equal(new[] { "apn.example", "bob,smith", "pw" }, new[] { h.Comms.NetworkAPN, h.Comms.NetworkAPNUsername, h.Comms.NetworkAPNPassword });
            }
        }

        [Fact]
        public void EditEthernetToStaticAndBackToDhcp()
        {
            using (Harness h = new Harness())
            {
                h.LogIn(2);
                // A first argument of false asks for a static address; the test waits on the IP
                // and the last DNS field before checking all five.
                Assert.True(Harness.Call(handler => h.Comms.UpdateEthernetSettings(false, Static[0], Static[1], Static[2], Static[3], Static[4], handler)).Item1);
                Harness.Until(() => h.Comms.EthernetSetIP == Static[0] && h.Comms.EthernetDNS2 == Static[4]);
                Assert.Equal(GatewayComms.EthernetMode.Static, h.Comms.EthernetSetDHCP);
                Assert.Equal(Static, new[] { h.Comms.EthernetSetIP, h.Comms.EthernetSetSubnet, h.Comms.EthernetSetGateway, h.Comms.EthernetSetDNS1, h.Comms.EthernetSetDNS2 });

                Assert.True(Harness.Call(handler => h.Comms.UpdateEthernetSettings(true, Static[0], Static[1], Static[2], Static[3], Static[4], handler)).Item1);
                Harness.Until(() => h.Comms.EthernetSetIP == "0.0.0.0" && h.Comms.EthernetIP == h.Gateway.EthernetLease[0]);
                Assert.Equal(GatewayComms.EthernetMode.DHCP, h.Comms.EthernetSetDHCP);
            }
        }

        [Fact]
        public void EditEthernetIsRefusedWithoutTheEthernetPart()
        {
            using (Harness h = new Harness(gateway => gateway.HasEthernet = false))
            {
                h.LogIn(2);
                var result = Harness.Call(handler => h.Comms.UpdateEthernetSettings(false, Static[0], Static[1], Static[2], Static[3], Static[4], handler));
                Assert.False(result.Item1);
                Assert.Equal("IESM not present!", result.Item2);
            }
        }

        [Fact]
        public void PingLoopback()
        {
            using (Harness h = new Harness())
            {
                h.LogIn();
                var result = Harness.Call(handler => h.Comms.PingEthernet("127.0.0.1", handler));
                Assert.True(result.Item1, result.Item2);
                // On success the second item carries the ping result, which names the address
                // pinged.
                Assert.Contains("127.0.0.1", result.Item2);
            }
        }

        [Fact]
        public void AdamScanEndsWithTheModuleCount()
        {
            using (Harness h = new Harness())
            {
                h.LogIn();
                // The gateway starts with two ADAM modules; after the scan GatewayComms must
                // report the new count of five.
                Harness.Until(() => h.Comms.AdamModules == 2);
                h.Gateway.AdamModules = 5;
                Assert.True(Harness.Call(h.Comms.ADAMScan).Item1);
                Harness.Until(() => h.Comms.AdamModules == 5);
            }
        }

        [Fact]
        public void EditUploadMode()
        {
            using (Harness h = new Harness())
            {
                h.LogIn(2);
                // SupportsDualPath is checked only once AppVersion has arrived, since, as the
                // V1.39 test shows, it follows the version.
                Harness.Until(() => h.Comms.AppVersion != null);
                Assert.True(h.Comms.SupportsDualPath);
                Assert.True(Harness.Call(handler => h.Comms.UpdateGatewayMode("DualPath", handler)).Item1);
                Harness.Until(() => h.Comms.GatewayMode == "DualPath");
                // DualPath is stored as mode 4 on the gateway.
                Assert.Equal(4, h.Gateway.Mode);
            }
        }

        [Fact]
        public void DualPathIsRefusedBelowV140()
        {
            using (Harness h = new Harness(gateway => gateway.AppVersion = "V1.39"))
            {
                h.LogIn(2);
                Harness.Until(() => h.Comms.AppVersion == "V1.39");
                Assert.False(h.Comms.SupportsDualPath);
                var result = Harness.Call(handler => h.Comms.UpdateGatewayMode("DualPath", handler));
                Assert.False(result.Item1);
                // The call fails with this message and the gateway's mode stays at 1.
                Assert.Equal("Dual Path Transfer needs V1.40 or later", result.Item2);
                Assert.Equal(1, h.Gateway.Mode);
            }
        }
    }
}
