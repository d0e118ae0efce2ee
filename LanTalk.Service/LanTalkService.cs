/*
 * Hosts the chat server as a background service. Main passes the LanTalkService type to
 * ServiceBase.RunService, which then calls Initialize, Start, Stop, Shutdown and the install
 * commands. Initialize moves the working directory to the executable's folder and initializes the
 * shared services. Start subscribes logging handlers to the ChatServer singleton's events, loads
 * users and starts the server; Stop saves users, stops the server and removes the same handlers.
 * Each handler builds its log line in one shared StringBuilder under a lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.IO;

using ServiceProcess;

using Netis.Core.Services;
using Netis.Core.Helpers;

using LanTalk.Core;
using LanTalk.Server;

namespace LanTalk.Service
{
    public class LanTalkService : ServiceBase
    {
        /// <summary>
        /// One buffer is reused by every log handler. Each handler locks on it and clears it first,
        /// so the text of one event cannot mix with another's.
        /// </summary>
        private StringBuilder sb = new StringBuilder(256);
        private ChatServer server;
        private LogService logService = LogService.Instance;

        public static void Main(String[] args)
        {
            // Exceptions raised on Windows Forms threads are logged as errors, with only their
            // message and no stack trace.
            System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);

            ServiceBase.RunService(args, typeof(LanTalkService));
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Netis.Core.Services.LogService.Instance.Error(e.Exception.Message);
        }

        protected override bool Initialize(String[] args) 
        {
            bool b = true;
            try
            {
                String location = Assembly.GetExecutingAssembly().Location;
                // Relative paths used after this point resolve against the folder that holds the
                // executable, not the directory the host started it from.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(location));
                // SettingService is registered before InitializeServices so it is initialized
                // along with the other managed services.
                ServiceManager.Instance.AddService(SettingService.Instance);
                ServiceManager.Instance.InitializeServices();
            }
            catch (Exception e)
            {
                // A failure makes Initialize return false. The message goes only to the console,
                // not to the log service.
                b = false;
                Console.WriteLine(e.Message);
            }
            return b; 
        }

        protected override void Start()
        {
            logService.Info("Starting service LanTalk.");

            // Start and Stop both fall back to the singleton, so either one can run first without
            // a null server.
            if (server == null)
                server = ChatServer.Instance;

            server.Started += new TimedEventHandler(OnServerStarted);
            server.Stopped += new TimedEventHandler(OnServerStopped);
            server.ClientDisconnected += new ClientEventHandler(OnClientDisconnected);
            server.LoginSuccess += new ClientEventHandler(OnLoginSuccess);
            server.LoginFailed += new ClientEventHandler(OnLoginFailed);
            server.Message += new ClientEventHandler(OnMessage);

            // The user data is loaded before the server is started.
            UserManager.Instance.Load();
            
            logService.Info("Starting server.");
            // If Start returns false, the server is stopped and Application.Exit is called, so the
            // service does not keep running without a server.
            if (server.Start(true) == false)
            {
                server.Stop();
                System.Windows.Forms.Application.Exit();
            }
        }

        protected override void Stop()
        {
            if (server == null)
                server = ChatServer.Instance;

            // The users are saved before the server stops.
            UserManager.Instance.Save();
            
            server.Stop();

            // Removing a newly created delegate still works, because delegates compare equal by
            // target and method. Each line removes the handler that Start added.
            server.Started -= new TimedEventHandler(OnServerStarted);
            server.Stopped -= new TimedEventHandler(OnServerStopped);
            server.ClientDisconnected -= new ClientEventHandler(OnClientDisconnected);
            server.LoginSuccess -= new ClientEventHandler(OnLoginSuccess);
            server.LoginFailed -= new ClientEventHandler(OnLoginFailed);
            server.Message -= new ClientEventHandler(OnMessage);

            logService.Info("LanTalk service stopped.");
        }

        protected override void Interrogate()
        {
        }

        protected override void Shutdown()
        {
            logService.Info("LanTalk service received a Shutdown command.");
            // Shutdown goes through Stop, so users are saved and handlers are removed just as on a
            // normal stop.
            Stop();
        }

        protected override bool Install()
        {
            logService.Info("LanTalk service received an Install command.");
            // Install and Uninstall only write a log entry and report success.
            return true;
        }

        protected override bool Uninstall()
        {
            logService.Info("LanTalk service received an Uninstall command");
            return true;
        }

        private void OnServerStarted(object sender, TimedEventArgs ea)
        {
            logService.Info(String.Format("LanTalk started on port {0}", server.Port.ToString()));
        }

        private void OnServerStopped(object sender, TimedEventArgs ea)
        {
            logService.Info("LanTalk server stopped.");
        }

        private void OnClientDisconnected(object sender, ClientEventArgs ea)
        {
            ClientManager manager = ea.ClientManager;
            System.Net.IPEndPoint ep = manager.IPEndPoint;
            lock (sb)
            {
                // Setting the length back to zero lets the buffer be reused without allocating a
                // new one.
                sb.Remove(0, sb.Length);
                sb.Append("Client from ");
                sb.Append(ep.ToString());
                sb.Append(" disconnected as " + manager.UserName);
                sb.Append(".");
                logService.Info(sb.ToString());
            }
        }

        private void OnLoginSuccess(object sender, ClientEventArgs ea)
        {
            ClientManager manager = ea.ClientManager;
            System.Net.IPEndPoint ep = manager.IPEndPoint;
            lock (sb)
            {
                sb.Remove(0, sb.Length);
                sb.Append("Client from ");
                sb.Append(ep.ToString());
                sb.Append(" authenticated as " + manager.UserName);
                sb.Append(". Last login on ");
                // These are the previous login's time and address, stored in the user's data,
                // added after the current endpoint.
                sb.Append(CoreCommon.ToShortHourDate(manager.UserData.LastSeen));
                sb.Append(" from ");
                sb.Append(manager.UserData.LastIp.ToString());
                logService.Info(sb.ToString());
            }
        }

        private void OnLoginFailed(object sender, ClientEventArgs ea)
        {
            ClientManager manager = ea.ClientManager;
            System.Net.IPEndPoint ep = manager.IPEndPoint;
            lock (sb)
            {
                sb.Remove(0, sb.Length);
                sb.Append("Client from ");
                sb.Append(ep.ToString());
                sb.Append(" failed as ");
                sb.Append(manager.UserName);
                sb.Append(". ");
                // The event's Args object is appended through ToString as the detail of the
                // failure.
                sb.Append(ea.Args.ToString());
                logService.Info(sb.ToString());
            }
        }

        private void OnMessage(object sender, ClientEventArgs ea)
        {
            ClientManager manager = ea.ClientManager;
            ChatSocket chatSocket = manager.ChatSocket;
            // Only public and private messages are logged; other commands pass through
            // silently.
            if (chatSocket.Command == ChatCommand.Message ||
                chatSocket.Command == ChatCommand.PrivateMessage)
            {
                // Only ResponsePacket metadata is logged. Any other metadata type, or null, is
                // skipped without a log entry.
                ResponsePacket rp = chatSocket.Metadata as ResponsePacket;
                if (rp != null)
                    LogMessage(DateTime.Now, rp.From, rp.To, rp.Response);
            }
        }

        /// <summary>
        /// Writes one line of the form "from -&gt; to: message", for example "A -&gt; B: hello".
        /// The eventTime parameter does not appear in the text.
        /// </summary>
        private void LogMessage(DateTime eventTime, string from, string to, string message)
        {
            lock (sb)
            {
                sb.Remove(0, sb.Length);
                sb.Append(from);
                sb.Append(" -> ");
                sb.Append(to);
                sb.Append(": ");
                sb.Append(message);
                logService.Info(sb.ToString());
            }
        }
    }
}
