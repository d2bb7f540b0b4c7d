using System;
using System.IO;

namespace galvovia.Tests
{
	// Each test works in a folder of its own, as the program does in its working folder; the
	// simulator's state is the shipped parked aircraft with the given lines after it, which
	// override the same offsets.
	static class Sim
	{
		public static string Enter()
		{
			string dir = Path.Combine(Path.GetTempPath(), "calvavik-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Directory.SetCurrentDirectory(dir);
			return dir;
		}

		public static void Set(params string[] lines)
		{
			File.WriteAllText("fsuipc.txt", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fsuipc.txt")) + string.Join("\n", lines) + "\n");
		}

		public static Craft Read(FS fs, Craft craft = null)
		{
			craft = craft ?? new Craft();
			if (!fs.Process(ref craft, true, 0))
				throw new Exception(fs.msg);
			return craft;
		}
	}
}
