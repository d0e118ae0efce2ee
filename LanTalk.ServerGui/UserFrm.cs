/*
 * Shows a modal dialog for adding a user or editing one, and on Ok writes the result into the
 * shared UserManager's Users dictionary. The add constructor leaves userData null, while the edit
 * constructor loads the record under the given name and fills both text boxes. Both constructors
 * call Initialize first, which builds the controls and then attaches validators that keep butOk
 * disabled until the fields pass. butOk_Click refuses a name that is already taken, creates a
 * record if needed, stores the password through smc, and drops the old key after a rename.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

using Netis.Core.Crypto;
using Netis.Core.Forms;
using Netis.Core.Helpers;
using Netis.Core.Validators;

namespace LanTalk.ServerGui
{
	/// <summary>
	/// The user form.
	/// </summary>
	public class UserFrm : BaseValidatorForm
	{
        private LanTalk.Core.UserManager userManager = null;
        private LanTalk.Core.UserData userData = null;
        /// <summary>
        /// Null in add mode; in edit mode it holds the key the record was loaded under, which
        /// butOk_Click compares against the typed name.
        /// </summary>
        private String name = null;
        private Smc smc = null;

        private System.ComponentModel.IContainer components = null;
        private Button butCancel;
        private Button butOk;
        private GroupBox grpUser;
        private TextBox txtPwd;
        private Label lblPassword;
        private TextBox txtName;
        private Label lblName;

        #region Constructors

        /// <summary>
        /// Add mode: userData stays null until Ok creates a record.
        /// </summary>
        public UserFrm(LanTalk.Core.UserManager userManager)
        {
            Initialize(userManager);
        }

		/// <summary>
		/// Edit mode: name must already be a key in Users.
		/// </summary>
		public UserFrm(LanTalk.Core.UserManager userManager, String name)
		{
            // Must come first, since the lines below use txtName, txtPwd and smc, which Initialize
            // creates.
            Initialize(userManager);

            // Get the user data for the passed name.
            userData = userManager.Users[name];
            this.name = name;

            txtName.Text = name;
            // The stored password is decrypted for display.
            txtPwd.Text = smc.Decrypt(userData.Pwd);
		}

        private void Initialize(LanTalk.Core.UserManager userManager)
        {
            // Runs before AddValidators because the validators reference txtName, txtPwd and
            // butOk.
            InitializeComponent();

            // Add the form validators.
            AddValidators();

            // Initalize other local data.
            this.userManager = userManager;
            // Created here so the edit constructor can use it right after Initialize.
            smc = new Smc();
        }

		#endregion

        #region Methods

        protected override void AddValidators()
        {
            // Add validators
            validator = new FieldValidator();
            // Name must be alphanumeric and the password non-empty; butOk is enabled only while
            // both pass.
            validator.ValidatorCollection.Add(this.txtName.Name, true, true, ValidatorDisplay.MessageBox, this.txtName, "User name", ValidatorExpectedField.Alphanumeric, "Alphanumeric");
            validator.ValidatorCollection.Add(this.txtPwd.Name, true, false, ValidatorDisplay.MessageBox, this.txtPwd, "Password", ValidatorExpectedField.NotEmpty, "NotEmpty");

            // Add the controls to be enabled/disabled on valid/invalid.
            validator.DependencyCollection.Add(this.butOk);
            validator.Enabled = true;
        }
	
	    #endregion

		#region Event Handlers

		/// <summary>
		/// For example, renaming "bob" to "ann" is refused if "ann" exists; otherwise the record is
		/// stored under "ann" and "bob" is then removed.
		/// </summary>
		private void butOk_Click(object sender, EventArgs e)
		{
            // A name that another user already has is refused, so that user's record stays as it is.
            if (name != txtName.Text && userManager.Users[txtName.Text] != null)
            {
                MessageBox.Show("User " + txtName.Text + " already exists!", CoreCommon.CommonDialogTitle,
                                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Resets the form's result so the dialog stays open despite butOk's OK
                // DialogResult.
                DialogResult = DialogResult.None;
                return;
            }

            // A new account starts with no known address and the current time as both registration
            // and last-seen time.
            if (userData == null)
            {
                userData = new LanTalk.Core.UserData();
                userData.LastIp = System.Net.IPAddress.None;
                userData.LastSeen = DateTime.Now;
                userData.Registered = DateTime.Now;
            }

            // The box text is re-encrypted on every Ok, even when the password is unchanged.
            userData.Pwd = smc.Encrypt(txtPwd.Text);
            // Stored under the new key before the old key is removed, so the record is never
            // absent from Users.
            userManager.Users[txtName.Text] = userData;
            // A renamed user is kept under the new name only.
            if (name != null && name != txtName.Text)
            {
                userManager.Remove(name);
            }

			// butOk's DialogResult is OK, so ShowDialog returns OK after this.
			Close();
		}
		#endregion

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// txtPwd gets the Name "txtPassword", and that string is the key AddValidators uses for
        /// the password validator.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UserFrm));
            this.butCancel = new Button();
            this.butOk = new Button();
            this.grpUser = new GroupBox();
            this.txtPwd = new TextBox();
            this.lblPassword = new Label();
            this.txtName = new TextBox();
            this.lblName = new Label();
            this.grpUser.SuspendLayout();
            this.SuspendLayout();
            // 
            // butCancel
            // 
            this.butCancel.DialogResult = DialogResult.Cancel;
            this.butCancel.Location = new Point(228, 101);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new Size(82, 25);
            this.butCancel.TabIndex = 2;
            this.butCancel.Text = "&Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // butOk
            // 
            this.butOk.DialogResult = DialogResult.OK;
            this.butOk.Location = new Point(140, 101);
            this.butOk.Name = "butOk";
            this.butOk.Size = new Size(82, 25);
            this.butOk.TabIndex = 1;
            this.butOk.Text = "&Ok";
            this.butOk.UseVisualStyleBackColor = true;
            this.butOk.Click += new EventHandler(this.butOk_Click);
            // 
            // grpUser
            // 
            this.grpUser.Controls.Add(this.txtPwd);
            this.grpUser.Controls.Add(this.lblPassword);
            this.grpUser.Controls.Add(this.txtName);
            this.grpUser.Controls.Add(this.lblName);
            this.grpUser.Location = new Point(7, 8);
            this.grpUser.Name = "grpUser";
            this.grpUser.Size = new Size(303, 87);
            this.grpUser.TabIndex = 0;
            this.grpUser.TabStop = false;
            this.grpUser.Text = "User details";
            // 
            // txtPwd
            // 
            this.txtPwd.Location = new Point(73, 56);
            this.txtPwd.Name = "txtPassword";
            this.txtPwd.Size = new Size(224, 20);
            this.txtPwd.TabIndex = 3;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new Point(11, 63);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new Size(56, 13);
            this.lblPassword.TabIndex = 2;
            this.lblPassword.Text = "Password:";
            // 
            // txtName
            // 
            this.txtName.Location = new Point(73, 30);
            this.txtName.Name = "txtName";
            this.txtName.Size = new Size(224, 20);
            this.txtName.TabIndex = 1;
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Location = new Point(6, 37);
            this.lblName.Name = "lblName";
            this.lblName.Size = new Size(61, 13);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "User name:";
            // 
            // UserFrm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(316, 131);
            this.Controls.Add(this.grpUser);
            this.Controls.Add(this.butOk);
            this.Controls.Add(this.butCancel);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UserFrm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "User details";
            this.grpUser.ResumeLayout(false);
            this.grpUser.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
	}
}
