using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Collections.Generic;

namespace mxOsd {
    /// <summary>
    /// Pairs an accepted client with the thread serving it; the handler clears both fields once the
    /// connection ends.
    /// </summary>
    class TcpConnection
    {
        public TcpClient tcpClient;
        public Thread tcpClientThread;
        public TcpConnection()
        {
        }
    }

    public partial class ServiceMxOsd : ServiceBase
    {
        /// <summary>
        /// The listener binds this port on the loopback address only, so clients must run on the
        /// same machine.
        /// </summary>
        const int defaultPortNumber = 50000;
        const string defaultErrorEventLogSource = "mxOsdServiceLogSource";
        const string defaultErrorEventLog = "mxOsdServiceLog";
        /// <summary>
        /// Serial port used when OnStart gets fewer than three arguments.
        /// </summary>
        const string defaultComPortName = "COM3";
        const long defaultUcInoLen = 4096;
        /// <summary>
        /// These names belong to system-wide named wait handles, so another process opening the
        /// same name gets the same event as this service.
        /// </summary>
        const string defaultUcEventName = "mxucEvent";
        const string defaultUcUpdateEventName = "mxucUpdateEvent";
        const string defaultUcOsdEventName = "mxucOsdAppEvent";
        const string defaultUcSetLedEventName = "mxucSetLedEvent";
        const string defaultUcGetKeyEventName = "mxucGetKeyEvent";

        private mxUcComm.uCComm ucController;
        private Thread tcpThread;
        private Thread ucThread;
        private TcpListener tcpListener;
        /// <summary>
        /// Connections are added by the accept thread and removed by the handler threads, each under
        /// a lock on the list.
        /// </summary>
        private LinkedList<TcpConnection> tcpConnections;
        private bool tcpThreadQuit;

        private EventWaitHandle ucEvent;
        private EventWaitHandle ucOsdEvent;
        private System.Diagnostics.EventLog errorEventLog = new EventLog();

        private volatile bool threadShouldStop;
        private int portNumber = defaultPortNumber;
        private byte[] ucValue;
        /// <summary>
        /// Set on the serial callback thread and cleared by the osdnotify handler after it sends an
        /// lcdbr reply.
        /// </summary>
        private bool lcdBrChanged;
        private byte currBrightnessValue;
        private byte cmosBrightnessValue;
        private ProcessStartInfo startInfo;
        private Process myProcess;
        private void restartOsdForm()
        {
        }

        /// <summary>
        /// Hooks the controller's callbacks before OnStart opens it, so replies to the queries sent
        /// during Open already reach the handlers.
        /// </summary>
        public ServiceMxOsd()
        {
            InitializeComponent();

            // The event source is created on first run; later constructions only point
            // errorEventLog at it.
            if (!EventLog.SourceExists(defaultErrorEventLogSource))
            {
                System.Diagnostics.EventLog.CreateEventSource(defaultErrorEventLogSource, defaultErrorEventLog);
            }
            errorEventLog.Source = defaultErrorEventLogSource;
            errorEventLog.Log = defaultErrorEventLog;

            ucValue = new byte[defaultUcInoLen];
            ucController = new mxUcComm.uCComm();
            tcpConnections = new LinkedList<TcpConnection>();
            ucController.LcdBrightnessChanged += new System.EventHandler(ucController_LcdBrightnessChanged);
            ucController.CommandReply += new System.EventHandler(ucController_CommandReply);
            // ucEvent stays signalled after a reply nobody waited for, such as those to the three
            // queries sent during Open, so a later WaitOne can return at once. The ucCurrCmd check
            // in the handler then decides whether the reply is used.
            ucEvent = new EventWaitHandle(false, EventResetMode.AutoReset, defaultUcEventName);
            // Auto-reset, so each brightness change releases only one "osdnotify" waiter.
            ucOsdEvent = new EventWaitHandle(false, EventResetMode.AutoReset, defaultUcOsdEventName);

            ucThread = new Thread(restartOsdForm);
        }

        /// <summary>
        /// Public wrappers for the protected OnStart and OnStop, used when Main runs the service in
        /// console mode.
        /// </summary>
        public void StartService(string[] args)
        {
            this.OnStart(args);
        }

        public void StopService()
        {
            this.OnStop();
        }

        /// <summary>
        /// Serves one client until it sends disconnect or its connection fails. Each message is
        /// split at '=' and mapped onto a controller command, and the reply goes back as plain text
        /// with no line terminator.
        /// </summary>
        private void TcpClientHandler(Object arg)
        {
            TcpConnection tcpCon = (TcpConnection)arg;
            string receiveMsg;
            // CMD_MAX is a placeholder that no query maps to; it is only sent after the switch
            // below has replaced it.
            mxUcComm.uCComm.ucCommand ucCmd = mxUcComm.uCComm.ucCommand.CMD_MAX;

            try
            {
                while (true)
                {
                    receiveMsg = ReceiveMsg(tcpCon.tcpClient);

                    // An empty string means no data arrived within one second. Any running
                    // mxPPCOSD processes are killed, and the loop reads again. A closed connection
                    // throws instead and ends the handler.
                    if (receiveMsg == string.Empty)
                    {
                        try
                        {
                            Process[] localAll = Process.GetProcessesByName("mxPPCOSD");

                            if (localAll.Length > 0)
                            {
                                for (int i = 0; i < localAll.Length; i++)
                                {
                                    localAll[i].Kill();
                                }
                            }
                        }
                        catch
                        {
                        }

                        continue;
                    }

                    // Names are compared in lower case but values exactly, so a line break after ?
                    // turns a query into a set request, which answers unsupported. For a=b=c only
                    // the first two parts are used.
                    string[] cmdLine = receiveMsg.Split('=');
                    string replyMsg = "unsupported";

                    // A single word other than disconnect or osdnotify gets no reply at all.
                    if (cmdLine.Length == 1)
                    {
                        if (cmdLine[0].ToLower() == "disconnect")
                        {
                            break;
                        }
                        else if (cmdLine[0].ToLower() == "osdnotify")
                        {
                            // Blocks with no timeout until a brightness report arrives; this
                            // client is not read, and the idle-time kill does not run, while it
                            // waits.
                            ucOsdEvent.WaitOne();
                            // If the flag is false when the wait ends, nothing is sent and the
                            // loop reads the next message.
                            if (lcdBrChanged == true)
                            {
                                // Reports the controller's current brightness, which may be newer
                                // than the report that released the wait.
                                replyMsg = string.Format("lcdbr={0}", ucController.lcdBrightness);
                                SendMsg(replyMsg, tcpCon.tcpClient);
                                lcdBrChanged = false;
                            }
                        }
                    }
                    else if (cmdLine.Length >= 2)
                    {
                        bool commandCheck = true;

                        // A value of exactly ? makes a query, answered from controller properties
                        // that the serial callback fills in.
                        if (cmdLine[1] == "?")
                        {
                            switch (cmdLine[0].ToLower())
                            {
                                case "lcdbrightness":
                                    ucCmd = mxUcComm.uCComm.ucCommand.CMD_GET_LCD_BRIGHTNESS;
                                    break;
                                case "fwcvversion":
                                    ucCmd = mxUcComm.uCComm.ucCommand.CMD_GET_UCCV_VERSION;
                                    break;
                                case "fwversion":
                                    ucCmd = mxUcComm.uCComm.ucCommand.CMD_GET_UC_VERSION;
                                    break;
                                default:
                                    SendMsg(replyMsg, tcpCon.tcpClient);
                                    commandCheck = false;
                                    break;
                            }
                            if (commandCheck)
                            {
                                // The second argument is ignored for queries. sendCommand writes
                                // the frame and sleeps 100 ms before this thread starts waiting.
                                ucController.sendCommand(ucCmd, 0);
                                // Waits up to 3 seconds. Since every client shares ucEvent, a
                                // reply to another client's request can wake this one instead.
                                if (ucEvent.WaitOne(3000) != true)
                                {
                                    replyMsg = "timeout";
                                }
                                else
                                {
                                    // ucCurrCmd holds the kind of the last parsed reply; if it
                                    // differs from the request, replyMsg stays unsupported.
                                    if (ucController.ucCurrCmd == Convert.ToByte(ucCmd))
                                    {
                                        switch (ucCmd)
                                        {
                                            case mxUcComm.uCComm.ucCommand.CMD_GET_UC_VERSION:
                                                // The version byte is split into high and low
                                                // nibbles: 0x12 becomes V1.2 and 0x2A becomes V2.10.
                                                replyMsg = string.Format("V{0}.{1}", ucController.ucFirmwareVersion >> 4, ucController.ucFirmwareVersion & 0xF);
                                                break;
                                            case mxUcComm.uCComm.ucCommand.CMD_GET_UCCV_VERSION:
                                                replyMsg = string.Format("V{0}.{1}", ucController.uccvFirmwareVersion >> 4, ucController.uccvFirmwareVersion & 0xF);
                                                break;
                                            case mxUcComm.uCComm.ucCommand.CMD_GET_LCD_BRIGHTNESS:
                                                replyMsg = string.Format("{0}", ucController.lcdBrightness);
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                                SendMsg(replyMsg, tcpCon.tcpClient);
                            }
                        }
                        else
                        {
                            // A name other than lcdbrightness sends nothing and answers "unsupported"
                            // at once.
                            switch (cmdLine[0].ToLower())
                            {
                                case "lcdbrightness":
                                    try
                                    {
                                        // Convert.ToByte accepts only 0 to 255. 300 throws an
                                        // overflow and an empty or non-numeric value throws a
                                        // format error; both are answered ERROR without touching
                                        // the device.
                                        byte br = Convert.ToByte(cmdLine[1]);
                                        ucController.sendCommand(mxUcComm.uCComm.ucCommand.CMD_SET_LCD_BRIGHTNESS, br);
                                        // The confirmation text is prepared before the device
                                        // answers and is replaced by timeout if no reply arrives.
                                        replyMsg = string.Format("set lcdbrightness = {0}", br.ToString());
                                    }
                                    catch
                                    {
                                        replyMsg = "ERROR";
                                        commandCheck = false;
                                    }
                                    break;
                                default:
                                    commandCheck = false;
                                    break;
                            }

                            // Only a set that was actually sent waits, here up to 10 seconds. Any
                            // reply kind releases it, because ucCurrCmd is not checked on this
                            // path.
                            if (commandCheck && (ucEvent.WaitOne(10000) != true))
                            {
                                replyMsg = "timeout";
                            }
                            SendMsg(replyMsg, tcpCon.tcpClient);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including the end-of-stream from ReceiveMsg when the peer closes,
                // runs the same mxPPCOSD kill as the idle path; disconnect skips this kill.
                try
                {
                    Process[] localAll = Process.GetProcessesByName("mxPPCOSD");

                    if (localAll.Length > 0)
                    {
                        for (int i = 0; i < localAll.Length; i++)
                        {
                            localAll[i].Kill();
                        }
                    }
                }
                catch
                {
                }
            }
            // The entry leaves the list under the same lock the accept thread uses to add it.
            lock (tcpConnections) tcpConnections.Remove(tcpCon);
            tcpCon.tcpClient.Close();
            tcpCon.tcpClient = null;
            tcpCon.tcpClientThread = null;
        }

        /// <summary>
        /// Accepts clients until tcpThreadQuit is set. AcceptTcpClient blocks, so the flag is only
        /// checked after the next connection arrives or OnStop stops the listener.
        /// </summary>
        private void TcpServerService()
        {
            while (tcpThreadQuit != true)
            {
                TcpConnection tcpCon = new TcpConnection();

                try
                {
                    // Blocks until a client connects. Stopping the listener makes this throw, and
                    // the empty catch absorbs it before the quit flag is checked again.
                    tcpCon.tcpClient = tcpListener.AcceptTcpClient();
                    if (tcpCon.tcpClient.Connected)
                    {
                        Thread t = new Thread(TcpClientHandler);
                        tcpCon.tcpClientThread = t;
                        // The entry is added before its thread starts, so the handler's later
                        // Remove finds it.
                        lock (tcpConnections) tcpConnections.AddLast(tcpCon);
                        // Background threads do not keep the process alive after its foreground
                        // threads end.
                        t.IsBackground = true;
                        t.Start(tcpCon);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Writes the text as-is in the system default encoding, with no terminator or length
        /// prefix. Any write error is dropped, so a dead client shows up on the next read instead.
        /// </summary>
        public void SendMsg(string msg, TcpClient tmpTcpClient)
        {
            try
            {
                NetworkStream streamToClient = tmpTcpClient.GetStream();
                if (streamToClient.CanWrite == true)
                {
                    byte[] sendBytes = Encoding.Default.GetBytes(msg);
                    streamToClient.Write(sendBytes, 0, sendBytes.Length);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns an empty string when nothing arrives within 1000 ms. Each read runs on a helper
        /// thread started only once data or the peer's close is waiting, so no read is left behind.
        /// A closed connection throws EndOfStreamException.
        /// </summary>
        public string ReceiveMsg(TcpClient tmpTcpClient)
        {
            string receiveMsg = String.Empty;
            // The buffer is sized to the socket's receive buffer, and one read takes at most that
            // many bytes.
            byte[] receiveBytes = new byte[tmpTcpClient.ReceiveBufferSize];
            int numberOfBytesRead = 0;

            NetworkStream ns = tmpTcpClient.GetStream();

            if (ns.CanRead == true)
            {
                do
                {
                    // Poll waits up to 1,000,000 microseconds, one second. It returns true both
                    // for pending data and for a closed peer, and the read then reports the closed
                    // peer as 0 bytes.
                    if (!tmpTcpClient.Client.Poll(1000000, SelectMode.SelectRead))
                    {
                        return String.Empty;
                    }
                    // The lambda writes numberOfBytesRead and receiveMsg through the closure, so
                    // their values are visible here once Join returns true.
                    Thread T1 = new Thread((obj) =>
                    {
                        try
                        {
                            numberOfBytesRead = ns.Read(receiveBytes, 0, tmpTcpClient.ReceiveBufferSize);
                            // While DataAvailable keeps the loop going, each chunk is appended.
                            receiveMsg += Encoding.Default.GetString(receiveBytes, 0, numberOfBytesRead);
                        }
                        catch { }
                    });
                    T1.Start();
                    // If the read has not finished within one second, whatever was gathered is
                    // dropped and an empty string is returned.
                    if (!T1.Join(TimeSpan.FromMilliseconds(1000)))
                    {
                        return String.Empty;
                    }
                    // A read that throws leaves the count unchanged; on the first pass that is 0,
                    // so a failed read is also reported as a close.
                    if (numberOfBytesRead == 0)
                    {
                        throw new System.IO.EndOfStreamException();
                    }
                } while (ns.DataAvailable);
            }

            return receiveMsg;
        }

        /// <summary>
        /// Runs on the serial port's receive thread. The cast turns the stored ordinal back into a
        /// ucCommand, and only the four request kinds signal a waiting handler.
        /// </summary>
        void ucController_CommandReply(object sender, EventArgs e)
        {
            switch ((mxUcComm.uCComm.ucCommand)ucController.ucCurrCmd)
            {
                case mxUcComm.uCComm.ucCommand.CMD_GET_UC_VERSION:
                case mxUcComm.uCComm.ucCommand.CMD_GET_LCD_BRIGHTNESS:
                case mxUcComm.uCComm.ucCommand.CMD_SET_LCD_BRIGHTNESS:
                case mxUcComm.uCComm.ucCommand.CMD_GET_UCCV_VERSION:
                    ucEvent.Set();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Called when the controller parses a clicmdLcdBrightness frame. If no osdnotify handler
        /// is waiting, the event stays set and releases the next waiter at once.
        /// </summary>
        void ucController_LcdBrightnessChanged(object sender, EventArgs e)
        {
            currBrightnessValue = ucController.lcdBrightness;
            lcdBrChanged = true;
            ucOsdEvent.Set();
        }

        /// <summary>
        /// Startup failures are logged, not thrown, so the service still reports as started even
        /// without a serial port or listener.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Waits at most 60,000 ms for the process and kills it after that; any exception in
            // this step is swallowed.
            int timeout = 60000;
            using (Process process = new Process())
            {
                try
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    if (!process.WaitForExit(timeout))
                    {
                        process.Kill();
                    }
                    process.Close();
                }
                catch
                {
                }
            }

            try
            {
                // A third argument names the serial port, for example COM5 in -c x COM5; otherwise
                // COM3 is used. If Open throws, the listener setup below is skipped.
                if (args.Length >= 3)
                {
                    ucController.Open(args[2]);
                }
                else
                {
                    ucController.Open(defaultComPortName);
                }
                threadShouldStop = false;
                IPAddress localAddr = System.Net.IPAddress.Parse("127.0.0.1");
                IPEndPoint ipEnd = new IPEndPoint(localAddr, portNumber);
                tcpListener = new TcpListener(ipEnd);
                tcpListener.Start();
                // The quit flag is cleared before the accept thread starts, so a stop followed by
                // a start accepts clients again.
                tcpThreadQuit = false;
                tcpThread = new Thread(TcpServerService);
                tcpThread.IsBackground = true;
                tcpThread.Start();
            }
            catch (Exception e)
            {
                errorEventLog.WriteEntry(e.ToString());
            }
        }

        private static void exeps_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
        }

        private static void exeps_OutputDataReceived(object sendingProcess, DataReceivedEventArgs outLine)
        {
        }

        /// <summary>
        /// Stops the listener and closes the controller; connected clients keep their threads.
        /// </summary>
        protected override void OnStop()
        {
            lcdBrChanged = false;
            if (myProcess != null)
            {
                myProcess.Kill();
            }
            tcpThreadQuit = true;
            try
            {
                if (tcpListener != null)
                    tcpListener.Stop();
                // After the controller closes, sendCommand calls from still-connected handlers
                // send nothing, so their requests wait out the timeout unless ucEvent was already
                // signalled.
                ucController.Close();
            }
            catch (Exception e)
            {
                errorEventLog.WriteEntry(e.ToString());
            }
            cmosBrightnessValue = currBrightnessValue;
        }
    }
}
