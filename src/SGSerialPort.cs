/*
 * Wraps SerialPort with fixed 8-N-1 framing and fixed timeouts. It converts the framework's IO,
 * access, invalid-operation and timeout exceptions into UpdaterException subclasses with readable
 * messages. On top of those wrappers it offers two acknowledged-send schemes. One resends a whole
 * command until a reply string arrives. The other sends text one byte at a time, expecting each
 * byte to be echoed back, and resends the upgrade command and restarts on a missed echo. Both rely
 * on ReadTo turning a read timeout into SerialTimeoutForAcknowledgement, the only exception they
 * retry on.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace SG_Flash_Updater
{
    class SGSerialPort : SerialPort
    {
        private const Parity parity = Parity.None;
        private const StopBits stopBits = StopBits.One;
        /// <summary>
        /// Timeouts are in milliseconds, as SerialPort expects: a write may block up to 5 s, and
        /// each ReadTo waits up to 1.5 s.
        /// </summary>
        private const UInt16 writeTimeout = 5000;
        private const UInt16 readTimeout = 1500;
        private const byte dataBits = 8;
        public const UInt16 MaxRetryAttempts = 4;
        private const UInt16 MaxRebootRetryAttemps = 20;

        public SGSerialPort(string portName) : base(portName)
        {
            Parity = parity;
            StopBits = stopBits;
            DataBits = dataBits;
            WriteTimeout = writeTimeout;
            ReadTimeout = readTimeout;
        }

        public void sendAndWaitForAck(string command, string expectedAcknowledge)
        {
            // Timeouts at retryCount 0 to 3 increment it; the fifth timeout finds 4 and throws, so
            // the command is written at most five times.
            bool ackReceived = false;
            UInt16 retryCount = 0;

            while (!ackReceived)
            {
                Write(command);

                try
                {
                    ReadTo(expectedAcknowledge);
                    ackReceived = true;
                }
                catch (SerialTimeoutForAcknowledgement)
                {
                    if (MaxRetryAttempts == retryCount)
                        throw new SerialPortMaxRetriesException();

                    ++retryCount;
                }
            }
        }

        public void sendMessageCharacterByCharacter(string text)
        {
            ASCIIEncoding asciiEncoding = new ASCIIEncoding();
            byte[] encodedText = asciiEncoding.GetBytes(text);
            UInt16 retryCount = 0;
            int sentBytes = 0;

            // Counts sent bytes against text.Length; for ASCII text each character encodes to one
            // byte.
            while (sentBytes != text.Length)
            {
                if (sendByteWithAck(encodedText, sentBytes))
                {
                    ++sentBytes;
                }
                else
                {
                    ++retryCount;

                    // The 20th missed echo throws; each earlier one restarts the whole text from
                    // its first byte after resending the upgrade command.
                    if (retryCount == MaxRebootRetryAttemps)
                        throw new SerialPortMaxRetriesException();

                    sentBytes = 0;

                    Write("\rSYST01:UPGRADE\r");
                }
            }
        }

        private bool sendByteWithAck(byte[] sendMe, int index)
        {
            try
            {
                Write(sendMe, index, 1);
                // Waits until the port echoes the same character back; a write timeout is not
                // caught here and propagates as SerialWriteTimeoutException.
                ReadTo(String.Format("{0}", (Char)sendMe[index]));
                return true;
            }
            catch (SerialTimeoutForAcknowledgement)
            {
                return false;
            }
        }

        #region error handling
        /// <summary>
        /// Declared with new, so these wrappers apply only to calls made through an SGSerialPort
        /// reference; a call through a SerialPort reference reaches the base method and its
        /// original exceptions.
        /// </summary>
        public new void Open()
        {
            try
            {
                base.Open();
            }
            catch (IOException)
            {
                throw new SerialPortOpenException();
            }
            catch (UnauthorizedAccessException)
            {
                throw new SerialPortUnauthorizedAccessException();
            }
            catch (InvalidOperationException)
            {
                throw new SerialPortInvalidOperationException();
            }
        }

        public new void Close()
        {
            try
            {
                base.Close();
            }
            catch (IOException)
            {
                throw new SerialPortFailedToClose();
            }
        }

        public new void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                base.Write(buffer, offset, count);
            }
            catch (InvalidOperationException)
            {
                throw new SerialWriteToClosedPort();
            }
            catch (TimeoutException)
            {
                throw new SerialWriteTimeoutException();
            }
        }

        public new void Write(string text)
        {
            try {
                base.Write(text);
            }
            catch (InvalidOperationException)
            {
                throw new SerialWriteToClosedPort();
            }
            catch (TimeoutException)
            {
                throw new SerialWriteTimeoutException();
            }
        }

        public new string ReadTo(string value)
        {
            try
            {
                return base.ReadTo(value);
            }
            catch (InvalidOperationException)
            {
                throw new SerialReadingFromClosedPort();
            }
            catch (TimeoutException)
            {
                throw new SerialTimeoutForAcknowledgement();
            }
        }
        #endregion
    }
}
