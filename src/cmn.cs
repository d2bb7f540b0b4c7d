/*
 * Holds shared settings, helpers and a per-flight state record that is turned into a
 * pipe-delimited report line. cmn keeps the constants, the version strings built from the assembly
 * version, and file-based helpers for the error log, logo bitmaps and sound cues. Craft's fields
 * are set from outside and read by stSend, which encodes them into fields and then resets two
 * one-shot flags. DParam is a deadline timer that raises alarm a set number of seconds after set()
 * is first called.
 */
using System;
using System.Reflection;
using System.Text;
using System.Media;

namespace galvovia
{
	public class cmn
	{
		public const string vaTitle = "Calvavik Flight Data Recorder";
		public const string vaAgent = "Calvavik FDR";
		public const string vaSite = "https://calvavik.example/galvovia-core/";
		public const string php = "agent3.php";
		public const string resDir = "agent";
		public const string logoDir = "logo";
		public const string soundDir = "sound";

		public static string vaApp = "calvavik";
		public static System.Drawing.Image vaTop = galvovia.Properties.Resources.calvavik;
		public static Version Ver = Assembly.GetExecutingAssembly().GetName().Version;
		/// <summary>
		/// For version 1.2.3 sver is "1.2.3" while ver joins the parts as "123".
		/// </summary>
		public static string sver = string.Format("{0}.{1}.{2}", Ver.Major, Ver.Minor, Ver.Build);
		public static string ver = string.Format("{0}{1}{2}", Ver.Major, Ver.Minor, Ver.Build);
		/// <summary>
		/// Fixed en-US culture keeps '.' as the decimal mark in every number that stSend formats.
		/// </summary>
		public static System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
		public static bool Debug = false;

		public const int tRead = 250;
		public const int tReadIdle = 1000;
		public const int tReadNo = 10000;
		public const int tSend = 30;
		public const int tSendApp = 10;
		public const int tNote = 120;

		public const int delLand = 2;
		public const int delGear = 2;
		public const int delSpeed = 5;
		public const int delDescend = 3;
		public const int delBank = 3;
		public const int delSlip = 3;
		public const int delSpoiler = 2;
		public const int delTimerate = 300;

		private const string eol = "\r\n";
		private const string err = "err.log";
		/// <summary>
		/// Writes nothing unless Debug is on; each line goes to a relative file in the working
		/// directory and starts with a local-time stamp.
		/// </summary>
		public static void errLog(string msg)
		{
			if (Debug)
			{
				System.IO.File.AppendAllText(err, System.DateTime.Now.ToString("yyyy.MM.dd HH:mm ") + msg + eol);
			}
		}

		/// <summary>
		/// Returns null when logo/&lt;icao&gt;.png is missing or cannot be loaded, so callers must
		/// handle null.
		/// </summary>
		public static System.Drawing.Bitmap Logo(string icao)
		{
			try
			{
				return new System.Drawing.Bitmap(System.IO.Path.Combine(logoDir, icao + ".png"));
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Type 0 plays sign, 1 ok, 2 no, 3 warn, and any other value falls back to sign.
		/// </summary>
		public static void Beep(int type = 0)
		{
			SoundPlayer sp = new SoundPlayer();
			switch (type)
			{
				case 0: sp.SoundLocation = System.IO.Path.Combine(soundDir, "sign.wav"); break;
				case 1: sp.SoundLocation = System.IO.Path.Combine(soundDir, "ok.wav"); break;
				case 2: sp.SoundLocation = System.IO.Path.Combine(soundDir, "no.wav"); break;
				case 3: sp.SoundLocation = System.IO.Path.Combine(soundDir, "warn.wav"); break;
				default: sp.SoundLocation = System.IO.Path.Combine(soundDir, "sign.wav"); break;
			}
			// A missing or bad sound file is ignored without any error reaching the caller.
			try
			{
				sp.Load();
				sp.Play();
			}
			catch { };
		}
	}

	public class Craft
	{
		public TTX ttx = new TTX();

		public int ver = 0;
		public bool ato, approach;
		public bool ground = true;
		public int engine = 0;
		public bool gear = true;
		public bool spoiler;
		public bool overSpeed, overFlaps, overGear, touchNose, overPitch, overBank, overDescend, tooLow, timerate;
		public bool pause;
		public bool stall, crash;
		public bool slip, pitot, reverse;
		public char engType = '0';
		public bool apMaster, apHeadHold, apAltHold, apAppHold;
		public double lat, lng;
		public int alt, elev, rAlt, ias, gs, head, vs;
		public int zfw, fw, fuel, pitch, bank;
		public int mix1, fpm1;
		public int touch, maxtouch;
		public double gf, maxgf;
		public double rideSum=0;
		public int rideN = 0;
		public long pay;
		public string weather = "";
		public int flaps = 0;
		public string Flaps = "0";
		public int flapLever, flapSurface;
		public int lights;
		private StringBuilder warn = new StringBuilder("000000000000000000");
		private StringBuilder state = new StringBuilder("000000000000");

		public string stSend()
		{
			if (pause) return "";
			// Since && binds tighter than ||, at rAlt 2000 with flaps 1 in the air approach is
			// true; at rAlt 2000 with flaps 0 it needs ato and rAlt under 3000.
			approach = !ground && (rAlt < 2500 && flaps > 0 || rAlt < 1000 || ato && rAlt < 3000);

			StringBuilder LOG = new StringBuilder("&pirep=");
			LOG.Append(ver); //1
			LOG.Append('|');
			LOG.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH.mm.ss")); //2
			LOG.Append('|');
			// Up to four decimals: 51.5 gives "51.5" and 51.123456 gives "51.1235".
			LOG.Append(lat.ToString("0.0###", cmn.culture)); //3
			LOG.Append('|');
			LOG.Append(lng.ToString("0.0###", cmn.culture)); //4
			LOG.Append('|');

			LOG.Append(alt); //5
			LOG.Append('|');
			LOG.Append(elev); //6
			LOG.Append('|');
			LOG.Append(ias); //7
			LOG.Append('|');
			LOG.Append(gs); //8
			LOG.Append('|');

			LOG.Append(head); //9
			LOG.Append('|');
			LOG.Append(vs); //10
			LOG.Append('|');
			LOG.Append(touch); //11
			LOG.Append('|');
			LOG.Append(gf.ToString("0.00", cmn.culture)); //12
			LOG.Append('|');

			LOG.Append(zfw); //13
			LOG.Append('|');
			LOG.Append(fw); //14
			LOG.Append('|');
			LOG.Append(fuel); //15
			LOG.Append('|');
			LOG.Append(pay); //16
			LOG.Append('|');

			LOG.Append(Flaps); //17
			LOG.Append('|');
			LOG.Append(pitch); //18
			LOG.Append('|');
			LOG.Append(bank); //19
			LOG.Append('|');
			LOG.Append(weather); //20
			LOG.Append('|');

			LOG.Append(fpm1); //21
			LOG.Append('|');
			LOG.Append(mix1); //22
			LOG.Append('|');

			// Clears the flags from the previous report; slot 7 is never set and stays '0'.
			state.Replace('1', '0');
			// Only the first character of engine is used, so 2 gives '2' and 12 gives '1'.
			state[0] = engine.ToString()[0];
			if (ground) state[1] = '1';
			if (gear) state[2] = '1';
			if (spoiler) state[3] = '1';
			if (pitot) state[4] = '1';
			if (reverse) state[5] = '1';
			state[6] = engType;
			if (apMaster) state[8] = '1';
			if (apHeadHold) state[9] = '1';
			if (apAltHold) state[10] = '1';
			if (apAppHold) state[11] = '1';

			LOG.Append(state); //23
			LOG.Append('|');

			// Slots not set below stay '0' in all 18 positions.
			warn.Replace('1', '0');
			if (stall) warn[0] = '1';
			if (overSpeed) warn[1] = '1';
			if (timerate) warn[2] = '1';
			if (overGear) warn[7] = '1';
			if (overFlaps) warn[8] = '1';
			if (overPitch) warn[11] = '1';
			if (overBank) warn[12] = '1';
			if (overDescend) warn[13] = '1';
			if (touchNose) warn[14] = '1';
			if (tooLow) warn[15] = '1';
			if (slip) warn[16] = '1';

			LOG.Append(warn); //24
			LOG.Append('|');

			LOG.Append(crash ? '1' : '0'); //25
			LOG.Append('|');

			// Root mean square of the ride samples, e.g. rideSum 8 over rideN 2 gives "2.0000";
			// with no samples it is "0.0000".
			LOG.Append((rideN > 0 ? Math.Sqrt(rideSum / rideN) : 0).ToString("0.0000", cmn.culture)); //26
			LOG.Append('|');

			// The last three fields are joined with ',' instead of '|'.
			LOG.Append(flapLever); //27
			LOG.Append(',');
			LOG.Append(flapSurface); //28
			LOG.Append(',');

			LOG.Append(lights); //29

			// These two flags are reset after each report, so each event is reported in only one
			// report.
			overPitch = false;
			touchNose = false;

			return LOG.ToString();
		}
	}

	public class DParam
	{
		int delay;
		DateTime time;

		public bool alarm
		{
			get
			{
				// Armed only after set() has run since the last clear(); a fresh DParam starts cleared.
				return time.CompareTo(DateTime.UtcNow) <= 0;
			}
		}

		public DParam(int d)
		{
			delay = d;
			clear();
		}

		/// <summary>
		/// Starts the countdown only when cleared, so repeated calls keep the first deadline; with
		/// delay 3 set at time t, alarm holds from t+3s until clear().
		/// </summary>
		public void set()
		{
			if (time.CompareTo(DateTime.MaxValue) == 0)
			{
				time = DateTime.UtcNow.AddSeconds(delay);
			}
		}

		public void clear()
		{
			time = DateTime.MaxValue;
		}
	}
}
