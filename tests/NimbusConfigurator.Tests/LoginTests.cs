/*
 * Checks that logging in sets GatewayComms' level from the password given, that a refused password
 * leaves the level at None, and that a port that cannot be opened still ends in a failed callback.
 */
using System;
using Xunit;

namespace NimbusConfigurator.Tests
{
    public class LoginTests
    {
        [Fact]
        public void EachLevelsPasswordGivesThatLevel()
        {
            using (Harness h = new Harness())
            {
                // Passwords[1] to [3] hold the Engineer, Distributor and Factory passwords; each
                // later login in the same session replaces the level.
                h.LogIn(1);
                Assert.Equal(GatewayComms.AuthLevel.Engineer, h.Comms.AuthenticationLevel);
                h.LogIn(2);
                Assert.Equal(GatewayComms.AuthLevel.Distributor, h.Comms.AuthenticationLevel);
                h.LogIn(3);
                Assert.Equal(GatewayComms.AuthLevel.Factory, h.Comms.AuthenticationLevel);
            }
        }

        [Fact]
        public void WrongPasswordFailsWithTheGatewaysMessage()
        {
            using (Harness h = new Harness())
            {
                var result = Harness.Call(handler => h.Comms.Authenticate("not-a-password", handler));
                Assert.False(result.Item1);
                Assert.Equal("Invalid password", result.Item2);
                Assert.Equal(GatewayComms.AuthLevel.None, h.Comms.AuthenticationLevel);
            }
        }

        [Fact]
        public void MissingPortFailsTheCallback()
        {
            // No gateway is started here; the failure must still reach the handler, with a
            // message, within Call's wait.
            GatewayComms comms = new GatewayComms("/dev/no-such-gateway-port");
            var result = Harness.Call(handler => comms.Authenticate("engineer", handler));
            comms.Stop();
            Assert.False(result.Item1);
            Assert.False(string.IsNullOrEmpty(result.Item2));
        }
    }
}
