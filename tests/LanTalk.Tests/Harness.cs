using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanTalk.Client;
using LanTalk.Core;
using LanTalk.Server;
using Netis.Core.Crypto;
using Netis.Core.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanTalk.Tests
{
    [CollectionDefinition("Programs")]
    public class ProgramsCollection : ICollectionFixture<Programs>
    {
    }

    /// <summary>
    /// Starts the server window (ServerApp.Main) and the client (ClientApp.Main) once, on one UI
    /// thread (Mono's Windows Forms is not steady with two), sharing one data folder: the client's
    /// user data folder, also the current directory, so both programs read the same Settings.xml and
    /// the server's Users.xml.
    /// </summary>
    public class Programs
    {
        public static readonly string Dir;
        public const string BobPwd = "secret";

        static Programs()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "lantalk-tests-" + Guid.NewGuid().ToString("N")));
            Dir = (string)Type.GetType("LanTalk.Client.ClientApp, LanTalk.Client").GetProperty("UserDataPath").GetValue(null);
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
        }

        public Programs()
        {
            File.WriteAllText("Settings.xml", "<Settings><Section name=\"Default\"><Setting key=\"AutoConnect\" value=\"True\" />"
                + "<Setting key=\"ServerIp\" value=\"127.0.0.1\" /><Setting key=\"ServerPort\" value=\"0\" /></Section></Settings>");
            UserManager.Instance.Users.Clear();
            AddUser("bob", BobPwd);
            AddUser("alice", "pwd");
            AddUser("carol", "pwd");
            UserManager.Instance.Save();

            Thread ui = new Thread(() => Run("LanTalk.ServerGui.ServerApp, LanTalk.ServerGui")) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Shown(Type.GetType("LanTalk.ServerGui.MainFrm, LanTalk.ServerGui"));
            Wait.For(() => ChatServer.Instance.Status == ServerStatus.Online);
            SettingService.Instance.SetSetting("ServerIp", "127.0.0.1", "Main");
            SettingService.Instance.SetSetting("ServerPort", ChatServer.Instance.Port, "Main");
            SettingService.Instance.SaveSettingsToFile();

            ServerWindow.BeginInvoke(new Action(() => Run("LanTalk.Client.ClientApp, LanTalk.Client")));
            Shown(typeof(MainFrm));
        }

        /// <summary>
        /// Waits until the program's thread has made and shown its main window. Reading Instance
        /// before that would make a second window on the test's thread.
        /// </summary>
        private static void Shown(Type mainForm)
        {
            FieldInfo instance = mainForm.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
            Wait.For(() => instance.GetValue(null) is Form form && form.IsHandleCreated && Ui.Run(form, () => form.Visible));
        }

        public static void AddUser(string name, string pwd)
        {
            UserManager.Instance.Users[name] = new UserData { Pwd = new Smc().Encrypt(pwd), LastSeen = DateTime.Now, Registered = DateTime.Now };
        }

        public static Form ServerWindow
        {
            get { return (Form)Type.GetType("LanTalk.ServerGui.MainFrm, LanTalk.ServerGui").GetProperty("Instance").GetValue(null); }
        }

        /// <summary>Runs a program's Main; the client's message loop runs inside the server's.</summary>
        private static void Run(string type)
        {
            try
            {
                Type.GetType(type, true).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            catch (Exception e)
            {
                File.AppendAllText(Path.Combine(Dir, "errors.txt"), e.ToString());
            }
        }
    }

    public static class Wait
    {
        public static void For(Func<bool> condition, int milliseconds = 10000,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Condition not met in time at " + Path.GetFileName(file) + ":" + line);
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Runs code on a control's UI thread and reaches the forms' private members.
    /// </summary>
    public static class Ui
    {
        public static T Run<T>(Control control, Func<T> func)
        {
            if (!control.InvokeRequired)
                return func();
            IAsyncResult call = control.BeginInvoke(func);
            if (!call.AsyncWaitHandle.WaitOne(20000))
                throw new TimeoutException("The UI thread did not answer.");
            return (T)control.EndInvoke(call);
        }

        public static void Run(Control control, Action action)
        {
            Run(control, () => { action(); return true; });
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// Clicks a button: PerformClick does nothing under Mono while the button cannot take the
        /// focus, as in a dialog that has just opened.
        /// </summary>
        public static void Press(Button button)
        {
            Call(button, "OnClick", EventArgs.Empty);
        }

        /// <summary>Runs a click handler of a form on its UI thread.</summary>
        public static void Click(Control target, string method)
        {
            Run(target, () => Call(target, method, target, EventArgs.Empty));
        }
    }

    /// <summary>
    /// Another chat user: a raw connection to the server that records what it receives.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        public readonly BlockingCollection<ChatSocket> Received = new BlockingCollection<ChatSocket>();

        public Peer(string user, string pwd, int port = 0)
        {
            tcp = new TcpClient("127.0.0.1", port == 0 ? ChatServer.Instance.Port : port);
            stream = tcp.GetStream();
            Send(ChatCommand.Authenticate, user, null, pwd);
            new Thread(() =>
            {
                try
                {
                    ChatSocket cs;
                    while ((cs = ChatSocket.Read(stream)) != null)
                        Received.Add(cs);
                }
                catch (Exception)
                {
                }
                Received.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        public void Send(ChatCommand command, string from, string to, string text)
        {
            ResponsePacket p = new ResponsePacket { From = from, To = to, Response = text };
            new ChatSocket(command, p.GetType().AssemblyQualifiedName, p).Write(stream);
        }

        /// <summary>The first received command that matches, skipping the others.</summary>
        public ResponsePacket Expect(ChatCommand command, string text = null)
        {
            ChatSocket cs;
            while (Received.TryTake(out cs, 10000))
                if (cs.Command == command && (text == null || cs.Metadata.Response == text))
                    return (ResponsePacket)cs.Metadata;
            throw new TimeoutException("No " + command + " " + text);
        }

        public bool Closed
        {
            get { return Received.IsAddingCompleted; }
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}

namespace LanTalk.Tests
{
    public class ByName : Xunit.Sdk.ITestCaseOrderer
    {
        public System.Collections.Generic.IEnumerable<T> OrderTestCases<T>(System.Collections.Generic.IEnumerable<T> testCases)
            where T : Xunit.Abstractions.ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }

    /// <summary>What the X server shows, and what the window manager and the tray do, through the X tools.</summary>
    public static class X
    {
        public static string Run(string tool, string args)
        {
            Process process = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>Whether the window is mapped, and all the windows it is in.</summary>
        public static bool Viewable(IntPtr window)
        {
            return Run("xwininfo", "-id " + window).Contains("IsViewable");
        }

        /// <summary>
        /// The outer X window of a control, that the window manager frames, or the tray holds:
        /// Mono drops a tray icon's inner window.
        /// </summary>
        public static IntPtr Outer(Control control)
        {
            Type hwnd = typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd");
            object window = hwnd.GetMethod("ObjectFromHandle").Invoke(null, new object[] { Ui.Run(control, () => control.Handle) });
            return (IntPtr)hwnd.GetProperty("WholeWindow").GetValue(window);
        }

        /// <summary>Iconifies the form's window as its minimize button does.</summary>
        public static void Minimize(Form form)
        {
            Run("xdotool", "windowminimize " + Outer(form));
        }

        /// <summary>
        /// Waits until the form has gone behind its tray icon, and asserts that its window stays off
        /// the screen.
        /// </summary>
        public static NotifyIcon InTray(Form form)
        {
            Wait.For(() => Ui.Run(form, () => !form.Visible && Ui.Get<NotifyIcon>(form, "trayIcon") != null));
            Thread.Sleep(1000);
            Assert.False(Viewable(Outer(form)));
            return Ui.Get<NotifyIcon>(form, "trayIcon");
        }

        /// <summary>Waits until the form is shown again and its window is on the screen.</summary>
        public static void Back(Form form)
        {
            Wait.For(() => Ui.Run(form, () => form.Visible) && Viewable(Outer(form)));
        }

        /// <summary>Clicks the tray icon once with the left button, once the tray shows it.</summary>
        public static void Click(NotifyIcon icon)
        {
            IntPtr window = Outer((Control)typeof(NotifyIcon).GetField("window", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(icon));
            Wait.For(() => Viewable(window));
            Run("xdotool", "mousemove --window " + window + " 4 4 click 1");
        }
    }

    public static class Dialogs
    {
        /// <summary>Waits until no form whose type has that name is shown; Mono keeps a closed dialog listed.</summary>
        public static void Gone(Control ui, string typeName)
        {
            try
            {
                Wait.For(() => Ui.Run(ui, () => !Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == typeName && f.Visible)));
            }
            catch (TimeoutException e)
            {
                throw new TimeoutException(e.Message + "; shown: " + Ui.Run(ui, () => string.Join(", ", Application.OpenForms.Cast<Form>()
                    .Where(f => f.Visible).Select(f => f.GetType().Name + " '" + f.Text + "'"))));
            }
        }

        /// <summary>
        /// Does what closes a dialog until it is gone: under Mono a dialog that is still being shown
        /// ignores the first close.
        /// </summary>
        public static void Close(Control ui, Form dialog, Action close)
        {
            Wait.For(() => Ui.Run(ui, () =>
            {
                if (dialog.Visible)
                    close();
                return !dialog.Visible;
            }));
        }

        /// <summary>Waits for a shown form whose type has that name, opened on the UI thread of ui.</summary>
        public static Form Find(Control ui, string typeName)
        {
            Form form = null;
            Wait.For(() => (form = Ui.Run(ui, () => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == typeName && f.Visible))) != null);
            return form;
        }

        /// <summary>Answers a message box with its button of that text; returns the box's text.</summary>
        public static string Answer(Control ui, string button)
        {
            Form box = Find(ui, "MessageBoxForm");
            string text = Ui.Run(ui, () => Ui.Get<string>(box, "msgbox_text"));
            Close(ui, box, () => box.DialogResult = button == "OK" ? DialogResult.OK : DialogResult.Cancel);
            return text;
        }

        public static System.Collections.Generic.IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c))
                    yield return d;
            }
        }
    }
}
