/*
 * Shows a running log of chat messages as rows of time, sender, recipient and text, and writes
 * each message to the log service as one line. LogMessage is the public entry point; under a lock
 * on the list it appends a row, scrolls it into view and writes the log line. ResizeColumns
 * stretches the message column and runs when the control loads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using Netis.Core.Services;

namespace LanTalk.ServerGui
{
	/// <summary>
	/// The messages tab page.
	/// </summary>
	public class TabPageMessages : UserControl
	{
		/// <summary>
		/// Column indexes: Time 0, From 1, To 2, Msg 3, matching the order of the headers and
		/// sub-items.
		/// </summary>
		private enum ColServer {Time, From, To, Msg}

		private System.ComponentModel.IContainer components = null;
		private ListView lvwServer;

		/// <summary>
		/// Reused buffer for one log line; MessageToLog clears and refills it, and it runs under
		/// the lock in LogMessage.
		/// </summary>
		private StringBuilder textBuffer = new StringBuilder();

		public TabPageMessages()
		{
			InitializeComponent();

			// Build server message list.
			BuildLvwServer();
			Load += new EventHandler(TabPageMessages_Load);
		}

		private void TabPageMessages_Load(object sender, EventArgs e)
		{
			ResizeColumns();
		}

		#region Methods

		private void BuildLvwServer()
		{
			this.lvwServer.Columns.AddRange(new ColumnHeader[] {
										   new ColumnHeader(),
										   new ColumnHeader(),
										   new ColumnHeader(),
										   new ColumnHeader()});
		
			// Set up each column.
			int totWidth = 0;
			ColumnHeader colHeader;

			colHeader = this.lvwServer.Columns[(int)ColServer.Time];
			colHeader.Text = "Time";
			colHeader.Width = 160;
			totWidth += colHeader.Width;

			colHeader = this.lvwServer.Columns[(int)ColServer.From];
			colHeader.Text = "From";
			colHeader.Width = 120;
			totWidth += colHeader.Width;

			colHeader = this.lvwServer.Columns[(int)ColServer.To];
			colHeader.Text = "To";
			colHeader.Width = 120;
			totWidth += colHeader.Width;

			colHeader = this.lvwServer.Columns[(int)ColServer.Msg];
			colHeader.Text = "Message";
			// The message column gets the remainder: with the designer width 802, that is 802 -
			// 400 - 5 = 397.
			colHeader.Width = this.lvwServer.Width - totWidth - 5;
		}

		public void LogMessage(DateTime eventTime, String from, String to, String message)
		{
			try
			{
				// The lock on the list serializes callers and, with them, the shared textBuffer;
				// it does not move the call onto the UI thread.
				lock(this.lvwServer)
				{
					ListViewItem lvwItem = new ListViewItem();
					lvwItem.Text = eventTime.ToString();
					lvwItem.SubItems.Add(from);
					lvwItem.SubItems.Add(to);
					lvwItem.SubItems.Add(message);

					this.lvwServer.BeginUpdate();
					this.lvwServer.Items.Add(lvwItem);
					// Scrolls to the row just added, at index Count - 1.
					this.lvwServer.EnsureVisible(this.lvwServer.Items.Count - 1);
					this.lvwServer.EndUpdate();

					// log the message to the log file
					MessageToLog(from, to, message);
				}
			}
			catch(Exception e)
			{
				// Any failure, including one in the log write, is logged and swallowed so the
				// caller carries on.
				LogService.Instance.Error(e.Message, e.StackTrace);
			}
		}

		private void MessageToLog(String from, String to, String message)
		{
			// Clear the previous message.
			this.textBuffer.Remove(0, this.textBuffer.Length);

			// Build a log message.
			this.textBuffer.Append(from);
			this.textBuffer.Append("->");
			this.textBuffer.Append(to);
			this.textBuffer.Append(": ");
			this.textBuffer.Append(message);
            
			LogService.Instance.Info(this.textBuffer.ToString());
		}

		public void ResizeColumns()
		{
			// A width of -2 makes WinForms size the column to its header; for the last column that
			// fills the rest of the view.
			this.lvwServer.Columns[(int)ColServer.Msg].Width = -2;
		}
		
		#endregion

		#region Component Designer generated code

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TabPageMessages));
			this.lvwServer = new ListView();
			this.SuspendLayout();
			// 
			// lvwServer
			// 
			this.lvwServer.Cursor = Cursors.Default;
			this.lvwServer.Dock = DockStyle.Fill;
			this.lvwServer.FullRowSelect = true;
			this.lvwServer.HideSelection = false;
			this.lvwServer.Location = new Point(0, 0);
			this.lvwServer.Name = "lvwServer";
			this.lvwServer.Size = new Size(802, 555);
			this.lvwServer.TabIndex = 2;
			this.lvwServer.UseCompatibleStateImageBehavior = false;
			this.lvwServer.View = View.Details;
			// 
			// TabPageMessages
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.lvwServer);
			this.Name = "TabPageMessages";
			this.Size = new Size(802, 555);
			this.ResumeLayout(false);
		}

		#endregion
	}
}
