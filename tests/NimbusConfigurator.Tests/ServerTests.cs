/*
 * Checks server-related GatewayComms calls: connecting and disconnecting as NetworkConnected shows
 * them, server requests refused until connected, SwitchPath allowed only after the mode becomes
 * AnyPath, and debug levels set on the gateway and read back.
 */
using Xunit;

namespace NimbusConfigurator.Tests
{
    public class ServerTests
    {
        [Fact]
        public void ConnectAndDisconnectFollowNetworkConnected()
        {
            using (Harness h = new Harness())
            {
                h.LogIn();
                Assert.True(Harness.Call(h.Comms.ConnectToServer).Item1);
                // Refresh makes GatewayComms read its values again; Until then polls until the new
                // connection state shows.
                h.Comms.Refresh();
                Harness.Until(() => h.Comms.NetworkConnected);
                Assert.Equal("Connected to server", h.Comms.NetworkStatus);

                Assert.True(Harness.Call(h.Comms.DisconnectFromServer).Item1);
                h.Comms.Refresh();
                Harness.Until(() => !h.Comms.NetworkConnected);
            }
        }

        [Fact]
        public void ServerRequestsAreRefusedWhileDisconnected()
        {
            using (Harness h = new Harness())
            {
                h.LogIn();
                // Clock is refused with this message before ConnectToServer has succeeded; after
                // it, both Clock and Config succeed.
                var refused = Harness.Call(handler => h.Comms.SendServerRequest(GatewayComms.ServerRequest.Clock, handler));
                Assert.False(refused.Item1);
                Assert.Equal("Not connected to server", refused.Item2);

                Assert.True(Harness.Call(h.Comms.ConnectToServer).Item1);
                Assert.True(Harness.Call(handler => h.Comms.SendServerRequest(GatewayComms.ServerRequest.Clock, handler)).Item1);
                Assert.True(Harness.Call(handler => h.Comms.SendServerRequest(GatewayComms.ServerRequest.Config, handler)).Item1);
            }
        }

        [Fact]
        public void SwitchPathNeedsAnyOrDualPathMode()
        {
            using (Harness h = new Harness())
            {
                h.LogIn();
                // Refused in the gateway's starting mode, which StatusTests reads as GPRS.
                Assert.False(Harness.Call(h.Comms.SwitchPath).Item1);
                Assert.True(Harness.Call(handler => h.Comms.UpdateGatewayMode("AnyPath", handler)).Item1);
                Assert.True(Harness.Call(h.Comms.SwitchPath).Item1);
                Assert.True(h.Gateway.SecondaryPath);
            }
        }

        [Fact]
        public void SetDebugLevelChangesTheLevels()
        {
            using (Harness h = new Harness())
            {
                h.LogIn();
                // The one-level overload sets the log level: Debug is stored as 2 by the gateway,
                // and the name read back follows later, hence Until.
                Assert.True(Harness.Call(handler => h.Comms.SetDebugLevel(GatewayComms.DebugLevel.Debug, handler)).Item1);
                Assert.Equal(2, h.Gateway.DebugLog);
                Harness.Until(() => h.Comms.DebugLogLevel == "Debug");

                // The two-level overload sets the log and upload levels in that order: Verbose is
                // stored as 3 and SerialLog as 4.
                Assert.True(Harness.Call(handler => h.Comms.SetDebugLevel(GatewayComms.DebugLevel.Verbose, GatewayComms.DebugLevel.SerialLog, handler)).Item1);
                Assert.Equal(new[] { 3, 4 }, new[] { h.Gateway.DebugLog, h.Gateway.DebugUpload });
                Harness.Until(() => h.Comms.DebugLogLevel == "Verbose" && h.Comms.DebugUploadLevel == "SerialLog");
            }
        }
    }
}
