/*
 * Lets the user browse saved chat history by day and by peer. On load, and whenever the calendar
 * date changes, EnumerateLogFiles scans MainFrm's session folder for XML logs stamped with that
 * date and fills the peer list with one name per file. Picking a peer builds a MessagePage for
 * that peer and date and puts it in place of whatever page pnlMessages held before. The calendar
 * is the only source of the date, so the peer list and the shown page always follow
 * calData.SelectionStart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Netis.Core.Helpers;
using Netis.Core.Forms;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;

namespace LanTalk.Client
{
    public class ActivityLogFrm : BaseForm
    {
        private IContainer components;
        private MonthCalendar calData;
        private GroupBox grpSelect;
        private ListView lvwUsers;
        private ColumnHeader colUsers;
        private GroupBox grpMessage;
        private Panel pnlMessages;

        public ActivityLogFrm()
        {
            this.InitializeComponent();

            // The first listing is done at Load rather than here, so the calendar already has its
            // initial selection when it is read.
            this.Load += new EventHandler(ActivityLogFrm_Load);
        }

        void ActivityLogFrm_Load(object sender, EventArgs e)
        {
            //Populate log for the selected date
            DateTime selDate = calData.SelectionStart;
            EnumerateLogFiles(selDate);
        }


        #region Utilities

        protected override void SetupKbhAndTabOrder()
        {
            // The handler is subscribed only when the keyboard service actually has a hook.
            if (this.keyboardService.Kbh != null)
                this.keyboardService.Kbh.KeyIntercepted += new KeyboardHook.KeyboardHookEventHandler(KeyIntercepted);

            // Esc is handled by the form, but Enter is left to the focused control.
            this.HandleEscKey = true;
            this.HandleEnterKey = false;

            //Setup tabbing
            this.tabOrderManager = new TabOrderManager(this);
            this.tabOrderManager.SetTabOrder(TabOrderManager.TabScheme.AcrossFirst);
        }

        #endregion

        #region EventHandlers

        private void calData_DateChanged(object sender, DateRangeEventArgs e)
        {
            DateTime selDate = calData.SelectionStart;
            EnumerateLogFiles(selDate);
        }

        private void lvwUsers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selection changes also fire when an item is deselected, leaving nothing selected, so
            // that case is ignored.
            if (lvwUsers.SelectedItems.Count <= 0)
                return;

            ListViewItem selItem = lvwUsers.SelectedItems[0];
            string peerName = selItem.Text;

            //Messages in chat log
            MessagePage messages = new MessagePage(peerName, calData.SelectionStart);
            base.SuspendDrawing();
            // Controls.Clear only detaches controls without disposing them, so the previous page
            // is disposed first; the panel only ever holds one page.
            if (pnlMessages.Controls.Count > 0)
                pnlMessages.Controls[0].Dispose();
            pnlMessages.Controls.Clear();
            pnlMessages.Controls.Add(messages);
            messages.Dock = DockStyle.Fill;
            base.ResumeDrawing();
        }

        #endregion

        #region Methods

        private void EnumerateLogFiles(DateTime forDate)
        {
            try
            {
                CoreCommon.DisplayWaitCursor();

                string shortDate = CoreCommon.ToShortDate(forDate);
                // The date is part of the file name, so only logs for that day match.
                string filter = "*." + shortDate + ".xml";
                string[] names = Directory.GetFiles(MainFrm.Instance.SessionPath, filter);

                ListViewItem[] items = new ListViewItem[names.Length];

                //Regular expression that parse end username from log file name
                Regex regEx = new Regex(@"^([\S\s]*" + Regex.Escape(Path.DirectorySeparatorChar.ToString()) + @")(.*).(\d{2,2}-\d{2,2}-\d{4,4}).(xml)$");

                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i];

                    string[] splitted = regEx.Split(name);
                    if (splitted.Length >= 2)
                    {
                        ListViewItem item = new ListViewItem(splitted[2]);
                        items[i] = item;
                    }
                }

                lvwUsers.BeginUpdate();
                // The list is cleared even when no files match, so an empty day shows an empty
                // list.
                lvwUsers.Items.Clear();
                if (items.Length > 0)
                    lvwUsers.Items.AddRange(items);
                lvwUsers.EndUpdate();
            }
            catch(IOException ex)
            {
                // Only I/O errors are reported to the user; the finally block restores the cursor
                // either way.
                MessageBox.Show(ex.Message, CoreCommon.CommonDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                CoreCommon.RestoreCursor();
            }
        }

        #endregion

        #region Windows Form Designer generated code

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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.calData = new System.Windows.Forms.MonthCalendar();
            this.grpSelect = new System.Windows.Forms.GroupBox();
            this.lvwUsers = new System.Windows.Forms.ListView();
            this.colUsers = new System.Windows.Forms.ColumnHeader();
            this.grpMessage = new System.Windows.Forms.GroupBox();
            this.pnlMessages = new System.Windows.Forms.Panel();
            this.grpSelect.SuspendLayout();
            this.grpMessage.SuspendLayout();
            this.SuspendLayout();
            // 
            // calData
            // 
            this.calData.FirstDayOfWeek = System.Windows.Forms.Day.Monday;
            this.calData.Location = new System.Drawing.Point(12, 25);
            this.calData.MaxSelectionCount = 1;
            this.calData.Name = "calData";
            this.calData.ShowTodayCircle = false;
            this.calData.TabIndex = 0;
            this.calData.DateChanged += new System.Windows.Forms.DateRangeEventHandler(this.calData_DateChanged);
            // 
            // grpSelect
            // 
            this.grpSelect.Controls.Add(this.lvwUsers);
            this.grpSelect.Controls.Add(this.calData);
            this.grpSelect.Location = new System.Drawing.Point(10, 11);
            this.grpSelect.Name = "grpSelect";
            this.grpSelect.Size = new System.Drawing.Size(202, 490);
            this.grpSelect.TabIndex = 1;
            this.grpSelect.TabStop = false;
            this.grpSelect.Text = "Select date and peer for history";
            // 
            // lvwUsers
            // 
            this.lvwUsers.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvwUsers.BackColor = System.Drawing.SystemColors.Window;
            this.lvwUsers.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lvwUsers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colUsers});
            this.lvwUsers.Cursor = System.Windows.Forms.Cursors.Default;
            this.lvwUsers.FullRowSelect = true;
            this.lvwUsers.GridLines = true;
            this.lvwUsers.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvwUsers.HideSelection = false;
            this.lvwUsers.Location = new System.Drawing.Point(12, 192);
            this.lvwUsers.MultiSelect = false;
            this.lvwUsers.Name = "lvwUsers";
            this.lvwUsers.Size = new System.Drawing.Size(178, 292);
            this.lvwUsers.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.lvwUsers.TabIndex = 1;
            this.lvwUsers.TabStop = false;
            this.lvwUsers.UseCompatibleStateImageBehavior = false;
            this.lvwUsers.View = System.Windows.Forms.View.Details;
            this.lvwUsers.SelectedIndexChanged += new System.EventHandler(this.lvwUsers_SelectedIndexChanged);
            // 
            // colUsers
            // 
            this.colUsers.Text = "User history for the selected day";
            this.colUsers.Width = 177;
            // 
            // grpMessage
            // 
            this.grpMessage.Controls.Add(this.pnlMessages);
            this.grpMessage.Location = new System.Drawing.Point(222, 12);
            this.grpMessage.Name = "grpMessage";
            this.grpMessage.Size = new System.Drawing.Size(418, 489);
            this.grpMessage.TabIndex = 2;
            this.grpMessage.TabStop = false;
            this.grpMessage.Text = "Chat log";
            // 
            // pnlMessages
            // 
            this.pnlMessages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMessages.Location = new System.Drawing.Point(3, 16);
            this.pnlMessages.Name = "pnlMessages";
            this.pnlMessages.Size = new System.Drawing.Size(412, 470);
            this.pnlMessages.TabIndex = 0;
            // 
            // ActivityLogFrm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(650, 510);
            this.Controls.Add(this.grpMessage);
            this.Controls.Add(this.grpSelect);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ActivityLogFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Activity history";
            this.grpSelect.ResumeLayout(false);
            this.grpMessage.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
