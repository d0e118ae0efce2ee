/*
 * Loads each setting into its control with the same key, default and section as the code that
 * reads it, and on Ok writes them all back and saves the file. Single-instance lives under the
 * application section. The window and server entries live under the main section, where Client.Run
 * reads the server address and port. Cancel closes the dialog without writing anything.
 */
using System;
using System.Windows.Forms;

using Netis.Core.Helpers;
using Netis.Core.Services;
using Netis.Core.Settings;

namespace LanTalk.Client
{
    /// <summary>
    /// Edits the settings that the client reads and no other form sets, under the sections that
    /// their readers use.
    /// </summary>
    public class SettingsFrm : Form
    {
        private SettingService settings = ClientApp.Settings;
        private string main = AppSettings.Main.GetValue();
        private string application = AppSettings.ApplicationSettings.GetValue();

        private GroupBox grpWindow;
        private CheckBox chkSingleInstance;
        private CheckBox chkMinimizeOnClose;
        private CheckBox chkMinimizeToTray;
        private CheckBox chkMinimizeOnConnect;
        private GroupBox grpServer;
        private Label lblServerIp;
        private TextBox txtServerIp;
        private Label lblServerPort;
        private NumericUpDown numServerPort;
        private Button butOk;
        private Button butCancel;

        public SettingsFrm()
        {
            // Must run before the settings are loaded, since the lines below fill the controls it
            // creates.
            InitializeComponent();

            chkSingleInstance.Checked = settings.GetSetting(ApplicationSettings.SingleInstance.GetValue(), false, application);
            chkMinimizeOnClose.Checked = settings.GetSetting(ApplicationSettings.MinimizeOnClose.GetValue(), true, main);
            chkMinimizeToTray.Checked = settings.GetSetting(ApplicationSettings.MinimizeToTray.GetValue(), true, main);
            chkMinimizeOnConnect.Checked = settings.GetSetting(ApplicationSettings.MinimizeOnConnect.GetValue(), false, main);
            txtServerIp.Text = settings.GetSetting(ApplicationSettings.ServerIp.GetValue(), "127.0.0.1", main);
            // The stored port must lie within the control's range of 1 to 65535, or assigning
            // Value throws.
            numServerPort.Value = settings.GetSetting(ApplicationSettings.ServerPort.GetValue(), Client.DefaultPort, main);
        }

        private void butOk_Click(object sender, EventArgs e)
        {
            settings.SetSetting(ApplicationSettings.SingleInstance.GetValue(), chkSingleInstance.Checked, application);
            settings.SetSetting(ApplicationSettings.MinimizeOnClose.GetValue(), chkMinimizeOnClose.Checked, main);
            settings.SetSetting(ApplicationSettings.MinimizeToTray.GetValue(), chkMinimizeToTray.Checked, main);
            settings.SetSetting(ApplicationSettings.MinimizeOnConnect.GetValue(), chkMinimizeOnConnect.Checked, main);
            // Trimmed so stray spaces never reach the address that Client.Run connects to.
            settings.SetSetting(ApplicationSettings.ServerIp.GetValue(), txtServerIp.Text.Trim(), main);
            settings.SetSetting(ApplicationSettings.ServerPort.GetValue(), (int)numServerPort.Value, main);
            // Saves all six values together, after every one has been set.
            settings.SaveSettingsToFile();

            Close();
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.grpWindow = new System.Windows.Forms.GroupBox();
            this.chkSingleInstance = new System.Windows.Forms.CheckBox();
            this.chkMinimizeOnClose = new System.Windows.Forms.CheckBox();
            this.chkMinimizeToTray = new System.Windows.Forms.CheckBox();
            this.chkMinimizeOnConnect = new System.Windows.Forms.CheckBox();
            this.grpServer = new System.Windows.Forms.GroupBox();
            this.lblServerIp = new System.Windows.Forms.Label();
            this.txtServerIp = new System.Windows.Forms.TextBox();
            this.lblServerPort = new System.Windows.Forms.Label();
            this.numServerPort = new System.Windows.Forms.NumericUpDown();
            this.butOk = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.grpWindow.SuspendLayout();
            this.grpServer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numServerPort)).BeginInit();
            this.SuspendLayout();
            // 
            // grpWindow
            // 
            this.grpWindow.Controls.Add(this.chkSingleInstance);
            this.grpWindow.Controls.Add(this.chkMinimizeOnClose);
            this.grpWindow.Controls.Add(this.chkMinimizeToTray);
            this.grpWindow.Controls.Add(this.chkMinimizeOnConnect);
            this.grpWindow.Location = new System.Drawing.Point(5, 4);
            this.grpWindow.Name = "grpWindow";
            this.grpWindow.Size = new System.Drawing.Size(282, 118);
            this.grpWindow.TabIndex = 0;
            this.grpWindow.TabStop = false;
            this.grpWindow.Text = "Application";
            // 
            // chkSingleInstance
            // 
            this.chkSingleInstance.AutoSize = true;
            this.chkSingleInstance.Location = new System.Drawing.Point(12, 20);
            this.chkSingleInstance.Name = "chkSingleInstance";
            this.chkSingleInstance.TabIndex = 0;
            this.chkSingleInstance.Text = "Run a single instance";
            this.chkSingleInstance.UseVisualStyleBackColor = true;
            // 
            // chkMinimizeOnClose
            // 
            this.chkMinimizeOnClose.AutoSize = true;
            this.chkMinimizeOnClose.Location = new System.Drawing.Point(12, 43);
            this.chkMinimizeOnClose.Name = "chkMinimizeOnClose";
            this.chkMinimizeOnClose.TabIndex = 1;
            this.chkMinimizeOnClose.Text = "Minimize when the window is closed";
            this.chkMinimizeOnClose.UseVisualStyleBackColor = true;
            // 
            // chkMinimizeToTray
            // 
            this.chkMinimizeToTray.AutoSize = true;
            this.chkMinimizeToTray.Location = new System.Drawing.Point(12, 66);
            this.chkMinimizeToTray.Name = "chkMinimizeToTray";
            this.chkMinimizeToTray.TabIndex = 2;
            this.chkMinimizeToTray.Text = "Minimize to system tray";
            this.chkMinimizeToTray.UseVisualStyleBackColor = true;
            // 
            // chkMinimizeOnConnect
            // 
            this.chkMinimizeOnConnect.AutoSize = true;
            this.chkMinimizeOnConnect.Location = new System.Drawing.Point(12, 89);
            this.chkMinimizeOnConnect.Name = "chkMinimizeOnConnect";
            this.chkMinimizeOnConnect.TabIndex = 3;
            this.chkMinimizeOnConnect.Text = "Minimize after connecting";
            this.chkMinimizeOnConnect.UseVisualStyleBackColor = true;
            // 
            // grpServer
            // 
            this.grpServer.Controls.Add(this.lblServerIp);
            this.grpServer.Controls.Add(this.txtServerIp);
            this.grpServer.Controls.Add(this.lblServerPort);
            this.grpServer.Controls.Add(this.numServerPort);
            this.grpServer.Location = new System.Drawing.Point(5, 128);
            this.grpServer.Name = "grpServer";
            this.grpServer.Size = new System.Drawing.Size(282, 74);
            this.grpServer.TabIndex = 1;
            this.grpServer.TabStop = false;
            this.grpServer.Text = "Server";
            // 
            // lblServerIp
            // 
            this.lblServerIp.AutoSize = true;
            this.lblServerIp.Location = new System.Drawing.Point(7, 22);
            this.lblServerIp.Name = "lblServerIp";
            this.lblServerIp.TabIndex = 0;
            this.lblServerIp.Text = "Address:";
            // 
            // txtServerIp
            // 
            this.txtServerIp.Location = new System.Drawing.Point(63, 19);
            this.txtServerIp.Name = "txtServerIp";
            this.txtServerIp.Size = new System.Drawing.Size(212, 20);
            this.txtServerIp.TabIndex = 1;
            // 
            // lblServerPort
            // 
            this.lblServerPort.AutoSize = true;
            this.lblServerPort.Location = new System.Drawing.Point(7, 48);
            this.lblServerPort.Name = "lblServerPort";
            this.lblServerPort.TabIndex = 2;
            this.lblServerPort.Text = "Port:";
            // 
            // numServerPort
            // 
            this.numServerPort.Location = new System.Drawing.Point(63, 45);
            this.numServerPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numServerPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numServerPort.Name = "numServerPort";
            this.numServerPort.Size = new System.Drawing.Size(90, 20);
            this.numServerPort.TabIndex = 3;
            this.numServerPort.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // butOk
            // 
            this.butOk.Location = new System.Drawing.Point(117, 208);
            this.butOk.Name = "butOk";
            this.butOk.Size = new System.Drawing.Size(82, 22);
            this.butOk.TabIndex = 2;
            this.butOk.Text = "&Ok";
            this.butOk.UseVisualStyleBackColor = true;
            this.butOk.Click += new System.EventHandler(this.butOk_Click);
            // 
            // butCancel
            // 
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(205, 208);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(82, 22);
            this.butCancel.TabIndex = 3;
            this.butCancel.Text = "&Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // SettingsFrm
            // 
            this.AcceptButton = this.butOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(292, 236);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.butOk);
            this.Controls.Add(this.grpServer);
            this.Controls.Add(this.grpWindow);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Application settings";
            this.grpWindow.ResumeLayout(false);
            this.grpWindow.PerformLayout();
            this.grpServer.ResumeLayout(false);
            this.grpServer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numServerPort)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
