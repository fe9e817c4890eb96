/*
 * Tests the XModem sender over a pseudo-terminal. Each test starts XmodemTransmit on a pool thread
 * through Receiver.Transmit, then plays the receiver in a fixed order: it writes control bytes to
 * the master with Write and takes the sender's frames with Read. The sender waits for each reply,
 * so every Write must come before the Read of the frame it provokes. Afterwards the task's result
 * is checked: the image length on success, or a negative value after a cancel.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace NimbusConfigurator.Tests
{
    /// <summary>
    /// The sender's error paths, against a receiver played byte by byte on the other end of a
    /// pseudo-terminal.
    /// </summary>
    public class XModemTests
    {
        const byte SOH = 0x01, EOT = 0x04, ACK = 0x06, NAK = 0x15, CAN = 0x18;

        [Fact]
        public void ChecksumModeResendsANakedBlock()
        {
            // 200 bytes fill one whole 128-byte block and the first 72 bytes of a second block.
            byte[] image = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            using (Receiver receiver = new Receiver())
            {
                Task<int> sent = receiver.Transmit(image);
                // A NAK as the first byte selects checksum mode, so each frame is 132 bytes: SOH,
                // the block number, its complement (1 and 0xFE), 128 data bytes and a one-byte
                // sum.
                receiver.Write(NAK);
                byte[] first = receiver.Read(132);
                // A NAK after a block must make the sender repeat the same frame, byte for byte.
                receiver.Write(NAK);
                Assert.Equal(first, receiver.Read(132));
                receiver.Write(ACK);
                byte[] second = receiver.Read(132);
                receiver.Write(ACK);
                Assert.Equal(EOT, receiver.Read(1)[0]);
                receiver.Write(ACK);

                Assert.Equal(image.Length, sent.Result);
                Assert.Equal(new byte[] { SOH, 1, 0xFE }, first.Take(3));
                Assert.Equal(new byte[] { SOH, 2, 0xFD }, second.Take(3));
                // The checksum is the sum of the 128 data bytes, truncated to one byte.
                Assert.Equal((byte)first.Skip(3).Take(128).Sum(b => b), first[131]);
                Assert.Equal(image, first.Skip(3).Take(128).Concat(second.Skip(3).Take(72)));
                // The 56 unused bytes of the last block must hold 0x1A.
                Assert.All(second.Skip(3 + 72).Take(56), b => Assert.Equal(0x1A, b));
            }
        }

        [Fact]
        public void CancelEndsTheTransferWithAnError()
        {
            using (Receiver receiver = new Receiver())
            {
                Task<int> sent = receiver.Transmit(new byte[300]);
                // 'C' selects CRC mode instead, so the block is 133 bytes: the 3-byte header, 128
                // data bytes and a two-byte CRC.
                receiver.Write((byte)'C');
                receiver.Read(133);
                receiver.Write(CAN);
                // A CAN in place of the ACK must end the transfer with a negative result.
                Assert.True(sent.Result < 0);
            }
        }

        /// <summary>
        /// The receiving end: the master of a pseudo-terminal whose terminal side XModem sends on.
        /// </summary>
        sealed class Receiver : IDisposable
        {
            [DllImport("libc")] static extern int posix_openpt(int flags);
            [DllImport("libc")] static extern int grantpt(int fd);
            [DllImport("libc")] static extern int unlockpt(int fd);
            [DllImport("libc")] static extern IntPtr ptsname(int fd);
            [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
            [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
            [DllImport("libc")] static extern int close(int fd);

            /// <summary>
            /// File descriptor of the master side; Write and ReadFully use it directly.
            /// </summary>
            readonly int m_iMaster;
            readonly SerialPort m_Port;

            public Receiver()
            {
                m_iMaster = posix_openpt(2 | 0x100);
                // The slave side can be opened only after grantpt and unlockpt.
                grantpt(m_iMaster);
                unlockpt(m_iMaster);
                // ptsname returns a shared static buffer, so the lock stops Receivers built at the
                // same time by parallel tests from reading each other's device name.
                lock (typeof(Receiver))
                {
                    m_Port = new SerialPort(Marshal.PtrToStringAnsi(ptsname(m_iMaster)), 115200);
                }
                m_Port.ReadTimeout = 2000;
                m_Port.Open();
            }

            public Task<int> Transmit(byte[] image)
            {
                // Runs on a pool thread because the sender blocks until the test thread answers
                // through the master.
                return Task.Run(() => new XModem.XModem(m_Port).XmodemTransmit(image, image.Length, false));
            }

            public void Write(byte b)
            {
                // A byte written to the master arrives as input on m_Port.
                write(m_iMaster, new[] { b }, (IntPtr)1);
            }

            /// <summary>
            /// Reads the bytes that the sender should send next, failing after 10 s.
            /// </summary>
            public byte[] Read(int iCount)
            {
                // The native read can block with no limit, so it runs in a task and the wait sets
                // the 10 s bound.
                Task<byte[]> reading = Task.Run(() => ReadFully(iCount));
                Assert.True(reading.Wait(TimeSpan.FromSeconds(10)), "nothing sent");
                return reading.Result;
            }

            byte[] ReadFully(int iCount)
            {
                byte[] data = new byte[iCount];
                // read may return fewer bytes than asked for, so the loop keeps reading until
                // iCount bytes have arrived.
                for (int iDone = 0; iDone < iCount;)
                {
                    byte[] chunk = new byte[iCount - iDone];
                    int iRead = (int)read(m_iMaster, chunk, (IntPtr)chunk.Length);
                    // Zero means end of input and a negative value means an error, so neither can
                    // advance the loop.
                    if (iRead <= 0)
                    {
                        throw new IOException("read failed");
                    }
                    Array.Copy(chunk, 0, data, iDone, iRead);
                    iDone += iRead;
                }
                return data;
            }

            public void Dispose()
            {
                m_Port.Close();
                close(m_iMaster);
            }
        }
    }
}
