/*
 * Checks that after a restart the gateway counts one reset and drops its login, and that
 * ReAuthenticate brings back the Distributor level.
 */
extern alias stubs;
using stubs::StandIns;
using Xunit;

namespace NimbusConfigurator.Tests
{
    public class RestartTests
    {
        [Fact]
        public void GatewayAnswersAgainAfterRestart()
        {
            using (Harness h = new Harness())
            {
                h.LogIn(2);
                h.Comms.Restart(false, (bSuccessful, sError) => { });
                Harness.Until(() => h.Gateway.Stats[GatewayStandIn.StatResets] == 1);
                Assert.Equal(0, h.Gateway.AuthLevel);

                // Given 60 seconds rather than Call's default 30.
                var result = Harness.Call(h.Comms.ReAuthenticate, 60);
                Assert.True(result.Item1, result.Item2);
                Assert.Equal(2, h.Gateway.AuthLevel);
            }
        }
    }
}
