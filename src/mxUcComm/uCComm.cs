/*
 * Talks to a microcontroller over a 9600 baud 8N1 serial port using framed messages: a 0xF0
 * header, a length byte, the command and data bytes, and a checksum that is their byte sum.
 * sendCommand builds and writes request frames under a lock. The SerialPort's receive callback
 * feeds each byte through a small state machine that reassembles reply frames. Parsed replies
 * update the public properties and raise CommandReply; clicmdLcdBrightness frames update
 * lcdBrightness and raise LcdBrightnessChanged. Open must succeed before sendCommand sends
 * anything, and Close releases the port and buffers.
 */
using System;
using System.IO.Ports;
using System.Timers;

namespace mxUcComm
{
    public class uCComm
    {
        public const int minLcdBrightness = 0;
        public const int maxLcdBrightness = 255;

        const byte cmdHeader = 0xF0;
        public const byte cmdGetucVer = 0xC7;
        public const byte cmdGetLcdBrightness = 0xC0;
        public const byte cmdSetLcdBrightness = 0xC1;
        public const byte cmdGetucCvVer = 0xCA;

        public const byte cmdSetClearFlashUpdateFwFlag = 0xCD;

        public const byte clicmdLcdBrightness = 0xD0;
        public const byte clicmdLcdState = 0xD1;
        public const byte clicmdFunctionKey = 0xD2;
        public const byte clicmdTouchState = 0xD3;

        const int spTimeoutValue = 1000;
        const int cmdTimeoutValue = 1000;
        const int cmdSendMaxRetry = 10;

        /// <summary>
        /// Request kinds; ucCurrCmd stores their ordinal, not the wire byte. Only the first four
        /// build a frame in sendCommand.
        /// </summary>
        public enum ucCommand
        {
            CMD_GET_UC_VERSION,
            CMD_GET_LCD_BRIGHTNESS,
            CMD_SET_LCD_BRIGHTNESS,
            CMD_GET_UCCV_VERSION,
            CMD_RECV_LCD_BRIGHTNESS,
            CMD_MAX
        };

        /// <summary>
        /// Receive parser states: wait for the header, read the length, collect that many bytes,
        /// then check the checksum byte.
        /// </summary>
        private enum ucSM
        {
            SM_IDLE,
            SM_LEN,
            SM_CMD_DATA,
            SM_CHECKSUM,
        };

        public bool ucReady { get; private set; }
        public byte ucFirmwareVersion { get; private set; }
        public byte uccvFirmwareVersion { get; private set; }
        public byte lcdBrightness { get; private set; }
        /// <summary>
        /// Ordinal of the ucCommand that the last valid reply answered. It is set before
        /// CommandReply is raised, so handlers can read it.
        /// </summary>
        public byte ucCurrCmd { get; private set; }

        public event EventHandler CommandReply;

        public event EventHandler LcdBrightnessChanged;

        /// <summary>
        /// Parser state lives in fields, so a frame split across several DataReceived calls
        /// continues where the last call stopped.
        /// </summary>
        private ucSM spStateMach;
        private byte recvdatalen;
        private byte recvdatacount;
        /// <summary>
        /// 256 bytes covers any frame, since the length byte is at most 255.
        /// </summary>
        private byte[] recvdata;

        private byte senddatalen;
        private byte[] senddata;
        private byte setLcdBrightness;

        private SerialPort spFromuC;
        private bool opened;
        private int cmdSendRetryCount;
        private Object thisLock;

        /// <summary>
        /// Opens the port, then queries both firmware versions and the brightness; the replies
        /// arrive later through the receive callback. If SerialPort.Open throws for a missing or
        /// busy port, the exception reaches the caller.
        /// </summary>
        public void Open(string portname)
        {
            spFromuC = new System.IO.Ports.SerialPort(portname, 9600, Parity.None, 8, StopBits.One);
            spFromuC.Open();

            if (spFromuC.IsOpen)
            {
                thisLock = new Object();
                recvdata = new byte[256];
                senddata = new byte[256];
                spFromuC.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(spFromuC_DataReceived);
                opened = true;

                // Each call sleeps 100 ms, so these three queries add about 300 ms to Open.
                sendCommand(ucCommand.CMD_GET_UC_VERSION, 0);
                sendCommand(ucCommand.CMD_GET_UCCV_VERSION, 0);
                sendCommand(ucCommand.CMD_GET_LCD_BRIGHTNESS, 0);
            }
            else
            {
                spFromuC.Dispose();
                spFromuC = null;
            }
        }

        public void Close()
        {
            if (opened)
            {
                // Later calls to sendCommand and Close are ignored; one already past the check
                // can still throw once the lock is cleared.
                opened = false;
                thisLock = null;
                if (spFromuC.IsOpen)
                {
                    spFromuC.Close();
                }
                spFromuC.Dispose();
                spFromuC = null;
                recvdata = null;
                senddata = null;
                ucReady = false;
            }
        }

        /// <summary>
        /// Builds one frame in senddata and writes it. For CMD_SET_LCD_BRIGHTNESS with value 80
        /// (0x50) the frame is F0 02 C1 50 11: 02 counts the command and data bytes, and 11 is the
        /// low byte of 0xC1 + 0x50 = 0x111.
        /// </summary>
        public void sendCommand(ucCommand uccmd, int value)
        {
            if (!opened)
                return;

            // The lock stops concurrent callers from interleaving frames in the shared buffer, and
            // the 100 ms sleep inside it spaces successive frames at least that far apart.
            lock (thisLock)
            {
                byte i;
                int j;
                senddata[0] = cmdHeader;
                senddatalen = 1;

                switch (uccmd)
                {
                    case ucCommand.CMD_GET_UC_VERSION:
                        senddata[senddatalen++] = 0x01;
                        senddata[senddatalen++] = cmdGetucVer;
                        break;
                    case ucCommand.CMD_GET_UCCV_VERSION:
                        senddata[senddatalen++] = 0x01;
                        senddata[senddatalen++] = cmdGetucCvVer;
                        break;
                    case ucCommand.CMD_GET_LCD_BRIGHTNESS:
                        senddata[senddatalen++] = 0x01;
                        senddata[senddatalen++] = cmdGetLcdBrightness;
                        break;
                    case ucCommand.CMD_SET_LCD_BRIGHTNESS:
                        senddata[senddatalen++] = 0x02;
                        senddata[senddatalen++] = cmdSetLcdBrightness;
                        // Only the low byte of value is sent, so 300 (0x12C) goes out as 44
                        // (0x2C).
                        senddata[senddatalen++] = (byte)value;
                        setLcdBrightness = (byte)value;
                        break;
                    // CMD_RECV_LCD_BRIGHTNESS and CMD_MAX send nothing; returning here releases
                    // the lock.
                    default:
                        return;
                }

                // The checksum sums from index 2, skipping the header and length, and wraps at 256
                // because i is a byte. A query such as CMD_GET_UC_VERSION gives F0 01 C7 C7.
                i = 0x00;
                for (j = 2; j < senddatalen; j++)
                {
                    i += senddata[j];
                }
                senddata[senddatalen++] = i;

                spFromuC.Write(senddata, 0, senddatalen);
                System.Threading.Thread.Sleep(100);
                // Each new send resets the retry count that cmdTimeout_Elapsed uses.
                cmdSendRetryCount = 0;
            }
        }

        /// <summary>
        /// Drops any partly received frame by returning the parser to waiting for a header.
        /// </summary>
        private void spTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            spStateMach = ucSM.SM_IDLE;
        }

        private void cmdTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {

            // The post-increment compares the old count, so with cmdSendMaxRetry at 10 the counts
            // 0 through 10 each resend: eleven writes after sendCommand's own.
            if (cmdSendRetryCount++ > cmdSendMaxRetry)
            {
                return;
            }
            spFromuC.Write(senddata, 0, senddatalen);
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Reads one at a time only the bytes counted as waiting when the callback began; bytes
        /// that arrive meanwhile are left for a later callback.
        /// </summary>
        private void spFromuC_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] buffer = new byte[1];
            int bufferlen = spFromuC.BytesToRead;
            for (int j = 0; j < bufferlen; j++)
            {
                spFromuC.Read(buffer, 0, 1);
                switch (spStateMach)
                {
                    case ucSM.SM_IDLE:
                        // Bytes before a header, such as the tail of a dropped frame, are skipped.
                        if (buffer[0] == cmdHeader)
                        {
                            spStateMach = ucSM.SM_LEN;
                        }
                        break;
                    case ucSM.SM_LEN:
                        // A zero length aborts the frame, since there would be no command byte.
                        if (buffer[0] == 0)
                        {
                            spStateMach = ucSM.SM_IDLE;
                        }
                        else
                        {
                            recvdatalen = buffer[0];
                            recvdatacount = 0;
                            spStateMach = ucSM.SM_CMD_DATA;
                        }
                        break;
                    case ucSM.SM_CMD_DATA:
                        // recvdatacount restarts at 0 for each frame, so the command lands in
                        // recvdata[0] and the first data byte in recvdata[1].
                        recvdata[recvdatacount++] = buffer[0];
                        if (recvdatacount == recvdatalen)
                        {
                            spStateMach = ucSM.SM_CHECKSUM;
                        }
                        break;
                    case ucSM.SM_CHECKSUM:
                        byte i;
                        byte dataChecksum = 0;
                        bool isSupported;

                        // Sums the command and data bytes modulo 256, the same way sendCommand
                        // builds its checksum. A reply F0 02 C7 12 D9 passes because 0xC7 + 0x12 =
                        // 0xD9, and it sets ucFirmwareVersion to 0x12.
                        for (i = 0; i < recvdatalen; i++)
                            dataChecksum += recvdata[i];

                        // A checksum mismatch drops the frame without any event; the state still
                        // returns to idle below.
                        if (dataChecksum == buffer[0])
                        {
                            isSupported = true;
                            switch (recvdata[0])
                            {
                                case cmdGetucVer:
                                    ucFirmwareVersion = recvdata[1];
                                    ucCurrCmd = Convert.ToByte(ucCommand.CMD_GET_UC_VERSION);
                                    break;
                                case cmdGetucCvVer:
                                    uccvFirmwareVersion = recvdata[1];
                                    ucCurrCmd = Convert.ToByte(ucCommand.CMD_GET_UCCV_VERSION);
                                    break;
                                case cmdSetLcdBrightness:
                                    // Brightness is taken from the last set frame sent, not from
                                    // the reply, so it assumes the reply matches the most recent set.
                                    lcdBrightness = setLcdBrightness;
                                    ucCurrCmd = Convert.ToByte(ucCommand.CMD_SET_LCD_BRIGHTNESS);
                                    break;
                                case cmdGetLcdBrightness:
                                    lcdBrightness = recvdata[1];
                                    ucCurrCmd = Convert.ToByte(ucCommand.CMD_GET_LCD_BRIGHTNESS);
                                    break;
                                default:
                                    isSupported = false;
                                    break;
                            }

                            // CommandReply is raised on the serial receive thread, after the
                            // property it concerns has been updated.
                            if (isSupported && (CommandReply != null))
                            {
                                CommandReply(this, EventArgs.Empty);
                            }

                            // This switch is separate from the reply switch, so a
                            // clicmdLcdBrightness frame raises only LcdBrightnessChanged, never
                            // CommandReply.
                            switch (recvdata[0])
                            {
                                case clicmdLcdBrightness:
                                    lcdBrightness = recvdata[1];
                                    if (LcdBrightnessChanged != null)
                                    {
                                        LcdBrightnessChanged(this, EventArgs.Empty);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }

                        spStateMach = ucSM.SM_IDLE;
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
