/*
 * Tests drive CommandHandler directly through temporary config files, and drive it through
 * LircListener against a loopback server that the test accepts and writes to. Every check is made
 * on the status lines that both objects report. Listener tests pump window messages until an
 * expected line appears, and fail with the collected lines after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Lirc2Keys {
	// One class, so the tests run one after another on the Windows Forms timers they pump.
	public class Lirc2KeysTests : IDisposable {
		/// <summary>
		/// Collects status lines in arrival order, and pumpUntil prints them when it times out.
		/// </summary>
		private List<String> status = new List<String>();
		/// <summary>
		/// Port 0 lets the system pick a free port, which listen reads back into the SERVER line.
		/// </summary>
		private TcpListener server = new TcpListener(IPAddress.Loopback, 0);
		
		public void Dispose() {
			this.server.Stop();
		}
		
		private String configFile(params String[] lines) {
			// GetTempFileName creates a unique empty file, which WriteAllLines then overwrites.
			String file = Path.GetTempFileName();
			File.WriteAllLines(file, lines);
			return file;
		}
		
		private CommandHandler handler(params String[] lines) {
			return new CommandHandler(this.configFile(lines), this.status.Add);
		}
		
		private void press(CommandHandler handler, String remote, String button, int sequenceId) {
			handler.processLircResponse(new LircResponse("0000000000000001", remote, button, sequenceId));
		}
		
		// Joins CommandHandler and LircListener as MainForm does, against a server the test opens.
		private void listen(params String[] lines) {
			this.server.Start();
			String[] config = new String[lines.Length + 1];
			// The SERVER line goes first, ahead of the test's own lines.
			config[0] = "SERVER:127.0.0.1:" + ((IPEndPoint) this.server.LocalEndpoint).Port;
			lines.CopyTo(config, 1);
			String file = this.configFile(config);
			CommandHandler handler = new CommandHandler(file, this.status.Add);
			LircListener listener = new LircListener(file, handler.processLircResponse);
			listener.setStatusCallback(this.status.Add);
			Assert.True(listener.connect());
		}
		
		private void pumpUntil(Func<bool> done) {
			DateTime end = DateTime.Now.AddSeconds(10);
			// DoEvents lets Windows Forms timers and callbacks run on this thread between checks.
			while (!done() && DateTime.Now < end) {
				Application.DoEvents();
				Thread.Sleep(10);
			}
			// Checks once more after the deadline, so a timeout fails with every status line as
			// the message.
			Assert.True(done(), String.Join(" | ", this.status));
		}
		
		private Socket accept() {
			// Waits for a pending connection so that AcceptSocket does not block the message pump.
			this.pumpUntil(this.server.Pending);
			return this.server.AcceptSocket();
		}
		
		private void send(Socket client, String text) {
			client.Send(Encoding.ASCII.GetBytes(text));
		}
		
		[Fact]
		public void keyLineSendsKeysWithSpaces() {
			this.press(this.handler("tv KEY_1 0 key a{space}b"), "tv", "KEY_1", 0);
			// The {space} in the config is expected to come out as a plain space.
			Assert.Equal(new[] { "keys sent: a b" }, this.status);
		}
		
		[Fact]
		public void runLineLaunchesProgramAndReportsMissingOne() {
			String marker = Path.GetTempFileName();
			// Deleting the file leaves a unique path that does not exist until the script touches
			// it.
			File.Delete(marker);
			String script = this.configFile("#!/bin/sh", "touch " + marker);
			Process.Start("chmod", "+x " + script).WaitForExit();
			CommandHandler handler = this.handler("tv KEY_1 0 run " + script, "tv KEY_2 0 run /no/such/program");
			this.press(handler, "tv", "KEY_1", 0);
			this.press(handler, "tv", "KEY_2", 0);
			Assert.Equal("launched: " + script, this.status[0]);
			Assert.StartsWith("ERROR launching: /no/such/program -- ", this.status[1]);
			// The launch is asynchronous, so the test waits for the marker instead of checking it
			// at once.
			this.pumpUntil(() => File.Exists(marker));
		}
		
		[Fact]
		public void repeatRateAndAnyRemoteDecideWhatFires() {
			CommandHandler handler = this.handler("tv KEY_UP 3 key u", "* KEY_DOWN 0 key d");
			for (int sequenceId = 0; sequenceId < 4; sequenceId++) {
				this.press(handler, "tv", "KEY_UP", sequenceId);
				this.press(handler, "other", "KEY_DOWN", sequenceId);
			}
			this.press(handler, "other", "KEY_UP", 0);
			// Expected: rate 3 fires KEY_UP at ids 0 and 3, and rate 0 fires KEY_DOWN only at id
			// 0. The * remote matches "other", while KEY_UP from "other" matches no line.
			Assert.Equal(new[] { "keys sent: u", "keys sent: d", "keys sent: u" }, this.status);
		}
		
		[Fact]
		public void badRateFailsWholeLoad() {
			CommandHandler handler = this.handler("tv KEY_UP 0 key u", "tv KEY_DOWN x key d");
			// One bad rate on the second line is enough to leave nothing loaded, so the valid
			// first line is not kept either.
			Assert.False(handler.isInitialized());
			Assert.StartsWith("ERROR parsing config file ", Assert.Single(this.status));
		}
		
		[Fact]
		public void lineWithoutCommandTypeGivesError() {
			this.press(this.handler("tv KEY_LEFT 0"), "tv", "KEY_LEFT", 0);
			Assert.Equal(new[] { "ERROR: No command type for " }, this.status);
		}
		
		[Fact]
		public void listenerJoinsLineSentInTwoPieces() {
			this.listen("tv KEY_UP 0 key u");
			Socket client = this.accept();
			this.send(client, "0000000000000001 00 KEY");
			// The 300 ms pause lets the listener read the first piece on its own before the rest
			// arrives.
			DateTime firstPieceRead = DateTime.Now.AddMilliseconds(300);
			this.pumpUntil(() => DateTime.Now > firstPieceRead);
			this.send(client, "_UP tv\n");
			this.pumpUntil(() => this.status.Contains("keys sent: u"));
			// A single Recvd line shows the two pieces were joined into one response.
			Assert.Single(this.status.FindAll(s => s.StartsWith("Recvd:")));
		}
		
		[Fact]
		public void listenerReadsRepeatCountAsHexadecimal() {
			this.listen("tv KEY_UP 5 key u");
			Socket client = this.accept();
			// The counts are hexadecimal, 0a = 10 and 0b = 11. With rate 5, only 10 fires.
			this.send(client, "0000000000000001 0a KEY_UP tv\n0000000000000001 0b KEY_UP tv\n");
			this.pumpUntil(() => this.status.FindAll(s => s.StartsWith("Recvd:")).Count == 2);
			Assert.Single(this.status.FindAll(s => s == "keys sent: u"));
		}
		
		[Fact]
		public void listenerStartsEmptyAfterBadLine() {
			this.listen("tv KEY_UP 0 key u");
			this.send(this.accept(), "0000000000000001 00 KEY_LEFT\n");
			// The second accept expects the listener to connect again after the line without a
			// remote.
			this.send(this.accept(), "0000000000000001 00 KEY_UP tv\n");
			this.pumpUntil(() => this.status.Contains("keys sent: u"));
			Assert.Contains("Recvd: tv.KEY_UP", this.status);
		}
		
		[Fact]
		public void reconnectSettingConnectsAgain() {
			this.listen("RECONNECT:1", "tv KEY_UP 0 key u");
			// Closing the first socket from the server side tests that RECONNECT:1 brings a new
			// connection.
			this.accept().Close();
			this.send(this.accept(), "0000000000000001 00 KEY_UP tv\n");
			this.pumpUntil(() => this.status.Contains("keys sent: u"));
		}
	}
}
