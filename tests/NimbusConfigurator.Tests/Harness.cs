extern alias stubs;
using System;
using System.Threading;
using NimbusConfigurator;
using stubs::StandIns;
using Xunit;

namespace NimbusConfigurator.Tests
{
    /// <summary>
    /// A gateway stand-in on its own pseudo-terminal and a GatewayComms on it, as LoginWindow opens one.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        public readonly GatewayStandIn Gateway = new GatewayStandIn();
        public GatewayComms Comms;

        static Harness()
        {
            // The tests block pool threads while they wait; without spare ones the program's socket
            // callbacks wait for new threads, and the remote-support link reads two packets as one.
            ThreadPool.SetMinThreads(16, 16);
        }

        public Harness(Action<GatewayStandIn> setUp = null)
        {
            setUp?.Invoke(Gateway);
            Comms = new GatewayComms(Gateway.Start());
        }

        public void Dispose()
        {
            Comms.Stop();
            Gateway.Stop();
        }

        /// <summary>
        /// Logs in with a level's password and checks that it succeeded.
        /// </summary>
        public void LogIn(int iLevel = 1)
        {
            var result = Call(handler => Comms.Authenticate(Gateway.Passwords[iLevel], handler));
            Assert.True(result.Item1, result.Item2);
        }

        /// <summary>
        /// Runs a GatewayComms call and waits for its callback.
        /// </summary>
        public static Tuple<bool, string> Call(Action<GatewayComms.CallbackHandler> call, int iSeconds = 30)
        {
            Tuple<bool, string> result = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                call((bSuccessful, sError) => { result = Tuple.Create(bSuccessful, sError); done.Set(); });
                Assert.True(done.Wait(TimeSpan.FromSeconds(iSeconds)), "no callback");
            }
            return result;
        }

        /// <summary>
        /// Waits until a condition holds, reading the properties again as the program's bindings would.
        /// </summary>
        public static void Until(Func<bool> condition, int iSeconds = 20)
        {
            DateTime dEnd = DateTime.Now.AddSeconds(iSeconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < dEnd, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
