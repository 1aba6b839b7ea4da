/*
 * Holds one connection's socket state: a 1024-byte receive buffer, a text accumulator for incoming
 * messages, a shutdown flag and an initially signaled processing event.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VeldaTor
{
    // classes used:
    // https://msdn.microsoft.com/en-us/library/fx6588te(v=vs.110).aspx

    public class Client
    {
        public const int bufferSize = 1024;
        public bool ShuttingDown;
        public byte[] buffer = new byte[bufferSize];
        public Socket socket;
        public StringBuilder message = new StringBuilder();

        public ManualResetEvent IsProcessing = new ManualResetEvent(true);
    }
}
