/*
 * Loads the configuration file into a map from button definitions to commands, then, for each
 * received lirc event, runs the first command whose definition matches and passes its result text
 * to the status callback. The constructor does the loading; if it fails, isInitialized stays false
 * and the error is reported through the callback. SERVER: and RECONNECT: lines are skipped here
 * because the listener reads them.
 */
using System;
using System.Collections.Generic;

namespace Lirc2Keys {
	class CommandHandler {
		private Dictionary<LircResponseDefinition,Command> commandMap;
		private LircStatusCallback statusCallback;
		private bool initialized;
		
		public CommandHandler(String configFile, LircStatusCallback statusCallback) {
			this.statusCallback = statusCallback;
			if (initializeCommandMap(configFile)) {
				initialized = true;
			}
		}
		
		public bool isInitialized() {
			return initialized;
		}

		private bool initializeCommandMap(String file) {
			commandMap = new Dictionary<LircResponseDefinition, Command>();
			
			try {
				using (System.IO.TextReader tr = new System.IO.StreamReader(file)) {
					String line;
					while ((line = tr.ReadLine()) != null) {
						line = line.Trim();
						// Every other line, including blank ones, becomes an entry; a bad rate
						// throws and fails the whole load.
						if (!line.StartsWith("#") && !line.StartsWith("SERVER:") && !line.StartsWith("RECONNECT:")) {
							Command c = new Command(line);
							LircResponseDefinition response = new LircResponseDefinition(line);
							commandMap.Add(response, c);
						}
					}
					tr.Close();
				}
				return true;
			} catch (Exception ex) {
				if (statusCallback != null) {
					statusCallback( "ERROR parsing config file " + ex.Message );
				}
				return false;
			}
		}
		
		public void processLircResponse(LircResponse response) {
			Command c = this.findMatchingCommand(response);
			if (c != null) {
				String result = c.run();
				if (statusCallback != null) {
					statusCallback( result );
				}
			}
		}
		
		private Command findMatchingCommand(LircResponse response) {
			// A linear scan over the definitions uses the first match found in the dictionary's
			// enumeration; an event that matches none runs nothing and reports nothing.
			foreach (LircResponseDefinition resp in this.commandMap.Keys) {
				if (resp.matches(response)) {
					return this.commandMap[resp];
				}
			}
			
			return null;
		}
	}
}
