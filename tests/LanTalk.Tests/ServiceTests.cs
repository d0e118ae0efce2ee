/*
 * These tests run LanTalk.Service.exe under mono as a child process. It runs from a private temp
 * directory holding copies of the executable and its two libraries, a settings file with port 0
 * and a one-user store. The tests read the LanTalk.log written next to the executable, and they
 * connect Peers to the port that log reports. xUnit creates a new instance for each test, so each
 * test gets its own directory from the constructor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LanTalk.Core;
using LanTalk.Service;
using Netis.Core.Crypto;
using Xunit;

namespace LanTalk.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// A GUID makes the directory unique for each test instance.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "lantalk-service-" + Guid.NewGuid().ToString("N"));

        public ServiceTests()
        {
            Directory.CreateDirectory(dir);
            string bin = Path.GetDirectoryName(typeof(LanTalkService).Assembly.Location);
            // Copying the binaries into the directory makes the service read and write its files
            // there rather than in the build output.
            foreach (string file in new[] { "LanTalk.Service.exe", "LanTalk.Core.dll", "Netis.Core.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(dir, file));
            File.WriteAllText(Path.Combine(dir, "Settings.xml"), "<Settings><Section name=\"Default\"><Setting key=\"ServerIp\" value=\"127.0.0.1\" />"
                + "<Setting key=\"ServerPort\" value=\"0\" /></Section></Settings>");
            WriteUsers(dir);
        }

        /// <summary>A Users.xml with the one user bob, password "secret", last seen in 2020 from 10.0.0.9.</summary>
        internal static void WriteUsers(string dir)
        {
            // The password is stored encrypted with Smc, in the same form the server expects to
            // decrypt.
            File.WriteAllText(Path.Combine(dir, "Users.xml"), "<Users><User name=\"bob\" pwd=\"" + new Smc().Encrypt("secret") + "\" lastIp=\"10.0.0.9\""
                + " lastSeen=\"2020-01-02T03:04:05\" registered=\"2020-01-01T00:00:00\" /></Users>");
        }

        private string Log
        {
            get { return Path.Combine(dir, "LanTalk.log"); }
        }

        private Process Run(string args)
        {
            // The working directory is the temp root, not the test directory. The tests still find
            // the log in the test directory, which shows the service resolves its files from the
            // executable's location.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "LanTalk.Service.exe") + "\" " + args) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
        }

        [Fact]
        public void RunsTheServerFromTheConsoleUntilCtrlC()
        {
            using (Process service = Run(""))
            {
                // The long timeout allows for mono's startup time.
                Wait.For(() => File.Exists(Log) && File.ReadAllText(Log).Contains("LanTalk started on port "), 20000);
                int port = int.Parse(Regex.Match(File.ReadAllText(Log), @"LanTalk started on port (\d+)").Groups[1].Value);
                using (Peer eve = new Peer("eve", "x", port))
                    eve.Expect(ChatCommand.Error);
                using (Peer bob = new Peer("bob", "secret", port))
                {
                    bob.Expect(ChatCommand.Authenticate);
                    bob.Send(ChatCommand.PrivateMessage, "bob", "bob", "note to self");
                    bob.Expect(ChatCommand.PrivateMessage);
                }
                // Wait until the disconnect is logged so stopping the service does not race it.
                Wait.For(() => File.ReadAllText(Log).Contains("disconnected as bob."));
                // SIGINT plays the part of Ctrl+C at the console.
                Process.Start("kill", "-INT " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(20000));
            }
            string log = File.ReadAllText(Log);
            Assert.Contains("Starting service LanTalk.", log);
            Assert.Contains("failed as eve. Unknown user.", log);
            // The last login comes from the seeded store and is written as day-month-year with the
            // time.
            Assert.Contains("authenticated as bob. Last login on 02-01-2020 03:04:05 from 10.0.0.9", log);
            Assert.Contains("bob -> bob: note to self", log);
            Assert.Contains("LanTalk service stopped.", log);
            // Logging in replaces the stored last IP with the loopback address.
            Assert.Equal("127.0.0.1", (string)XDocument.Load(Path.Combine(dir, "Users.xml")).Root.Element("User").Attribute("lastIp"));
        }

        [Fact]
        public void InstallAndUninstallLogAndReturn()
        {
            // Both commands must exit on their own, and each adds exactly one log line.
            using (Process install = Run("-install"))
                Assert.True(install.WaitForExit(20000));
            using (Process uninstall = Run("-uninstall"))
                Assert.True(uninstall.WaitForExit(20000));
            string[] lines = File.ReadAllLines(Log);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("LanTalk service received an Install command.", lines[0]);
            Assert.EndsWith("LanTalk service received an Uninstall command", lines[1]);
        }
    }
}
