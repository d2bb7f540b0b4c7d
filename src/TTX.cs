/*
 * Parses a twelve-field, pipe-separated aircraft record and checks flight values against its
 * limits. Init zeroes every limit, then reads field 0 as icao, fields 1 to 6 through initFlaps, 7
 * to 9 as gear speeds, 10 as tail-strike pitch and 11 as a type flag. Flap positions are raw
 * values from 0 to maxFlap split into kFlaps per notch, which posFlaps maps back to a label. A
 * limit left at zero turns its check off.
 */
using System;

namespace galvovia
{
	public enum GearStat { Retracted, Extended, Extension, Retraction }

	public class TTX
	{
		const int maxFlap = 0x3FE1;
		int kFlaps = 1;
		public string icao = String.Empty;
		public bool init;
		public bool lsa;
		public bool heli;

		int flap0v, flap1v, flap2v, flap1, flap2;
		int gearDown, gearUp, gearExt;
		double pitchTailStrike;
		string[] Flaps;
		int nFlaps;


		public bool Init(string ttx)
		{
			init = false;
			flap0v = 0;
			flap1v = 0;
			flap2v = 0;
			flap1 = 0;
			flap2 = 0;
			nFlaps = 0;
			kFlaps = 1;
			gearDown = 0;
			gearUp = 0;
			gearExt = 0;
			pitchTailStrike = 0;

			string[] d = ttx.Split('|');
			if (d.Length != 12)
				return false;
			icao = d[0];
			initFlaps(d[1], d[2], d[3], d[4], d[5], d[6]);
			gearDown = Convert.ToInt32(d[7]);
			gearUp = Convert.ToInt32(d[8]);
			gearExt = Convert.ToInt32(d[9]);
			pitchTailStrike = Convert.ToDouble(d[10], cmn.culture);
			lsa = d[11] == "1";
			heli = d[11] == "2";
			init = true;
			return true;
		}

		private void initFlaps(string s, string f0v, string f1, string f1v, string f2, string f2v)
		{
			if (f0v != "0") {
				flap0v = Convert.ToInt32(f0v);
			}
			if (s == String.Empty)
				return;
			if (s.Contains(",")) {
				Flaps = s.Split(',');
				nFlaps = Flaps.Length;
				// A list "0,1,5,15" has four notches, so kFlaps is maxFlap / 3 and notch "5" sits
				// at 2 * kFlaps.
				kFlaps = maxFlap / (nFlaps - 1);
			}
			else {
				nFlaps = 1;
				try {
					// A bare count gives that many equal steps; a non-numeric or zero count throws
					// here, and nFlaps falls back to 0 so posFlaps shows a percent.
					kFlaps = maxFlap / Convert.ToInt32(s);
				}
				catch {
					nFlaps = 0;
				}
			}
			if (f1 != "0" && f1v != "0") {
				flap1v = Convert.ToInt32(f1v);
				if (f2 != "0" && f2v != "0")
					flap2v = Convert.ToInt32(f2v);
				// A notch that is not found is never reached; a count names its notches by number.
				flap1 = flap2 = int.MaxValue;
				if (nFlaps == 1) {
					flap1 = Convert.ToInt32(f1) * kFlaps;
					if (flap2v != 0)
						flap2 = Convert.ToInt32(f2) * kFlaps;
				}
				for (int i = 1; i < nFlaps; i++) {
					if (Flaps[i] == f1)
						flap1 = i * kFlaps;
					if (flap2v != 0 && Flaps[i] == f2)
						flap2 = i * kFlaps;
				}
			}
		}

		public string posFlaps(int val)
		{
			if (nFlaps == 0)
				return (val * 100 / maxFlap).ToString();
			// Rounds to the nearest notch; an index past the end of the list returns "-".
			int i = (int)Math.Round((double)val / kFlaps);
			if (nFlaps == 1)
				return i.ToString();
			try {
				return Flaps[i];
			}
			catch {
				return "-";
			}
		}

		public bool overFlaps(int flap, int speed)
		{
			if (flap0v <= 0)
				return false;
			if (speed > flap0v)
				return true;
			// A flap1 left at int.MaxValue never matches, so that stage is skipped.
			if (flap1v > 0 && flap >= flap1 && speed > flap1v)
				return true;
			return (flap2v > 0 && flap >= flap2 && speed > flap2v);
		}

		public bool overGear(GearStat gear, int speed)
		{
			if ((gear == GearStat.Extension && gearDown > 0 && speed > gearDown)
			||
			 ( gear == GearStat.Retraction && gearUp > 0 && speed > gearUp)
			||
			 ( gear == GearStat.Extended && gearExt > 0 && speed > gearExt))
				return true;
			return false;
		}

		public bool overPitch(int pitch)
		{
			return pitchTailStrike > 0 && pitch > pitchTailStrike;
		}

		public bool overBank(int bank, int rAlt)
		{
			return (Math.Abs(bank) > 20 || (rAlt < 100 && Math.Abs(bank) > 10));
		}

		public bool overDescend(int vs, int rAlt)
		{
			// At rAlt 400, a vs of -1400 trips only the last clause.
			return (vs < -2000 || (rAlt < 1000 && vs < -1500) || (rAlt < 500 && vs < -1300));
		}
	}
}
