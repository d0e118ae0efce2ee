/*
 * Shows the login dialog. It prefills the fields from saved settings when remembering is on, and
 * it checks that the user name is alphanumeric and the password is not empty. On OK it saves the
 * auto-login and remember flags. It saves the credentials only when remembering is checked, writes
 * the settings file, asks MainFrm to connect and closes. Cancel just closes.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Netis.Core.Forms;
using Netis.Core.Validators;
using Netis.Core.Helpers;
using Netis.Core.Settings;

namespace LanTalk.Client
{
    public class LoginFrm : BaseValidatorForm
    {
        private IContainer components;
        private GroupBox grpLogin;
        private CheckBox chkAutoLogin;
        private CheckBox chkRememberUser;
        private TextBox txtPwd;
        private Label lblPwd;
        private TextBox txtUser;
        private Label lblUser;
        private Button butLogin;
        private Button butCancel;

        public LoginFrm()
        {
            this.InitializeComponent();

            //Populate values
            if (ClientApp.Settings.GetSetting(ApplicationSettings.RememberUser.GetValue<ApplicationSettings>(), false, AppSettings.ApplicationSettings.GetValue<AppSettings>()))
            {
                txtUser.Text = ClientApp.Settings.GetSetting(ApplicationSettings.UserName.GetValue<ApplicationSettings>(), string.Empty, AppSettings.ApplicationSettings.GetValue<AppSettings>());
                txtPwd.Text = ClientApp.Settings.GetSetting(ApplicationSettings.UserPwd.GetValue<ApplicationSettings>(), string.Empty, AppSettings.ApplicationSettings.GetValue<AppSettings>());
                chkAutoLogin.Checked = ClientApp.Settings.GetSetting(ApplicationSettings.AutoConnect.GetValue<ApplicationSettings>(), false, AppSettings.ApplicationSettings.GetValue<AppSettings>());
                // Inside this branch the stored value is already true, so the default passed here
                // does not matter.
                chkRememberUser.Checked = ClientApp.Settings.GetSetting(ApplicationSettings.RememberUser.GetValue<ApplicationSettings>(), true, AppSettings.ApplicationSettings.GetValue<AppSettings>());
            }

            // The validators are added after prefilling, so the saved values are the first ones
            // checked.
            AddValidators();

            this.Load += new EventHandler(LoginFrm_Load);
        }

        void LoginFrm_Load(object sender, EventArgs e)
        {
            // Showing, repainting and raising the form during Load makes it appear in front right
            // away.
            this.Show();
            this.Refresh();
            this.BringToFront();
        }

        protected override void AddValidators()
        {
            this.validator = new FieldValidator();
            // The user name is validated as alphanumeric, and the login button is registered below
            // as depending on this validator.
            this.validator.ValidatorCollection.Add(txtUser.Name, true, true, ValidatorDisplay.NoIconShowTooltip, txtUser, "Nume utilizator", ValidatorExpectedField.Alphanumeric, "Alphanumeric");
            this.validator.ValidatorCollection.Add(txtPwd.Name, true, false, ValidatorDisplay.NoIconShowTooltip, txtPwd, "Parola", ValidatorExpectedField.NotEmpty, "NotEmpty");

            // Registers the login button as depending on the validator's field checks.
            this.validator.DependencyCollection.Add(this.butLogin);

            this.validator.Enabled = true;
        }

        private void butLogin_Click(object sender, EventArgs e)
        {
            //Save login info
            ClientApp.Settings.SetSetting(ApplicationSettings.AutoConnect.GetValue<ApplicationSettings>(), chkAutoLogin.Checked, AppSettings.ApplicationSettings.GetValue<AppSettings>());
            ClientApp.Settings.SetSetting(ApplicationSettings.RememberUser.GetValue<ApplicationSettings>(), chkRememberUser.Checked, AppSettings.ApplicationSettings.GetValue<AppSettings>());
            // If remembering is unchecked, the previously saved user name and password are left in
            // the settings untouched.
            if (chkRememberUser.Checked)
            {
                ClientApp.Settings.SetSetting(ApplicationSettings.UserName.GetValue<ApplicationSettings>(), txtUser.Text, AppSettings.ApplicationSettings.GetValue<AppSettings>());
                ClientApp.Settings.SetSetting(ApplicationSettings.UserPwd.GetValue<ApplicationSettings>(), txtPwd.Text, AppSettings.ApplicationSettings.GetValue<AppSettings>());
            }
            // Settings are written to disk before connecting, so the choices persist even if the
            // connection fails.
            ClientApp.Settings.SaveSettingsToFile();

            MainFrm.Instance.ConnectClient(txtUser.Text, txtPwd.Text);

            // Close runs after ConnectClient returns; the button's DialogResult also closes the
            // dialog when it is shown modally.
            Close();
        }

        private void butCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginFrm));
            this.grpLogin = new System.Windows.Forms.GroupBox();
            this.chkAutoLogin = new System.Windows.Forms.CheckBox();
            this.chkRememberUser = new System.Windows.Forms.CheckBox();
            this.txtPwd = new System.Windows.Forms.TextBox();
            this.lblPwd = new System.Windows.Forms.Label();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.lblUser = new System.Windows.Forms.Label();
            this.butLogin = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.grpLogin.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpLogin
            // 
            this.grpLogin.Controls.Add(this.chkAutoLogin);
            this.grpLogin.Controls.Add(this.chkRememberUser);
            this.grpLogin.Controls.Add(this.txtPwd);
            this.grpLogin.Controls.Add(this.lblPwd);
            this.grpLogin.Controls.Add(this.txtUser);
            this.grpLogin.Controls.Add(this.lblUser);
            this.grpLogin.Location = new System.Drawing.Point(5, 4);
            this.grpLogin.Name = "grpLogin";
            this.grpLogin.Size = new System.Drawing.Size(282, 121);
            this.grpLogin.TabIndex = 1;
            this.grpLogin.TabStop = false;
            this.grpLogin.Text = "Authentication";
            // 
            // chkAutoLogin
            // 
            this.chkAutoLogin.AutoSize = true;
            this.chkAutoLogin.Location = new System.Drawing.Point(22, 95);
            this.chkAutoLogin.Name = "chkAutoLogin";
            this.chkAutoLogin.Size = new System.Drawing.Size(113, 17);
            this.chkAutoLogin.TabIndex = 5;
            this.chkAutoLogin.Text = "Automatically login";
            this.chkAutoLogin.UseVisualStyleBackColor = true;
            // 
            // chkRememberUser
            // 
            this.chkRememberUser.AutoSize = true;
            this.chkRememberUser.Location = new System.Drawing.Point(22, 72);
            this.chkRememberUser.Name = "chkRememberUser";
            this.chkRememberUser.Size = new System.Drawing.Size(169, 17);
            this.chkRememberUser.TabIndex = 4;
            this.chkRememberUser.Text = "Remember user and password";
            this.chkRememberUser.UseVisualStyleBackColor = true;
            // 
            // txtPwd
            // 
            this.txtPwd.Location = new System.Drawing.Point(63, 42);
            this.txtPwd.Name = "txtPwd";
            this.txtPwd.PasswordChar = '*';
            this.txtPwd.Size = new System.Drawing.Size(212, 20);
            this.txtPwd.TabIndex = 3;
            // 
            // lblPwd
            // 
            this.lblPwd.AutoSize = true;
            this.lblPwd.Location = new System.Drawing.Point(6, 49);
            this.lblPwd.Name = "lblPwd";
            this.lblPwd.Size = new System.Drawing.Size(56, 13);
            this.lblPwd.TabIndex = 2;
            this.lblPwd.Text = "Password:";
            // 
            // txtUser
            // 
            this.txtUser.Location = new System.Drawing.Point(63, 19);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(212, 20);
            this.txtUser.TabIndex = 1;
            // 
            // lblUser
            // 
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new System.Drawing.Point(7, 26);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(35, 13);
            this.lblUser.TabIndex = 0;
            this.lblUser.Text = "User: ";
            // 
            // butLogin
            // 
            this.butLogin.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butLogin.Image = ((System.Drawing.Image)(resources.GetObject("butLogin.Image")));
            this.butLogin.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.butLogin.Location = new System.Drawing.Point(117, 131);
            this.butLogin.Name = "butLogin";
            this.butLogin.Size = new System.Drawing.Size(82, 22);
            this.butLogin.TabIndex = 2;
            this.butLogin.Text = "&Ok";
            this.butLogin.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.butLogin.UseVisualStyleBackColor = true;
            this.butLogin.Click += new System.EventHandler(this.butLogin_Click);
            // 
            // butCancel
            // 
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Image = ((System.Drawing.Image)(resources.GetObject("butCancel.Image")));
            this.butCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.butCancel.Location = new System.Drawing.Point(205, 131);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(82, 22);
            this.butCancel.TabIndex = 3;
            this.butCancel.Text = "&Cancel";
            this.butCancel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.butCancel.UseVisualStyleBackColor = true;
            this.butCancel.Click += new System.EventHandler(this.butCancel_Click);
            // 
            // LoginFrm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(288, 156);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.butLogin);
            this.Controls.Add(this.grpLogin);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Login to LanTalk";
            this.grpLogin.ResumeLayout(false);
            this.grpLogin.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

    }
}
