/*
 * Holds one received button event, with the remote and button names lowercased so they compare
 * directly with the lowercased names in LircResponseDefinition.
 */
using System;

namespace Lirc2Keys {
	public class LircResponse {
		public String hexDump;
		public String remote;
		public String button;
		public int sequenceId;
		
		public LircResponse(String hexDump, String remote, String button, int sequenceId) {
			this.remote = remote.ToLower();
			this.button = button.ToLower();
			this.sequenceId = sequenceId;
		}
		
		public String toString() {
			return this.remote + ":" + this.button;
		}
	}
}
