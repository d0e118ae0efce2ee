using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanTalk.Client;
using LanTalk.Core;
using LanTalk.Server;
using Xunit;

namespace LanTalk.Tests
{
    [Collection("Programs")]
    public class ClientTests
    {
        private static MainFrm Main
        {
            get { return MainFrm.Instance; }
        }

        private static LoginFrm OpenLogin()
        {
            return Ui.Run(Main, () =>
            {
                LoginFrm frm = Main.Controls.OfType<LoginFrm>().LastOrDefault(f => f.Visible);
                if (frm == null)
                {
                    Ui.Click(Main, "OnFileLogin_Click");
                    frm = Main.Controls.OfType<LoginFrm>().Last();
                }
                return frm;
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

        internal static void LogIn()
        {
            if (Main.Client.IsConnected)
                return;
            LoginFrm frm = OpenLogin();
            TypeLogin(frm, "bob", Programs.BobPwd);
            Ui.Run(frm, () => Ui.Get<Button>(frm, "butLogin").PerformClick());
            Wait.For(() => Main.Client.IsConnected && Ui.Run(Main, () => Main.Text) == "Chat client - connected as bob");
        }

        [Fact]
        public void LogInFillsTitlePublicTabAndUsers()
        {
            if (Main.Client.IsConnected)
                Ui.Click(Main, "OnFileLogout_Click");
            Wait.For(() => !Main.Client.IsConnected);
            using (Peer alice = new Peer("alice", "pwd"))
            {
                alice.Expect(ChatCommand.Authenticate);
                LoginFrm frm = OpenLogin();
                Button ok = Ui.Get<Button>(frm, "butLogin");
                TypeLogin(frm, "bob!", "x");
                Assert.False(Ui.Run(frm, () => ok.Enabled));
                TypeLogin(frm, "bob", "");
                Assert.False(Ui.Run(frm, () => ok.Enabled));
                TypeLogin(frm, "bob", Programs.BobPwd);
                Assert.True(Ui.Run(frm, () => ok.Enabled));
                Ui.Run(frm, () => ok.PerformClick());

                Wait.For(() => Ui.Run(Main, () => Main.Text) == "Chat client - connected as bob");
                ListView users = Ui.Get<ListView>(Main, "lvwClients");
                Wait.For(() => Ui.Run(Main, () => users.Items.ContainsKey("alice") && users.Items.ContainsKey("bob")));
                MessageDockContent pub = Ui.Get<MessageDockContent>(Main, "dockPublic");
                Assert.Equal("Public messages", Ui.Run(Main, () => pub.Text));
            }
        }
    }
}
