// Stand-in for the flight simulator's FSUIPC link (the simulator can't be had here).
// The simulator is the file fsuipc.txt in the working folder: one offset a line, "hex offset,
// size in bytes, value" ("0366 2 1"), a value with a decimal point being an 8-byte double;
// '#' starts a comment. Every FSUIPC_Process reloads it, so editing it moves the flight on;
// removing it ends the link.
// Writes are printed on standard output: the text at 0x3300 as the simulator's message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace galvovia
{
	public class Fsuipc
	{
		const string simFile = "fsuipc.txt";
		const int FSUIPC_ERR_OK = 0, FSUIPC_ERR_NOFS = 2, FSUIPC_ERR_NOTOPEN = 9;

		byte[] area = new byte[0x10000];
		bool linked;
		List<int[]> reads = new List<int[]>();       // offset, size
		List<byte[]> results = new List<byte[]>();
		List<KeyValuePair<int, byte[]>> writes = new List<KeyValuePair<int, byte[]>>();

		public void FSUIPC_Initialization()
		{
			linked = false;
			reads.Clear();
			results.Clear();
			writes.Clear();
		}

		public bool FSUIPC_Open(int fsVer, ref int result)
		{
			linked = File.Exists(simFile);
			result = linked ? FSUIPC_ERR_OK : FSUIPC_ERR_NOFS;
			return linked;
		}

		public void FSUIPC_Close()
		{
			linked = false;
		}

		public bool FSUIPC_Read(int offset, int size, ref int token, ref int result)
		{
			token = reads.Count;
			reads.Add(new int[] { offset, size });
			result = FSUIPC_ERR_OK;
			return true;
		}

		public bool FSUIPC_Write(int offset, int value, ref int token, ref int result)
		{
			byte[] data = BitConverter.GetBytes(value);
			return FSUIPC_Write(offset, 4, ref data, ref token, ref result);
		}

		public bool FSUIPC_Write(int offset, int size, ref byte[] data, ref int token, ref int result)
		{
			byte[] copy = new byte[size];
			Array.Copy(data, copy, Math.Min(size, data.Length));
			token = writes.Count;
			writes.Add(new KeyValuePair<int, byte[]>(offset, copy));
			result = FSUIPC_ERR_OK;
			return true;
		}

		public bool FSUIPC_Process(ref int result)
		{
			if (!linked) {
				result = FSUIPC_ERR_NOTOPEN;
				return false;
			}
			if (!File.Exists(simFile)) {        // the simulator has gone
				linked = false;
				result = FSUIPC_ERR_NOFS;
				return false;
			}
			Load();
			foreach (var w in writes)
				Array.Copy(w.Value, 0, area, w.Key, w.Value.Length);
			foreach (var w in writes) {
				if (w.Key == 0x3300)
					Console.WriteLine("FS message ({0} s): {1}", BitConverter.ToInt16(area, 0x32FA), Encoding.ASCII.GetString(w.Value).Split('\0')[0]);
				else if (w.Key != 0x32FA)
					Console.WriteLine("0x{0:X4} = {1}", w.Key, BitConverter.ToInt32(w.Value, 0));
			}
			writes.Clear();
			results.Clear();
			foreach (int[] r in reads) {
				byte[] b = new byte[r[1]];
				Array.Copy(area, r[0], b, 0, r[1]);
				results.Add(b);
			}
			reads.Clear();
			result = FSUIPC_ERR_OK;
			return true;
		}

		// Loads the simulator's state; offsets missing from the file read as zero.
		void Load()
		{
			Array.Clear(area, 0, area.Length);
			foreach (string line in File.ReadAllLines(simFile)) {
				string[] f = line.Split('#')[0].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (f.Length < 3)
					continue;
				int offset = int.Parse(f[0], NumberStyles.HexNumber);
				int size = int.Parse(f[1]);
				byte[] value = f[2].Contains(".")
					? BitConverter.GetBytes(double.Parse(f[2], CultureInfo.InvariantCulture))
					: BitConverter.GetBytes(long.Parse(f[2], CultureInfo.InvariantCulture));
				Array.Copy(value, 0, area, offset, Math.Min(size, 8));
			}
		}

		byte[] Value(int token, int size)
		{
			byte[] b = new byte[Math.Max(size, 8)];
			if (token >= 0 && token < results.Count)
				Array.Copy(results[token], b, Math.Min(results[token].Length, b.Length));
			return b;
		}

		public void FSUIPC_Get(ref int token, ref byte value) { value = Value(token, 1)[0]; }
		public void FSUIPC_Get(ref int token, ref short value) { value = BitConverter.ToInt16(Value(token, 2), 0); }
		public void FSUIPC_Get(ref int token, ref int value) { value = BitConverter.ToInt32(Value(token, 4), 0); }
		public void FSUIPC_Get(ref int token, ref long value) { value = BitConverter.ToInt64(Value(token, 8), 0); }

		public void FSUIPC_Get(ref int token, int size, ref byte[] data)
		{
			Array.Copy(Value(token, size), data, Math.Min(size, data.Length));
		}
	}
}
