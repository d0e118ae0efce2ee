/*
 * These tests drive the live server window through its menu handlers and child controls. Ui
 * helpers run each control access on the UI thread, and Peer objects act as TCP chat clients
 * against ChatServer.Instance. Results are read back from the Messages list view, the users,
 * settings and log files, and window-manager queries. StopServer and StartServer bring the shared
 * server to a known state that later tests rely on. S09 instead starts a separate copy of the
 * server executable in its own temp directory, to test the shutdown that happens when the window
 * is closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using LanTalk.Core;
using LanTalk.Server;
using Netis.Core.Crypto;
using Netis.Core.Services;
using Xunit;

namespace LanTalk.Tests
{
    public partial class ProgramTests
    {
        private static Form Server
        {
            get { return Programs.ServerWindow; }
        }

        private static ToolStripMenuItem Menu(string name)
        {
            return Ui.Get<ToolStripMenuItem>(Server, name);
        }

        private static string[] ServerLog()
        {
            // Each row becomes its sub-item texts after the first, joined with " | ", giving lines
            // such as "Server | All | Server stopped." that assertions match exactly. The ListView
            // is only touched inside Ui.Run, because WinForms controls belong to the UI thread.
            return Ui.Run(Server, () => Ui.Get<ListView>(Ui.Get<object>(Server, "tabMessages"), "lvwServer").Items.Cast<ListViewItem>()
                .Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text))).ToArray());
        }

        private static void StopServer()
        {
            // Ui.Click calls the named handler. Status is checked right after it returns, so
            // stopping must finish inside the handler.
            Ui.Click(Server, "mnuStopServer_Click");
            Assert.Equal(ServerStatus.Offline, ChatServer.Instance.Status);
        }

        /// <summary>Starts the server from its menu, and points the client at its new port.</summary>
        private static void StartServer()
        {
            Ui.Click(Server, "mnuStartServer_Click");
            // Starting finishes asynchronously, so the test polls until the server reports Online.
            Wait.For(() => ChatServer.Instance.Status == ServerStatus.Online);
            // The real port can differ from the configured one (port 0 lets the system pick one),
            // so it is read back from the running server.
            SettingService.Instance.SetSetting("ServerPort", ChatServer.Instance.Port, "Main");
        }

        [Fact]
        public void S01_WindowHasItsTabsAndAutoStartsTheServer()
        {
            TabControl tabs = Ui.Get<TabControl>(Server, "tabMain");
            Assert.Equal(new[] { "Messages", "Clients" }, Ui.Run(Server, () => tabs.TabPages.Cast<TabPage>().Select(t => t.Text).ToArray()));
            // No test started it: the window brings the server up on its own when it opens.
            Assert.Equal(ServerStatus.Online, ChatServer.Instance.Status);
            Assert.Contains("Server | All | Server started on 127.0.0.1:" + ChatServer.Instance.Port, ServerLog());
        }

        [Fact]
        public void S02_StopThenStartServerFromTheMenu()
        {
            using (Peer alice = new Peer("alice", "pwd"))
            {
                // Waiting for the Authenticate reply ensures the server has registered the client
                // before it is stopped.
                alice.Expect(ChatCommand.Authenticate);
                StopServer();
                // Stopping tells each connected client with ServerDisconnect.
                alice.Expect(ChatCommand.ServerDisconnect);
            }
            Assert.Contains("Server | All | Server stopped.", ServerLog());
            // Stopping records the connected user's last-seen time and writes the users file.
            Assert.True(UserManager.Instance.Users["alice"].LastSeen > DateTime.Now.AddMinutes(-1));
            Assert.Contains("alice", File.ReadAllText(UserManager.Instance.UsersFile));
            Assert.True(Ui.Run(Server, () => Menu("mnuStartServer").Enabled && !Menu("mnuStopServer").Enabled));

            StartServer();
            Assert.Contains("Server | All | Server started on 127.0.0.1:" + ChatServer.Instance.Port, ServerLog());
            Assert.True(Ui.Run(Server, () => !Menu("mnuStartServer").Enabled && Menu("mnuStopServer").Enabled));
        }

        [Fact]
        public void S03_PortInUseFailsCleanly()
        {
            StopServer();
            // Port 0 makes the listener take a free port. That port is then written as the
            // server's configured port, so the server's bind fails.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            SettingService.Instance.SetSetting(ChatServer.PortSetting, ((IPEndPoint)taken.LocalEndpoint).Port, "Default");
            // Only log lines added after this count are examined at the end.
            int before = ServerLog().Length;
            try
            {
                // BeginInvoke is used because the click shows a modal error box that would block a
                // direct call. Dialogs.Answer presses OK on it and returns its text.
                Server.BeginInvoke(new Action(() => Ui.Click(Server, "mnuStartServer_Click")));
                Assert.Contains("Server start failed", Dialogs.Answer(Server, "OK"));
                Wait.For(() => Ui.Run(Server, () => Menu("mnuStartServer").Enabled));
                Assert.Equal(ServerStatus.Offline, ChatServer.Instance.Status);
            }
            finally
            {
                // Free the port, reset the port setting to 0 and restart, so the server is online
                // for the tests that follow even when an assertion failed.
                taken.Stop();
                SettingService.Instance.SetSetting(ChatServer.PortSetting, 0, "Default");
                StartServer();
            }
            // The next start is logged once, as are the events after it.
            Assert.Single(ServerLog().Skip(before), l => l.Contains("Server started on"));
        }

        [Fact]
        public void S04_MessagesLogShowsWhatClientsDo()
        {
            using (Peer unknown = new Peer("nobody", "pwd"))
            {
                // An unknown name gets an Error reply, and the server then closes the connection.
                Assert.Equal("Unknown user.", unknown.Expect(ChatCommand.Error).Response);
                Wait.For(() => unknown.Closed);
            }
            using (Peer wrong = new Peer("alice", "bad"))
                Assert.Equal("Wrong password.", wrong.Expect(ChatCommand.Error).Response);
            using (Peer alice = new Peer("alice", "pwd"))
            {
                alice.Expect(ChatCommand.Authenticate);
                alice.Send(ChatCommand.Message, "alice", "All", "public words");
                // A message to All is also sent back to the client that sent it.
                alice.Expect(ChatCommand.Message);
                alice.Send(ChatCommand.PrivateMessage, "alice", "alice", "private words");
                alice.Expect(ChatCommand.PrivateMessage);
                // Asking to change the password to its current value is enough to produce the log
                // line, and it leaves later logins working.
                alice.Send(ChatCommand.ChangePassword, "alice", "Server", "pwd");
                Wait.For(() => ServerLog().Any(l => l.Contains("requested password change for alice")));
            }
            // Disposing the peer disconnects it. The server logs this in the user's own name.
            Wait.For(() => ServerLog().Contains("alice | Server | Disconnecting from server."));
            string[] log = ServerLog();
            Assert.Contains(log, l => l.Contains("failed to authenticate as nobody. Disconnected."));
            Assert.Contains(log, l => l.Contains("failed to authenticate as alice. Disconnected."));
            Assert.Contains(log, l => l.StartsWith("Server | All | Client alice from 127.0.0.1:") && l.Contains(" authenticated. Last login on "));
            Assert.Contains("alice | All | public words", log);
            Assert.Contains("alice | alice | private words", log);
            string file = File.ReadAllText(LogService.Instance.LogFile);
            // The log file uses a "from->to: text" form, unlike the columns of the list view.
            Assert.Contains("alice->All: public words", file);
            Assert.Contains("Server->All: Client from 127.0.0.1", file);
        }

        [Fact]
        public void S05_ClientsTabShowsTheSelectedClient()
        {
            object page = Ui.Get<object>(Server, "tabClients");
            ListView clients = Ui.Get<ListView>(page, "lvwClients");
            // Select the Clients tab on the UI thread before connecting, so its list is shown
            // while it updates.
            Ui.Run(Server, () => Ui.Get<TabControl>(Server, "tabMain").SelectedIndex = 1);
            using (Peer alice = new Peer("alice", "pwd"))
            {
                alice.Expect(ChatCommand.Authenticate);
                // The row appears asynchronously after authentication, so the test polls for it.
                Wait.For(() => Ui.Run(Server, () => clients.Items.Count) == 1);
                Ui.Run(Server, () => clients.Items[0].Selected = true);
                // Selecting the row fills the details box asynchronously, so the test waits until
                // it is not empty.
                Wait.For(() => Ui.Run(Server, () => Ui.Get<RichTextBox>(page, "rtbClient").Text) != "");
                string info = Ui.Run(Server, () => Ui.Get<RichTextBox>(page, "rtbClient").Text);
                Assert.Contains("User name: alice", info);
                Assert.Contains("Last login from: ", info);
            }
            // The row is removed once the peer disconnects.
            Wait.For(() => Ui.Run(Server, () => clients.Items.Count) == 0);
        }

        [Fact]
        public void S06_ManageUsersAddsModifiesAndDeletes()
        {
            using (Peer carol = new Peer("carol", "pwd"))
            {
                carol.Expect(ChatCommand.Authenticate);
                // The password is changed over the protocol first. The later check then shows that
                // editing other users in the dialog does not touch this one.
                carol.Send(ChatCommand.ChangePassword, "carol", "Server", "carolpwd");
                Wait.For(() => ServerLog().Any(l => l.EndsWith("requested password change for carol.")));
            }
            // The users dialog is modal, so it is opened with BeginInvoke and then located with
            // Dialogs.Find.
            Server.BeginInvoke(new Action(() => Ui.Click(Server, "mnuUsers_Click")));
            Form users = Dialogs.Find(Server, "UsersFrm");
            Wait.For(() => Ui.Run(Server, () => Ui.Get<ListView>(users, "lvwUsers").Items.Count) > 0);

            Server.BeginInvoke(new Action(() => Ui.Click(users, "butAdd_Click")));
            Form user = Dialogs.Find(Server, "UserFrm");
            Button ok = Ui.Get<Button>(user, "butOk");
            Ui.Run(Server, () => Ui.Get<TextBox>(user, "txtName").Text = "dave");
            // OK stays disabled until both the name and the password are filled in.
            Assert.False(Ui.Run(Server, () => ok.Enabled));
            Ui.Run(Server, () => Ui.Get<TextBox>(user, "txtPwd").Text = "davepwd");
            Assert.True(Ui.Run(Server, () => ok.Enabled));
            Ui.Run(Server, () => Ui.Press(ok));
            Dialogs.Gone(Server, "UserFrm");
            Wait.For(() => File.ReadAllText(UserManager.Instance.UsersFile).Contains("\"dave\""));
            // Stored passwords are encrypted with Smc, so they are decrypted before comparing.
            Assert.Equal("davepwd", new Smc().Decrypt(UserManager.Instance.Users["dave"].Pwd));
            Assert.Equal("carolpwd", new Smc().Decrypt(UserManager.Instance.Users["carol"].Pwd));
            using (Peer dave = new Peer("dave", "davepwd"))
                dave.Expect(ChatCommand.Authenticate);

            ListView list = Ui.Get<ListView>(users, "lvwUsers");
            Ui.Run(Server, () => list.Items.Cast<ListViewItem>().First(i => i.Text == "dave").Selected = true);
            Server.BeginInvoke(new Action(() => Ui.Click(users, "butModify_Click")));
            user = Dialogs.Find(Server, "UserFrm");
            // The modify dialog shows the stored password decrypted.
            Assert.Equal("davepwd", Ui.Run(Server, () => Ui.Get<TextBox>(user, "txtPwd").Text));
            Ui.Run(Server, () => Ui.Get<TextBox>(user, "txtName").Text = "davex");
            Ui.Run(Server, () => Ui.Press(Ui.Get<Button>(user, "butOk")));
            Dialogs.Gone(Server, "UserFrm");
            Wait.For(() => File.ReadAllText(UserManager.Instance.UsersFile).Contains("\"davex\""));
            // Renaming replaces the entry, so the old name no longer appears in the file.
            Assert.DoesNotContain("\"dave\"", File.ReadAllText(UserManager.Instance.UsersFile));
            // Selecting and deleting happen in one UI-thread call, because the delete handler
            // opens a confirmation box that Dialogs.Answer then accepts.
            Server.BeginInvoke(new Action(() =>
            {
                list.Items.Cast<ListViewItem>().First(i => i.Text == "davex").Selected = true;
                Ui.Click(users, "butDelete_Click");
            }));
            Dialogs.Answer(Server, "OK");
            Wait.For(() => !File.ReadAllText(UserManager.Instance.UsersFile).Contains("\"davex\""));
            Dialogs.Close(Server, users, users.Close);
            // A deleted user is refused as unknown.
            using (Peer dave = new Peer("davex", "davepwd"))
                Assert.Equal("Unknown user.", dave.Expect(ChatCommand.Error).Response);
        }

        [Fact]
        public void S07_MinimizeToTrayOnlyWithTheOption()
        {
            IntPtr window = X.Outer(Server);
            Func<NotifyIcon> tray = () => Ui.Get<NotifyIcon>(Server, "trayIcon");
            // No setting yet: minimizing goes to the taskbar only.
            X.Minimize(Server);
            Wait.For(() => Ui.Run(Server, () => Server.WindowState) == FormWindowState.Minimized);
            // Nothing can be polled to prove the tray icon never appears, so a fixed pause gives
            // it time to show up before its absence is checked.
            Thread.Sleep(1000);
            Assert.True(Ui.Run(Server, () => Server.Visible && tray() == null));
            // Reactivate the window by its native id to undo the minimize before the option is
            // turned on.
            X.Run("wmctrl", "-ia " + window);
            Wait.For(() => X.Viewable(window));

            Ui.Run(Server, () => Menu("mnuMinToTray").PerformClick());
            // The menu click saves the option at once, under key MinimizeToTray with value True in
            // the Default section of the settings file.
            Assert.Contains(XDocument.Load(SettingService.Instance.SettingsFile).Root.Elements("Section").Where(e => (string)e.Attribute("name") == "Default")
                .Elements("Setting"), e => (string)e.Attribute("key") == "MinimizeToTray" && (string)e.Attribute("value") == "True");
            X.Minimize(Server);
            // With the option on, minimizing shows a tray icon whose balloon text reports the
            // server's uptime.
            NotifyIcon icon = X.InTray(Server);
            Assert.Contains("Server online since", icon.BalloonTipText);
            // Clicking the icon restores the window. After the pause the icon is gone and the
            // window is visible again.
            X.Click(icon);
            X.Back(Server);
            Thread.Sleep(1000);
            Assert.True(Ui.Run(Server, () => Server.Visible && tray() == null) && X.Viewable(window));
        }

        [Fact]
        public void S08_AboutOpensTheAboutBox()
        {
            Server.BeginInvoke(new Action(() => Ui.Click(Server, "mnuAbout_Click")));
            Form about = Dialogs.Find(Server, "AboutFrm");
            // Any control text beginning with "Version " is enough to pass.
            Assert.Contains(Ui.Run(Server, () => Dialogs.All(about).Select(c => c.Text).ToArray()), t => t.StartsWith("Version "));
            Dialogs.Close(Server, about, about.Close);
        }

        /// <summary>The X window ids of the windows titled "Chat server", as the window manager lists them.</summary>
        private static string[] ServerWindows()
        {
            // Each line of the listing ends with the window title and starts with the window id.
            return X.Run("wmctrl", "-l").Split('\n').Where(l => l.EndsWith(" Chat server")).Select(l => l.Split(' ')[0]).ToArray();
        }

        [Fact]
        public void S09_ClosingTheWindowStopsTheServerAndEnds()
        {
            // A fresh directory holds settings with port 0 and auto-connect on, plus the one-user
            // store, so the child process shares no files with the window under test.
            string dir = Path.Combine(Path.GetTempPath(), "lantalk-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Settings.xml"), "<Settings><Section name=\"Default\"><Setting key=\"AutoConnect\" value=\"True\" />"
                + "<Setting key=\"ServerIp\" value=\"127.0.0.1\" /><Setting key=\"ServerPort\" value=\"0\" /></Section></Settings>");
            ServiceTests.WriteUsers(dir);
            // Windows with this title that already exist are noted first, so the child's window
            // can be picked out later.
            string[] before = ServerWindows();
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Server.GetType().Assembly.Location + "\"") { UseShellExecute = false, WorkingDirectory = dir };
            // TMPDIR points at the directory, and the test then expects LanTalk.log to appear
            // there.
            info.EnvironmentVariables["TMPDIR"] = dir;
            using (Process server = Process.Start(info))
            {
                string log = Path.Combine(dir, "LanTalk.log");
                Wait.For(() => File.Exists(log) && File.ReadAllText(log).Contains("Server started on"), 20000);
                // The port is taken from the start line in the log, because port 0 lets the child
                // pick one.
                using (Peer bob = new Peer("bob", "secret", int.Parse(Regex.Match(File.ReadAllText(log), @"Server started on 127\.0\.0\.1:(\d+)").Groups[1].Value)))
                {
                    bob.Expect(ChatCommand.Authenticate);
                    bob.Send(ChatCommand.ChangePassword, "bob", "Server", "changed");
                    Wait.For(() => File.ReadAllText(log).Contains("requested password change for bob."));
                }
                Wait.For(() => ServerWindows().Except(before).Any());
                string window = ServerWindows().Except(before).Single();
                // Closing the window through the window manager must stop the server and end the
                // process.
                Process.Start("wmctrl", "-ic " + window).WaitForExit();
                Assert.True(server.WaitForExit(20000));
                Assert.Contains("Server stopped.", File.ReadAllText(log));
            }
            // The password change made over the protocol was saved to the child's users file
            // before it exited.
            Assert.Equal("changed", new Smc().Decrypt((string)XDocument.Load(Path.Combine(dir, "Users.xml")).Root.Element("User").Attribute("pwd")));
        }
    }
}
