#if MXOSD
using ServiceUnderTest = mxOsd.ServiceMxOsd;
#else
using ServiceUnderTest = mxOsdServiceNew.Service1;
#endif
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The controller stand-in (stubs/controller.py) on a pseudo-terminal in a folder of its own.
    /// </summary>
    public sealed class Controller : IDisposable
    {
        private readonly Process process;
        public readonly string Port = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "COM3");

        public Controller()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Port));
            ProcessStartInfo start = new ProcessStartInfo("python3", string.Format("controller.py \"{0}\" --version 0x12 --cvversion 0x21 --brightness 80", Port));
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            // Its first line says that the port stands.
            process.StandardOutput.ReadLine();
        }

        public void PressBrightnessKey(int level)
        {
            process.StandardInput.WriteLine(level);
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// The service as Program starts it with "-c x PORT"; it stays up for the whole test process.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        [DllImport("libc")]
        private static extern int open(string path, int flags, int mode);
        [DllImport("libc")]
        private static extern int flock(int fd, int operation);

        public readonly Controller Controller;

        public ServiceFixture()
        {
            // One such process at a time: dotnet test runs both programs' test processes at once,
            // and the lock is held until this process ends (O_RDWR | O_CREAT, LOCK_EX).
            flock(open(Path.Combine(Path.GetTempPath(), "mxOsd-service-tests.lock"), 0x42, 0x1B6), 2);
            Controller = new Controller();
            new ServiceUnderTest().StartService(new[] { "-c", "x", Controller.Port });
        }

        public void Dispose()
        {
            Controller.Dispose();
        }
    }

    /// <summary>
    /// Clients end with disconnect.
    /// </summary>
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly Controller controller;

        public ServiceTests(ServiceFixture fixture)
        {
            controller = fixture.Controller;
        }

        private static void Send(TcpClient client, string command)
        {
            byte[] bytes = Encoding.Default.GetBytes(command);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        private static string Reply(TcpClient client)
        {
            byte[] reply = new byte[256];
            int count = client.GetStream().Read(reply, 0, reply.Length);
            return Encoding.Default.GetString(reply, 0, count);
        }

        private static string Ask(TcpClient client, string command)
        {
            Send(client, command);
            return Reply(client);
        }

        private static TcpClient Connect()
        {
            TcpClient client = new TcpClient("127.0.0.1", 50000);
            client.ReceiveTimeout = 15000;
            return client;
        }

        [Fact]
        public void FirmwareVersionsAreReadFromTheController()
        {
            using (TcpClient client = Connect())
            {
                Assert.Equal("V1.2", Ask(client, "fwversion=?"));
                Assert.Equal("V2.1", Ask(client, "fwcvversion=?"));
                Assert.Equal("", Ask(client, "disconnect"));
            }
        }

        [Fact]
        public void BrightnessSetIsReadBack()
        {
            using (TcpClient client = Connect())
            {
                Assert.Equal("set lcdbrightness = 50", Ask(client, "lcdbrightness=50"));
                Assert.Equal("50", Ask(client, "lcdbrightness=?"));
                Assert.Equal("", Ask(client, "disconnect"));
            }
        }

        [Fact]
        public void OsdNotifyReportsABrightnessKeyPress()
        {
            // A client that closes leaves no thread behind to take the notification.
            Connect().Close();
            Thread.Sleep(300);
            using (TcpClient client = Connect())
            {
                Send(client, "osdnotify");
                Thread.Sleep(200);
                controller.PressBrightnessKey(77);
                Assert.Equal("lcdbr=77", Reply(client));
                Assert.Equal("", Ask(client, "disconnect"));
            }
        }

        [Fact]
        public void BadRequestsAreAnsweredAndDisconnectCloses()
        {
            using (TcpClient client = Connect())
            {
                Assert.Equal("ERROR", Ask(client, "lcdbrightness=256"));
                Assert.Equal("ERROR", Ask(client, "lcdbrightness=bright"));
                Assert.Equal("unsupported", Ask(client, "volume=?"));
                Assert.Equal("", Ask(client, "disconnect"));
            }
        }

        [Fact]
        public void SilentClientGetsTheOsdProcessKilled()
        {
            string osd = Path.Combine(Path.GetDirectoryName(controller.Port), "mxPPCOSD");
            File.Copy("/bin/sleep", osd);
            using (Process osdProcess = Process.Start(osd, "60"))
            using (TcpClient client = Connect())
            {
                Assert.True(osdProcess.WaitForExit(5000));
                Assert.Equal("V1.2", Ask(client, "fwversion=?"));
                Assert.Equal("", Ask(client, "disconnect"));
            }
        }
    }
}
