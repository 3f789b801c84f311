/*
 * Runs as a Windows service or console host that opens a serial link to a controller through
 * uCComm and serves loopback TCP clients on port 50000. OnStart opens the controller and starts an
 * accept thread, which gives each client its own background thread running TcpClientHandler. The
 * handler forwards text queries and settings to the controller, blocks on ucEvent until the
 * CommandReply callback sets it, then answers in text. A brightness change reported by the
 * controller sets ucOsdEvent and releases a client waiting in osdnotify. OnStop stops the listener
 * and closes the controller.
 */
#define DEBUG

using System;
using System.Threading;
using System.ServiceProcess;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;
using mxUcComm;
using System.Collections.Generic;
using System.Linq;

namespace mxOsdServiceNew
{
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Port that OnStart binds on loopback through portNumber, which nothing in this class
        /// changes.
        /// </summary>
        private const int defaultPortNumber = 50000;
        private const string defaultErrorEventLogSource = @"mxOsdServiceLogSource";
        private const string defaultErrorEventLog = @"mxOsdServiceLog";
        /// <summary>
        /// Serial port opened when OnStart receives fewer than three arguments.
        /// </summary>
        private const string defaultComPortName = @"COM3";
        private const long defaultUcInoLen = (4 * 1024);
        /// <summary>
        /// Names of system-wide Windows events; ucEvent and ucOsdEvent use the first and third, so
        /// an event of the same name made by another process is shared.
        /// </summary>
        private const string defaultUcEventName = "mxucEvent";
        private const string defaultUcUpdateEventName = "mxucUpdateEvent";
        private const string defaultUcOsdEventName = "mxucOsdAppEvent";
        private const string defaultUcSetLedEventName = "mxucSetLedEvent";
        private const string defaultUcGetKeyEventName = "mxucGetKeyEvent";


        
        private EventLog errorEventLog = new EventLog();
        private int portNumber = defaultPortNumber;
        
        public uCComm ucController;
        

        private Thread tcpThread;
        private Thread ucThread;

        private TcpListener tcpListener;
         
        /// <summary>
        /// Live client connections; the accept thread and each client thread change it, always
        /// while holding the lock on the list itself.
        /// </summary>
        private LinkedList<TcpConnection> tcpConnections;

        private Process myProcess = null;
            
        /// <summary>
        /// Set by OnStop and read by the accept loop between accepts.
        /// </summary>
        private bool tcpThreadQuit = false;
        /// <summary>
        /// Auto-reset, so each Set releases one waiting thread: with several clients awaiting
        /// replies, one wakes per controller reply.
        /// </summary>
        public EventWaitHandle ucEvent;
        public EventWaitHandle ucOsdEvent;
        private volatile bool threadShouldStop;
        private byte[] ucValue;
        
        /// <summary>
        /// Set by the brightness-change handler and cleared after a client reports it or in OnStop;
        /// it is shared across threads without a lock.
        /// </summary>
        public bool lcdBrChanged = false;
        private ProcessStartInfo startInfo;

        /// <summary>
        /// Last brightness reported by the controller; OnStop copies it into cmosBrightnessValue.
        /// </summary>
        byte  currBrightnessValue;
        byte cmosBrightnessValue;

        private System.ComponentModel.IContainer components = null;

        public Service1()
        {
            InitializeComponent();
            // The source check and creation run on every construction, in console mode as well.
            if (!EventLog.SourceExists(defaultErrorEventLogSource)) EventLog.CreateEventSource(defaultErrorEventLogSource, defaultErrorEventLog);
            errorEventLog.Source = defaultErrorEventLogSource;
            errorEventLog.Log = defaultErrorEventLog;
            ucValue = new byte[defaultUcInoLen];
            ucController = new uCComm();
            tcpConnections = new LinkedList<TcpConnection>();
            ucController.LcdBrightnessChanged += new EventHandler(ucController_LcdBrightnessChanged);
            ucController.CommandReply += new EventHandler(ucController_CommandReply);
            // Both events start unsignalled, so a waiter blocks until the matching callback sets
            // them.
            ucEvent = new EventWaitHandle(false, EventResetMode.AutoReset, defaultUcEventName);
            ucOsdEvent = new EventWaitHandle(false, EventResetMode.AutoReset, defaultUcOsdEventName);
            ucThread = new Thread(restartOsdForm);
        }

        private void restartOsdForm()
        {
            

        }

        public void StartService(string[] args)
        {
            this.OnStart(args);
        }

        public void StopService()
        {
            this.OnStop();
        }        
        
        /// <summary>
        /// Serves one client until it sends disconnect or something in the loop throws, which also
        /// happens when the peer closes. It then removes the connection from tcpConnections and
        /// closes the client. Commands take the form name, name=? or name=value, and replies are
        /// plain text with no terminator.
        /// </summary>
        private void TcpClientHandler(object arg)
        {
            TcpConnection tmpTcpConnection = (TcpConnection)arg;
            // Kept across loop passes; CMD_MAX is only a start value, and every query path assigns
            // cmd before it is sent.
            uCComm.ucCommand cmd = uCComm.ucCommand.CMD_MAX;

            while (true)
            {
                try
                {
                    String strReceivedMsg = ReceiveMsg(tmpTcpConnection.tcpClient);
                    // An empty result means nothing arrived within one second: the display app is
                    // killed and the loop reads again. A closed connection throws and ends the loop.
                    if (strReceivedMsg == string.Empty)
                    {
                        try
                        {
                            Process[] myprocs = Process.GetProcessesByName("mxPPCOSD");
                            if (myprocs.Length > 0)
                            {

                                for (int i = 0; i < myprocs.Length; i++)
                                {
                                    myprocs[i].Kill();
                                }
                            }
                        }
                        catch { }
                        continue;
                    }

                    // Split on '=': "lcdbrightness=?" gives two parts and "osdnotify" one. "a=b=c"
                    // gives three parts, and only the first two are used.
                    string[] msg = strReceivedMsg.Split('=');
                    string retMsg = "unsupported";
                    if (msg.Length == 1)
                    {
                        if (msg[0].ToLower() == "disconnect") break;
                        if (msg[0].ToLower() == "osdnotify")
                        {
                            // Blocks with no timeout until a brightness change sets ucOsdEvent; if
                            // lcdBrChanged is false when released, no reply is sent.
                            ucOsdEvent.WaitOne();
                            if (lcdBrChanged)
                            {
                                retMsg = string.Format("lcdbr={0}", ucController.lcdBrightness);
                                SendMsg(retMsg, tmpTcpConnection.tcpClient);
                                lcdBrChanged = false;
                            }
                        }
                    }
                    else if (msg.Length >= 2)
                    {
                        bool bSendCommand = true;
                        // Query path: the name is mapped to a controller command, which is sent
                        // with argument 0; the thread then waits up to 3 s for CommandReply to set
                        // ucEvent.
                        if (msg[1] == "?")
                        {
                            switch (msg[0].ToLower())
                            {
                                case "lcdbrightness":
                                    cmd = uCComm.ucCommand.CMD_GET_LCD_BRIGHTNESS;
                                    break;
                                case "fwcvversion":
                                    cmd = uCComm.ucCommand.CMD_GET_UCCV_VERSION;
                                    break;
                                case "fwversion":
                                    cmd = uCComm.ucCommand.CMD_GET_UC_VERSION;
                                    break;
                                default:
                                    SendMsg(retMsg, tmpTcpConnection.tcpClient);
                                    bSendCommand = false;
                                    break;
                            }
                            if (bSendCommand)
                            {
                                ucController.sendCommand(cmd, 0);
                                if (!ucEvent.WaitOne(3000)) retMsg = "timeout";
                                else
                                {
                                    // The reply counts only if the controller's current command
                                    // matches the one sent; otherwise retMsg stays "unsupported".
                                    if ((ucController.ucCurrCmd) == Convert.ToByte(cmd))
                                    {
                                        switch (cmd)
                                        {
                                            case uCComm.ucCommand.CMD_GET_UC_VERSION:
                                                // The version byte splits into nibbles, so 0x23
                                                // gives "V2.3".
                                                retMsg = string.Format("V{0}.{1}", ucController.ucFirmwareVersion >> 4, ucController.ucFirmwareVersion & 0xf);
                                                break;
                                            case uCComm.ucCommand.CMD_GET_UCCV_VERSION:
                                                retMsg = string.Format("V{0}.{1}", ucController.uccvFirmwareVersion >> 4, ucController.uccvFirmwareVersion & 0xf);
                                                break;
                                            case uCComm.ucCommand.CMD_GET_LCD_BRIGHTNESS:
                                                retMsg = string.Format("{0}", ucController.lcdBrightness);
                                                break;
                                        }
                                    }
                                }
                                SendMsg(retMsg, tmpTcpConnection.tcpClient);
                            }

                        }
                        else
                        {
                            switch (msg[0].ToLower())
                            {
                                case "lcdbrightness":
                                    try
                                    {
                                        // Convert.ToByte rejects non-numbers and values outside
                                        // 0..255 (e.g. "300"), landing in the catch, which answers
                                        // ERROR without waiting.
                                        int nBr = Convert.ToByte(msg[1]);
                                        ucController.sendCommand(uCComm.ucCommand.CMD_SET_LCD_BRIGHTNESS, nBr);
                                        retMsg = string.Format("set lcdbrightness = {0}", nBr.ToString());                                        
                                    }
                                    catch
                                    {
                                        retMsg = "ERROR";
                                        bSendCommand = false;
                                    }
                                    break;
                                default:
                                    bSendCommand = false;
                                    break;
                            }
                            if (bSendCommand)
                            {
                                // Setters wait up to 10 s; an unknown setter name answers
                                // "unsupported" without waiting.
                                if (!ucEvent.WaitOne(10000)) retMsg = "timeout";
                            }
                            SendMsg(retMsg, tmpTcpConnection.tcpClient);
                        }                        
                    }
                }
                catch
                {
                    // Any failure ends the session, and running mxPPCOSD processes are killed
                    // before the loop is left.
                    try {
                    Process[] myprocs = Process.GetProcessesByName("mxPPCOSD");
         
                        if (myprocs.Length > 0)
                        {

                            for (int i = 0; i < myprocs.Length; i++)
                            {
                                myprocs[i].Kill();
                            }
                        }
                    }
                    catch  { }
                    
                   break;
                }
            }
            // Cleanup after disconnect or failure; the lock matches the one taken in
            // TcpServerService.
            lock (tcpConnections) tcpConnections.Remove(tmpTcpConnection);
            tmpTcpConnection.tcpClient.Close();
            tmpTcpConnection.tcpClient = null;
            tmpTcpConnection.tcpClientThread = null;
        }

        /// <summary>
        /// Accept loop; AcceptTcpClient blocks, so tcpThreadQuit is only checked after a client
        /// arrives or OnStop stops the listener.
        /// </summary>
        private void TcpServerService()
        {
            while (!tcpThreadQuit)
            {

                TcpConnection newConnection = new TcpConnection();
                {
                    try
                    {
                        // AcceptTcpClient throws once OnStop stops the listener; the empty catch
                        // swallows it so the loop can see tcpThreadQuit.
                        newConnection.tcpClient = tcpListener.AcceptTcpClient();
                        // Only connected clients get a thread, and it is a background thread so it
                        // does not keep the process alive.
                        if (newConnection.tcpClient.Connected)
                        {
                            Thread tmpTcpClientThread = new Thread(new ParameterizedThreadStart(TcpClientHandler));
                            newConnection.tcpClientThread = tmpTcpClientThread;
                            lock (tcpConnections) tcpConnections.AddLast(newConnection);
                            tmpTcpClientThread.IsBackground = true;
                            tmpTcpClientThread.Start(newConnection);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Writes msg in the system default code page with no delimiter. Write errors are
        /// swallowed, so the caller never learns of a failed send.
        /// </summary>
        public void SendMsg(String msg, TcpClient tmpTcpClient)
        {
            try
            {
                NetworkStream networkStream = tmpTcpClient.GetStream();
                if (networkStream.CanWrite)
                {
                    Byte[] sendBytes = Encoding.Default.GetBytes(msg);
                    networkStream.Write(sendBytes, 0, sendBytes.Length);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Reads until no more data is pending; each read runs on a helper thread started only once
        /// data or the peer's close is waiting, so a client silent for one second yields an empty
        /// string and leaves no read behind. A closed connection throws EndOfStreamException.
        /// </summary>
        public string ReceiveMsg(TcpClient tmpTcpClient)
        {
            string receiveMsg = string.Empty;
            // The buffer matches the socket's receive buffer size, so one Read takes at most that
            // many bytes per pass.
            Byte[] receiveBytes = new Byte[tmpTcpClient.ReceiveBufferSize];
            int numberOfBytesRead = 0;
            NetworkStream ns = tmpTcpClient.GetStream();
            if (ns.CanRead)
            {
                // Messages have no delimiter: everything pending is joined, so two commands
                // arriving together are parsed as one string.
                do
                {
                    // Poll waits 1,000,000 microseconds, which is 1 s. It reports readable both
                    // for pending data and for a closed peer, and the zero-byte check below tells
                    // these apart.
                    if (!tmpTcpClient.Client.Poll(1000000, SelectMode.SelectRead))
                    {
                        return string.Empty;
                    }
                    // The helper thread writes numberOfBytesRead and receiveMsg, and Join makes
                    // them visible here. If Read throws on the first pass, the count stays 0 and
                    // the method throws EndOfStreamException.
                    Thread t = new Thread((obj) =>
                    {
                        try
                        {
                            numberOfBytesRead = ns.Read(receiveBytes, 0, tmpTcpClient.ReceiveBufferSize);
                            // Each pass appends its chunk to receiveMsg.
                            receiveMsg += Encoding.Default.GetString(receiveBytes, 0, numberOfBytesRead);
                        }
                        catch { }
                    });
                    t.Start();
                    if (!t.Join(TimeSpan.FromMilliseconds(1000)))
                    {
                        return string.Empty;
                    }
                    // A zero-byte read after Poll reported readable means the peer closed the
                    // connection.
                    if (numberOfBytesRead == 0)
                    {
                        throw new System.IO.EndOfStreamException();
                    }
                } while (ns.DataAvailable);
            }
            return receiveMsg;
        }

        /// <summary>
        /// Runs on the controller's callback and wakes one waiting client only for the four
        /// commands the handler issues; any other reply is ignored.
        /// </summary>
        private void ucController_CommandReply(object sender, EventArgs e)
        {
            uCComm.ucCommand cmd = (uCComm.ucCommand)ucController.ucCurrCmd;
            switch (cmd)
            {
                case uCComm.ucCommand.CMD_GET_UC_VERSION:
                case uCComm.ucCommand.CMD_GET_UCCV_VERSION:
                case uCComm.ucCommand.CMD_GET_LCD_BRIGHTNESS:
                case uCComm.ucCommand.CMD_SET_LCD_BRIGHTNESS:
                    break;
                default:
                    return;
            }
            ucEvent.Set();
        }

        /// <summary>
        /// Raised by the controller on a brightness change; the flag is set before ucOsdEvent so
        /// the released osdnotify waiter sees it.
        /// </summary>
        private void ucController_LcdBrightnessChanged(object sender, EventArgs e)
        {
            currBrightnessValue = ucController.lcdBrightness;
            lcdBrChanged = true;
            ucOsdEvent.Set();            
        }

        protected override void OnStart(string[] args)
        {
            // The helper process gets 60 s to exit before it is killed; any failure here is
            // swallowed, so the controller and listener still start.
            int timeoutMilliseconds = 60000;
            using (Process exeps = new Process())
            {
                try
                {
                    // assign start information to the process        
                    exeps.StartInfo = startInfo;

                    // start the process
                    exeps.Start();

                    // wait up to X seconds for the process to exit
                    if (!exeps.WaitForExit(timeoutMilliseconds))
                    {
                        exeps.Kill();
                    }
                    exeps.Close();
                }
                catch (Exception)
                {
                }
                finally
                {
                }
            }

            try
            {
                // The third argument names the serial port: in console mode "-c a COM5" opens
                // COM5, because args[0] is "-c".
                if (args.Length >= 3)
                {
                    ucController.Open(args[2]);
                }
                else
                {
                    ucController.Open(defaultComPortName);
                }
                threadShouldStop = false;
                IPAddress ipAddress;
                // Bound to loopback only, so only local clients can connect.
                ipAddress = IPAddress.Parse("127.0.0.1");
                IPEndPoint ipLocalEndPoint = new IPEndPoint(ipAddress, portNumber);
                tcpListener = new TcpListener(ipLocalEndPoint);
                tcpListener.Start();
                tcpThreadQuit = false;
                tcpThread = new Thread(new ThreadStart(TcpServerService));
                tcpThread.IsBackground = true;
                tcpThread.Start();
            }
            catch (Exception exp)
            {
                // A failure opening the port or starting the listener is logged; steps after the
                // failing one do not run.
                errorEventLog.WriteEntry(exp.ToString());
            }
        }
 
        private static void exeps_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {

        }

        private static void exeps_OutputDataReceived(object sendingProcess, DataReceivedEventArgs outLine)
        {

        }

        protected override void OnStop()
        {
            lcdBrChanged = false;
            if (myProcess != null)
            {
                myProcess.Kill();
            }

            // Setting the flag before stopping the listener lets the accept loop exit after
            // AcceptTcpClient throws.
            tcpThreadQuit = true;
            try
            {
               // Stopping the listener frees the port for the next start; closing the serial link
               // ends controller traffic; client threads remain as background threads.
               if (tcpListener != null)
                   tcpListener.Stop();
               ucController.Close();
            }
            catch (Exception exp)
            {
                errorEventLog.WriteEntry(exp.ToString());
            }
            // Keeps the last reported brightness in cmosBrightnessValue after shutdown.
            cmosBrightnessValue = currBrightnessValue;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the service name that the service control manager uses for this instance.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
