using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using LanTalk.Core;

namespace LanTalk.Server
{
    public enum ServerStatus
    {
        Offline,
        Online
    }

    /// <summary>
    /// Identifies one connection to the server; ToString and FromString round trip.
    /// </summary>
    public struct ClientKey
    {
        private readonly Guid id;

        public ClientKey(Guid id)
        {
            this.id = id;
        }

        public static ClientKey FromString(string key)
        {
            return new ClientKey(new Guid(key));
        }

        public override string ToString()
        {
            return id.ToString();
        }
    }

    /// <summary>
    /// One client connected to the server. ChatSocket is the last command it sent; UserData is the
    /// stored record as it was before this login.
    /// </summary>
    public class ClientManager
    {
        private readonly TcpClient tcpClient;
        private readonly Stream stream;

        internal ClientManager(TcpClient tcpClient)
        {
            this.tcpClient = tcpClient;
            stream = tcpClient.GetStream();
            ClientKey = new ClientKey(Guid.NewGuid());
            IPEndPoint = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
        }

        public ClientKey ClientKey { get; private set; }
        public IPEndPoint IPEndPoint { get; private set; }
        public string UserName { get; internal set; }
        public UserData UserData { get; internal set; }
        public ChatSocket ChatSocket { get; internal set; }
        internal bool Authenticated { get; set; }

        /// <summary>
        /// A copy that keeps the current ChatSocket for handlers that read it later.
        /// </summary>
        internal ClientManager Copy()
        {
            return (ClientManager)MemberwiseClone();
        }

        internal ChatSocket Receive()
        {
            return ChatSocket.Read(stream);
        }

        internal void Send(ChatCommand command, string from, string to, string response)
        {
            ResponsePacket packet = new ResponsePacket { From = from, To = to, Response = response };
            try
            {
                new ChatSocket(command, packet.GetType().AssemblyQualifiedName, packet).Write(stream);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        internal void Close()
        {
            try
            {
                tcpClient.Client.Shutdown(SocketShutdown.Send);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            tcpClient.Close();
        }
    }
}
