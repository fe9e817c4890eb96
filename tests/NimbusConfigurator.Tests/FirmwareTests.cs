/*
 * Checks firmware flashing through GatewayComms against the GatewayStandIn: a random file flashed
 * after a Distributor login must reach the gateway unchanged apart from trailing 0x1A bytes, and a
 * missing file must throw from the call itself.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace NimbusConfigurator.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void FlashFirmwareHandsTheGatewayTheFile()
        {
            byte[] image = new byte[3000];
            // The fixed seed gives the same 3000 bytes on every run.
            new Random(7).NextBytes(image);
            // A last byte other than 0x1A keeps the trailing trim in the check below from eating
            // real image data.
            image[image.Length - 1] = 0x55;
            string sFile = Path.GetTempFileName();
            File.WriteAllBytes(sFile, image);
            try
            {
                using (Harness h = new Harness())
                {
                    h.LogIn(2);
                    var result = Harness.Call(handler => h.Comms.FlashFirmware(sFile, handler), 90);
                    Assert.True(result.Item1, result.Item2);
                    // The received image is reversed, stripped of its leading 0x1A bytes and
                    // reversed back, so only trailing padding is dropped before comparing.
                    Assert.Equal(image, h.Gateway.FirmwareImage.Reverse().SkipWhile(b => b == 0x1A).Reverse().ToArray());
                }
            }
            finally
            {
                File.Delete(sFile);
            }
        }

        [Fact]
        public void MissingFileThrows()
        {
            using (Harness h = new Harness())
            {
                Assert.Throws<FileNotFoundException>(() => h.Comms.FlashFirmware("/no/such/firmware.dwl", (bSuccessful, sError) => { }));
            }
        }
    }
}
