/*
 * Loads and saves user settings as "key: value" lines in a text file named from cmn.vaApp plus
 * ".ini". saveCfg writes every field in the format readCfg parses.
 */
using System;
using System.IO;

namespace galvovia
{
	public class Opt
	{
		static string cfg = cmn.vaApp + ".ini";
		public string user = String.Empty;
		public string pass = String.Empty;
		public bool sound;
		public bool warn;
		public string url = cmn.vaSite;

		public void readCfg()
		{
			if (!File.Exists(cfg))
				return;
			string[] lines = File.ReadAllLines(cfg);
			// Cleared only when the file exists, so just an "on" line enables them; user, pass and
			// url keep their prior values when their line is absent.
			sound = false;
			warn = false;
			foreach (string l in lines) {
				if (l.StartsWith("user:"))
					user = l.Substring(5).Trim();
				else if (l.StartsWith("pass:"))
					pass = l.Substring(5).Trim();
				else if (l.StartsWith("sound: on"))
					sound = true;
				else if (l.StartsWith("warn: on"))
					warn = true;
				else if (l.StartsWith("url:"))
					url = l.Substring(4).Trim();
			}
		}

		public void saveCfg()
		{
			string nl = Environment.NewLine;
			string txt = "user: " + user + nl + "pass: " + pass + nl;
			if (sound)
				txt += "sound: on" + nl;
			else
				txt += "sound: off" + nl;
			if (warn)
				txt += "warn: on" + nl;
			else
				txt += "warn: off" + nl;
			txt += "url: " + url + nl;
			File.WriteAllText(cfg, txt);
		}
	}
}
