/*
 * Drives uCComm through a pseudo-terminal. Each test gets a fresh pair, with uCComm opened on the
 * slave end and the test reading and writing raw bytes on the master end as the controller would.
 * The constructor takes up the frames uCComm writes on opening, so each test sees only its own
 * traffic. Tests then either check the bytes a command writes or send frames and wait on uCComm's
 * events.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using mxUcComm;
using Xunit;

namespace Tests
{
    /// <summary>
    /// uCComm on one end of a raw pseudo-terminal; the test plays the controller on the other.
    /// </summary>
    public sealed class uCCommTests : IDisposable
    {
        [DllImport("libc")]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")]
        private static extern IntPtr ttyname(int fd);
        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern int close(int fd);

        private readonly int controller, port;
        private readonly uCComm uc = new uCComm();

        public uCCommTests()
        {
            // openpty returns 0 on success. No name buffer is passed, because ttyname gives the
            // slave's path afterwards.
            Assert.Equal(0, openpty(out controller, out port, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            byte[] termios = new byte[128];
            tcgetattr(port, termios);
            // Raw mode stops the terminal from echoing, translating or line-buffering bytes, so
            // frames pass through unchanged both ways.
            cfmakeraw(termios);
            tcsetattr(port, 0, termios);
            uc.Open(Marshal.PtrToStringAnsi(ttyname(port)));
            // Open writes these three 4-byte frames. Reading them here leaves the master end empty
            // for the test.
            Assert.Equal(new byte[] { 0xF0, 0x01, 0xC7, 0xC7, 0xF0, 0x01, 0xCA, 0xCA, 0xF0, 0x01, 0xC0, 0xC0 }, Receive(12));
        }

        public void Dispose()
        {
            // uCComm is closed first, while the slave end it opened still exists.
            uc.Close();
            close(controller);
            close(port);
        }

        private byte[] Receive(int count)
        {
            byte[] data = new byte[count];
            // The reads block, so they run on a task, and the 5-second wait turns a missing byte
            // into a failed assertion rather than a hung test.
            Task<bool> reading = Task.Run(() =>
            {
                byte[] one = new byte[1];
                for (int n = 0; n < count; n++)
                {
                    read(controller, one, (IntPtr)1);
                    data[n] = one[0];
                }
                return true;
            });
            Assert.True(reading.Wait(5000));
            return data;
        }

        private void Send(params byte[] frame)
        {
            write(controller, frame, (IntPtr)frame.Length);
        }

        [Fact]
        public void SetBrightnessWritesItsFrame()
        {
            uc.sendCommand(uCComm.ucCommand.CMD_SET_LCD_BRIGHTNESS, 50);
            // 0x32 is 50. In every frame in this file, the last byte is the low byte of the sum of
            // the bytes after the length: here 0xC1 + 0x32 = 0xF3.
            Assert.Equal(new byte[] { 0xF0, 0x02, 0xC1, 0x32, 0xF3 }, Receive(5));
        }

        [Fact]
        public void AfterCloseCloseAndSendCommandAreIgnored()
        {
            uc.Close();
            uc.Close();
            uc.sendCommand(uCComm.ucCommand.CMD_GET_UC_VERSION, 0);
        }

        [Fact]
        public void ReplyWithABadChecksumIsDropped()
        {
            using (ManualResetEvent replied = new ManualResetEvent(false))
            {
                uc.CommandReply += (sender, e) => replied.Set();
                // 0xC7 + 0x12 is 0xD9, not 0x00, so this frame must leave ucFirmwareVersion at 0.
                // The valid frame after it (0xCA + 0x21 = 0xEB) is the one that raises
                // CommandReply.
                Send(0xF0, 0x02, 0xC7, 0x12, 0x00);
                Send(0xF0, 0x02, 0xCA, 0x21, 0xEB);
                Assert.True(replied.WaitOne(2000));
                Assert.Equal((byte)uCComm.ucCommand.CMD_GET_UCCV_VERSION, uc.ucCurrCmd);
                Assert.Equal(0x21, uc.uccvFirmwareVersion);
                Assert.Equal(0, uc.ucFirmwareVersion);
            }
        }

        [Fact]
        public void BrightnessFrameFromTheControllerRaisesLcdBrightnessChanged()
        {
            using (ManualResetEvent changed = new ManualResetEvent(false))
            {
                uc.LcdBrightnessChanged += (sender, e) => changed.Set();
                // 0xD0 + 0x40 = 0x110, whose low byte 0x10 is the checksum.
                Send(0xF0, 0x02, 0xD0, 0x40, 0x10);
                Assert.True(changed.WaitOne(2000));
                Assert.Equal(0x40, uc.lcdBrightness);
            }
        }
    }
}
