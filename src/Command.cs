/*
 * Turns one configuration line into an action and performs it. A "key" command sends keystrokes to
 * the focused window through SendKeys, and a "run" command starts a process. run() returns a
 * status text that describes the outcome.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Lirc2Keys {
	class Command {
		public const String COMMAND_KEY = "key";
		public const String COMMAND_RUN = "run";
		private String commandType;
		private String commandParam;
		
		public Command(String commandLine) {
			// A line such as "tv ok 0 key hello world" splits into at most five tokens, so the
			// fifth, "hello world", keeps its inner spaces; shorter lines leave both fields null.
			String[] splitLine = commandLine.Split(new Char[] { ' ', '\t' }, 5, StringSplitOptions.RemoveEmptyEntries);
			if (splitLine.Length == 5) {
				this.commandType = splitLine[3].Trim().ToLower();
				this.commandParam = splitLine[4].Trim();
				if (this.commandType.Equals(COMMAND_KEY)) {
					this.commandParam = this.commandParam.Replace("{space}"," ");
					this.commandParam = this.commandParam.Replace("{SPACE}"," ");
				}
			}
		}
		
		public Command(String commandType, String commandParam) {
			this.commandType = commandType;
			this.commandParam = commandParam;
		}
		
		public String run() {
			if (COMMAND_KEY.Equals(this.commandType)) {
				SendKeys.Send(this.commandParam);
				return "keys sent: " + this.commandParam;
			}
			
			if (COMMAND_RUN.Equals(this.commandType)) {
				try {
					Process.Start(this.commandParam);
					return "launched: " + this.commandParam;
				} catch (Exception ex) {
					return "ERROR launching: " + this.commandParam + " -- " + ex.Message;
				}
			}
			
			return "ERROR: No command type for " + this.commandType;
		}
	}
}
