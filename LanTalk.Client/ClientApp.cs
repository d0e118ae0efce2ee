/*
 * Starts the client. It registers the settings and keyboard services, points the settings file at
 * a per-user folder, and initializes the services. It then reads the single-instance option and
 * runs MainFrm, either through SingletonApplication or through a normal message loop.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Net.Sockets;

using Netis.Core.Services;
using Netis.Core.Settings;
using Netis.Core.Forms;
using Netis.Core.Helpers;
using System.Resources;
using Netis.Core.Singleton;
using System.IO;

namespace LanTalk.Client
{
    static class ClientApp
    {
        public static SettingService Settings;


        [STAThread]
        static void Main()
        {
            try
            {
                ServiceManager.Instance.AddService(SettingService.Instance);
                ServiceManager.Instance.AddService(KeyboardService.Instance);

                // The path is set before InitializeServices, so initialization already uses this
                // file.
                SettingService.Instance.SettingsFile = Path.Combine(UserDataPath, "Settings.xml");

                ServiceManager.Instance.InitializeServices();

                Settings = (SettingService)ServiceManager.Instance.GetService(typeof(SettingService));
                // A missing setting defaults to false, so several instances are allowed by
                // default.
                bool useSingleInstance = Settings.GetSetting(ApplicationSettings.SingleInstance.GetValue<ApplicationSettings>(), false, AppSettings.ApplicationSettings.GetValue<AppSettings>());

                MainFrm frm = MainFrm.Instance;

                if (useSingleInstance)
                {
                    SingletonApplication.Run(frm);
                }
                else
                {
                    Application.Run(frm);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Cached after the first successful computation so the folder is computed only once.
        /// </summary>
        private static string userDataPath;

        // normalize userdatapath excluding version number at the end
        public static string UserDataPath
        {
            get
            {
                if (userDataPath != null)
                    return userDataPath;

                // Application.UserAppDataPath ends in a version-numbered folder; splitting on the
                // separator lets the last segment be dropped.
                var temp = Application.UserAppDataPath.Split(Path.DirectorySeparatorChar);
                var sep = Path.DirectorySeparatorChar.ToString();

                if (temp.Length <= 3)
                    return userDataPath;

                // Reading UserAppDataPath creates that version folder, so it is removed before its
                // parent is used instead.
                Directory.Delete(Application.UserAppDataPath);
                userDataPath = string.Join(sep, temp, 0, temp.Length - 1);
                return userDataPath;
            }
        }
    }
}
