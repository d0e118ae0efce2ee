using System;
using System.Windows.Forms;

using Netis.Core.Helpers;

namespace LanTalk.Client
{
    /// <summary>
    /// Shows the archived conversation with a peer on a day.
    /// </summary>
    public class MessagePage : UserControl
    {
        private RichTextBox rtbMessages;

        public MessagePage(string peer, DateTime date)
        {
            InitializeComponent();

            string path = MainFrm.Instance.SessionPath + peer + "." + CoreCommon.ToShortDate(date) + ".xml";
            foreach (MessageDockContent.ChatLine line in MessageDockContent.ReadArchive(path))
                rtbMessages.AppendText(line + Environment.NewLine);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.rtbMessages = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // rtbMessages
            // 
            this.rtbMessages.BackColor = System.Drawing.SystemColors.Window;
            this.rtbMessages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rtbMessages.Name = "rtbMessages";
            this.rtbMessages.ReadOnly = true;
            this.rtbMessages.TabIndex = 0;
            this.rtbMessages.Text = "";
            // 
            // MessagePage
            // 
            this.Controls.Add(this.rtbMessages);
            this.Name = "MessagePage";
            // No size of its own: the page gets its size from the panel it fills, and Mono lays
            // out the box and wraps its text only when that size changes.
            this.ResumeLayout(false);
        }

        #endregion
    }
}
