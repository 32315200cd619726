/*
 * Builds a window whose list shows status lines from both the command handler and the listener,
 * and adds a Reconnect button. The listener passes each parsed response to the handler. It
 * connects at start only when the handler reports its config loaded.
 */
using System;
using System.Windows.Forms;

namespace Lirc2Keys {
	class MainForm : Form {
		private ListBox statusList;
		private LircListener listener;
		
		public MainForm(String configFile) {
			this.Text = "Lirc2Keys";
			this.statusList = new ListBox();
			this.statusList.Dock = DockStyle.Fill;
			this.statusList.IntegralHeight = false;
			Button reconnectButton = new Button();
			reconnectButton.Text = "Reconnect";
			reconnectButton.Dock = DockStyle.Bottom;
			this.Controls.Add(this.statusList);
			this.Controls.Add(reconnectButton);
			
			CommandHandler handler = new CommandHandler(configFile, this.showStatus);
			this.listener = new LircListener(configFile, handler.processLircResponse);
			this.listener.setStatusCallback(this.showStatus);
			reconnectButton.Click += delegate { this.listener.reconnect(); };
			// When the config fails to load, no connection is made at start, but the Reconnect
			// button is still wired.
			if (handler.isInitialized()) {
				this.listener.connect();
			}
		}
		
		private void showStatus(String status) {
			this.statusList.Items.Add(status);
			// Scrolls the list so the newest status line stays visible.
			this.statusList.TopIndex = this.statusList.Items.Count - 1;
		}
	}
}
