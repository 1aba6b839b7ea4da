/*
 * Sends text messages as UTF-8 UDP datagrams to port 49002 at the address read from settings.
 * Broadcast is enabled when that address is the broadcast address. Sends are asynchronous. An
 * exception while starting a send rebuilds the socket. Errors from either stage are posted to the
 * parent form's output through BeginInvoke, unless Shutdown has been called.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VeldaTor
{
    class ForeFlightConnector
    {
        private VeldaTorForm parent;
        private bool shutdown;

        // ForeFlight details
        private const int foreFlightPort = 49002;
        private object _lock = new object();

        private Socket udpSocket;
        private IPEndPoint ipEndPoint;

        public ForeFlightConnector(VeldaTorForm parent)
        {
            this.parent = parent;

            // IPAddress.Parse throws FormatException for text that is not an address, which makes
            // the constructor fail.
            SetIP(IPAddress.Parse(Properties.Settings.Default.ForeFlightAddress));
        }

        private void SetIP(IPAddress ip)
        {
            ipEndPoint = new IPEndPoint(ip, foreFlightPort);

            if (udpSocket != null)
            {
                udpSocket.Close();
                udpSocket.Dispose();
            }

            // The socket's address family follows the target, so an IPv6 address gets an IPv6
            // socket.
            udpSocket = new Socket(ipEndPoint.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

            if (ipEndPoint.Address.Equals(IPAddress.Broadcast))
            {
                udpSocket.EnableBroadcast = true;
            }
        }

        public void Send(string msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);

            try
            {
                udpSocket.BeginSendTo(data, 0, data.Length, SocketFlags.None, ipEndPoint, new AsyncCallback(SendCallBack), udpSocket);
            }
            catch (Exception e)
            {
                // Rebuilds a socket for the same endpoint, replacing one that may be closed or
                // broken, so later Send calls can work again. The failed message itself is
                // dropped.
                SetIP(ipEndPoint.Address);
                PrintMessage("ForeFlight Send Error: " + e.Message + "\n\n");
            }
        }

        private void SendCallBack(IAsyncResult result)
        {
            // Uses the socket passed as state rather than the field, so a send begun before SetIP
            // replaced the socket still ends on the socket that started it.
            Socket socket = result.AsyncState as Socket;
            try
            {
                socket.EndSendTo(result);
            }
            catch (Exception e)
            {
                PrintMessage("ForeFlight Send Callback Error: " + e.Message + "\n\n");
            }
        }

        private void PrintMessage(string text)
        {
            if (!shutdown)
            {
                // The callback runs on a thread-pool thread, so the text is marshalled to the
                // form's UI thread before touching its controls.
                parent.BeginInvoke((Action)(() =>
                {
                    parent.AppendToOutput(text);
                }));
            }
        }

        public void Shutdown()
        {
            // The flag is set first, so errors raised by sends cut off by the close are not posted
            // to a form that may be closing.
            shutdown = true;
            if (udpSocket != null)
            {
                udpSocket.Close();
                udpSocket.Dispose();
            }
        }
    }
}
