/*
 * Runs the chat client's main window: it signs in through the shared Client, turns the client's
 * events into window changes and sends typed text as public or private chat packets. Client events
 * can arrive on another thread, so each handler re-posts itself with BeginInvoke before touching
 * controls, and ConnectedStateChangeDelegate rebuilds the window for the connected or disconnected
 * state. CommandReceivedDelegate routes incoming commands to handlers that fill the user list and
 * write to the public tab or to a per-user tab found or created by ActivateMessagePage. Closing
 * normally minimizes the window, optionally to a tray icon, unless applicationExiting has been set
 * by Quit or by a session end. Private tabs are archived when removed, all tabs every 15 minutes
 * while connected, and the public tab also on disconnect and Quit.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using Luo = WeifenLuo.WinFormsUI.Docking;
using LanTalk.Core;
using Netis.Core.Settings;
using Netis.Core.Helpers;
using Netis.Core.Win32;
using Netis.Core.Forms;
using Netis.Core.Services;
using FormUtils;

namespace LanTalk.Client
{
	/// <summary>
	/// Only built through Instance, since the constructor is private.
	/// </summary>
	public class MainFrm : BaseForm
	{
		/// <summary>
		/// Column indexes of lvwClients; Name (0) is its only column, used by the sorter and to
		/// read a nick on double-click.
		/// </summary>
		private enum ColClients
		{
			Name = 0
		}
		
		#region Members
		
		/// <summary>
		/// Backs Instance; null until it is first read.
		/// </summary>
		private static MainFrm instance;
		
		private SettingService settings = ClientApp.Settings;
		
		/// <summary>
		/// Name given to the public tab. A fresh Guid each run cannot match a nick, which
		/// ActivateMessagePage uses as a private tab's Name, so dockMain_ContentRemoved and the tab
		/// lookup can tell the public tab apart.
		/// </summary>
		private readonly string idPublicMessages = Guid.NewGuid ().ToString ();
		
		private PersistFormState persistFormState;
		
		/// <summary>
		/// Public messages tab; a new one is created on each connect and it is archived, disposed
		/// and reset to null on disconnect.
		/// </summary>
		private MessageDockContent dockPublic;
		/// <summary>
		/// Created on the first connect and reused afterwards; started on connect, stopped on
		/// disconnect.
		/// </summary>
		private System.Windows.Forms.Timer tmAutoSave;
		
		/// <summary>
		/// The shared client object whose events this form subscribes to.
		/// </summary>
		private Client client = Client.Instance;
		
		/// <summary>
		/// Lets TaskbarNotifier tell whether an earlier notifier still exists; tbNotifier holds the
		/// last one returned.
		/// </summary>
		private WeakReference wrNotifier;
		private TaskbarNotifier tbNotifier;
		
		/// <summary>
		/// Set by Quit or by Windows ending the session; while false, FormClosing may cancel the
		/// close and minimize instead.
		/// </summary>
		private bool applicationExiting = false;
		
		#endregion
		
		#region Properties
		
		/// <summary>
		/// Single instance of the main form.
		/// </summary>
		public static MainFrm Instance
		{
			// Builds the form on first access and returns that same object on every later access.
			get {
				if (instance == null) {
					Mutex mutex = new Mutex();
					mutex.WaitOne();
					if (instance == null) {
						instance = new MainFrm();
					}
					mutex.Close();
				}
				return instance;
			}
		}
		
		public Client Client
		{
			get { return client; }
		}
		
		public TaskbarNotifier TaskbarNotifier
		{
			get {
				// A new notifier is made when none exists yet or the earlier one has been
				// collected; otherwise the live one is reused.
				if (wrNotifier == null || !wrNotifier.IsAlive) {
					tbNotifier = new TaskbarNotifier(
						TaskbarNotifier.TaskbarNotifierType.LeftRight);
					wrNotifier = new WeakReference(tbNotifier);
					wrNotifier.Target = tbNotifier;
				} else {
					tbNotifier = (TaskbarNotifier)wrNotifier.Target;
				}
				return tbNotifier;
			}
		}
		
		public string SessionPath
		{
			get {
				// Null or empty user goes to a shared "Unknown session" folder. For user "bob" the
				// path is UserDataPath + "/bob/", always ending with the directory separator.
				string sep = Path.DirectorySeparatorChar.ToString ();
				if (Client.User == null || Client.User == string.Empty) {
					return ClientApp.UserDataPath + sep + "Unknown session" + sep;
				} else {
					return ClientApp.UserDataPath + sep + Client.User + sep;
				}
			}
		}
		
		#endregion
		
		#region Setup

		/// <summary>
		/// Initialize new instance of MainFrm.
		/// </summary>
		private MainFrm ()
		{
			// Builds all designer controls first, since every handler below uses them.
			InitializeComponent();
			
			if (persistFormState == null) {
				persistFormState = new PersistFormState();
				persistFormState.Parent = this;
			}
			// Startup work waits for Load, when the window can be shown and the login form
			// embedded in it.
			Load += OnLoad;
		}
		
		void OnLoad (object sender, EventArgs e)
		{
			// Sets title, menus, tray icon and user list to match the client's current state
			// before deciding whether to connect.
			ConnectedStateChangeDelegate (this, EventArgs.Empty);
			
			SetupListView ();
			
			// AutoConnect defaults to false, so with nothing stored the login window appears;
			// stored user name and password default to empty strings.
			bool connect = settings.GetSetting (
				StrEnum.GetValue (ApplicationSettings.AutoConnect), false,
				StrEnum.GetValue (AppSettings.ApplicationSettings));
			
			if (connect) {
				string user = settings.GetSetting (
					StrEnum.GetValue (ApplicationSettings.UserName), "",
					StrEnum.GetValue (AppSettings.ApplicationSettings));
				string pwd = settings.GetSetting (
					StrEnum.GetValue (ApplicationSettings.UserPwd), "",
					StrEnum.GetValue (AppSettings.ApplicationSettings));
				
				ConnectClient (user, pwd);
			} else {
				ShowLoginWindow ();
			}
		}

		private void SetupListView()
		{
			// Attaches a sorter to the list that compares the only column as strings.
			ListViewSorter lvw = new ListViewSorter (lvwClients);
			lvw.Comparers[(int) ColClients.Name] = ListViewSorter.CompareStrings;
		}

		private void ShowLoginWindow()
		{
			LoginFrm frm = new LoginFrm ();
			// The main form is shown first so that the login form, embedded as a child control
			// rather than a separate window, appears inside it.
			Show ();
			frm.TopLevel = false;
			frm.Parent = this;
			frm.Show ();
			
			// Centered from the outer sizes after showing; a 654x574 form and a 300x200 login form
			// give (177, 187).
			frm.Location = new Point ((this.Width - frm.Width) / 2,
									(this.Height - frm.Height) / 2);
		}
		
		/// <summary>
		/// Setup the tab order manager.
		/// </summary>
		protected override void SetupKbhAndTabOrder ()
		{
			tabOrderManager = new TabOrderManager (this);
			tabOrderManager.SetTabOrder (TabOrderManager.TabScheme.AcrossFirst);
		}
		
		/// <summary>
		/// Subscribe from the client events to the handler functions.
		/// </summary>
		private void SubscribeClientToEvents()
		{
			// Falls back to the shared instance if the field is null.
			if (client == null) {
				client = Client.Instance;
			}
			
			// Each subscribe must be paired with UnSubscribeClientFromEvents; subscribing twice
			// without it would run every handler twice per event.
			client.Connected 		+= OnConnected;
			client.ConnectFailed 	+= OnConnectFailed;
			client.Disconnected 	+= OnDisconnected;
			client.ServerDisconnected += OnServerDisconnected;
			client.CommandReceived 	+= OnCommandReceived;
		}
		
		/// <summary>
		/// Unsubscribe from the client events to the handler functions.
		/// </summary>
		private void UnSubscribeClientFromEvents()
		{
			if (client == null) {
				client = Client.Instance;
			}
			
			// Removing a handler that is not attached does nothing, so this is harmless after a
			// failed connect or when called more than once.
			client.Connected 		-= OnConnected;
			client.ConnectFailed 	-= OnConnectFailed;
			client.Disconnected 	-= OnDisconnected;
			client.ServerDisconnected -= OnServerDisconnected;
			client.CommandReceived 	-= OnCommandReceived;
		}
		
		/// <summary>
		/// Process windows messages (called by Windows).
		/// </summary>
		/// <param name="m">Message.</param>
		protected override void WndProc (ref Message m)
		{
			const int WM_QUERYENDSESSION = 0x11;
			const int WM_ENDSESSION = 0x16;
			
			// Windows is asking to end or is ending the session; marking the exit keeps
			// FormClosing from cancelling the close.
			if (m.Msg == WM_QUERYENDSESSION || m.Msg == WM_ENDSESSION) {
				applicationExiting = true;
			}
			
			base.WndProc (ref m);
		}
		
		/// <summary>
		/// Handle main window closing event.
		/// </summary>
		private void MainFrm_FormClosing (object sender, FormClosingEventArgs e)
		{
			// A user close is turned into a minimize. MinimizeOnClose defaults to true; with it
			// false the close proceeds, but MinimizeMainWnd still runs first.
			if (!applicationExiting) {
				bool minClose = settings.GetSetting (
					StrEnum.GetValue (ApplicationSettings.MinimizeOnClose), true,
					StrEnum.GetValue (AppSettings.Main));
				if (minClose) {
					e.Cancel = true;
				}
				MinimizeMainWnd ();
			}
		}
		
		/// <summary>
		/// Handle form state changed event.
		/// </summary>
		private void MainFrm_Resize (object sender, EventArgs e)
		{
			// Minimizing by any means goes through MinimizeMainWnd, which may move the window into
			// the tray.
			if (WindowState == FormWindowState.Minimized) {
				MinimizeMainWnd ();
			}
		}
		
		/// <summary>
		/// Event handler for the <i>OnLoginMnuClick</i> menu.
		/// </summary>
		private void OnFileLogin_Click (object sender, EventArgs e)
		{
			ShowLoginWindow ();
		}

		private void OnFileRestore_Click (object sender, EventArgs e)
		{
			User32.ShowWindow (this.Handle, 1);
			// TopMost brings the restored window in front of other windows.
			TopMost = true;
			Show ();
			
		}
		
		private void OnFileLogout_Click (object sender, EventArgs e)
		{
			mnuFileLogout.Enabled = !client.IsConnected;
			
			// Disconnect from server.
			client.Disconnect ();
		}
		
		private void OnActivityLog_Click (object sender, EventArgs e)
		{
			// Modal; disposed afterwards because a form shown with ShowDialog is not disposed when
			// it closes.
			ActivityLogFrm frm = new ActivityLogFrm ();
			frm.ShowDialog ();
			frm.Dispose ();
		}
		
		private void OnFileExport_Click (object sender, EventArgs e)
		{
			// Exports only the active tab; nothing happens when no message tab is active.
			MessageDockContent frm = dockMain.ActiveDocument as MessageDockContent;
			if (frm != null) {
				frm.SaveToFile ();
			}
		}
		
		/// <summary>
		/// Event handler for the <i>OnExitMnuClick</i> menu.
		/// </summary>
		private void OnFileExit_Click (object sender, EventArgs e)
		{
			// Set first so that FormClosing, raised as Application.Exit closes the form, lets the
			// close go through.
			applicationExiting = true;
			
			if (client != null) {
				// The public tab is saved below; the disconnect must not reach this form as it
				// closes, where its handlers would run on the client's thread and write it again.
				UnSubscribeClientFromEvents ();
				client.Disconnect ();
			}
			
			// The public tab is saved here, on disconnect and by the timer; ContentRemoved skips it.
			if (dockPublic != null) {
				dockPublic.SaveToArchive ();
			}
			
			Application.Exit ();
		}

		#endregion
		
		#region Authentication

		/// <summary>
		/// Connect client to server.
		/// </summary>
		/// <param name="user">Username.</param>
		/// <param name="pwd">Password.</param>
		public void ConnectClient (string user, string pwd)
		{
			// Login stays disabled until ConnectedStateChangeDelegate sees the client not
			// connected. Handlers are attached before Connect so a result raised during that call
			// still reaches them.
			mnuFileLogin.Enabled = false;
			
			// Register client delegates to receive event notifications.
			SubscribeClientToEvents();
			// Connect to the server.
			client.Connect (user, pwd);
		}
		
		private void OnConnected (object sender, TimedEventArgs ea)
		{
			// Client events may come from another thread; BeginInvoke queues the handler on the UI
			// thread without waiting, passing the same sender and args.
			if (InvokeRequired) {
				TimedEventHandler d = new TimedEventHandler (ConnectedDelegate);
				BeginInvoke (d, new object[] { sender, ea });
			} else {
				ConnectedDelegate (sender, ea);
			}
		}
		
		private void OnDisconnected (object sender, TimedEventArgs ea)
		{
			// Detached at once on the raising thread, so no later client events reach this form
			// after a disconnect; the next ConnectClient attaches them again.
			UnSubscribeClientFromEvents ();
			
			if (InvokeRequired) {
				// Reuses ConnectedDelegate, which only refreshes the window for the client's
				// current state.
				TimedEventHandler d = new TimedEventHandler (ConnectedDelegate);
				BeginInvoke (d, new object[] { sender, ea });
			} else {
				ConnectedDelegate (sender, ea);
			}
		}
		
		private void OnConnectFailed (object sender, TimedEventArgs ea)
		{
			if (InvokeRequired) {
				TimedEventHandler d = new TimedEventHandler (ConnectFailedDelegate);
				BeginInvoke (d, new object[] { sender, ea });
			} else {
				ConnectFailedDelegate (sender, ea);
			}
			
			if (dockPublic != null) {
				dockPublic.LogMessage ("Server connect failed.");
			}
		}
		
		/// <summary>
		/// On failure the handlers are detached on the UI thread, so a later ConnectClient
		/// subscribes exactly once again.
		/// </summary>
		private void ConnectFailedDelegate (object sender, TimedEventArgs ea)
		{
			UnSubscribeClientFromEvents();
			HandleConnectedStateChange();
		}
		
		private void ConnectedDelegate (object sender, TimedEventArgs ea)
		{
			HandleConnectedStateChange();
		}

		private void OnServerDisconnected (object sender, TimedEventArgs ea)
		{
			// Same window refresh as a normal disconnect, but the client handlers stay attached.
			HandleConnectedStateChange ();
		}
		
		private void HandleConnectedStateChange ()
		{
			if (InvokeRequired) {
				EventHandler d = new EventHandler (ConnectedStateChangeDelegate);
				// WinForms calls an EventHandler queued without arguments with this form as sender
				// and EventArgs.Empty.
				BeginInvoke (d);
			} else {
				ConnectedStateChangeDelegate (this, EventArgs.Empty);
			}
		}
		
		private void ConnectedStateChangeDelegate (object sender, EventArgs e)
		{
			// Read once so tab, title, timer and menus all follow one state; the tray block below
			// reads it again.
			bool connected = client.IsConnected;
			
			if (connected) {
				// Each connect gets a new public tab without a close button; the disconnect branch
				// disposes it.
				dockPublic = new MessageDockContent("Public messages");
				dockPublic.Name = idPublicMessages;
				dockPublic.DockHandler.CloseButton = false;
				dockPublic.Show (dockMain);
				
				Text = "Chat client - connected as " + client.User;
				
				if (tmAutoSave == null) {
					tmAutoSave = new System.Windows.Forms.Timer ();
					tmAutoSave.Interval = 900000; // every 15 minutes
					tmAutoSave.Tick += OnAutoSave;
				}
				tmAutoSave.Start ();
			} else {
				// The disconnect note is logged before archiving so it is saved with the tab, and
				// the tab is archived before it is disposed.
				if (dockPublic != null) {
					dockPublic.LogMessage ("Disconnected from server.");
					dockPublic.SaveToArchive ();
					dockPublic.Hide ();
					dockPublic.Dispose ();
					dockPublic = null;
				}
				Text = "Chat client - not connected";
				
				// Removes every listed user; BeginUpdate and EndUpdate keep the list from
				// repainting during the change.
				lvwClients.BeginUpdate ();
				lvwClients.Items.Clear ();
				lvwClients.EndUpdate ();
				
				if (tmAutoSave != null) {
					tmAutoSave.Stop ();
				}
			}
			
			// Login and Logout menu items always show opposite states.
			mnuFileLogin.Enabled = !connected;
			mnuFileLogout.Enabled = connected;
			
			// Update system tray icon.
			if (trayIcon != null) {
				// Keeps an existing tray icon in step with the connection: green when connected,
				// red when not. Both icons are embedded resources; the replaced one is disposed.
				Icon oldIcon = trayIcon.Icon;
				if (client.IsConnected) {
					trayIcon.Icon = new Icon (Assembly.GetExecutingAssembly ().
											GetManifestResourceStream ("LanTalk.Client.Icons.talk_green.ico"));
				} else {
					trayIcon.Icon = new Icon (Assembly.GetExecutingAssembly ().
											GetManifestResourceStream ("LanTalk.Client.Icons.talk_red.ico"));
				}
				oldIcon.Dispose ();
			}
		}
		
		private void OnAutoSave (object sender, EventArgs e)
		{
			MessageDockContent frm;
			// Archives every open tab, public and private, casting each content to
			// MessageDockContent.
			foreach (Luo.IDockContent dockContent in dockMain.Contents) {
				frm = (MessageDockContent) dockContent;
				frm.SaveToArchive ();
			}
		}
		
		/// <summary>
		/// Do send user message.
		/// </summary>
		private void SendMessage ()
		{
			// Empty or whitespace-only text is not sent and stays in the box.
			if (txtMessage.Text.Trim ().Length <= 0) {
				return;
			}
			
			// Without a connection the user is warned and the typed text is cleared rather than
			// kept.
			if (! client.IsConnected) {
				MessageBox.Show ("Not connected!", CoreCommon.CommonDialogTitle,
								MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				txtMessage.Text = "";
				txtMessage.Focus ();
				return;
			}
			
			Luo.DockContent activeDock = dockMain.ActiveDocument as Luo.DockContent;
			
			ChatCommand command;
			ResponsePacket pkt = new ResponsePacket ();
			// Assembly-qualified name of ResponsePacket, sent together with the command and the
			// packet.
			string typeInfo = pkt.GetType ().AssemblyQualifiedName;
			
			// The public tab sends Message to the All name; any other tab sends PrivateMessage to
			// its Name, which is the peer's nick. Example: on tab bob, From is this user and To is
			// bob.
			if (activeDock == dockPublic) {
				command = ChatCommand.Message;
				pkt.To = StrEnum.GetValue (UserStrings.All);
			} else {
				command = ChatCommand.PrivateMessage;
				pkt.To = activeDock.Name;
			}
			pkt.From = client.User;
			pkt.Response = txtMessage.Text;
			
			// Sent to the server address; the box is cleared and refocused only after the call
			// returns.
			client.SendCommand (client.ServerIp, command, typeInfo, pkt);
			
			txtMessage.Text = "";
			txtMessage.Focus ();
		}
		
		private void OnCommandReceived (object sender, ChatEventArgs ea)
		{
			if (InvokeRequired) {
				ChatEventHandler d = new ChatEventHandler (CommandReceivedDelegate);
				BeginInvoke (d, new object[] { sender, ea });
			} else {
				CommandReceivedDelegate (sender, ea);
			}
		}
		
		private void CommandReceivedDelegate (object sender, ChatEventArgs ea)
		{
			ChatSocket chatSocket = ea.ChatSocket;
			// Commands not listed here are ignored.
			switch (chatSocket.Command) {
				case ChatCommand.Authenticate:
					// Received from server as confirmation.
					HandleUserAuthenticated (ea);
					break;
				case ChatCommand.RequestUsers:
					// Received from server when connecting a new client.
					HandleRequestUsers (ea);
					break;
				case ChatCommand.UserConnected:
					// Received from server whenever some client comes online.
					HandleUserConnected (ea);
					break;
				case ChatCommand.UserDisconnected:
					// Received from server whenever some client disconnects.
					HandleUserDisconnected (ea);
					break;
				case ChatCommand.ServerDisconnect:
					// Received from server announcing server gets stopped.
					HandleServerDisconnected (ea);
					break;
				case ChatCommand.Message:
					HandleMessageReceived (ea);
					break;
				case ChatCommand.PrivateMessage:
					HandlePrivateMessageReceived (ea);
					break;
				case ChatCommand.Error:
					HandleErrorReceived (ea);
					break;
			}
		}
		
		private void HandleUserAuthenticated (ChatEventArgs ea)
		{
			ChatSocket chatSocket = ea.ChatSocket;
			
			ResponsePacket response = (ResponsePacket) chatSocket.Metadata;
			
			// Logs the name from the packet with a fixed suffix, stamped with the local clock.
			dockPublic.LogMessage (DateTime.Now, StrEnum.GetValue (UserStrings.Server), client.User,
						response.Response + " a intrat.");

			// MinimizeOnConnect defaults to false; when set, the window is minimized once the
			// server confirms the login.
			bool minimizeOnConnect = settings.GetSetting (
				StrEnum.GetValue (ApplicationSettings.MinimizeOnConnect), false,
				StrEnum.GetValue (AppSettings.Main));
			if (minimizeOnConnect) {
				User32.ShowWindow (Instance.Handle, 2);
			}
		}

		private void HandleUserConnected (ChatEventArgs ea)
		{
			ChatSocket chatSocket = ea.ChatSocket;
			
			BasePacket response = (BasePacket) chatSocket.Metadata;
			// Null metadata is ignored; otherwise the arrival is only logged and the user list is
			// not changed here.
			if (response == null) { return; }
			
			dockPublic.LogMessage (DateTime.Now, StrEnum.GetValue (UserStrings.Server), client.User,
						response.Response + " a intrat.");
		}

		private void HandleRequestUsers (ChatEventArgs ea)
		{
			ChatSocket chatSocket = ea.ChatSocket;
			
			BasePacket response = (BasePacket) chatSocket.Metadata;
			if (response == null) { return; }
			
			// Names serve as list keys, so a name already listed is not added twice; null or empty
			// names are skipped. Each item uses image index 0.
			if (! lvwClients.Items.ContainsKey (response.Response)) {
				lvwClients.BeginUpdate ();
				if (response.Response != null && response.Response.Length > 0) {
					lvwClients.Items.Add (response.Response, response.Response, 0);
				}
				lvwClients.EndUpdate ();
			}
			SetFocusToMessageBox ();
		}
		
		private void HandleUserDisconnected (ChatEventArgs ea)
		{
			ChatSocket chatSocket = ea.ChatSocket;
			
			// Metadata of any other type is ignored.
			ResponsePacket response = chatSocket.Metadata as ResponsePacket;
			if (response == null) { return; }
			
			// Looked up by key, the name added in HandleRequestUsers; a name not in the list is
			// still logged.
			ListViewItem lvi = lvwClients.Items [response.Response];
			if (lvi != null) {
				lvwClients.BeginUpdate ();
				lvwClients.Items.Remove (lvi);
				lvwClients.EndUpdate ();
			}
			
			dockPublic.LogMessage (DateTime.Now, StrEnum.GetValue (UserStrings.Server), client.User,
						response.Response + " a iesit.");
		}
		
		private void HandleServerDisconnected (ChatEventArgs ea)
		{
			// Logs first, then switches to the disconnected state, which archives and disposes the
			// public tab.
			dockPublic.LogMessage ("Server stopped.");
			HandleConnectedStateChange ();
		}
		
		private void HandleMessageReceived (ChatEventArgs ea)
		{
			// Public messages are stamped with the local time, unlike private messages and errors,
			// which use the event time.
			ResponsePacket rp = ea.ChatSocket.Metadata as ResponsePacket;
			if (rp != null) {
				dockPublic.LogMessage (DateTime.Now, rp.From, rp.To, rp.Response);
				
				SetFocusToMessageBox ();
			}
		}
		
		private void HandlePrivateMessageReceived (ChatEventArgs ea)
		{
			ResponsePacket rp = ea.ChatSocket.Metadata as ResponsePacket;
			if (rp == null) { return; }
			
			string from = rp.From;
			string to = rp.To;
			
			MessageDockContent frm = null;
			// When the packet comes from this user the tab is keyed by the recipient, else by the
			// sender, so both directions share one tab. Example: as ann, From ann To bob and From
			// bob To ann both go to tab bob.
			if (client.User == from) {
				frm = ActivateMessagePage (to);
			} else {
				frm = ActivateMessagePage (from);
			}
			frm.LogMessage (ea.EventTime, from, to, rp.Response);

			SetFocusToMessageBox ();
		}
		
		private void HandleErrorReceived (ChatEventArgs ea)
		{
			ResponsePacket rp = ea.ChatSocket.Metadata as ResponsePacket;
			if (rp != null) {
				// Errors are shown in the public tab.
				dockPublic.LogMessage (ea.EventTime, rp.From, rp.To, rp.Response);
			}
		}
		
		/// <summary>
		/// Show application settings.
		/// </summary>
		private void mnuFileSettings_Click (object sender, EventArgs e)
		{
			// Modal; disposed afterwards because ShowDialog leaves the form undisposed.
			SettingsFrm frm = new SettingsFrm ();
			frm.ShowDialog ();
			frm.Dispose ();
		}

		#endregion
		
		#region System tray

		/// <summary>
		/// Handling clicks on system tray icon.
		/// </summary>
		private void trayIcon_MouseClick (object sender, MouseEventArgs e)
		{
			// Only a left click restores; the right-click menu comes from trayMenu.
			if (e.Button == MouseButtons.Left) {
				// Restore (give focus to existing instance).
				HideTrayIcon ();
				Show ();
				User32.ShowWindow (Handle, 1);
			}
		}
		
		/// <summary>
		/// Minimize main window possibly into system tray.
		/// </summary>
		private void MinimizeMainWnd ()
		{
			// MinimizeToTray defaults to true.
			bool minimizeTray = settings.GetSetting (
				StrEnum.GetValue (ApplicationSettings.MinimizeToTray), true,
				StrEnum.GetValue (AppSettings.Main));
			if (minimizeTray) {
				Icon icon = null;
				// Icon color follows the connection: green when connected, red otherwise.
				if (client.IsConnected) {
					icon = new Icon (Assembly.GetExecutingAssembly ().
									GetManifestResourceStream ("LanTalk.Client.Icons.talk_green.ico"));
				} else {
					icon = new Icon (Assembly.GetExecutingAssembly ().
									GetManifestResourceStream ("LanTalk.Client.Icons.talk_red.ico"));
				}
				if (icon != null) {
					ShowTrayIcon (icon);
					// ShowTrayIcon uses the icon only when it creates the tray icon; if one
					// already existed, this new icon is unused and disposed here.
					if (trayIcon.Icon != icon) {
						icon.Dispose ();
					}
					User32.ShowWindow (Handle, 0);
				}
			} else {
				User32.ShowWindow (Handle, 2);
			}
		}
		
		private void ShowTrayIcon (Icon icon)
		{
			// trayIcon is not built by InitializeComponent; it is created here on first use and
			// again after each HideTrayIcon.
			if (trayIcon == null) {
				// Create tray icon.
				trayIcon = new NotifyIcon ();
				trayIcon.Icon = icon;
				trayIcon.BalloonTipIcon = ToolTipIcon.Info;
				trayIcon.BalloonTipTitle = CoreCommon.CommonDialogTitle;
				trayIcon.MouseClick += trayIcon_MouseClick;
			}
			trayIcon.Visible = true;
			
			// The menu is built once and reused by later tray icons; its items call the same
			// handlers as Restore and Quit.
			if (trayMenu == null) {
				// Create tray menu:
				trayMenu = new ContextMenuStrip ();
				ToolStripMenuItem mnuTrayRestore = new ToolStripMenuItem ("Show LanTalk", null, OnFileRestore_Click);
				ToolStripMenuItem mnuTrayExit = new ToolStripMenuItem ("Quit", null, OnFileExit_Click);
	
				trayMenu.Items.AddRange (new ToolStripItem[] { mnuTrayRestore,  mnuTrayExit});
			}
			trayIcon.ContextMenuStrip = trayMenu;
		}
		
		private void HideTrayIcon ()
		{
			if (trayIcon != null) {
				// Disposing removes the icon from the tray; resetting to null makes the next
				// ShowTrayIcon build a new one.
				trayIcon.Dispose ();
				trayIcon = null;
			}
		}
		
		#endregion
		
		#region Connected clients list view;

		private void lvwClients_SizeChanged (object sender, EventArgs e)
		{
			if (lvwClients.Columns.Count > 0) {
				// Width -2 tells WinForms to size the column automatically; as the last and only
				// column it fills the list's width.
				lvwClients.Columns[0].Width = -2;
			}
		}

		private void lvwClients_DoubleClick (object sender, EventArgs e)
		{
			// Nothing to open without a selection.
			if (lvwClients.SelectedItems.Count <= 0) { return; }
			
			ListViewItem lvi = lvwClients.SelectedItems[0];
			// Reads the nick from column 0 and opens the tab named after it, or returns the
			// existing one.
			string userNick = lvi.SubItems [(int) ColClients.Name].Text;
			
			ActivateMessagePage (userNick);

			SetFocusToMessageBox ();
		}
		
		private void lvwClients_SelectedIndexChanged (object sender, EventArgs e)
		{
			// Keeps keyboard focus in the message box after a click in the list.
			SetFocusToMessageBox ();
		}
		
		#endregion
		
		#region Messaging
		
		private void txtMessage_KeyUp (object sender, KeyEventArgs e)
		{
			// With exactly one of Alt, Control or Shift held, Return adds a line break instead of
			// sending; the caret goes one character before the end, so text of length 10 gets the
			// caret at 9.
			if (e.Modifiers == Keys.Alt || e.Modifiers == Keys.Control
				|| e.Modifiers == Keys.Shift) {
				if (e.KeyCode == Keys.Return) {
					txtMessage.Text += Environment.NewLine;
					txtMessage.Select (txtMessage.Text.Length - 1, 0);
				}
				e.Handled = true;
			} else if (e.KeyCode == Keys.Return) {
				// Handled on KeyUp, after the box has taken the Return, so the final character is
				// removed before sending.
				if (txtMessage.Text.Length > 0) {
					// Kill the < LF > char.
					txtMessage.Text = txtMessage.Text.Substring (0, txtMessage.Text.Length - 1);
				}
				SendMessage ();
			}
		}
		
		private void dockMain_ContentRemoved (object sender, Luo.DockContentEventArgs e)
		{
			MessageDockContent dockContent = e.Content as MessageDockContent;
			if (dockContent == null) { return; }
			
			// The public tab is not archived on removal; Quit, disconnect and the autosave timer save it.
			if (dockContent.Name == idPublicMessages) { return; }
			
			// Private tabs are archived as they are removed.
			dockContent.SaveToArchive ();
		}
		
		private MessageDockContent ActivateMessagePage (string title)
		{
			// Tabs are matched by Name, the nick for private tabs and the Guid for the public one;
			// a match is returned as it is.
			foreach (Luo.IDockContent content in dockMain.Contents) {
				MessageDockContent frm = (MessageDockContent) content;
				if (frm.Name == title) {
					return frm;
				}
			}
			
			// A new tab uses the nick as both Name and caption, so the next lookup finds it.
			MessageDockContent page = new MessageDockContent (title);
			page.Name = title;
			page.Text = title;
			page.Show (dockMain);

			return page;
		}
		
		private void butSend_Click (object sender, EventArgs e)
		{
			SendMessage ();
		}
		
		public void SetFocusToMessageBox ()
		{
			// Setting ActiveControl as well as Focus keeps the box active even while the form is
			// not focused.
			this.ActiveControl = txtMessage;
			txtMessage.Focus ();
		}

		#endregion
		
		#region Class destructor.
		
		/// <summary>
		/// Clean up used resources.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			// Runs whether or not disposing is true, so the tray icon is removed whenever the form
			// is cleaned up.
			HideTrayIcon ();
			
			if (disposing) {
				if (components != null) {
					components.Dispose ();
				}
			}
			
			base.Dispose (disposing);
		}
		#endregion
		
		#region Windows Forms Designer generated code
		
		/// <summary>
		/// No component is added to it in InitializeComponent, so it stays null.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Panel pnlSendMsg;
		private System.Windows.Forms.Button butSend;
		private System.Windows.Forms.SplitContainer splitMain;
		private System.Windows.Forms.ListView lvwClients;
		private System.Windows.Forms.NotifyIcon trayIcon;
		private System.Windows.Forms.ContextMenuStrip trayMenu;
		private Luo.DockPanel dockMain;
		private System.Windows.Forms.RichTextBox txtMessage;
		private System.Windows.Forms.MenuStrip mnuMain;
		private System.Windows.Forms.ToolStripMenuItem mnuFile;
		private System.Windows.Forms.ToolStripMenuItem mnuFileLogin;
		private System.Windows.Forms.ToolStripMenuItem mnuFileLogout;
		private System.Windows.Forms.ToolStripSeparator mnuSep1;
		private System.Windows.Forms.ToolStripMenuItem mnuFileExport;
		private System.Windows.Forms.ToolStripMenuItem mnuFileSettings;
		private System.Windows.Forms.ToolStripMenuItem mnuFileExit;
		private System.Windows.Forms.ColumnHeader colUsers;
		private System.Windows.Forms.ToolStripSeparator mnuSep2;
		private System.Windows.Forms.ToolStripMenuItem mnuActivityLog;
		private System.Windows.Forms.ToolStripSeparator mnuSep3;
		
		private void InitializeComponent ()
		{
			// Reads the button, menu and form images from the form's resources.
			ComponentResourceManager resources = new ComponentResourceManager (typeof (MainFrm));
			this.pnlSendMsg = new System.Windows.Forms.Panel ();
			this.txtMessage = new System.Windows.Forms.RichTextBox ();
			this.butSend = new System.Windows.Forms.Button ();
			this.splitMain = new System.Windows.Forms.SplitContainer ();
			this.dockMain = new Luo.DockPanel ();
			this.lvwClients = new System.Windows.Forms.ListView ();
			this.colUsers = new System.Windows.Forms.ColumnHeader ();
			this.mnuMain = new System.Windows.Forms.MenuStrip ();
			this.mnuFile = new System.Windows.Forms.ToolStripMenuItem ();
			this.mnuFileLogin = new System.Windows.Forms.ToolStripMenuItem ();
			this.mnuFileLogout = new System.Windows.Forms.ToolStripMenuItem ();
			this.mnuSep1 = new System.Windows.Forms.ToolStripSeparator ();
			this.mnuFileSettings = new System.Windows.Forms.ToolStripMenuItem ();
			this.mnuSep2 = new System.Windows.Forms.ToolStripSeparator ();
			this.mnuActivityLog = new System.Windows.Forms.ToolStripMenuItem ();
			this.mnuFileExport = new System.Windows.Forms.ToolStripMenuItem ();
			this.mnuSep3 = new System.Windows.Forms.ToolStripSeparator ();
			this.mnuFileExit = new System.Windows.Forms.ToolStripMenuItem ();
			// Layout is suspended while properties are set and resumed at the end, avoiding
			// repeated layout passes.
			this.pnlSendMsg.SuspendLayout ();
			this.splitMain.Panel1.SuspendLayout ();
			this.splitMain.Panel2.SuspendLayout ();
			this.splitMain.SuspendLayout ();
			this.mnuMain.SuspendLayout ();
			this.SuspendLayout ();
			// 
			// pnlSendMsg
			// 
			this.pnlSendMsg.Controls.Add (this.txtMessage);
			this.pnlSendMsg.Controls.Add (this.butSend);
			// Docked at the bottom, it keeps the text box and Send button below the split area.
			this.pnlSendMsg.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.pnlSendMsg.Location = new System.Drawing.Point (0, 484);
			this.pnlSendMsg.Name = "pnlSendMsg";
			this.pnlSendMsg.Size = new System.Drawing.Size (646, 59);
			this.pnlSendMsg.TabIndex = 1;
			// 
			// txtMessage
			// 
			this.txtMessage.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.txtMessage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtMessage.Location = new System.Drawing.Point (5, 3);
			this.txtMessage.Name = "txtMessage";
			this.txtMessage.Size = new System.Drawing.Size (465, 50);
			this.txtMessage.TabIndex = 2;
			this.txtMessage.Text = "";
			this.txtMessage.KeyUp += new System.Windows.Forms.KeyEventHandler (this.txtMessage_KeyUp);
			// 
			// butSend
			// 
			this.butSend.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butSend.Cursor = System.Windows.Forms.Cursors.Hand;
			this.butSend.Image = ((System.Drawing.Image) (resources.GetObject ("butSend.Image")));
			this.butSend.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
			this.butSend.Location = new System.Drawing.Point (476, 3);
			this.butSend.Name = "butSend";
			this.butSend.Size = new System.Drawing.Size (158, 50);
			this.butSend.TabIndex = 1;
			this.butSend.Text = "&Send message";
			this.butSend.UseVisualStyleBackColor = true;
			this.butSend.Click += new System.EventHandler (this.butSend_Click);
			// 
			// splitMain
			// 
			this.splitMain.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.splitMain.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.splitMain.Location = new System.Drawing.Point (5, 27);
			this.splitMain.Name = "splitMain";
			// 
			// splitMain.Panel1
			// 
			this.splitMain.Panel1.Controls.Add (this.dockMain);
			// 
			// splitMain.Panel2
			// 
			this.splitMain.Panel2.Controls.Add (this.lvwClients);
			this.splitMain.Size = new System.Drawing.Size (633, 448);
			// Gives the message tabs 467 of the 633 pixels; the rest, splitter included, goes to
			// the user list.
			this.splitMain.SplitterDistance = 467;
			this.splitMain.TabIndex = 2;
			// 
			// dockMain
			// 
			this.dockMain.ActiveAutoHideContent = null;
			// Users cannot drag tabs to other dock positions.
			this.dockMain.AllowEndUserDocking = false;
			this.dockMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dockMain.DockBottomPortion = 150D;
			this.dockMain.DockLeftPortion = 200D;
			this.dockMain.DockRightPortion = 200D;
			this.dockMain.DockTopPortion = 150D;
			this.dockMain.DocumentStyle = Luo.DocumentStyle.DockingWindow;
			this.dockMain.Font = new System.Drawing.Font ("Tahoma", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, ((byte) (0)));
			this.dockMain.Location = new System.Drawing.Point (0, 0);
			this.dockMain.Name = "dockMain";
			this.dockMain.RightToLeftLayout = true;
			this.dockMain.Size = new System.Drawing.Size (465, 446);
			this.dockMain.TabIndex = 0;
			this.dockMain.Theme = new DockTheme ();
			// Tab removal is hooked so private tabs are archived as they close.
			this.dockMain.ContentRemoved += new System.EventHandler<Luo.DockContentEventArgs> (this.dockMain_ContentRemoved);
			// 
			// lvwClients
			// 
			this.lvwClients.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.lvwClients.BackColor = System.Drawing.SystemColors.Window;
			this.lvwClients.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.lvwClients.Columns.AddRange (new System.Windows.Forms.ColumnHeader[] {
						this.colUsers});
			this.lvwClients.Cursor = System.Windows.Forms.Cursors.Default;
			this.lvwClients.FullRowSelect = true;
			this.lvwClients.GridLines = true;
			this.lvwClients.HideSelection = false;
			this.lvwClients.Location = new System.Drawing.Point (0, 0);
			this.lvwClients.MultiSelect = false;
			this.lvwClients.Name = "lvwClients";
			this.lvwClients.Size = new System.Drawing.Size (160, 446);
			this.lvwClients.TabIndex = 0;
			// The user list is left out of Tab key navigation.
			this.lvwClients.TabStop = false;
			this.lvwClients.UseCompatibleStateImageBehavior = false;
			this.lvwClients.View = System.Windows.Forms.View.Details;
			this.lvwClients.SelectedIndexChanged += new System.EventHandler (this.lvwClients_SelectedIndexChanged);
			this.lvwClients.SizeChanged += new System.EventHandler (this.lvwClients_SizeChanged);
			this.lvwClients.DoubleClick += new System.EventHandler (this.lvwClients_DoubleClick);
			// 
			// colUsers
			// 
			this.colUsers.Text = "Users";
			// Starts at 160; lvwClients_SizeChanged then stretches it to the list's width.
			this.colUsers.Width = 160;
			// 
			// mnuMain
			// 
			this.mnuMain.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.mnuMain.Items.AddRange (new System.Windows.Forms.ToolStripItem[] {
						this.mnuFile});
			this.mnuMain.Location = new System.Drawing.Point (0, 0);
			this.mnuMain.Name = "mnuMain";
			this.mnuMain.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this.mnuMain.Size = new System.Drawing.Size (646, 24);
			this.mnuMain.TabIndex = 0;
			// 
			// mnuFile
			// 
			this.mnuFile.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.mnuFile.DropDownItems.AddRange (new System.Windows.Forms.ToolStripItem[] {
						this.mnuFileLogin,
						this.mnuFileLogout,
						this.mnuSep1,
						this.mnuFileSettings,
						this.mnuSep2,
						this.mnuActivityLog,
						this.mnuFileExport,
						this.mnuSep3,
						this.mnuFileExit});
			this.mnuFile.Name = "mnuFile";
			this.mnuFile.Size = new System.Drawing.Size (71, 20);
			this.mnuFile.Text = "&Application";
			// 
			// mnuFileLogin
			// 
			this.mnuFileLogin.Image = ((System.Drawing.Image) (resources.GetObject ("mnuFileLogin.Image")));
			this.mnuFileLogin.Name = "mnuFileLogin";
			this.mnuFileLogin.Size = new System.Drawing.Size (182, 22);
			this.mnuFileLogin.Text = "Log in";
			this.mnuFileLogin.Click += new System.EventHandler (this.OnFileLogin_Click);
			// 
			// mnuFileLogout
			// 
			this.mnuFileLogout.Image = ((System.Drawing.Image) (resources.GetObject ("mnuFileLogout.Image")));
			this.mnuFileLogout.Name = "mnuFileLogout";
			this.mnuFileLogout.Size = new System.Drawing.Size (182, 22);
			this.mnuFileLogout.Text = "Log out";
			this.mnuFileLogout.Click += new System.EventHandler (this.OnFileLogout_Click);
			// 
			// mnuSep1
			// 
			this.mnuSep1.Name = "mnuSep1";
			this.mnuSep1.Size = new System.Drawing.Size (179, 6);
			// 
			// mnuFileSettings
			// 
			this.mnuFileSettings.Name = "mnuFileSettings";
			this.mnuFileSettings.Size = new System.Drawing.Size (182, 22);
			this.mnuFileSettings.Text = "Application settings";
			this.mnuFileSettings.Click += new System.EventHandler (this.mnuFileSettings_Click);
			// 
			// mnuSep2
			// 
			this.mnuSep2.Name = "mnuSep2";
			this.mnuSep2.Size = new System.Drawing.Size (179, 6);
			// 
			// mnuActivityLog
			// 
			this.mnuActivityLog.Name = "mnuActivityLog";
			this.mnuActivityLog.Size = new System.Drawing.Size (182, 22);
			this.mnuActivityLog.Text = "Activity history";
			this.mnuActivityLog.Click += new System.EventHandler (this.OnActivityLog_Click);
			// 
			// mnuFileExport
			// 
			this.mnuFileExport.Image = ((System.Drawing.Image) (resources.GetObject ("mnuFileExport.Image")));
			this.mnuFileExport.Name = "mnuFileExport";
			this.mnuFileExport.Size = new System.Drawing.Size (182, 22);
			this.mnuFileExport.Text = "&Export conversation";
			this.mnuFileExport.Click += new System.EventHandler (this.OnFileExport_Click);
			// 
			// mnuSep3
			// 
			this.mnuSep3.Name = "mnuSep3";
			this.mnuSep3.Size = new System.Drawing.Size (179, 6);
			// 
			// mnuFileExit
			// 
			this.mnuFileExit.Image = ((System.Drawing.Image) (resources.GetObject ("mnuFileExit.Image")));
			this.mnuFileExit.Name = "mnuFileExit";
			this.mnuFileExit.Size = new System.Drawing.Size (182, 22);
			this.mnuFileExit.Text = "&Quit application";
			this.mnuFileExit.Click += new System.EventHandler (this.OnFileExit_Click);
			// 
			// MainFrm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size (646, 543);
			this.Controls.Add (this.splitMain);
			this.Controls.Add (this.pnlSendMsg);
			this.Controls.Add (this.mnuMain);
			this.DoubleBuffered = true;
			this.Icon = ((System.Drawing.Icon) (resources.GetObject ("$this.Icon")));
			this.MainMenuStrip = this.mnuMain;
			// The form cannot be shrunk below 654x574.
			this.MinimumSize = new System.Drawing.Size (654, 574);
			this.Name = "MainFrm";
			this.Text = "Chat client";
			// Closing and minimizing go through the handlers that may hide the form to the tray.
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler (this.MainFrm_FormClosing);
			this.Resize += new System.EventHandler (this.MainFrm_Resize);
			this.pnlSendMsg.ResumeLayout (false);
			this.splitMain.Panel1.ResumeLayout (false);
			this.splitMain.Panel2.ResumeLayout (false);
			this.splitMain.ResumeLayout (false);
			this.mnuMain.ResumeLayout (false);
			this.mnuMain.PerformLayout ();
			this.ResumeLayout (false);
			this.PerformLayout ();
		}
		
		#endregion
	}
}
