/*
 * An XMODEM sender over an open serial port, used by GatewayComms to hand a firmware image to the
 * gateway once it has switched to download mode. The receiver chooses CRC-16 by sending 'C' or the
 * 8-bit checksum by sending NAK; blocks are 128 bytes (SOH) or 1024 bytes (STX), the last padded
 * with 0x1A. A block is resent on NAK or timeout, the transfer stops on CAN, and EOT ends it.
 */
using System;
using System.IO.Ports;

namespace XModem
{
    public class XModem
    {
        const byte SOH = 0x01;
        const byte STX = 0x02;
        const byte EOT = 0x04;
        const byte ACK = 0x06;
        const byte NAK = 0x15;
        const byte CAN = 0x18;
        const byte PAD = 0x1A;
        const byte CRC_REQUEST = (byte)'C';

        // Results: no 'C' or NAK from the receiver, the receiver cancelled, too many refusals.
        const int ERROR_NO_START = -1;
        const int ERROR_CANCELLED = -2;
        const int ERROR_RETRIES = -3;

        const int START_TIMEOUT_MS = 60 * 1000;
        const int RESPONSE_TIMEOUT_MS = 10 * 1000;
        const int MAX_RETRIES = 10;

        SerialPort m_SerialPort;

        public XModem(SerialPort serialPort)
        {
            m_SerialPort = serialPort;
        }

        /// <summary>
        /// Sends the first srcsz bytes of src.
        /// </summary>
        /// <param name="use1K">Send 1024-byte blocks instead of 128-byte blocks.</param>
        /// <returns>The number of bytes sent, or a negative ERROR_ value.</returns>
        public int XmodemTransmit(byte[] src, int srcsz, bool use1K)
        {
            int iReadTimeout = m_SerialPort.ReadTimeout;
            try
            {
                bool bCRC;
                int iStart = WaitForStart(out bCRC);
                if (iStart != 0)
                {
                    return iStart;
                }
                // Anything that arrived before the transfer, such as repeated requests, is stale.
                m_SerialPort.DiscardInBuffer();

                int iBlockSize = use1K ? 1024 : 128;
                byte bBlockNumber = 1;
                for (int iOffset = 0; iOffset < srcsz; iOffset += iBlockSize)
                {
                    byte[] block = BuildBlock(src, iOffset, Math.Min(iBlockSize, srcsz - iOffset), iBlockSize, bBlockNumber, bCRC);
                    int iResult = SendUntilAcknowledged(block);
                    if (iResult != 0)
                    {
                        return iResult;
                    }
                    bBlockNumber++;
                }

                int iEnd = SendUntilAcknowledged(new byte[] { EOT });
                return iEnd != 0 ? iEnd : srcsz;
            }
            finally
            {
                m_SerialPort.ReadTimeout = iReadTimeout;
            }
        }

        int WaitForStart(out bool bCRC)
        {
            bCRC = false;
            DateTime dEnd = DateTime.Now.AddMilliseconds(START_TIMEOUT_MS);
            while (DateTime.Now < dEnd)
            {
                int iByte = ReadByte(1000);
                if (iByte == CRC_REQUEST || iByte == NAK)
                {
                    bCRC = iByte == CRC_REQUEST;
                    return 0;
                }
                if (iByte == CAN)
                {
                    return ERROR_CANCELLED;
                }
            }
            return ERROR_NO_START;
        }

        byte[] BuildBlock(byte[] src, int iOffset, int iLength, int iBlockSize, byte bBlockNumber, bool bCRC)
        {
            byte[] block = new byte[3 + iBlockSize + (bCRC ? 2 : 1)];
            block[0] = iBlockSize == 1024 ? STX : SOH;
            block[1] = bBlockNumber;
            block[2] = (byte)~bBlockNumber;
            Array.Copy(src, iOffset, block, 3, iLength);
            for (int i = 3 + iLength; i < 3 + iBlockSize; i++)
            {
                block[i] = PAD;
            }

            if (bCRC)
            {
                ushort crc = Crc16(block, 3, iBlockSize);
                block[3 + iBlockSize] = (byte)(crc >> 8);
                block[4 + iBlockSize] = (byte)crc;
            }
            else
            {
                byte sum = 0;
                for (int i = 3; i < 3 + iBlockSize; i++)
                {
                    sum += block[i];
                }
                block[3 + iBlockSize] = sum;
            }
            return block;
        }

        /// <summary>
        /// Writes data until the receiver ACKs it: a NAK or a timeout sends it again.
        /// </summary>
        /// <returns>0 once ACKed, else a negative ERROR_ value.</returns>
        int SendUntilAcknowledged(byte[] data)
        {
            for (int iTry = 0; iTry < MAX_RETRIES; iTry++)
            {
                m_SerialPort.Write(data, 0, data.Length);
                int iByte = ReadResponse();
                if (iByte == ACK)
                {
                    return 0;
                }
                if (iByte == CAN)
                {
                    return ERROR_CANCELLED;
                }
            }
            m_SerialPort.Write(new byte[] { CAN, CAN }, 0, 2);
            return ERROR_RETRIES;
        }

        /// <returns>ACK, NAK or CAN, skipping any other byte, or -1 on timeout.</returns>
        int ReadResponse()
        {
            DateTime dEnd = DateTime.Now.AddMilliseconds(RESPONSE_TIMEOUT_MS);
            while (DateTime.Now < dEnd)
            {
                int iByte = ReadByte(RESPONSE_TIMEOUT_MS);
                if (iByte == ACK || iByte == NAK || iByte == CAN || iByte == -1)
                {
                    return iByte;
                }
            }
            return -1;
        }

        /// <returns>The byte read, or -1 on timeout.</returns>
        int ReadByte(int iTimeoutMs)
        {
            m_SerialPort.ReadTimeout = iTimeoutMs;
            try
            {
                return m_SerialPort.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
        }

        static ushort Crc16(byte[] data, int iOffset, int iLength)
        {
            ushort crc = 0;
            for (int i = iOffset; i < iOffset + iLength; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int iBit = 0; iBit < 8; iBit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
