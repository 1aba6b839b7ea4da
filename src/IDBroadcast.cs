using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VeldaTor
{
    /// <summary>
    /// Answers discovery requests on UDP port 51000 by sending this server's identifier back to the
    /// sender on port 51002.
    /// </summary>
    class IDBroadcast // broadcasts identifier and listens for response back to answer clients
    {
        private VeldaTorForm parent;
        private bool shutdown;
        private Thread ListenerThread;
        /// <summary>
        /// Static, so a second instance overwrites the identifier for every instance.
        /// </summary>
        private static byte[] Identifier; // different for each server instance
        private UdpClient Listener; // receives client requests
        /// <summary>
        /// Smallest client version that gets a reply; older clients are logged to the output
        /// instead.
        /// </summary>
        private int MinimumAppVersion = 66306; // 1.1.2.0 minimum for older versions

        public IDBroadcast(VeldaTorForm parent)
        {
            this.parent = parent;

            // The identifier is "host::version::type", with the server type sent as its number.
            string restOfString = "::" + parent.ServerVersion + "::" + ((int)parent.ServerType).ToString();
            Identifier = Encoding.ASCII.GetBytes(System.Net.Dns.GetHostName() + restOfString);

            // start listening for client connection attempts via identifier
            ListenerThread = new Thread(Listen);
            ListenerThread.Start();
        }

        private void Listen()
        {
            try
            {
                Listener = new UdpClient(51000); // static port used for discovery 51000

                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 51000); // remote ip

                while (!shutdown)
                {
                    // Blocks until a request arrives; the loop ends either through Abort or
                    // through the exception raised when Shutdown closes the listener, both caught
                    // below.
                    byte[] receivedData = Listener.Receive(ref remoteEndPoint);

                    string outdatedVersion;

                    // check for outdated client
                    if (!Utilities.VersionOutdated(receivedData, MinimumAppVersion, out outdatedVersion))
                    {
                        // The reply goes to the sender's address but always on port 51002,
                        // whatever port it sent from.
                        remoteEndPoint.Port = 51002; // listener on client is static at 51002

                        // use a new socket instead of the udp listener so we can disable fragmentation
                        Socket replySocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        replySocket.DontFragment = true;
                        replySocket.SendTo(Identifier, remoteEndPoint);
                        replySocket.Close();
                    }
                    else // outdated version of the app
                        parent.BeginInvoke(new Action(() => { parent.AppendToOutput("Received request from outdated version " + outdatedVersion + " of TalvaTixX app. Please update to the latest version."); }));
                }
            }
            catch (Exception e)
            {
                if (!shutdown)
                    parent.BeginInvoke(new Action(() => { parent.AppendToOutput("Discovery Error: " + e.Message); }));
            }
        }

        /// <summary>
        /// Sets the flag, aborts the thread if it is still running, then closes the socket so a
        /// blocked Receive returns.
        /// </summary>
        public void Shutdown()
        {
            shutdown = true;

            if (ListenerThread.IsAlive)
                ListenerThread.Abort();

            if (Listener != null) // just a precaution
                Listener.Close();
        }
    }
}
