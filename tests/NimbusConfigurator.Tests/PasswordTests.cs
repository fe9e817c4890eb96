/*
 * Checks password changes through GatewayComms: the new password logging in while the old one
 * fails, a wrong current password refused with its message, and the levels offered for a change.
 */
using Xunit;

namespace NimbusConfigurator.Tests
{
    public class PasswordTests
    {
        [Fact]
        public void NewPasswordLogsInAndTheOldOneNoLonger()
        {
            using (Harness h = new Harness())
            {
                h.LogIn(1);
                // The arguments are the level, its current password and the new one; "engineer" is
                // the GatewayStandIn's Engineer password unless a test sets another.
                Assert.True(Harness.Call(handler => h.Comms.ChangePassword(GatewayComms.AuthLevel.Engineer, "engineer", "changed", handler)).Item1);
                Assert.True(Harness.Call(handler => h.Comms.Authenticate("changed", handler)).Item1);
                Assert.Equal(GatewayComms.AuthLevel.Engineer, h.Comms.AuthenticationLevel);
                Assert.False(Harness.Call(handler => h.Comms.Authenticate("engineer", handler)).Item1);
            }
        }

        [Fact]
        public void WrongCurrentPasswordIsRefused()
        {
            using (Harness h = new Harness())
            {
                h.LogIn(1);
                var result = Harness.Call(handler => h.Comms.ChangePassword(GatewayComms.AuthLevel.Engineer, "wrong", "changed", handler));
                Assert.False(result.Item1);
                Assert.Equal("Incorrect password", result.Item2);
                // The gateway still holds the old password, so nothing was stored.
                Assert.Equal("engineer", h.Gateway.Passwords[1]);
            }
        }

        [Fact]
        public void ChangeOffersTheLevelsUpToTheLoggedInOne()
        {
            using (Harness h = new Harness())
            {
                h.LogIn(2);
                // Levels are listed by name, from Engineer up to and including the one logged in.
                Assert.Equal(new[] { "Engineer", "Distributor" }, h.Comms.GetChangePasswordAuthLevels());
                h.LogIn(3);
                Assert.Equal(new[] { "Engineer", "Distributor", "Factory" }, h.Comms.GetChangePasswordAuthLevels());
            }
        }
    }
}
