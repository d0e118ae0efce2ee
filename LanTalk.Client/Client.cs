/*
 * Keeps this process's one connection to the chat server. Connect hands the work to a background
 * thread running Run. Run opens the socket from the saved settings, sends an Authenticate command
 * and blocks for the reply before it announces the connection. That same thread then reads
 * commands until the stream ends, the server says it is leaving, or a read fails, and it raises
 * every event. SendCommand may be called from any thread and writes on the stream that Run set up.
 * Disconnect shuts the socket so the reading thread wakes, cleans up and raises Disconnected.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using LanTalk.Core;
using Netis.Core.Helpers;
using Netis.Core.Services;
using Netis.Core.Settings;

namespace LanTalk.Client
{
    /// <summary>
    /// TCP client of the chat server, at the ServerIp:ServerPort settings (section Main). Its events
    /// are raised on its own thread.
    /// </summary>
    public class Client
    {
        public const int DefaultPort = 7700;

        private static readonly Client instance = new Client();
        private TcpClient tcpClient;
        /// <summary>
        /// Run sets this before authenticating, and SendCommand reads it from any thread.
        /// ChatSocket.Write locks on it, so frames written from two threads never interleave.
        /// </summary>
        private Stream stream;

        public static Client Instance
        {
            get { return instance; }
        }

        public event TimedEventHandler Connected;
        public event TimedEventHandler ConnectFailed;
        public event TimedEventHandler Disconnected;
        public event TimedEventHandler ServerDisconnected;
        public event ChatEventHandler CommandReceived;

        public bool IsConnected { get; private set; }
        public string User { get; private set; }
        public IPAddress ServerIp { get; private set; }

        /// <summary>
        /// Connects and authenticates in the background; raises Connected (then CommandReceived with
        /// the server's confirmation) or ConnectFailed.
        /// </summary>
        public void Connect(string user, string pwd)
        {
            User = user;
            new Thread(() => Run(user, pwd)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes the connection; Disconnected follows from the client's own thread.
        /// </summary>
        public void Disconnect()
        {
            // Cleared at once so callers see the change before the reading thread finishes; Run
            // clears it again on exit.
            IsConnected = false;
            TcpClient tcp = tcpClient;
            // The field is null until authentication succeeds and again after Run ends, so a call
            // at those times only clears the flag.
            if (tcp == null)
                return;
            // Shutdown wakes the client's thread from its read on every platform; Close alone may not.
            try
            {
                tcp.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
            tcp.Close();
        }

        public void SendCommand(IPAddress ip, ChatCommand command, string typeInfo, BasePacket packet)
        {
            try
            {
                new ChatSocket(command, typeInfo, packet).Write(stream);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // A failed write counts as a lost connection: shutting the socket makes Run's read
                // fail, and Run then raises Disconnected.
                Disconnect();
            }
        }

        private void Run(string user, string pwd)
        {
            SettingService settings = SettingService.Instance;
            string section = AppSettings.Main.GetValue();
            TcpClient tcp = new TcpClient();
            ChatSocket reply = null;
            try
            {
                tcp.Connect(settings.GetSetting(ApplicationSettings.ServerIp.GetValue(), "127.0.0.1", section),
                    settings.GetSetting(ApplicationSettings.ServerPort.GetValue(), DefaultPort, section));
                ServerIp = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address;
                stream = tcp.GetStream();
                SendCommand(ServerIp, ChatCommand.Authenticate, typeof(ResponsePacket).AssemblyQualifiedName,
                    new ResponsePacket { From = user, Response = pwd });
                // Only a reply carrying Authenticate counts as success; any other command, a
                // closed stream (null) or a socket error fails the attempt.
                reply = ChatSocket.Read(stream);
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
            }
            if (reply == null || reply.Command != ChatCommand.Authenticate)
            {
                tcp.Close();
                ConnectFailed?.Invoke(this, new TimedEventArgs());
                return;
            }

            // The socket is published only after authentication, so a Disconnect during the
            // handshake finds nothing to close.
            tcpClient = tcp;
            IsConnected = true;
            Connected?.Invoke(this, new TimedEventArgs());
            CommandReceived?.Invoke(this, new ChatEventArgs(reply));
            try
            {
                ChatSocket chatSocket;
                while ((chatSocket = ChatSocket.Read(stream)) != null)
                {
                    // Cleared before the handlers run, so they already see the client as
                    // disconnected.
                    if (chatSocket.Command == ChatCommand.ServerDisconnect)
                        IsConnected = false;
                    CommandReceived?.Invoke(this, new ChatEventArgs(chatSocket));
                    if (chatSocket.Command == ChatCommand.ServerDisconnect)
                    {
                        ServerDisconnected?.Invoke(this, new TimedEventArgs());
                        break;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException
                || e is InvalidDataException || e is TypeLoadException)
            {
            }
            // Reached after a clean end of stream, a ServerDisconnect, a local Disconnect or a
            // caught read error; each of these closes the socket and raises Disconnected.
            tcp.Close();
            tcpClient = null;
            IsConnected = false;
            Disconnected?.Invoke(this, new TimedEventArgs());
        }
    }
}
