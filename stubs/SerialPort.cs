// Stand-in for System.IO.Ports.SerialPort, compiled into mxUcComm off Windows, where Mono's
// SerialPort never raises DataReceived. It opens the port name as a file (a terminal device, such
// as the link that stubs/controller.py makes), reads it on a background thread and raises
// DataReceived when bytes have arrived. Baud rate and framing are the device's own.
using System.Collections.Generic;
using System.Threading;

namespace System.IO.Ports
{
    internal class SerialPort : IDisposable
    {
        private readonly string portName;
        // Reads and writes go through streams of their own: a FileStream's one buffer is not
        // safe for a read on one thread and a write on another.
        private FileStream stream, output;
        private readonly Queue<byte> received = new Queue<byte>();

        public event SerialDataReceivedEventHandler DataReceived;

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            this.portName = portName;
        }

        public bool IsOpen
        {
            get { return stream != null; }
        }

        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        public void Open()
        {
            stream = new FileStream(portName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(portName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            Thread reader = new Thread(ReadLoop);
            reader.IsBackground = true;
            reader.Start(stream);
        }

        private void ReadLoop(object arg)
        {
            FileStream source = (FileStream)arg;
            byte[] buffer = new byte[256];
            try
            {
                int count;
                while ((count = source.Read(buffer, 0, buffer.Length)) > 0 && stream == source)
                {
                    lock (received)
                    {
                        for (int i = 0; i < count; i++)
                            received.Enqueue(buffer[i]);
                    }
                    // The real event arguments have no public constructor; uCComm reads none.
                    SerialDataReceivedEventHandler handler = DataReceived;
                    if (handler != null)
                        handler(this, null);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                int n = 0;
                while (n < count && received.Count > 0)
                    buffer[offset + n++] = received.Dequeue();
                return n;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            output.Write(buffer, offset, count);
            output.Flush();
        }

        public void Close()
        {
            FileStream open = stream;
            stream = null;
            if (open != null)
            {
                open.Dispose();
                output.Dispose();
            }
            lock (received)
                received.Clear();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
