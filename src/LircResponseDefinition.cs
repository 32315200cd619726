/*
 * Parses the first three fields of a configuration line (remote, button and repeat rate) and
 * decides whether a received event should trigger that line's command.
 */
using System;

namespace Lirc2Keys {
	public class LircResponseDefinition {
		private String button;
		private String remote;
		private int repeatRate;
		
		public LircResponseDefinition(String configLine) {
			String[] splitLine = configLine.Split(new Char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (splitLine.Length < 3) {
				return;
			}
			this.remote = splitLine[0].Trim().ToLower();
			this.button = splitLine[1].Trim().ToLower();
			this.repeatRate = Int32.Parse(splitLine[2].Trim());
		}
		
		public bool matches(LircResponse incomingResponse) {
			if (incomingResponse == null || this.button == null) {
				return false;
			}
			
			// Sequence 0 is the first press and passes this check; for repeats, rate 0 rejects all
			// of them and rate 3 accepts only sequences 3, 6, 9 and so on.
			if (incomingResponse.sequenceId > 0) {
				if (this.repeatRate == 0) {
					return false;
				}
				
				if (incomingResponse.sequenceId % this.repeatRate != 0) {
					return false;
				}
			}
			
			if (!this.button.Equals(incomingResponse.button)) {
				return false;
			}
			
			if (!this.remote.Equals("*") &&
			    !this.remote.Equals(incomingResponse.remote)) {
				return false;
			}
			
			return true;
		}
	}
}
