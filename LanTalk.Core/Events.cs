using System;

using LanTalk.Server;

namespace LanTalk.Core
{
    public delegate void TimedEventHandler(object sender, TimedEventArgs ea);
    public delegate void ChatEventHandler(object sender, ChatEventArgs ea);
    public delegate void ClientEventHandler(object sender, ClientEventArgs ea);

    public class TimedEventArgs : EventArgs
    {
        public TimedEventArgs()
        {
            EventTime = DateTime.Now;
        }

        public DateTime EventTime { get; private set; }
    }

    /// <summary>
    /// A command received by the client.
    /// </summary>
    public class ChatEventArgs : TimedEventArgs
    {
        public ChatEventArgs(ChatSocket chatSocket)
        {
            ChatSocket = chatSocket;
        }

        public ChatSocket ChatSocket { get; private set; }
    }

    /// <summary>
    /// Something a connected client did on the server; Args carries the detail (the reason of a
    /// failed login).
    /// </summary>
    public class ClientEventArgs : TimedEventArgs
    {
        public ClientEventArgs(ClientManager clientManager, object args)
        {
            ClientManager = clientManager;
            Args = args;
        }

        public ClientManager ClientManager { get; private set; }
        public object Args { get; private set; }
    }
}
