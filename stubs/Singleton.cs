// Stand-in for the outside Netis.Core library (namespace Netis.Core.Singleton): runs a program's main
// form once per user; a second instance started while one runs opens no window and ends.
using System;
using System.IO;
using System.Windows.Forms;

namespace Netis.Core.Singleton
{
    public static class SingletonApplication
    {
        public static void Run(Form form)
        {
            string name = form.GetType().Assembly.GetName().Name;
            string path = Path.Combine(Path.GetTempPath(), name + "." + Environment.UserName + ".lock");
            FileStream lockFile = null;
            try
            {
                lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                lockFile.Lock(0, 1);
            }
            catch (IOException)
            {
                if (lockFile != null)
                    lockFile.Dispose();
                return;
            }
            using (lockFile)
                Application.Run(form);
        }
    }
}
