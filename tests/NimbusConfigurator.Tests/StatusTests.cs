/*
 * Checks that GatewayComms' status properties show the GatewayStandIn's values after a login, that
 * Refresh picks up a value changed on the gateway, and that Ethernet fields read N/A when the
 * gateway has no Ethernet part. The values arrive after the login rather than at once, so each
 * test polls with Harness.Until before asserting.
 */
using System;
using System.Globalization;
using Xunit;

namespace NimbusConfigurator.Tests
{
    public class StatusTests
    {
        [Fact]
        public void PropertiesFetchTheGatewaysValues()
        {
            using (Harness h = new Harness(gateway =>
            {
                for (int i = 0; i < gateway.Stats.Length; i++)
                {
                    // Each statistic gets a distinct value, 10 for index 0, 11 for index 1 and so
                    // on, so the check below shows each property reads its own slot in order.
                    gateway.Stats[i] = 10 + i;
                }
                // A comma in the APN user name must come back whole.
                gateway.ApnUser = "user,name";
            }))
            {
                h.LogIn();
                var g = h.Gateway;
                var c = h.Comms;
                // Single & reads every property on each pass instead of stopping at the first null
                // one, as bindings reading them all would.
                Harness.Until(() => c.SerialNo != null & c.AppVersion != null & c.FWVersion != null & c.IMEI != null
                    & c.DeviceClock != null & c.GatewayMode != null & c.PanelProtocol != null & c.PanelStatus != null
                    & c.Stats_FailedTransfers != null & c.AdamModules != null & c.NetworkStatus != null & c.NetworkOperator != null
                    & c.SIMRegistered != null & c.SignalPercent != null & c.CCID != null & c.NetworkAPN != null
                    & c.EthernetMAC != null & c.EthernetIP != null & c.EthernetSetIP != null & c.DebugLogLevel != null & c.Server1 != null);

                // Device
                Assert.Equal(g.SerialNo, c.SerialNo);
                Assert.Equal(g.AppVersion, c.AppVersion);
                Assert.Equal(g.FWVersion, c.FWVersion);
                Assert.Equal(g.IMEI, c.IMEI);
                // The clock is given as yy/MM/dd HH:mm:ss and must lie within a minute of the test
                // machine's time.
                DateTime clock = DateTime.ParseExact(c.DeviceClock, "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                Assert.True(Math.Abs((DateTime.Now - clock).TotalMinutes) < 1);
                Assert.Equal("GPRS", c.GatewayMode);

                // Panel
                Assert.Equal(g.PanelProtocol, c.PanelProtocol);
                Assert.Equal(g.PanelUART, c.PanelSerialUART);
                Assert.Equal(g.PanelBaud, c.PanelSerialBaud);
                Assert.Equal(g.PanelFraming, c.PanelSerialFraming);
                Assert.Equal(g.PanelFlow, c.PanelSerialFlow);
                Assert.Equal(g.PanelStatus, c.PanelStatus);
                Assert.Equal(new[] { "10", "11", "12", "13", "14", "15", "16", "17", "18", "19", "20" },
                    new[] { c.Stats_TotalRunHours, c.Stats_Resets, c.Stats_NumSerialEvents, c.Stats_NumGPIOEvents, c.Stats_SerialErrors,
                            c.Stats_LostEvents, c.Stats_SuccessfulConnections, c.Stats_FailedConnections, c.Stats_UnexpectedDisconnects,
                            c.Stats_SucessfulTransfers, c.Stats_FailedTransfers });
                Assert.Equal(g.AdamModules, c.AdamModules);

                // Network and SIM
                Assert.Equal("Not connected", c.NetworkStatus);
                Assert.False(c.NetworkConnected);
                Assert.Equal("Last connection " + g.LastConnection, c.NetworkLastConnection);
                Assert.Equal(g.NetworkOperator, c.NetworkOperator);
                Assert.Equal(g.SIMStatus, c.SIMStatus);
                Assert.Equal("HOME network", c.SIMRegistered);
                Assert.Equal(g.SignalRssi, c.SignalStrength);
                // The percentage is the RSSI scaled to 31 with integer division: an RSSI of 20
                // gives 2000 / 31 = 64.
                Assert.Equal((g.SignalRssi * 100 / 31).ToString(), c.SignalPercent);
                Assert.Equal(g.CCID, c.CCID);
                Assert.Equal(new[] { g.Apn, g.ApnUser, g.ApnPassword }, new[] { c.NetworkAPN, c.NetworkAPNUsername, c.NetworkAPNPassword });

                // Ethernet
                Assert.True(c.HasEthernet);
                Assert.Equal(g.EthernetMAC, c.EthernetMAC);
                // The five live Ethernet values come in the lease's order: IP, subnet, gateway and
                // two DNS servers.
                Assert.Equal(g.EthernetLease, new[] { c.EthernetIP, c.EthernetSubnet, c.EthernetGateway, c.EthernetDNS1, c.EthernetDNS2 });
                Assert.Equal(GatewayComms.EthernetMode.DHCP, c.EthernetSetDHCP);

                // Factory
                Assert.Equal("Basic", c.DebugLogLevel);
                // With no debug level set, the upload level reads None.
                Assert.Equal("None", c.DebugUploadLevel);
                Assert.Equal(g.Servers, new[] { c.Server1, c.Server2, c.Server3, c.Server4 });
            }
        }

        [Fact]
        public void RefreshPicksUpAChangedValue()
        {
            using (Harness h = new Harness())
            {
                h.LogIn();
                Harness.Until(() => h.Comms.NetworkOperator != null);
                // Changed on the gateway only, after GatewayComms has already read the old value.
                h.Gateway.NetworkOperator = "Other Mobile";
                h.Comms.Refresh();
                Harness.Until(() => h.Comms.NetworkOperator == "Other Mobile");
            }
        }

        [Fact]
        public void EthernetReadsNotAvailableWithoutTheEthernetPart()
        {
            using (Harness h = new Harness(gateway => gateway.HasEthernet = false))
            {
                h.LogIn();
                // With HasEthernet false on the gateway, these fields read the text N/A instead of
                // staying null.
                Harness.Until(() => h.Comms.EthernetMAC == "N/A" && h.Comms.EthernetIP == "N/A" && h.Comms.EthernetSubnet == "N/A");
                Assert.False(h.Comms.HasEthernet);
            }
        }
    }
}
