// Stand-in for the outside Netis.Core library (namespace Netis.Core.Win32). user32.dll and shell32.dll
// are not on this machine: ShowWindow does the same on the form found by its handle, and GetAppIcon
// gives the icon of the program's main form.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Netis.Core.Win32
{
    public static class User32
    {
        /// <summary>0 hides, 2 minimizes, 1 and 5 show the window, restored if it was minimized.</summary>
        public static bool ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form == null)
                return false;
            switch (nCmdShow)
            {
                case 0:
                    // A window hidden while minimized comes back minimized under Mono, and its
                    // Resize handler would hide it again. It is restored first, and hidden once the
                    // window manager has mapped it, or the manager would map it again after.
                    if (form.WindowState == FormWindowState.Minimized)
                    {
                        form.WindowState = FormWindowState.Normal;
                        for (int i = 0; i < 100 && form.WindowState == FormWindowState.Minimized; i++)
                        {
                            Application.DoEvents();
                            Thread.Sleep(10);
                        }
                    }
                    form.Hide();
                    break;
                case 2:
                    form.Show();
                    form.WindowState = FormWindowState.Minimized;
                    break;
                default:
                    form.Show();
                    if (form.WindowState == FormWindowState.Minimized)
                        form.WindowState = FormWindowState.Normal;
                    break;
            }
            return true;
        }
    }

    public static class ShellApi
    {
        public static Icon GetAppIcon()
        {
            return Application.OpenForms.Count > 0 ? Application.OpenForms[0].Icon : null;
        }
    }
}
