/*
 * Checks the chat client end to end. The tests drive the client's main window, MainFrm.Instance,
 * and compare what it shows with what Peer connections under other user names send and receive
 * through ChatServer.Instance. The ByName orderer runs the tests in name order, and they share
 * state. Each test first reaches the state it needs with LogIn or LogOut instead of resetting, and
 * C08 starts the server again after stopping it. StartClient launches further client processes
 * under mono, each with its own settings folder. The Z test ends the client, so it must stay last.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using LanTalk.Client;
using LanTalk.Core;
using LanTalk.Server;
using Netis.Core.Helpers;
using Netis.Core.Services;
using WeifenLuo.WinFormsUI.Docking;
using Xunit;

namespace LanTalk.Tests
{
    /// <summary>
    /// The jobs of the client (C..), the server window (S..) and the rules they rest on (R..), run in
    /// name order against the programs that the Programs fixture started; the Z.. tests end them.
    /// </summary>
    [Collection("Programs")]
    [TestCaseOrderer("LanTalk.Tests.ByName", "LanTalk.Tests")]
    public partial class ProgramTests
    {
        private static MainFrm Main
        {
            get { return MainFrm.Instance; }
        }

        private static string Today
        {
            get { return CoreCommon.ToShortDate(DateTime.Now); }
        }

        /// <summary>Today's archive of the public tab.</summary>
        private static string PublicArchive
        {
            // Concatenated without Path.Combine, so SessionPath is taken to end with a separator.
            // Day files follow the pattern name.date.xml with Today as the date, as C11 and C12
            // also build them.
            get { return Main.SessionPath + "Public messages." + Today + ".xml"; }
        }

        private static LoginFrm OpenLogin()
        {
            return Ui.Run(Main, () =>
            {
                // A login window already showing, such as the one from C00, is reused instead of
                // opening another through the menu.
                if (!Main.Controls.OfType<LoginFrm>().Any(f => f.Visible))
                    Ui.Click(Main, "OnFileLogin_Click");
                return Main.Controls.OfType<LoginFrm>().Last(f => f.Visible);
            });
        }

        private static void TypeLogin(LoginFrm frm, string user, string pwd)
        {
            Ui.Run(frm, () =>
            {
                Ui.Get<TextBox>(frm, "txtUser").Text = user;
                Ui.Get<TextBox>(frm, "txtPwd").Text = pwd;
            });
        }

        /// <summary>
        /// Returns at once when connected, so any test can call it whatever the previous test left
        /// behind. Otherwise it logs in as bob and waits for the title to say so.
        /// </summary>
        private static void LogIn()
        {
            if (Main.Client.IsConnected)
                return;
            LoginFrm frm = OpenLogin();
            TypeLogin(frm, "bob", Programs.BobPwd);
            Ui.Run(frm, () => Ui.Press(Ui.Get<Button>(frm, "butLogin")));
            Wait.For(() => Ui.Run(Main, () => Main.Text) == "Chat client - connected as bob");
        }

        private static void LogOut()
        {
            Ui.Click(Main, "OnFileLogout_Click");
            Wait.For(() => Ui.Run(Main, () => Main.Text) == "Chat client - not connected");
        }

        /// <summary>
        /// The text goes to whichever tab is active, so the recipient depends on the tab selection,
        /// as C06 checks.
        /// </summary>
        private static void Send(string text)
        {
            Ui.Run(Main, () =>
            {
                Ui.Get<RichTextBox>(Main, "txtMessage").Text = text;
                Ui.Press(Ui.Get<Button>(Main, "butSend"));
            });
        }

        private static MessageDockContent Tab(string name)
        {
            // Private tabs carry the peer's name. The result is null while no such tab exists,
            // which the waits below rely on.
            return Ui.Run(Main, () => Ui.Get<DockPanel>(Main, "dockMain").Contents.OfType<MessageDockContent>().FirstOrDefault(c => c.Name == name));
        }

        private static MessageDockContent PublicTab
        {
            get { return Ui.Run(Main, () => Ui.Get<MessageDockContent>(Main, "dockPublic")); }
        }

        private static string Shown(MessageDockContent tab)
        {
            return Ui.Run(Main, () => Ui.Get<RichTextBox>(tab, "rtbMessages").Text);
        }

        private static string[] Users()
        {
            return Ui.Run(Main, () => Ui.Get<ListView>(Main, "lvwClients").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
        }

        /// <summary>Clicks the tab's caption in the document strip.</summary>
        private static void ClickTab(MessageDockContent tab)
        {
            // The caption positions are not public, so the strip's private HitTest is tried for
            // each x at height 2 until it returns the tab's index. The cursor is moved there, and
            // the mouse down and up handlers get the same point; First throws if no x hits the
            // tab.
            Ui.Run(Main, () =>
            {
                DockPaneStripBase strip = tab.Pane.Controls.OfType<DockPaneStripBase>().Single();
                MethodInfo hitTest = typeof(DockPaneStripBase).GetMethod("HitTest", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Point) }, null);
                int index = Ui.Run(Main, () => tab.Pane.Contents.IndexOf(tab));
                int x = Enumerable.Range(0, strip.Width).First(i => (int)hitTest.Invoke(strip, new object[] { new Point(i, 2) }) == index);
                Cursor.Position = strip.PointToScreen(new Point(x, 2));
                Ui.Call(strip, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, 2, 0));
                Ui.Call(strip, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, 2, 0));
            });
        }

        private static Process StartClient(string settings)
        {
            // A fresh folder per process keeps each child's settings apart from this program's and
            // from other children.
            string home = Path.Combine(Path.GetTempPath(), "lantalk-client-" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(home, "LanTalk.Client", "LanTalk.Client");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Settings.xml"), "<Settings>" + settings + "<Section name=\"Main\"><Setting key=\"ServerIp\" value=\"127.0.0.1\" />"
                + "<Setting key=\"ServerPort\" value=\"" + ChatServer.Instance.Port + "\" /></Section></Settings>");
            ProcessStartInfo info = new ProcessStartInfo("mono", typeof(MainFrm).Assembly.Location) { UseShellExecute = false };
            // Under mono the application data folder follows XDG_CONFIG_HOME, so the child reads
            // the Settings.xml written above.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            return Process.Start(info);
        }

        [Fact]
        public void C00_StartShowsLoginWindow()
        {
            Wait.For(() => Ui.Run(Main, () => Main.Text) == "Chat client - not connected");
            Wait.For(() => Ui.Run(Main, () => Main.Controls.OfType<LoginFrm>().Any(f => f.Visible)));
        }

        [Fact]
        public void C01_SecondStartOpensNoWindowWithSingleInstance()
        {
            string single = "<Section name=\"ApplicationSettings\"><Setting key=\"SingleInstance\" value=\"True\" /></Section>";
            using (Process first = StartClient(single))
            {
                // The first process must still run after 3 seconds, and the second must end within
                // 20 seconds. The first must still be alive afterwards, and the test kills it
                // itself.
                Assert.False(first.WaitForExit(3000));
                using (Process second = StartClient(single))
                    Assert.True(second.WaitForExit(20000));
                Assert.False(first.HasExited);
                first.Kill();
            }
        }

        [Fact]
        public void C02_LogInFillsTitlePublicTabAndUsers()
        {
            // alice logs in first so that bob's list has another user, and her Authenticate reply
            // is awaited before the form is used.
            using (Peer alice = new Peer("alice", "pwd"))
            {
                alice.Expect(ChatCommand.Authenticate);
                LoginFrm frm = OpenLogin();
                Button ok = Ui.Get<Button>(frm, "butLogin");
                // "bob!" fails the alphanumeric check and the empty password fails the required
                // check. Ok must stay disabled for both and enable only for the valid pair.
                TypeLogin(frm, "bob!", "x");
                Assert.False(Ui.Run(frm, () => ok.Enabled));
                TypeLogin(frm, "bob", "");
                Assert.False(Ui.Run(frm, () => ok.Enabled));
                TypeLogin(frm, "bob", Programs.BobPwd);
                Assert.True(Ui.Run(frm, () => ok.Enabled));
                Ui.Run(frm, () => Ui.Get<CheckBox>(frm, "chkRememberUser").Checked = true);
                Ui.Run(frm, () => Ui.Press(ok));

                Wait.For(() => Ui.Run(Main, () => Main.Text) == "Chat client - connected as bob");
                Wait.For(() => Users().Contains("alice") && Users().Contains("bob"));
                Assert.Equal("Public messages", Ui.Run(Main, () => PublicTab.Text));
                Assert.Equal("bob", SettingService.Instance.GetSetting("UserName", "", "ApplicationSettings"));
                Assert.False(Ui.Run(Main, () => Ui.Get<ToolStripMenuItem>(Main, "mnuFileLogin").Enabled));
            }
        }

        [Fact]
        public void C03_WrongPasswordIsRefused()
        {
            LogOut();
            LoginFrm frm = OpenLogin();
            // The server answers a wrong password with Error and drops the connection. The client
            // must end with Login enabled and the title unchanged.
            TypeLogin(frm, "bob", "wrong");
            Ui.Run(frm, () => Ui.Press(Ui.Get<Button>(frm, "butLogin")));
            Wait.For(() => Ui.Run(Main, () => Ui.Get<ToolStripMenuItem>(Main, "mnuFileLogin").Enabled));
            Assert.False(Main.Client.IsConnected);
            Assert.Equal("Chat client - not connected", Ui.Run(Main, () => Main.Text));
        }

        [Fact]
        public void C04_PublicMessageReachesEveryone()
        {
            LogIn();
            using (Peer alice = new Peer("alice", "pwd"))
            {
                alice.Expect(ChatCommand.Authenticate);
                // A blank text goes first, and alice's next Message must still be "hello all", so
                // whitespace-only text must not reach the server.
                Send("   ");
                Send("hello all");
                ResponsePacket p = alice.Expect(ChatCommand.Message);
                Assert.Equal("bob", p.From);
                Assert.Equal("hello all", p.Response);
                Wait.For(() => Shown(PublicTab).Contains("bob -> All: hello all"));
                // The server stamps public messages with the login name, so bob's tab shows alice
                // as the sender.
                alice.Send(ChatCommand.Message, "alice", "All", "hi bob");
                Wait.For(() => Shown(PublicTab).Contains("alice -> All: hi bob"));
            }
        }

        [Fact]
        public void C05_NotConnectedDropsTheText()
        {
            LogOut();
            Ui.Run(Main, () => Ui.Get<RichTextBox>(Main, "txtMessage").Text = "lost");
            // The press raises a modal message box, so it is posted with BeginInvoke and the test
            // thread stays free to answer it. The typed text must be cleared afterwards even
            // though nothing was sent.
            Main.BeginInvoke(new Action(() => Ui.Press(Ui.Get<Button>(Main, "butSend"))));
            Assert.Equal("Not connected!", Dialogs.Answer(Main, "OK"));
            Wait.For(() => Ui.Run(Main, () => Ui.Get<RichTextBox>(Main, "txtMessage").Text) == "");
        }

        [Fact]
        public void C06_PrivateMessageGoesToThePeerOnly()
        {
            LogIn();
            using (Peer carol = new Peer("carol", "pwd"))
            {
                carol.Expect(ChatCommand.Authenticate);
                using (Peer alice = new Peer("alice", "pwd"))
                {
                    alice.Expect(ChatCommand.Authenticate);
                    Wait.For(() => Users().Contains("alice"));
                    Ui.Run(Main, () =>
                    {
                        // Double-clicking alice opens her tab and makes it the target of Send.
                        Ui.Get<ListView>(Main, "lvwClients").Items["alice"].Selected = true;
                        Ui.Click(Main, "lvwClients_DoubleClick");
                    });
                    MessageDockContent tab = Tab("alice");
                    Send("just for alice");
                    ResponsePacket p = alice.Expect(ChatCommand.PrivateMessage);
                    Assert.Equal("bob", p.From);
                    Assert.Equal("just for alice", p.Response);
                    Assert.DoesNotContain(carol.Received, c => c.Metadata.Response == "just for alice");
                    Wait.For(() => Shown(tab).Contains("bob -> alice: just for alice"));
                    alice.Send(ChatCommand.PrivateMessage, "alice", "bob", "back to bob");
                    Wait.For(() => Shown(tab).Contains("alice -> bob: back to bob"));
                    Assert.DoesNotContain("just for alice", Shown(PublicTab));

                    // A tab that a message opens shows, and the reply typed next goes to its peer.
                    carol.Send(ChatCommand.PrivateMessage, "carol", "bob", "hi from carol");
                    // carol's message opens a carol tab and makes it active, so the next Send
                    // reaches carol without a click.
                    Wait.For(() => Tab("carol") != null && Shown(Tab("carol")).Contains("hi from carol"));
                    Send("reply to carol");
                    carol.Expect(ChatCommand.PrivateMessage, "reply to carol");
                    ClickTab(PublicTab);
                    Send("to everyone");
                    alice.Expect(ChatCommand.Message, "to everyone");
                }
                // Disposing alice's Peer ends her connection, and the server's leave notice drops
                // her from the list, while her tab stays open.
                Wait.For(() => !Users().Contains("alice"));
                ClickTab(Tab("alice"));
                Send("still there?");
                // Writing to an offline peer brings back the server's Error, which the client
                // shows in the public tab.
                Wait.For(() => Shown(PublicTab).Contains("alice is not online."));
            }
        }

        [Fact]
        public void C07_OthersComingAndLeavingAreListed()
        {
            LogIn();
            // Both texts are matched as they stand in the public tab: the first after carol's
            // connection opens, the second after the using block closes it.
            using (Peer carol = new Peer("carol", "pwd"))
                Wait.For(() => Users().Contains("carol") && Shown(PublicTab).Contains("carol a intrat."));
            Wait.For(() => !Users().Contains("carol") && Shown(PublicTab).Contains("carol a iesit."));
        }

        [Fact]
        public void C08_ServerStopDisconnectsTheClient()
        {
            LogIn();
            StopServer();
            Wait.For(() => Ui.Run(Main, () => Main.Text) == "Chat client - not connected");
            // ChatServer.Stop sends "Server stopped." to every client. Finding it in today's
            // archive shows that the client archives when it is disconnected.
            Assert.Contains("Server stopped.", File.ReadAllText(PublicArchive));
            Assert.True(Ui.Run(Main, () => Ui.Get<ToolStripMenuItem>(Main, "mnuFileLogin").Enabled));
            StartServer();
        }

        [Fact]
        public void C09_LogOutEnablesLogIn()
        {
            LogIn();
            Send("before logging out");
            Wait.For(() => Shown(PublicTab).Contains("before logging out"));
            LogOut();
            Assert.Contains("before logging out", File.ReadAllText(PublicArchive));
            Assert.False(Main.Client.IsConnected);
            Assert.True(Ui.Run(Main, () => Ui.Get<ToolStripMenuItem>(Main, "mnuFileLogin").Enabled));
            Assert.False(Ui.Run(Main, () => Ui.Get<ToolStripMenuItem>(Main, "mnuFileLogout").Enabled));
        }

        [Fact]
        public void C10_ExportSavesTheConversationToThePickedFile()
        {
            LogIn();
            Send("to export");
            Wait.For(() => Shown(PublicTab).Contains("to export"));
            string file = Path.Combine(Programs.Dir, "export.txt");
            Main.BeginInvoke(new Action(() => Ui.Click(Main, "OnFileExport_Click")));
            Form dialog = Dialogs.Find(Main, "DialogForm");
            ComboBox name = Ui.Run(Main, () => Dialogs.All(dialog).OfType<ComboBox>().First(c => c.Text == "Public messages.txt"));
            Button save = Ui.Run(Main, () => Dialogs.All(dialog).OfType<Button>().First(b => b.Text == "Save"));
            // The dialog may still fill in its default name after it shows: type until the name stays.
            int stable = 0;
            Wait.For(() => Ui.Run(Main, () =>
            {
                // stable counts consecutive checks that found the path still in place and resets
                // whenever the dialog changed the name; three in a row end the wait.
                stable = name.Text == file ? stable + 1 : 0;
                name.Text = file;
                return stable >= 3;
            }));
            // Pressing Save closes the modal dialog, so the press is posted rather than run and
            // waited on.
            Main.BeginInvoke(new Action(() => Ui.Press(save)));
            Wait.For(() => File.Exists(file));
            Assert.Contains("bob -> All: to export", File.ReadAllText(file));
        }

        [Fact]
        public void C11_ArchiveAddsToTheDayFile()
        {
            LogIn();
            string file = Main.SessionPath + "alice." + Today + ".xml";
            Directory.CreateDirectory(Main.SessionPath);
            // alice's day file gets one earlier message first, so the test can tell whether the
            // client adds to the file.
            File.WriteAllText(file, "<Messages><Message time=\"" + DateTime.Now.ToString("s") + "\" from=\"alice\" to=\"bob\">earlier today</Message></Messages>");
            using (Peer alice = new Peer("alice", "pwd"))
            {
                alice.Expect(ChatCommand.Authenticate);
                alice.Send(ChatCommand.PrivateMessage, "alice", "bob", "later today");
                Wait.For(() => Tab("alice") != null && Shown(Tab("alice")).Contains("later today"));
            }
            // Closing the tab writes its messages. The file must then start with the earlier
            // message and end with the new one, so it was extended, not replaced.
            Ui.Run(Main, () => Tab("alice").Close());
            string[] texts = XDocument.Load(file).Root.Elements("Message").Select(m => m.Value).ToArray();
            Assert.Equal("earlier today", texts.First());
            Assert.Equal("later today", texts.Last());

            Send("for the archive");
            Wait.For(() => Shown(PublicTab).Contains("for the archive"));
            Ui.Click(Main, "OnAutoSave");
            Assert.Contains("for the archive", File.ReadAllText(PublicArchive));
        }

        [Fact]
        public void C12_ActivityHistoryShowsTheDaysConversations()
        {
            LogIn();
            Directory.CreateDirectory(Main.SessionPath);
            // "jo-ann.b" holds a hyphen and a dot, so the history can list it only if the name is
            // not cut at the first dot.
            foreach (string peer in new[] { "zoe", "jo-ann.b" })
                File.WriteAllText(Main.SessionPath + peer + "." + Today + ".xml", "<Messages><Message time=\"" + DateTime.Now.ToString("s")
                    + "\" from=\"" + peer + "\" to=\"bob\">seen in history</Message></Messages>");
            Main.BeginInvoke(new Action(() => Ui.Click(Main, "OnActivityLog_Click")));
            Form frm = Dialogs.Find(Main, "ActivityLogFrm");
            ListView users = Ui.Get<ListView>(frm, "lvwUsers");
            Wait.For(() => Ui.Run(Main, () => users.Items.Cast<ListViewItem>().Any(i => i.Text == "zoe")));
            Assert.Contains("jo-ann.b", Ui.Run(Main, () => users.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray()));
            Ui.Run(Main, () => users.Items.Cast<ListViewItem>().First(i => i.Text == "zoe").Selected = true);
            Panel messages = Ui.Get<Panel>(frm, "pnlMessages");
            Wait.For(() => Ui.Run(Main, () => Dialogs.All(messages).Any(c => c.Text.Contains("zoe -> bob: seen in history"))));
            // The message view must fill the panel's client area exactly.
            Assert.Equal(Ui.Run(Main, () => messages.ClientSize), Ui.Run(Main, () => Dialogs.All(messages).OfType<RichTextBox>().Single().Size));
            // Escape is fed through ProcessCmdKey to close the history window.
            Dialogs.Close(Main, frm, () => Ui.Call(frm, "ProcessCmdKey", new Message(), Keys.Escape));
        }

        [Fact]
        public void C13_ApplicationSettingsHoldAfterRestart()
        {
            Main.BeginInvoke(new Action(() => Ui.Click(Main, "mnuFileSettings_Click")));
            Form frm = Dialogs.Find(Main, "SettingsFrm");
            Ui.Run(Main, () =>
            {
                Ui.Get<CheckBox>(frm, "chkMinimizeOnConnect").Checked = true;
                Ui.Get<NumericUpDown>(frm, "numServerPort").Value = 4321;
                Ui.Press(Ui.Get<Button>(frm, "butOk"));
            });
            // Initialize rereads the settings, so the asserts check what the dialog saved rather
            // than values held in memory.
            SettingService.Instance.Initialize();
            Assert.True(SettingService.Instance.GetSetting("MinimizeOnConnect", false, "Main"));
            Assert.Equal(4321, SettingService.Instance.GetSetting("ServerPort", 0, "Main"));
            Assert.True(SettingService.Instance.GetSetting("MinimizeToTray", false, "Main"));
            // Restored and saved so that later tests connect to the test server with this option
            // off.
            SettingService.Instance.SetSetting("MinimizeOnConnect", false, "Main");
            SettingService.Instance.SetSetting("ServerPort", ChatServer.Instance.Port, "Main");
            SettingService.Instance.SaveSettingsToFile();
        }

        [Fact]
        public void C14_CloseHidesToTrayAndShowRestores()
        {
            LogIn();
            // With bob logged in, closing hides the window behind the tray icon instead of ending
            // the program. The window's width is saved under FormState.
            Ui.Run(Main, () => Main.Close());
            Assert.False(Ui.Run(Main, () => Main.Visible));
            NotifyIcon tray = Ui.Get<NotifyIcon>(Main, "trayIcon");
            Assert.True(tray.Visible);
            Assert.True(SettingService.Instance.GetSetting("MainFrm.Width", 0, "FormState") > 0);
            Ui.Run(Main, () => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Show LanTalk").PerformClick());
            Assert.True(Ui.Run(Main, () => Main.Visible));
        }

        [Fact]
        public void C15_AutoLoginConnectsTheStoredUser()
        {
            using (Peer alice = new Peer("alice", "pwd"))
            {
                alice.Expect(ChatCommand.Authenticate);
                // With AutoConnect and stored credentials, the child logs in as carol without
                // input. alice's UserConnected carol proves it, and the child is then killed.
                using (Process client = StartClient("<Section name=\"ApplicationSettings\"><Setting key=\"AutoConnect\" value=\"True\" />"
                    + "<Setting key=\"UserName\" value=\"carol\" /><Setting key=\"UserPwd\" value=\"pwd\" /></Section>"))
                {
                    alice.Expect(ChatCommand.UserConnected, "carol");
                    client.Kill();
                }
            }
        }

        [Fact]
        public void C16_MinimizeGoesToTheTrayAndAClickRestores()
        {
            LogIn();
            X.Minimize(Main);
            X.Click(X.InTray(Main));
            X.Back(Main);
            Assert.Null(Ui.Get<NotifyIcon>(Main, "trayIcon"));
        }

        [Fact]
        public void C17_MinimizeAfterConnectingGoesToTheTray()
        {
            LogOut();
            // Set in memory only and reset in finally, so later logins do not go to the tray.
            SettingService.Instance.SetSetting("MinimizeOnConnect", true, "Main");
            try
            {
                LogIn();
                NotifyIcon tray = X.InTray(Main);
                Ui.Run(Main, () => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Show LanTalk").PerformClick());
                X.Back(Main);
            }
            finally
            {
                SettingService.Instance.SetSetting("MinimizeOnConnect", false, "Main");
            }
        }

        [Fact]
        public void Z1_QuitArchivesThePublicTabAndEnds()
        {
            LogIn();
            Send("last words");
            Wait.For(() => Shown(PublicTab).Contains("last words"));
            // In a process of its own the client's forms are all that Application.Exit closes.
            Ui.Run(Server, () => Server.Dispose());
            // Quitting must close the connection, write the last message to the public archive and
            // dispose the main window.
            Ui.Click(Main, "OnFileExit_Click");
            Wait.For(() => !Main.Client.IsConnected);
            Assert.Contains("last words", File.ReadAllText(PublicArchive));
            Wait.For(() => Main.IsDisposed);
        }
    }
}
