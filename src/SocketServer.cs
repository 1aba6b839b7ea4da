/*
 * Accepts TCP connections, reads UTF-8 text from each client, cuts it into messages at the end
 * marker, and posts each message to the form's thread, where the text before ">>" picks a form
 * method. A per-client IsProcessing event keeps a client's messages in order. The read callback
 * waits on it before posting the next message, and Process sets it again when done. The clients
 * list is shared by the accept, read and send callbacks, so every change to it happens under a
 * lock on the list. Shutdown sets a flag, closes the listener to end the accept loop, drops every
 * client and stops the broadcast and connector.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VeldaTor
{
    /// <summary>
    /// The tablet server: an asynchronous TCP listener on port 51001 (after the .NET asynchronous
    /// server socket example). A message is "command>>payload&lt;EOF&gt;"; each one is handled on the
    /// form's thread, one at a time per client. It also runs the discovery responder and the
    /// ForeFlight connector while it is up.
    /// </summary>
    public class SocketServer
    {
        private const int Port = 51001;
        private const string EndOfMessage = "<EOF>";
        private static string[] CommandDelimiter = { ">>" };

        private VeldaTorForm parent;
        private Socket listener;
        private List<Client> clients = new List<Client>();
        private IDBroadcast broadcast;
        private ForeFlightConnector foreFlight;
        private bool shuttingDown;

        public SocketServer(VeldaTorForm parent)
        {
            this.parent = parent;

            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // ReuseAddress lets the server bind port 51001 again right after a restart, while old
            // connections on the port are still closing.
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(IPAddress.Any, Port));
            listener.Listen(100);
            listener.BeginAccept(AcceptCallback, null);

            broadcast = new IDBroadcast(parent);
            foreFlight = new ForeFlightConnector(parent);
        }

        private void AcceptCallback(IAsyncResult result)
        {
            Client client = new Client();
            try
            {
                client.socket = listener.EndAccept(result);
                // The next accept is posted at once so other tablets can connect while this one is
                // being set up. When EndAccept throws, nothing is re-posted and the accept loop
                // ends.
                listener.BeginAccept(AcceptCallback, null);
            }
            catch (Exception)
            {
                // The listener was closed by Shutdown.
                return;
            }

            lock (clients)
                clients.Add(client);

            Receive(client);
        }

        private void Receive(Client client)
        {
            try
            {
                client.socket.BeginReceive(client.buffer, 0, Client.bufferSize, SocketFlags.None, ReadCallback, client);
            }
            catch (Exception)
            {
                Drop(client);
            }
        }

        private void ReadCallback(IAsyncResult result)
        {
            Client client = (Client)result.AsyncState;
            int bytesRead;
            try
            {
                bytesRead = client.socket.EndReceive(result);
            }
            catch (Exception)
            {
                // An error is handled as zero bytes, so a failed read and an orderly close from
                // the client both end in Drop.
                bytesRead = 0;
            }

            if (bytesRead == 0)
            {
                Drop(client);
                return;
            }

            client.message.Append(Encoding.UTF8.GetString(client.buffer, 0, bytesRead));

            // Every complete message is handed to the form; a partial one waits for more data.
            string content = client.message.ToString();
            int end;
            // For example, if the buffered text is "time>>1200<EOF>pause>>1<EOF>pau", "time>>1200"
            // and "pause>>1" are posted in that order. The leftover "pau" is kept to be completed
            // by the next read.
            while ((end = content.IndexOf(EndOfMessage, StringComparison.Ordinal)) >= 0)
            {
                string message = content.Substring(0, end);
                content = content.Substring(end + EndOfMessage.Length);

                // This blocks the I/O thread until the client's previous message has been
                // processed, then Reset claims the event for this message. Drop also sets the
                // event, which releases a wait on a client being dropped.
                client.IsProcessing.WaitOne();
                client.IsProcessing.Reset();
                if (shuttingDown)
                    return;
                // BeginInvoke queues Process on the form's thread and returns without waiting. The
                // read thread stays held at WaitOne until Process finishes.
                parent.BeginInvoke(new Action(() => Process(message, client)));
            }
            client.message.Clear().Append(content);

            Receive(client);
        }

        private void Process(string message, Client client)
        {
            // With a limit of 2, only the first ">>" splits, so "weather>>a>>b" gives the command
            // "weather" and the payload "a>>b". A message without ">>" gets an empty payload.
            string[] parts = message.Split(CommandDelimiter, 2, StringSplitOptions.None);
            string payload = parts.Length > 1 ? parts[1] : string.Empty;

            try
            {
                if (!shuttingDown)
                    Dispatch(parts[0], payload, client);
            }
            catch (Exception ex)
            {
                // A failing handler, such as int.Parse on a bad "shutdown" payload, is reported to
                // the output and does not reach the socket code. Unknown commands fall to the
                // default case and are ignored.
                parent.AppendToOutput("Could not process " + parts[0] + ": " + ex.Message);
            }
            finally
            {
                // Setting the event in finally lets the client's next message through even when
                // the handler threw.
                client.IsProcessing.Set();
            }
        }

        private void Dispatch(string command, string payload, Client client)
        {
            switch (command)
            {
                case "reposition": parent.Reposition(payload, client); break;
                case "repositionlatlong": parent.RepositionLatLong(payload, client); break;
                case "pushback": parent.Pushback(payload, client); break;
                case "jetway": parent.ToggleJetway(client); break;
                case "altitude": parent.ChangeAltitude(payload, client); break;
                case "airspeed": parent.ChangeAirspeed(payload, client); break;
                case "heading": parent.ChangeHeading(payload, client); break;
                case "weather": parent.ChangeWeather(payload, client); break;
                case "time": parent.ChangeTime(payload, client); break;
                case "date": parent.ChangeDate(payload, client); break;
                case "failure": parent.ChangeFailures(payload, client); break;
                case "aircraft": parent.ChangeAircraft(payload, client); break;
                case "refuel": parent.Refuel(client); break;
                case "recharge": parent.Recharge(client); break;
                case "autostart": parent.AutoStart(client); break;
                case "pause": parent.SetPaused(payload, client); break;
                case "request": parent.RequestData(client, payload); break;
                case "playback": parent.ControlPlayback(payload, client); break;
                case "savewx": parent.SaveWeatherPreset(payload, client); break;
                case "loadwx": parent.LoadWeatherPreset(payload, client); break;
                case "save": parent.SaveFlight(payload, client); break;
                case "load": parent.LoadFlight(payload, client); break;
                case "shutdown": parent.RemoteShutdown(int.Parse(payload)); break;
                case "publisher": parent.ProcessPublisher(payload, client); break;
                default: break;
            }
        }

        /// <summary>
        /// Sends to one client, or to every connected client when client is null.
        /// </summary>
        public void Send(string message, Client client)
        {
            // The same end marker is appended, so the receiver can split replies the same way this
            // server splits requests.
            byte[] data = Encoding.UTF8.GetBytes(message + EndOfMessage);

            List<Client> targets;
            // A null client means broadcast. The list is copied under the lock, so sending does
            // not hold the lock, and Drop can remove entries during the loop.
            if (client != null)
                targets = new List<Client> { client };
            else
                lock (clients)
                    targets = new List<Client>(clients);

            foreach (Client target in targets)
            {
                try
                {
                    target.socket.BeginSend(data, 0, data.Length, SocketFlags.None, SendCallback, target);
                }
                catch (Exception)
                {
                    Drop(target);
                }
            }
        }

        private void SendCallback(IAsyncResult result)
        {
            Client client = (Client)result.AsyncState;
            try
            {
                client.socket.EndSend(result);
            }
            catch (Exception)
            {
                Drop(client);
            }
        }

        public void SendToForeFlight(string text)
        {
            foreFlight.Send(text);
        }

        /// <summary>
        /// Drop can run more than once for the same client, for example after a failed send and
        /// then a failed read. Removing an absent entry changes nothing, and errors from Close are
        /// swallowed.
        /// </summary>
        private void Drop(Client client)
        {
            lock (clients)
                clients.Remove(client);

            client.ShuttingDown = true;
            client.IsProcessing.Set();
            try
            {
                client.socket.Close();
            }
            catch (Exception) { }
        }

        public void Shutdown()
        {
            // The flag is set first, so read callbacks stop posting work and queued Process calls
            // skip Dispatch.
            shuttingDown = true;
            // Closing the listener makes the pending EndAccept throw, which ends the accept loop.
            listener.Close();

            List<Client> remaining;
            lock (clients)
                remaining = new List<Client>(clients);
            foreach (Client client in remaining)
                Drop(client);

            broadcast.Shutdown();
            foreFlight.Shutdown();
        }
    }
}
