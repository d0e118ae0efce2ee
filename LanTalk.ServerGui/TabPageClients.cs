/*
 * Shows the server's connected clients in a one-column list, and the details of the selected
 * client in a read-only text box. The constructor subscribes to the chat server's start, stop,
 * login and disconnect events. Start and stop clear the list, a successful login adds an item
 * keyed by the client key's string, and a disconnect removes that item. Handlers reached off the
 * UI thread are queued onto it with BeginInvoke. Selecting an item parses its name back into a
 * client key and looks the client up on the server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using LanTalk.Server;
using LanTalk.Core;

namespace LanTalk.ServerGui
{
	/// <summary>
	/// The client tab page.
	/// </summary>
	public class TabPageClients : UserControl
	{
		/// <summary>
		/// Singleton chat server, used both for event subscription and to look up a client manager
		/// by key when an item is selected.
		/// </summary>
		private ChatServer server;
		/// <summary>
		/// Column index enum; Client is 0, the only column.
		/// </summary>
		private enum ColClient {Client}

		private System.ComponentModel.IContainer components = null;
		private ListView lvwClients;
		private RichTextBox rtbClient;

		public TabPageClients()
		{
			InitializeComponent();

			// Build the client list.
			BuildLvwClients();

			// Set the user data colors.
			this.rtbClient.BackColor = SystemColors.Window;
			this.rtbClient.ReadOnly = true;

			// Initalize local variables.
			server = ChatServer.Instance;

			// Hookup needed server events.
			server.Started += new TimedEventHandler(OnServerStarted);
			server.Stopped += new TimedEventHandler(OnServerStopped);
			server.LoginSuccess += new ClientEventHandler(OnLoginSuccess);
			server.ClientDisconnected += new ClientEventHandler(OnClientDisconnected);
		}

		#region Methods

		private void BuildLvwClients()
		{
			this.lvwClients.Columns.AddRange(new ColumnHeader[] {
										  new ColumnHeader()});

			// Set the single column.
			ColumnHeader colHeader = this.lvwClients.Columns[(int)ColClient.Client];
			colHeader.Text = "Connected clients";
			// The column spans the list's width less 5 pixels, as sized at construction: 216 from
			// the designer, so 211.
			colHeader.Width = this.lvwClients.Width - 5;
		}
		
		#endregion Methods

		#region Event Handlers

		private void OnServerStarted(object sender, TimedEventArgs ea)
		{
			ClearClientLvw();
		}

		private void OnServerStopped(object sender, TimedEventArgs ea)
		{
			ClearClientLvw();
		}

		private void OnLoginSuccess(object sender, ClientEventArgs ea)
		{
			// The list may only be touched on the thread that created it, so a call from another
			// thread is queued with BeginInvoke and this handler returns at once.
			if(this.lvwClients.InvokeRequired)
			{
				this.BeginInvoke(new ClientEventHandler(AddClientToLvw), new object[] {sender, ea});
				return;
			}
			AddClientToLvw(sender, ea);
		}
		
		private void AddClientToLvw(object sender, ClientEventArgs ea)
		{
			// Get the client name to display.
			ClientKey clientKey = ea.ClientManager.ClientKey;
			String userName = ea.ClientManager.UserName;

			// Build the client key.
			String key = clientKey.ToString();

			// The item name is the key, so a repeated login event for the same client key adds
			// nothing.
			if(!this.lvwClients.Items.ContainsKey(key))
			{
				// Setup client user data.
				ListViewItem lvwItem = new ListViewItem(userName);
				// Name holds the client key text; RemoveClientFromLvw and DisplayClientInfo read
				// it back to find the client.
				lvwItem.Name = key;

				this.lvwClients.BeginUpdate();
				this.lvwClients.Items.Add(lvwItem);
				this.lvwClients.EndUpdate();
			}
		}

		private void OnClientDisconnected(object sender, ClientEventArgs ea)
		{
			if(this.lvwClients.InvokeRequired)
			{
				this.BeginInvoke(new ClientEventHandler(RemoveClientFromLvw), new object[] {sender, ea});
				return;
			}
			RemoveClientFromLvw(sender, ea);
		}

		private void RemoveClientFromLvw(object sender, ClientEventArgs ea)
		{
			// Get the client key for the connection.
			ClientKey clientKey = ea.ClientManager.ClientKey;

			// Build the new client key.
			String key = clientKey.ToString();

			// Remove the user from the list.
			if(this.lvwClients.Items.ContainsKey(key))
			{
				this.lvwClients.BeginUpdate();
				this.lvwClients.Items.RemoveByKey(key);
				this.lvwClients.EndUpdate();
			}
		}

		private void ClearClientLvw()
		{
			// Clear the client list info.
			this.lvwClients.BeginUpdate();
			this.lvwClients.Items.Clear();
			this.lvwClients.EndUpdate();
		}

		private void lvwClients_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Get the selected client key.
			if(this.lvwClients.InvokeRequired)
			{
				this.BeginInvoke(new EventHandler(DisplayClientInfo), new object[] {sender, e}); 
				return;
			}
			DisplayClientInfo(sender, e);
		}

		private void DisplayClientInfo(object sender, EventArgs e)
		{
			// Clear the client data box.
			this.rtbClient.Clear();
			// ClearUndo drops the undo buffer so the cleared text cannot be restored.
			this.rtbClient.ClearUndo();

			// Don't read the selected item as more than one
			// should not be possible.
			if(this.lvwClients.SelectedItems.Count != 1)
			{
				return;
			}
			
			// Get the client key.
			ListViewItem lvwItem = this.lvwClients.SelectedItems[0];
			// FromString reverses the ToString stored as the item name when the client was added.
			ClientKey clientKey = ClientKey.FromString(lvwItem.Name);

			// Get the client manager.
			ClientManager clientManager = server[clientKey];

			// A null lookup, for a key the server no longer holds, leaves the box empty.
			if(clientManager == null)
			{
				return;
			}
			
			// Lock the server whilst we read off the
			// client information.
			lock(server)
			{
				// Display some interesting things.
				this.rtbClient.AppendText("User name: " + clientManager.UserName + "\n");
				this.rtbClient.AppendText("Registered: " + clientManager.UserData.Registered + "\n");
				this.rtbClient.AppendText("Last login: " + clientManager.UserData.LastSeen + "\n");
				this.rtbClient.AppendText("Last login from: " + clientManager.UserData.LastIp + "\n");
			}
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TabPageClients));
			this.lvwClients = new ListView();
			this.rtbClient = new RichTextBox();
			this.SuspendLayout();
			// 
			// lvwClients
			// 
			this.lvwClients.Cursor = Cursors.Default;
			this.lvwClients.Dock = DockStyle.Left;
			this.lvwClients.FullRowSelect = true;
			this.lvwClients.HideSelection = false;
			this.lvwClients.Location = new Point(0, 0);
			this.lvwClients.Name = "lvwClients";
			this.lvwClients.Size = new Size(216, 520);
			this.lvwClients.TabIndex = 3;
			this.lvwClients.UseCompatibleStateImageBehavior = false;
			this.lvwClients.View = View.Details;
			this.lvwClients.SelectedIndexChanged += new EventHandler(this.lvwClients_SelectedIndexChanged);
			// 
			// rtbClient
			// 
			this.rtbClient.BorderStyle = BorderStyle.FixedSingle;
			this.rtbClient.Dock = DockStyle.Fill;
			this.rtbClient.Location = new Point(216, 0);
			this.rtbClient.Name = "rtbClient";
			this.rtbClient.Size = new Size(497, 520);
			this.rtbClient.TabIndex = 4;
			this.rtbClient.Text = "";
			// 
			// TabPageClients
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.rtbClient);
			this.Controls.Add(this.lvwClients);
			this.Name = "TabPageClients";
			this.Size = new Size(713, 520);
			this.ResumeLayout(false);
		}

		#endregion
	}
}
