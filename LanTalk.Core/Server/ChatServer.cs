/*
 * Runs one TCP chat server for the process. Start binds a TcpListener to the address and port from
 * settings and starts a background thread that accepts connections. Each accepted connection gets
 * a ClientManager in the shared clients list and a background thread of its own running
 * ServeClient. That thread reads commands until the connection ends, lets only Authenticate
 * through until a login succeeds, then passes each command to Handle and finally calls Leave.
 * Every read or change of clients holds a lock on the list, and Online takes a snapshot so that
 * sends happen outside that lock. All events except Started and Stopped are raised on worker
 * threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using LanTalk.Core;
using Netis.Core.Crypto;
using Netis.Core.Helpers;
using Netis.Core.Services;
using Netis.Core.Settings;

namespace LanTalk.Server
{
    /// <summary>
    /// The TCP chat server. It listens on the ServerIp:ServerPort settings (section Default),
    /// authenticates clients against UserManager and relays their messages.
    /// </summary>
    public class ChatServer
    {
        public const string IpSetting = "ServerIp";
        public const string PortSetting = "ServerPort";
        public const int DefaultPort = 7700;

        private static readonly ChatServer instance = new ChatServer();
        /// <summary>
        /// Holds every accepted connection, logged in or not, from accept until Leave or Stop takes
        /// it out; lock (clients) guards every access and also the Authenticated flag set in
        /// Authenticate.
        /// </summary>
        private readonly List<ClientManager> clients = new List<ClientManager>();
        /// <summary>
        /// UserData.Pwd holds text in the form this Smc produces: a login compares Decrypt(stored)
        /// with the plain password sent, and a password change stores Encrypt(new).
        /// </summary>
        private readonly Smc smc = new Smc();
        /// <summary>
        /// Null while stopped or after a failed Start. The accept thread gets its own reference as
        /// thread state, so clearing this field does not reach it; that loop ends because the
        /// stopped listener makes AcceptTcpClient throw.
        /// </summary>
        private TcpListener listener;

        public static ChatServer Instance { get { return instance; } }

        public event TimedEventHandler Started;
        public event TimedEventHandler Stopped;
        public event ClientEventHandler ClientDisconnected;
        public event ClientEventHandler LoginSuccess;
        public event ClientEventHandler LoginFailed;
        public event ClientEventHandler PasswordChanged;
        public event ClientEventHandler Message;

        public ServerStatus Status { get; private set; }
        public IPAddress Ip { get; private set; }
        public int Port { get; private set; }
        public DateTime ConnectedOn { get; private set; }

        public int ClientCount
        {
            get { lock (clients) return clients.Count(c => c.Authenticated); }
        }

        public ClientManager this[ClientKey key]
        {
            get { lock (clients) return clients.FirstOrDefault(c => c.ClientKey.Equals(key)); }
        }

        /// <summary>
        /// Starts listening. A failure is logged, and also shown in a message box unless silent.
        /// </summary>
        public bool Start(bool silent)
        {
            // The settings are read again at every Start, so a changed address or port takes
            // effect at the next Start.
            string section = AppSettings.Default.GetValue();
            try
            {
                Ip = IPAddress.Parse(SettingService.Instance.GetSetting(IpSetting, "0.0.0.0", section));
                listener = new TcpListener(Ip, SettingService.Instance.GetSetting(PortSetting, DefaultPort, section));
                listener.Start();
            }
            catch (Exception e) when (e is SocketException || e is FormatException)
            {
                listener = null;
                LogService.Instance.Error("Server start failed: " + e.Message);
                if (!silent)
                    MessageBox.Show("Server start failed: " + e.Message, CoreCommon.CommonDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // Read back from the bound socket, so a configured port of 0 reports the port the
            // system picked, not 0.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            ConnectedOn = DateTime.Now;
            Status = ServerStatus.Online;
            new Thread(AcceptClients) { IsBackground = true }.Start(listener);
            Started?.Invoke(this, new TimedEventArgs());
            return true;
        }

        /// <summary>
        /// Tells every client that the server stops (ServerDisconnect) and closes the connections.
        /// </summary>
        public void Stop()
        {
            // Stopping the listener makes the accept thread's blocked AcceptTcpClient throw, which
            // ends that loop.
            if (listener != null)
                listener.Stop();
            listener = null;
            Status = ServerStatus.Offline;
            List<ClientManager> all;
            lock (clients)
            {
                // The list is copied and emptied under the lock, and the sends happen after the
                // lock is released. Because the list is already empty, each serve thread's Leave
                // later finds nothing to remove, so a Stop sends no UserDisconnected and raises no
                // ClientDisconnected.
                all = clients.ToList();
                clients.Clear();
            }
            foreach (ClientManager client in all)
            {
                // Goes to every connection, including ones that never logged in.
                client.Send(ChatCommand.ServerDisconnect, UserStrings.Server.GetValue(), client.UserName, "Server stopped.");
                client.Close();
            }
            Stopped?.Invoke(this, new TimedEventArgs());
        }

        private void AcceptClients(object state)
        {
            TcpListener tcpListener = (TcpListener)state;
            try
            {
                while (true)
                {
                    // Added before its thread starts, so Leave finds it in the list unless Stop
                    // emptied the list first.
                    ClientManager client = new ClientManager(tcpListener.AcceptTcpClient());
                    lock (clients)
                        clients.Add(client);
                    new Thread(ServeClient) { IsBackground = true }.Start(client);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void ServeClient(object state)
        {
            ClientManager client = (ClientManager)state;
            try
            {
                ChatSocket chatSocket;
                // Reads until Receive returns null. The exceptions listed below end the loop the
                // same way, and Leave then runs once.
                while ((chatSocket = client.Receive()) != null)
                {
                    client.ChatSocket = chatSocket;
                    ResponsePacket packet = chatSocket.Metadata as ResponsePacket ?? new ResponsePacket();
                    // Before login, commands other than Authenticate are dropped without a reply.
                    // A failed Authenticate breaks the loop and closes the connection; a
                    // successful one waits for the next command.
                    if (!client.Authenticated)
                    {
                        if (chatSocket.Command == ChatCommand.Authenticate && !Authenticate(client, packet))
                            break;
                        continue;
                    }
                    Handle(client, chatSocket.Command, packet);
                    // Raised after every command from a logged-in client, including commands
                    // Handle ignores.
                    Message?.Invoke(this, new ClientEventArgs(client.Copy(), null));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException
                || e is InvalidDataException || e is TypeLoadException)
            {
            }
            Leave(client);
        }

        /// <summary>
        /// Checks the user name (packet From) and password (packet Response) against the user store.
        /// On success the client learns who is online and the others learn that it came.
        /// </summary>
        private bool Authenticate(ClientManager client, ResponsePacket packet)
        {
            string server = UserStrings.Server.GetValue();
            // Recorded before the check, so a refused client still carries the name it claimed
            // into LoginFailed.
            client.UserName = packet.From;
            UserData stored;
            // The null guard is needed because the Hashtable behind UserDictionary throws on a
            // null key. An unknown name gives null and ends as "Unknown user.".
            lock (UserManager.Instance.Users)
                stored = packet.From == null ? null : UserManager.Instance.Users[packet.From];
            string reason = null;
            if (stored == null)
                reason = "Unknown user.";
            else if (smc.Decrypt(stored.Pwd) != packet.Response)
                reason = "Wrong password.";
            // A refusal returns false, so ServeClient breaks and Leave closes the socket without
            // notices, because Authenticated stayed false.
            if (reason != null)
            {
                client.Send(ChatCommand.Error, server, packet.From, reason);
                LoginFailed?.Invoke(this, new ClientEventArgs(client, reason));
                return false;
            }

            client.UserData = new UserData { Pwd = stored.Pwd, LastIp = stored.LastIp, LastSeen = stored.LastSeen, Registered = stored.Registered };
            stored.LastIp = client.IPEndPoint.Address;
            stored.LastSeen = DateTime.Now;
            client.Send(ChatCommand.Authenticate, server, client.UserName, client.UserName);
            lock (clients)
                client.Authenticated = true;
            // Online includes the newcomer. With alice online, bob's login sends bob RequestUsers
            // alice and RequestUsers bob. It sends alice UserConnected bob and RequestUsers bob.
            foreach (ClientManager other in Online())
            {
                client.Send(ChatCommand.RequestUsers, server, client.UserName, other.UserName);
                if (other == client)
                    continue;
                other.Send(ChatCommand.UserConnected, server, other.UserName, client.UserName);
                other.Send(ChatCommand.RequestUsers, server, other.UserName, client.UserName);
            }
            LoginSuccess?.Invoke(this, new ClientEventArgs(client, null));
            return true;
        }

        private void Handle(ClientManager client, ChatCommand command, ResponsePacket packet)
        {
            switch (command)
            {
                case ChatCommand.Message:
                    // The sender is among the recipients and gets its own message back. From is
                    // the login name, not the packet's From.
                    foreach (ClientManager other in Online())
                        other.Send(ChatCommand.Message, client.UserName, UserStrings.All.GetValue(), packet.Response);
                    break;
                case ChatCommand.PrivateMessage:
                    // The first logged-in client named packet.To receives it. When there is none,
                    // the sender gets an Error naming that user.
                    ClientManager peer = Online().FirstOrDefault(c => c.UserName == packet.To);
                    if (peer == null)
                    {
                        client.Send(ChatCommand.Error, UserStrings.Server.GetValue(), client.UserName, packet.To + " is not online.");
                        break;
                    }
                    peer.Send(ChatCommand.PrivateMessage, client.UserName, packet.To, packet.Response);
                    // The sender gets a copy unless it wrote to itself, so a message to oneself
                    // arrives once.
                    if (peer != client)
                        client.Send(ChatCommand.PrivateMessage, client.UserName, packet.To, packet.Response);
                    break;
                case ChatCommand.ChangePassword:
                    // No old password is checked. If the user left the store meanwhile, nothing is
                    // written, yet PasswordChanged is still raised.
                    lock (UserManager.Instance.Users)
                    {
                        UserData stored = UserManager.Instance.Users[client.UserName];
                        if (stored != null)
                            stored.Pwd = smc.Encrypt(packet.Response);
                    }
                    PasswordChanged?.Invoke(this, new ClientEventArgs(client, null));
                    break;
            }
        }

        private List<ClientManager> Online()
        {
            lock (clients)
                return clients.Where(c => c.Authenticated).ToList();
        }

        private void Leave(ClientManager client)
        {
            bool removed;
            lock (clients)
                removed = clients.Remove(client);
            client.Close();
            // Only a logged-in client that was still listed triggers notices and
            // ClientDisconnected, so refused logins and Stop stay quiet. The leaving client is
            // already out of the list, so Online excludes it.
            if (!removed || !client.Authenticated)
                return;
            foreach (ClientManager other in Online())
                other.Send(ChatCommand.UserDisconnected, UserStrings.Server.GetValue(), other.UserName, client.UserName);
            ClientDisconnected?.Invoke(this, new ClientEventArgs(client, null));
        }
    }
}
