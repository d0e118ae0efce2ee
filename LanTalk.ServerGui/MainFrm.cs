/*
 * Runs the chat server's main window: menus start and stop the shared ChatServer, and the Messages
 * tab logs what the server reports. StartServer subscribes this form to the server's events and
 * loads the users; StopServer saves the users, stops the server and unsubscribes, so the two calls
 * work as a pair. Server events can arrive off the UI thread, so each OnX handler marshals to the
 * UI thread before its Delegate counterpart writes a log line, and the handlers share one
 * StringBuilder under a lock. When the setting allows it, minimizing hides the window behind a
 * tray icon whose balloon text reports the server state, and both exit routes go through
 * HandleAppExit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Net;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using Netis.Core;
using Netis.Core.Forms;
using Netis.Core.Services;
using Netis.Core.Settings;
using Netis.Core.Helpers;
using Netis.Core.Win32;
using LanTalk.Core;
using LanTalk.Server;

namespace LanTalk.ServerGui {
    /// <summary>
    /// The single window is reached through Instance because the constructor is private.
    /// </summary>
    internal class MainFrm : Form {
        /// <summary>
        /// The values match the order in which InitializeComponent adds the pages to tabMain,
        /// Messages at index 0 and Clients at 1, so the casts in tabMain_SelectedIndexChanged
        /// depend on that order.
        /// </summary>
        private enum Tabs {
            Messages,
            Clients
        };
        
        #region singleton class pattern
        private static MainFrm instance;

        /// <summary>
        /// Builds the form on the first read and returns the same object on every later read.
        /// </summary>
        public static MainFrm Instance {
            get {
                if(instance == null) {
					System.Threading.Mutex lck = new System.Threading.Mutex();
					lck.WaitOne();
                    if(instance == null) {
                        instance = new MainFrm();
                    }
                    lck.Close();
                }
                return instance;
            }
        }
        /// <summary>
        /// InitializeComponent must run first, because everything below uses its menus and panels,
        /// and auto connect calls StartServer before the constructor returns.
        /// </summary>
        private MainFrm() {
            InitializeComponent();
            // The two tab page controls are created here and docked to fill the designer panels
            // that host them.
            if (tabMessages == null) {
                tabMessages = new TabPageMessages();
                tabMessages.Dock = DockStyle.Fill;
                pnlMessages.Controls.Add(tabMessages);
                this.tabPageMessages.Select();
            }
            if(tabClients == null) {
                tabClients = new TabPageClients();
                tabClients.Dock = DockStyle.Fill;
                this.pnlClients.Controls.Add(tabClients);
            }

            persistFormState = new PersistFormState();
            persistFormState.Parent = this;

			// Both reads fall back to false, so with no stored settings the window neither
			// minimizes to the tray nor starts the server on its own.
			bool minToTray = ServerApp.Settings.GetSetting<bool>(ApplicationSettings.MinToTray.GetValue(), false, AppSettings.Default.GetValue());
            bool autoConnect = ServerApp.Settings.GetSetting<bool>(ApplicationSettings.AutoConnect.GetValue(), false, AppSettings.Default.GetValue());

            mnuMinToTray.Checked = minToTray;
            // Stop stays disabled until ServerStartedDelegate sees the server Online.
            this.mnuStopServer.Enabled = false;
            if(autoConnect) {
				StartServer();
            }
        }
        #endregion
        #region member variables
        /// <summary>
        /// These are the Win32 ShowWindow commands SW_HIDE and SW_SHOW, passed to User32.ShowWindow
        /// to hide and restore the window around the tray icon.
        /// </summary>
        private const int SwHide = 0;
        private const int SwShow = 5;

        /// <summary>
        /// One scratch buffer shared by the log handlers; each clears it and builds its message
        /// inside lock(textBuffer), so two messages never mix.
        /// </summary>
        StringBuilder textBuffer = new StringBuilder();
        NotifyIcon trayIcon;
        /// <summary>
        /// Null until StartServer or StopServer first takes ChatServer.Instance;
        /// ConstructTrayMessage reports a null server as offline.
        /// </summary>
        ChatServer server;
        TabPageMessages tabMessages;
        TabPageClients tabClients;
        PersistFormState persistFormState;
        /// <summary>
        /// Set once by HandleAppExit and never cleared, so the exit sequence runs at most once.
        /// </summary>
        bool exiting;
        #endregion
        #region event handlers
        private void MainFrm_FormClosing(object sender, FormClosingEventArgs e) {
            HandleAppExit();
        }

        private void mnuExit_Click(object sender, EventArgs e) {
            HandleAppExit();
        }

        /// <summary>
        /// Closing the form and choosing Exit both end here; StopServer saves the users and stops the
        /// server before Application.Exit so its listeners do not outlive the window.
        /// Application.Exit raises FormClosing again under Mono, which must not exit a second time.
        /// </summary>
        private void HandleAppExit() {
            if(exiting) {
                return;
            }
            exiting = true;
            if(server != null) {
                StopServer();
            }
            Application.Exit();
        }

        private void mnuStartServer_Click(object sender, EventArgs e) {
			StartServer();
        }

        private void mnuStopServer_Click(object sender, EventArgs e) {
            StopServer();
        }

        /// <summary>
        /// CheckOnClick has already flipped Checked when Click fires, so value is the new state; it
        /// is written to file at once, and MainFrm_Resize reads the setting again on each resize.
        /// </summary>
        private void mnuMinToTray_Click(object sender, EventArgs e) {
            bool value = mnuMinToTray.Checked;
            ServerApp.Settings.SetSetting(ApplicationSettings.MinToTray.GetValue(), value, AppSettings.Default.GetValue());
            ServerApp.Settings.SaveSettingsToFile();
        }

        /// <summary>
        /// A form shown with ShowDialog is not disposed when it closes, so it is disposed
        /// explicitly here; the same holds for UsersFrm.
        /// </summary>
        private void mnuAbout_Click(object sender, EventArgs e) {
            Core.AboutFrm aboutFrm = new Core.AboutFrm();
            aboutFrm.ShowDialog();
            aboutFrm.Dispose();
        }
        #endregion
        #region Server's event handlers
        /// <summary>
        /// Start is disabled first so a second click cannot attach the handlers twice; if
        /// Start(false) fails, StopServer detaches them and the Stopped handler re-enables the menu.
        /// </summary>
        private void StartServer() {
            this.mnuStartServer.Enabled = false;
            if (server == null) {
                server = ChatServer.Instance;
            }
            server.Started += new TimedEventHandler(OnServerStarted);
            server.Stopped += new TimedEventHandler(OnServerStopped);
            server.ClientDisconnected += new ClientEventHandler(OnClientDisconnected);
            server.LoginSuccess += new ClientEventHandler(OnLoginSuccess);
            server.LoginFailed += new ClientEventHandler(OnLoginFailed);
            server.PasswordChanged += new ClientEventHandler(OnPasswordChanged);
            server.Message += new ClientEventHandler(OnMessage);
            // Users are loaded before Start, mirroring StopServer, which saves them before Stop.
            UserManager.Instance.Load();
            if(!server.Start(false)) {
                StopServer();
            }
        }

        /// <summary>
        /// Also runs when a start fails and on exit, so it must tolerate a server that never came
        /// online.
        /// </summary>
        private void StopServer() {
            this.mnuStopServer.Enabled = false;
            if (server == null) {
                server = ChatServer.Instance;
            }
            // Stop runs before the handlers are removed, so a Stopped event raised during Stop
            // still reaches OnServerStopped and re-enables Start.
            UserManager.Instance.Save();
            server.Stop();
            // A new delegate removes the one added in StartServer because delegates compare equal
            // by target and method.
            server.Started -= new TimedEventHandler(OnServerStarted);
            server.Stopped -= new TimedEventHandler(OnServerStopped);
            server.ClientDisconnected -= new ClientEventHandler(OnClientDisconnected);
            server.LoginSuccess -= new ClientEventHandler(OnLoginSuccess);
            server.LoginFailed -= new ClientEventHandler(OnLoginFailed);
            server.PasswordChanged -= new ClientEventHandler(OnPasswordChanged);
            server.Message -= new ClientEventHandler(OnMessage);
        }

        /// <summary>
        /// InvokeRequired is true when the server raises the event on another thread; BeginInvoke
        /// queues the work on the UI thread without blocking the server, and on the UI thread the
        /// call runs directly. Every OnX handler below follows this pattern.
        /// </summary>
        private void OnServerStarted(object sender, TimedEventArgs ea) {
            if (this.InvokeRequired) {
                TimedEventHandler c = new TimedEventHandler(this.ServerStartedDelegate);
                this.BeginInvoke(c, new object[] { sender, ea });
            } else this.ServerStartedDelegate(sender, ea);
        }

        private void ServerStartedDelegate(object sender, TimedEventArgs ea) {
            // The menus switch only when the status is Online; the start line is logged in any
            // case.
            if (server.Status == ServerStatus.Online) {
                this.mnuStartServer.Enabled = false;
                this.mnuStopServer.Enabled = true;
            }

            lock (textBuffer) {
                // Clearing with Remove keeps the buffer's capacity; the result reads like "Server
                // started on <ip>:<port>".
                textBuffer.Remove(0, textBuffer.Length);
                textBuffer.Append("Server started on ");
                textBuffer.Append(server.Ip.ToString());
                textBuffer.Append(":");
                textBuffer.Append(server.Port.ToString());

                // LogMessage takes time, sender, recipient and text, in the order the handlers
                // here pass them; server notices go from Server to All.
                tabMessages.LogMessage(ea.EventTime,
                    UserStrings.Server.GetValue(),
                    UserStrings.All.GetValue(),
                    textBuffer.ToString());
            }

        }

        private void OnServerStopped(object sender, TimedEventArgs ea) {
            if (this.InvokeRequired) {
                TimedEventHandler c = new TimedEventHandler(this.ServerStoppedDelegate);
                this.BeginInvoke(c, new object[] { sender, ea });
            } else this.ServerStoppedDelegate(sender, ea);
        }

        private void ServerStoppedDelegate(object sender, TimedEventArgs ea) {
            // Start is re-enabled only once the server reports Offline, the one place it is turned
            // back on after StartServer disables it.
            if (server.Status == ServerStatus.Offline) {
                this.mnuStartServer.Enabled = true;
                this.mnuStopServer.Enabled = false;
            }
            tabMessages.LogMessage(ea.EventTime, 
                                    UserStrings.Server.GetValue(), 
                                    UserStrings.All.GetValue(), 
                                    "Server stopped.");
        }

        private void OnClientDisconnected(object sender, ClientEventArgs ea) {
            if (this.InvokeRequired) {
                ClientEventHandler c = new ClientEventHandler(this.ClientDisconnectedDelegate);
                this.BeginInvoke(c, new object[] { sender, ea });
            } else this.ClientDisconnectedDelegate(sender, ea);
        }

        /// <summary>
        /// A disconnect is logged as sent by the user to the server, the reverse of the other
        /// notices.
        /// </summary>
        private void ClientDisconnectedDelegate(object sender, ClientEventArgs ea) {
            ClientManager client = ea.ClientManager;
            tabMessages.LogMessage(ea.EventTime, 
                                    client.UserName, 
                                    UserStrings.Server.GetValue(), 
                                    "Disconnecting from server.");
        }

        private void OnLoginSuccess(object sender, ClientEventArgs ea) {
            if (this.InvokeRequired) {
                ClientEventHandler c = new ClientEventHandler(this.LoginSuccessDelegate);
                this.BeginInvoke(c, new object[] { sender, ea });
            } else this.LoginSuccessDelegate(sender, ea);
        }
        /// <summary>
        /// The text combines the current endpoint with the previous LastSeen and LastIp from the
        /// user's stored data.
        /// </summary>
        private void LoginSuccessDelegate(object sender, ClientEventArgs ea) {
            ClientManager client = ea.ClientManager;
            IPEndPoint ipe = client.IPEndPoint;

            lock(textBuffer) {
                textBuffer.Remove(0, textBuffer.Length);
                textBuffer.Append("Client ");
                textBuffer.Append(client.UserName);
                textBuffer.Append(" from ");
                textBuffer.Append(ipe.ToString());
                textBuffer.Append(" authenticated. Last login on ");
                // LastSeen and LastIp are printed as stored, so the line shows the previous login
                // as the log records it.
                textBuffer.Append(client.UserData.LastSeen.ToString());
                textBuffer.Append(" from ");
                textBuffer.Append(client.UserData.LastIp.ToString());
            
                tabMessages.LogMessage(ea.EventTime, 
                                        UserStrings.Server.GetValue(), 
                                        UserStrings.All.GetValue(), 
                                        textBuffer.ToString());
            }
        }

        private void OnLoginFailed(object sender, ClientEventArgs ea) {
            if (this.InvokeRequired) {
                ClientEventHandler c = new ClientEventHandler(this.LoginFailedDelegate);
                this.BeginInvoke(c, new object[] { sender, ea });
            } else this.LoginFailedDelegate(sender, ea);
        }
        /// <summary>
        /// The user name here is the one the client tried to log in as.
        /// </summary>
        private void LoginFailedDelegate(object sender, ClientEventArgs ea) {
            ClientManager client = ea.ClientManager;
            IPEndPoint ipe = client.IPEndPoint;

            lock (textBuffer) {
                textBuffer.Remove(0, textBuffer.Length);
                textBuffer.Append("Client from ");
                textBuffer.Append(ipe.ToString());
                textBuffer.Append(" failed to authenticate as ");
                textBuffer.Append(client.UserName);
                textBuffer.Append(". Disconnected.");

                tabMessages.LogMessage(ea.EventTime, 
                                        UserStrings.Server.GetValue(), 
                                        UserStrings.All.GetValue(), 
                                        textBuffer.ToString());
            }
        }

        private void OnPasswordChanged(object sender, ClientEventArgs ea) {
            if (this.InvokeRequired) {
                ClientEventHandler c = new ClientEventHandler(this.PasswordChangedDelegate);
                this.BeginInvoke(c, new object[] { sender, ea });
            } else this.PasswordChangedDelegate(sender, ea);
        }

        /// <summary>
        /// Only the request is logged; the text does not say whether the change succeeded.
        /// </summary>
        private void PasswordChangedDelegate(object sender, ClientEventArgs ea) {
            ClientManager client = ea.ClientManager;
            IPEndPoint ipe = client.IPEndPoint;

            lock (textBuffer) {
                textBuffer.Remove(0, textBuffer.Length);
                textBuffer.Append("Client from ");
                textBuffer.Append(ipe.ToString());
                textBuffer.Append(" requested password change for ");
                textBuffer.Append(client.UserName);
                textBuffer.Append(".");

                tabMessages.LogMessage(ea.EventTime, 
                                        UserStrings.Server.GetValue(), 
                                        UserStrings.All.GetValue(), 
                                        textBuffer.ToString());
            }
        }
        private void OnMessage(object sender, ClientEventArgs ea) {
            if (this.InvokeRequired) {
                ClientEventHandler c = new ClientEventHandler(this.OnMessageDelegate);
                this.BeginInvoke(c, new object[] { sender, ea });
            } else this.OnMessageDelegate(sender, ea);
        }

        /// <summary>
        /// Only Message and PrivateMessage commands whose Metadata is a ResponsePacket are logged,
        /// using the packet's own From and To; every other command or metadata type is dropped
        /// without a log line.
        /// </summary>
        private void OnMessageDelegate(object sender, ClientEventArgs ea) {
            ClientManager client = ea.ClientManager;
            ChatSocket cs = client.ChatSocket;
            if(cs.Command == ChatCommand.Message || cs.Command == ChatCommand.PrivateMessage) {
                ResponsePacket rp = cs.Metadata as ResponsePacket;
                if(rp != null) {
                    tabMessages.LogMessage(ea.EventTime, 
                                            rp.From, 
                                            rp.To, 
                                            rp.Response);
                }
            }
        }
        #endregion

        private void mnuUsers_Click(object sender, EventArgs e) {
            UsersFrm usersFrm = new UsersFrm();
            usersFrm.ShowDialog();
            usersFrm.Dispose();
        }

        #region tray icon handlers
        private void MainFrm_Resize(object sender, EventArgs e) {
            // Like the constructor, this read defaults to false, so a missing setting does not
            // minimize to the tray.
            bool minToTray = ServerApp.Settings.GetSetting<bool>(ApplicationSettings.MinToTray.GetValue(), false, AppSettings.Default.GetValue());
            // With the option off, a minimized window stays on the taskbar and this handler does
            // nothing, not even the column refit.
            if (!minToTray && this.WindowState == FormWindowState.Minimized) {
                return;
            }
            // If the icon cannot be loaded, the window stays minimized but visible and only an
            // error is logged.
            if(this.WindowState == FormWindowState.Minimized) {
                Icon icon = ShellApi.GetAppIcon();
                if(icon != null) {
                    ShowTrayIcon(icon);
                    User32.ShowWindow(Handle, SwHide);
                } else {
                    LogService.Instance.Error("MinimizeToTray: Can't load application's icon!");
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
            } else {
                // Any resize other than minimizing refits the message log's columns to the new
                // width. Mono scales the form inside InitializeComponent, before the tab exists.
                tabMessages?.ResizeColumns();
            }
        }
        #endregion

        #region main tabcontrol selection changed
        /// <summary>
        /// The switch has a case for each Tabs value, and no case does anything yet.
        /// </summary>
        private void tabMain_SelectedIndexChanged(object sender, EventArgs e) {
            switch(tabMain.SelectedIndex) {
                case (int)Tabs.Messages:
                    break;
                case (int)Tabs.Clients:
                    break;
            }
        }
        #endregion
        #region Tray's events
        /// <summary>
        /// Hovering over the tray icon calls ShowTrayIcon again; the existing icon is reused, so
        /// this only refreshes the balloon with the current server state and repeats the hide.
        /// </summary>
        private void trayIcon_MouseMove(object sender, MouseEventArgs e) {
            Icon icon = ShellApi.GetAppIcon();
            if(icon != null) {
                ShowTrayIcon(icon);
                User32.ShowWindow(Handle, SwHide);
            } else {
                LogService.Instance.Error("MinimizeToTray: Can't load application's icon!");
            }
        }

        /// <summary>
        /// A click removes the tray icon and shows the window again.
        /// </summary>
        private void trayIcon_MouseClick(object sender, MouseEventArgs e) {
            HideTrayIcon();
            User32.ShowWindow(Handle, SwShow);
        }
        #endregion

        #region tray icon operations
        /// <summary>
        /// The icon and its mouse handlers are set up only when no icon exists; later calls only
        /// update and show the balloon text.
        /// </summary>
        private void ShowTrayIcon(Icon icon) {
            if(trayIcon == null) {
                trayIcon = new NotifyIcon();
                trayIcon.Icon = icon;
                trayIcon.BalloonTipIcon = ToolTipIcon.Info;
                trayIcon.BalloonTipTitle = CoreCommon.CommonDialogTitle;
                trayIcon.Visible = true;

                trayIcon.MouseMove += new MouseEventHandler(trayIcon_MouseMove);
                trayIcon.MouseClick += new MouseEventHandler(trayIcon_MouseClick);
            }
            // The text is rebuilt on every call, so the balloon always shows the current state,
            // client count included.
            trayIcon.BalloonTipText = ConstructTrayMessage();
            trayIcon.ShowBalloonTip(10);
        }

        private void HideTrayIcon() {
            if(trayIcon != null) {
                // Mono still raises MouseMove on a disposed icon, which would build a new one.
                trayIcon.MouseMove -= new MouseEventHandler(trayIcon_MouseMove);
                trayIcon.Dispose();
                trayIcon = null;
            }
        }

        /// <summary>
        /// Online gives "Server online since &lt;date&gt; - &lt;time&gt;", then "Listening on
        /// [&lt;ip&gt;, &lt;port&gt;]" and "Clients connected: 3" on following lines; Offline gives
        /// "Server stopped.\n"; a null server gives "Server offline.\n".
        /// </summary>
        private string ConstructTrayMessage() {
            if(server == null) {
                return "Server offline.\n";
            }

            StringBuilder tipBuffer = new StringBuilder("Server ");
            switch(server.Status) {
                case ServerStatus.Online:
                    tipBuffer.Append("online since ");
                    tipBuffer.Append(server.ConnectedOn.ToShortDateString());
                    tipBuffer.Append(" - ");
                    tipBuffer.Append(server.ConnectedOn.ToShortTimeString());
                    tipBuffer.Append('\n');
                    break;
                case ServerStatus.Offline:
                    tipBuffer.Append("stopped.\n");
                    break;
                default:
                    tipBuffer.Append("in unknown state.\n");
                    break;
            }
            
            // The address and the client count are added only when Online; a server in any other
            // state gets the single status line.
            if(server.Status == ServerStatus.Online) {
                tipBuffer.Append("Listening on [");
                tipBuffer.Append(server.Ip.ToString());
                tipBuffer.Append(", ");
                tipBuffer.Append(server.Port.ToString());
                tipBuffer.Append("]\n");

                tipBuffer.Append("Clients connected: ");
                tipBuffer.Append(server.ClientCount);
            }
            return tipBuffer.ToString();
        }
        #endregion

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MenuStrip mnuMain;
        private System.Windows.Forms.ToolStripMenuItem mnuFile;
        private System.Windows.Forms.ToolStripMenuItem mnuOperations;
        private System.Windows.Forms.ToolStripMenuItem mnuStartServer;
        private System.Windows.Forms.ToolStripMenuItem mnuStopServer;
        private System.Windows.Forms.ToolStripMenuItem mnuOptions;
        private System.Windows.Forms.TabControl tabMain;
        private System.Windows.Forms.TabPage tabPageMessages;
        private System.Windows.Forms.Panel pnlMessages;
        private System.Windows.Forms.ToolStripMenuItem mnuExit;
        private System.Windows.Forms.ToolStripMenuItem mnuMinToTray;
        private System.Windows.Forms.ToolStripMenuItem mnuUsers;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem mnuAbout;
        private System.Windows.Forms.TabPage tabPageClients;
        private System.Windows.Forms.Panel pnlClients;

        /// <summary>
        /// Only the designer's components container is disposed here; the tray icon is released by
        /// HideTrayIcon.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Besides building menus and tabs, this wires the form's Resize and FormClosing and every
        /// menu Click to the handlers above, so renaming a handler means changing it here too.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainFrm));
            this.mnuMain = new System.Windows.Forms.MenuStrip();
            this.mnuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuOperations = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuStartServer = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuStopServer = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuUsers = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuMinToTray = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.tabMain = new System.Windows.Forms.TabControl();
            this.tabPageMessages = new System.Windows.Forms.TabPage();
            this.pnlMessages = new System.Windows.Forms.Panel();
            this.tabPageClients = new System.Windows.Forms.TabPage();
            this.pnlClients = new System.Windows.Forms.Panel();
            this.mnuMain.SuspendLayout();
            this.tabMain.SuspendLayout();
            this.tabPageMessages.SuspendLayout();
            this.tabPageClients.SuspendLayout();
            this.SuspendLayout();
            // 
            // mnuMain
            // 
            this.mnuMain.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.mnuMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.mnuFile,
                this.mnuOperations,
                this.mnuOptions,
                this.mnuAbout});
            this.mnuMain.Location = new System.Drawing.Point(0, 0);
            this.mnuMain.Name = "mnuMain";
            this.mnuMain.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.mnuMain.Size = new System.Drawing.Size(857, 24);
            this.mnuMain.TabIndex = 0;
            // 
            // mnuFile
            // 
            this.mnuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.mnuExit});
            this.mnuFile.Name = "mnuFile";
            this.mnuFile.Size = new System.Drawing.Size(35, 20);
            this.mnuFile.Text = "&File";
            // 
            // mnuExit
            // 
            this.mnuExit.Name = "mnuExit";
            this.mnuExit.Size = new System.Drawing.Size(103, 22);
            this.mnuExit.Text = "&Exit";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // mnuOperations
            // 
            this.mnuOperations.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.mnuStartServer,
                this.mnuStopServer,
                this.toolStripMenuItem1,
                this.mnuUsers});
            this.mnuOperations.Name = "mnuOperations";
            this.mnuOperations.Size = new System.Drawing.Size(72, 20);
            this.mnuOperations.Text = "&Operations";
            // 
            // mnuStartServer
            // 
            this.mnuStartServer.Image = ((System.Drawing.Image)(resources.GetObject("mnuStartServer.Image")));
            this.mnuStartServer.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.mnuStartServer.Name = "mnuStartServer";
            this.mnuStartServer.Size = new System.Drawing.Size(152, 22);
            this.mnuStartServer.Text = "&Start server";
            this.mnuStartServer.Click += new System.EventHandler(this.mnuStartServer_Click);
            // 
            // mnuStopServer
            // 
            this.mnuStopServer.Image = ((System.Drawing.Image)(resources.GetObject("mnuStopServer.Image")));
            this.mnuStopServer.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.mnuStopServer.Name = "mnuStopServer";
            this.mnuStopServer.Size = new System.Drawing.Size(152, 22);
            this.mnuStopServer.Text = "S&top server";
            this.mnuStopServer.Click += new System.EventHandler(this.mnuStopServer_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(149, 6);
            // 
            // mnuUsers
            // 
            this.mnuUsers.Name = "mnuUsers";
            this.mnuUsers.Size = new System.Drawing.Size(152, 22);
            this.mnuUsers.Text = "&Manage users";
            this.mnuUsers.Click += new System.EventHandler(this.mnuUsers_Click);
            // 
            // mnuOptions
            // 
            this.mnuOptions.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.mnuMinToTray});
            this.mnuOptions.Name = "mnuOptions";
            this.mnuOptions.Size = new System.Drawing.Size(56, 20);
            this.mnuOptions.Text = "O&ptions";
            // 
            // mnuMinToTray
            // 
            this.mnuMinToTray.CheckOnClick = true;
            this.mnuMinToTray.Name = "mnuMinToTray";
            this.mnuMinToTray.Size = new System.Drawing.Size(197, 22);
            this.mnuMinToTray.Text = "Minimize to system tray";
            this.mnuMinToTray.Click += new System.EventHandler(this.mnuMinToTray_Click);
            // 
            // mnuAbout
            // 
            this.mnuAbout.Name = "mnuAbout";
            this.mnuAbout.Size = new System.Drawing.Size(48, 20);
            this.mnuAbout.Text = "&About";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            // 
            // tabMain
            // 
            this.tabMain.Controls.Add(this.tabPageMessages);
            this.tabMain.Controls.Add(this.tabPageClients);
            this.tabMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabMain.Location = new System.Drawing.Point(0, 24);
            this.tabMain.Name = "tabMain";
            this.tabMain.SelectedIndex = 0;
            this.tabMain.Size = new System.Drawing.Size(857, 575);
            this.tabMain.TabIndex = 1;
            this.tabMain.SelectedIndexChanged += new System.EventHandler(this.tabMain_SelectedIndexChanged);
            // 
            // tabPageMessages
            // 
            this.tabPageMessages.Controls.Add(this.pnlMessages);
            this.tabPageMessages.Location = new System.Drawing.Point(4, 22);
            this.tabPageMessages.Name = "tabPageMessages";
            this.tabPageMessages.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageMessages.Size = new System.Drawing.Size(849, 549);
            this.tabPageMessages.TabIndex = 0;
            this.tabPageMessages.Text = "Messages";
            this.tabPageMessages.UseVisualStyleBackColor = true;
            // 
            // pnlMessages
            // 
            this.pnlMessages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMessages.Location = new System.Drawing.Point(3, 3);
            this.pnlMessages.Name = "pnlMessages";
            this.pnlMessages.Size = new System.Drawing.Size(843, 543);
            this.pnlMessages.TabIndex = 0;
            // 
            // tabPageClients
            // 
            this.tabPageClients.Controls.Add(this.pnlClients);
            this.tabPageClients.Location = new System.Drawing.Point(4, 22);
            this.tabPageClients.Name = "tabPageClients";
            this.tabPageClients.Size = new System.Drawing.Size(849, 549);
            this.tabPageClients.TabIndex = 1;
            this.tabPageClients.Text = "Clients";
            this.tabPageClients.UseVisualStyleBackColor = true;
            // 
            // pnlClients
            // 
            this.pnlClients.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlClients.Location = new System.Drawing.Point(0, 0);
            this.pnlClients.Name = "pnlClients";
            this.pnlClients.Size = new System.Drawing.Size(849, 549);
            this.pnlClients.TabIndex = 1;
            // 
            // MainFrm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(857, 599);
            this.Controls.Add(this.tabMain);
            this.Controls.Add(this.mnuMain);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.mnuMain;
            this.Name = "MainFrm";
            this.Text = "Chat server";
            this.Resize += new System.EventHandler(this.MainFrm_Resize);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainFrm_FormClosing);
            this.mnuMain.ResumeLayout(false);
            this.mnuMain.PerformLayout();
            this.tabMain.ResumeLayout(false);
            this.tabPageMessages.ResumeLayout(false);
            this.tabPageClients.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }

    #region enums
    /// <summary>
    /// The form passes these members through GetValue() as setting keys when it reads and saves
    /// them in the constructor, mnuMinToTray_Click and MainFrm_Resize.
    /// </summary>
    enum ApplicationSettings {
        [StrEnum("AutoConnect")]
        AutoConnect,
        [StrEnum("MinimizeToTray")]
        MinToTray,
    };
    #endregion
}
