/*
 * Runs the window with the config path from the first argument, or else lirc2keys.conf beside the
 * executable.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Lirc2Keys {
	static class Program {
		[STAThread]
		static void Main(String[] args) {
			String configFile = args.Length > 0 ? args[0] : Path.Combine(Application.StartupPath, "lirc2keys.conf");
			Application.EnableVisualStyles();
			Application.Run(new MainForm(configFile));
		}
	}
}
