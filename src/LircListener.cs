/*
 * Connects to a lircd socket, polls it from a WinForms timer, splits the byte stream into
 * newline-terminated messages and turns each one into an LircResponse passed to the command
 * callback. The config-file constructor reads the server address and an optional periodic
 * reconnect interval and ignores the other lines. Status text goes to a callback that is set
 * separately, and polling starts only after connect succeeds; the timers tick on the UI thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text;

namespace Lirc2Keys {
	public delegate void LircCommandCallback(LircResponse response);
	public delegate void LircStatusCallback(String status);
	
	class LircListener {
		private LircCommandCallback callback;
		private LircStatusCallback  statusCallback;
		private String host;
		private int port;
		private Socket socket;
		private Timer timer;
		private Timer reconnectTimer;
		private StringBuilder partialMessage;
		private String configError;
		
		public LircListener(String host, int port, LircCommandCallback callback) {
			this.host = host;
			this.port = port;
			this.callback = callback;
			this.partialMessage = new StringBuilder();
		}
		
		public LircListener(String configFile, LircCommandCallback callback) {
			host = "127.0.0.1";
			port = 8765;
			this.callback = callback;
			partialMessage = new StringBuilder();
			
			try {
				using (System.IO.TextReader tr = new System.IO.StreamReader(configFile)) {
					String line;
					while ((line = tr.ReadLine()) != null) {
						line = line.Trim();
						if (line.StartsWith("SERVER:")) {
							// Splitting on ':' turns "SERVER: myhost:8765" into three parts,
							// giving host "myhost" and port 8765; with no port part the default
							// 8765 stays.
							String[] serverParts = line.Split(':');
							if (serverParts.Length > 1) {
								host = serverParts[1].Trim();
								if (serverParts.Length > 2) {
									port = Int32.Parse(serverParts[2].Trim());
								}
							}
						} else if (line.StartsWith("RECONNECT:")) {
							this.reconnectTimer = new Timer();
							// The ten characters of "RECONNECT:" are skipped and the rest is read
							// as seconds, so "RECONNECT: 30" gives a 30000 ms interval.
							this.reconnectTimer.Interval = Int32.Parse(line.Substring(10).Trim()) * 1000;
							this.reconnectTimer.Tick += delegate { this.reconnect(); };
						}
					}
					tr.Close();
				}
			} catch (Exception ex) {
				// statusCallback can only be set after construction, so the error is kept and
				// reported when it is set.
				this.configError = "ERROR parsing config file " + ex.Message;
			}
		}
		
		public LircListener(LircCommandCallback callback) : this("127.0.0.1", 8765, callback) {
		}
		
		public void setStatusCallback(LircStatusCallback callback) {
			this.statusCallback = callback;
			if (this.configError != null) {
				setStatus(this.configError);
			}
		}
		
		private void setStatus(string message) {
			if (statusCallback != null) {
				statusCallback(message);
			}
		}
		
		public bool connect() {
			// The reconnect timer keeps ticking across reconnects, so the connection is rebuilt
			// every interval whether or not it failed.
			if (this.reconnectTimer != null) {
				this.reconnectTimer.Start();
			}
			try {
				setStatus("Connecting to " + host + "...");
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
				IPAddress[] ips  = Dns.GetHostAddresses(host);
				// Only the first resolved address is tried.
				IPEndPoint endpoint = new IPEndPoint(ips[0], port);
				socket.Connect(endpoint);
				// Non-blocking mode lets checkLirc read only what Available reports without
				// stalling the UI thread; every successful connect creates a fresh 10 ms poll
				// timer.
				socket.Blocking = false;
				this.setStatus("Connected");
				this.timer = new Timer();
				this.timer.Interval = 10;
				this.timer.Start();
				this.timer.Tick += new EventHandler(this.checkLirc);
				return true;
			} catch (Exception) {
				if (socket != null) {
					socket.Close();
				}
				setStatus("Connection failed");
				return false;
			}
		}
		
		private void checkLirc(Object sender, EventArgs eArgs) {
			byte[] rcvBuf = new byte[10000];

			StringBuilder currentMessage = this.partialMessage;
			int bytesReceived = 0;
			SocketError err;
			try {
				if (this.socket.Available > 0) {
					// We will receive at least 1 byte of data
					int bytesAvailable = Math.Min(this.socket.Available, rcvBuf.Length);
					bytesReceived = this.socket.Receive(rcvBuf,
						0,
						bytesAvailable,
						SocketFlags.None,
						out err);
					if (err == SocketError.Success && bytesReceived > 0) {
						for (int i = 0; i < bytesReceived; i++) {
							// Each byte maps straight to a char, so the text is read as
							// single-byte characters; a message can span several ticks, with its
							// unfinished tail kept in partialMessage.
							char c = (char) rcvBuf[i];
							if (c == '\n') {
								String current = currentMessage.ToString();
								currentMessage = new StringBuilder();
								this.handleMessage(current);
							} else {
								currentMessage.Append(c);
							}
						}
						this.partialMessage = currentMessage;
					}
				}
			} catch (Exception) {
				// Any failure, including a malformed message thrown from handleMessage, triggers a
				// reconnect, drops the rest of the buffer and starts the next message empty.
				this.partialMessage = new StringBuilder();
				setStatus("Error reading from lirc, trying to reconnect...");
				disconnect();
				connect();
			}
		}
		
		private void handleMessage(String lircMessage) {
			// A lircd line has the form "code sequence button remote", so tokens 1, 2 and 3 are
			// the sequence, button and remote name; fewer tokens throw into checkLirc's handler.
			String[] tokens = lircMessage.Split(' ');
			String sequenceString = tokens[1];
			// lircd writes the sequence as hexadecimal; if it is not a number, 1 is used, which
			// is treated as a repeat.
			int sequenceId = 1;
			try {
				sequenceId = Int32.Parse(sequenceString, System.Globalization.NumberStyles.HexNumber);
			} catch (Exception) {
			}
			setStatus("Recvd: " + tokens[3] + "." + tokens[2]);
			if (callback != null) {
				LircResponse response = new LircResponse(tokens[0],tokens[3],tokens[2],sequenceId);
				callback(response);
			}
		}
		
		public void reconnect() {
			disconnect();
			connect();
		}
		
		public void disconnect() {
			try {
				setStatus("Disconnected");
				// Failures here, such as having no timer before the first successful connect, are
				// swallowed, so reconnect always goes on to call connect.
				this.timer.Stop();
				this.timer.Dispose();
				this.socket.Disconnect(true);
				this.socket.Close();
			} catch (Exception) {
			}
		}
	}
}
