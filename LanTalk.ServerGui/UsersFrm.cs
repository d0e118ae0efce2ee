/*
 * Dialog listing the known users with their passwords, letting them be added, modified or deleted.
 * On load it fills the list from the UserManager singleton, calling Load on it only when the chat
 * server is not online. Add and modify open a UserFrm on the same manager. After each button
 * action the manager is saved and the list rebuilt. The base form's keyboard hook, Esc and Enter
 * handling and tab order are set in the overridden SetupKbhAndTabOrder.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using LanTalk.Core;
using LanTalk.Server;

using Netis.Core.Forms;
using Netis.Core.Helpers;
using Netis.Core.Services;

namespace LanTalk.ServerGui
{
	/// <summary>
	/// The known users GUI.
	/// </summary>
	public class UsersFrm : BaseForm
	{
        /// <summary>
        /// Null until the first PopulateLvwUsers, which runs on load; the button handlers use it
        /// afterwards.
        /// </summary>
        private UserManager userManager = null;
        /// <summary>
        /// Column indexes: Name 0, Pwd 1.
        /// </summary>
        private enum Col {Name, Pwd}

        private System.ComponentModel.IContainer components = null;
        private ListView lvwUsers;
        private Button butDelete;
        private Button butAdd;
        private Button butModify;
        private Button butClose;

        #region Constructors

        public UsersFrm()
		{
			InitializeComponent();

			// Build the client list.
			BuildLvwUsers();

            // Load list of users.
            Load += new EventHandler(OnLoad);
		}

        #endregion Constructors
        
        #region Method overrides
        
        protected override void SetupKbhAndTabOrder()
        {
            // KeyIntercepted is hooked only when the keyboard service holds a hook; tab order is
            // set either way.
            if (keyboardService.Kbh != null)
            {
                keyboardService.Kbh.KeyIntercepted += new KeyboardHook.KeyboardHookEventHandler(KeyIntercepted);
            }

            HandleEscKey = true;
            HandleEnterKey = true;

            // Set the tab order.
            tabOrderManager = new TabOrderManager(this);
            tabOrderManager.SetTabOrder(TabOrderManager.TabScheme.AcrossFirst);
        }
	
		#endregion Method overrides
		#region Methods

        private void OnLoad(object sender, EventArgs e)
        {
            // Show and Refresh paint the form before the list is filled.
            Show();
            Refresh();

            // Populate the users list.
            PopulateLvwUsers();
        }

		private void BuildLvwUsers()
		{
			this.lvwUsers.Columns.AddRange(new ColumnHeader[] {
				  new ColumnHeader(),
				  new ColumnHeader()});
		
			// Set up each column.
			int totWidth = 0;
			ColumnHeader colHeader;

			colHeader = this.lvwUsers.Columns[(int)Col.Name];
			colHeader.Text = "User name";
			colHeader.Width = 160;
			totWidth += colHeader.Width;

			colHeader = this.lvwUsers.Columns[(int)Col.Pwd];
			colHeader.Text = "Password";
			// The password column takes the rest: 433 - 160 - 5 = 268 at the designer width.
			colHeader.Width = this.lvwUsers.Width - totWidth - 5;
		}

        private void PopulateLvwUsers()
        {
            lvwUsers.Items.Clear();

            // The user store is loaded on first fill, unless the running server holds it with changes
            // not yet saved; later calls reuse the in-memory list.
            if (userManager == null)
            {
                userManager = UserManager.Instance;
                if (ChatServer.Instance.Status != ServerStatus.Online)
                {
                    userManager.Load();
                }
            }

            UserDictionary userList = userManager.Users;
            // An empty store disables Modify and Delete and leaves the list empty.
            bool enableButtons = (userList.Count > 0);

            butModify.Enabled = enableButtons;
            butDelete.Enabled = enableButtons;

            if (!enableButtons)
            {
                return;
            }

            // Create array of items.
            IEnumerator userEnum = userList.GetEnumerator();
            // The array is sized to the count and filled in enumeration order, then added in one
            // AddRange.
            ListViewItem[] lvwItems = new ListViewItem[userList.Count];
            int index = 0;

            while (userEnum.MoveNext())
            {
                // Each entry's key is shown as the user name and its value is cast to UserData for
                // the password.
                DictionaryEntry current = (DictionaryEntry)userEnum.Current;

                // Get the user data.
                UserData userData = (UserData)current.Value;

                // Build the list item.
                lvwItems[index] = new ListViewItem();
                lvwItems[index].Text = current.Key.ToString();
                lvwItems[index].SubItems.Add(userData.Pwd);

                index++;
            }

            // Bulk add of items.
            lvwUsers.BeginUpdate();
            lvwUsers.Items.AddRange(lvwItems);
            lvwUsers.EndUpdate();
        }

		#endregion Methods

		#region Event Handlers

		private void butAdd_Click(object sender, EventArgs e)
		{
            UserFrm frm = new UserFrm(userManager);
            frm.ShowDialog();
            frm.Dispose();
            // Saved after the dialog closes, whether or not a user was added; the rebuilt list
            // then shows the manager's current contents.
            userManager.Save();

            PopulateLvwUsers();
		}

		private void butModify_Click(object sender, EventArgs e)
		{
            // With no selection nothing happens; with several, only the first is edited.
            if (lvwUsers.SelectedItems.Count <= 0)
            {
                return;
            }

            // User name.
            ListViewItem sel = this.lvwUsers.SelectedItems[0];
            // SubItems[0] is the item text, which is the dictionary key.
            String name = sel.SubItems[(int)Col.Name].Text;

            UserFrm frm = new UserFrm(userManager, name);
            frm.ShowDialog();
            frm.Dispose();
            userManager.Save();

            PopulateLvwUsers();
		}

		private void butDelete_Click(object sender, EventArgs e)
		{
            DialogResult buttonPressed = DialogResult.Cancel;
            // Confirmation comes before the selection check, so the prompt also appears when
            // nothing is selected.
            buttonPressed = MessageBox.Show("Press OK to delete the user!",
                                            CoreCommon.CommonDialogTitle,
                                            MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);

            // The user cancel the delete.
            if (buttonPressed == DialogResult.Cancel)
            {
                return;
            }
            
            if (lvwUsers.SelectedItems.Count <= 0)
            {
                return;
            }

            ListViewItem sel = this.lvwUsers.SelectedItems[0];
            String name = sel.SubItems[(int) Col.Name].Text;

            // Removal is by the name in the first column; the list is rebuilt from the manager
            // after saving.
            userManager.Remove(name);
            userManager.Save();

            PopulateLvwUsers();
		}

		private void butClose_Click(object sender, EventArgs e)
		{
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UsersFrm));
            this.lvwUsers = new ListView();
            this.butDelete = new Button();
            this.butAdd = new Button();
            this.butModify = new Button();
            this.butClose = new Button();
            this.SuspendLayout();
            // 
            // lvwUsers
            // 
            this.lvwUsers.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.lvwUsers.FullRowSelect = true;
            this.lvwUsers.GridLines = true;
            this.lvwUsers.HideSelection = false;
            this.lvwUsers.Location = new Point(3, 3);
            this.lvwUsers.Name = "lvwUsers";
            this.lvwUsers.Size = new Size(433, 381);
            this.lvwUsers.TabIndex = 0;
            this.lvwUsers.UseCompatibleStateImageBehavior = false;
            this.lvwUsers.View = View.Details;
            // 
            // butDelete
            // 
            this.butDelete.Location = new Point(175, 390);
            this.butDelete.Name = "butDelete";
            this.butDelete.Size = new Size(80, 25);
            this.butDelete.TabIndex = 3;
            this.butDelete.Text = "&Delete user";
            this.butDelete.UseVisualStyleBackColor = true;
            this.butDelete.Click += new EventHandler(this.butDelete_Click);
            // 
            // butAdd
            // 
            this.butAdd.Location = new Point(3, 390);
            this.butAdd.Name = "butAdd";
            this.butAdd.Size = new Size(80, 25);
            this.butAdd.TabIndex = 4;
            this.butAdd.Text = "&Add user";
            this.butAdd.UseVisualStyleBackColor = true;
            this.butAdd.Click += new EventHandler(this.butAdd_Click);
            // 
            // butModify
            // 
            this.butModify.Location = new Point(89, 390);
            this.butModify.Name = "butModify";
            this.butModify.Size = new Size(80, 25);
            this.butModify.TabIndex = 5;
            this.butModify.Text = "&Modify user";
            this.butModify.UseVisualStyleBackColor = true;
            this.butModify.Click += new EventHandler(this.butModify_Click);
            // 
            // butClose
            // 
            this.butClose.Location = new Point(356, 390);
            this.butClose.Name = "butClose";
            this.butClose.Size = new Size(80, 25);
            this.butClose.TabIndex = 6;
            this.butClose.Text = "&Close";
            this.butClose.UseVisualStyleBackColor = true;
            this.butClose.Click += new EventHandler(this.butClose_Click);
            // 
            // UsersFrm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(439, 420);
            this.Controls.Add(this.butClose);
            this.Controls.Add(this.butModify);
            this.Controls.Add(this.butAdd);
            this.Controls.Add(this.butDelete);
            this.Controls.Add(this.lvwUsers);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UsersFrm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "List of known users";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
