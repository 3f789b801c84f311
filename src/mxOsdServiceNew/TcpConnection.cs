/*
 * Pairs a client socket with the thread serving it; both are cleared when that session ends.
 */
using System.Threading;
using System.Net.Sockets;

namespace mxOsdServiceNew
{
    class TcpConnection
    {
        public TcpClient tcpClient;
        public Thread tcpClientThread;       
    }
}
