/*
 * Starts the server GUI: registers the setting and keyboard services with the shared service
 * manager, initializes them, keeps the setting service in a static field and runs the main form.
 * Any exception from startup or the run is logged and shown in a message box.
 */
using System;
using System.Windows.Forms;

using Netis.Core.Helpers;
using Netis.Core.Services;
using Netis.Core.Singleton;

namespace LanTalk.ServerGui
{
	// Entry point for LanTalk server gui.
	static class ServerApp
	{
        public static SettingService Settings = null;

		[STAThread]
		static void Main()
		{
            try
            {
                ServiceManager.Instance.AddService(SettingService.Instance);
                ServiceManager.Instance.AddService(KeyboardService.Instance);
                ServiceManager.Instance.InitializeServices();

                // Settings stays null until this line, so code reading it must run after service
                // initialization.
                Settings = (SettingService)ServiceManager.Instance.GetService(typeof(SettingService));

                SingletonApplication.Run(MainFrm.Instance);
            }
            catch (Exception e)
            {
                LogService.Instance.Error(e.Message, e.StackTrace);
                MessageBox.Show(e.Message + "\n" + e.StackTrace, "LanTalk.Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
		}
	}
}
