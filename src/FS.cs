/*
 * Polls a flight simulator through the FSUIPC interface and turns the raw values into the state of
 * a Craft object, raising a one-shot alarm flag whenever a tracked condition changes. Each cycle
 * of Process queues fixed-offset reads in Read, runs them with one FSUIPC_Process call, then
 * decodes every result in Get. Get uses the values already held in craft and a set of DParam
 * timers, so warnings such as overspeed or gear changes only latch after the timer reports alarm.
 * ShowMsg writes a text message back to the simulator, and Error turns FSUIPC result codes into
 * the text stored in msg.
 */
using System;

namespace galvovia
{
	public class FS
	{
		//FSUIPC接続クラス
		Fsuipc fs;
		/// <summary>
		/// Holds the result of the last Open or Process; ShowMsg sends nothing while it is false.
		/// </summary>
		public bool ok=false;
		/// <summary>
		/// Cleared at the start of every Get and set when any tracked condition enters or leaves
		/// its alarm state, so it is true for exactly one cycle per change.
		/// </summary>
		public bool alarm = false;
		/// <summary>
		/// Set by Get only when the B733/B734/B735 engine check had to fall back on the N2 values
		/// to count an engine as running.
		/// </summary>
		public bool n2Detect = false;

		//FSバージョン
		int fsVer=0;

		//FSUIPCオペレーション中の戻り値
		int Res = 0;

		//FSUIPC取得変数
		byte U8;
		/// <summary>
		/// Each of these fields is passed by reference to FSUIPC_Read in Read and then to
		/// FSUIPC_Get in Get, which pairs every queued request with its decoded result.
		/// </summary>
		int tVer,tVerUI, tLat,tLng,tAlt, tElev, tIAS, tGS, tHead, tPitch, tBank, tMagVar, tVS, tTouchVS,tGTouch,tG;
		int tFW, tZFW, tFuel, tPayload, tEmpty;
		int tOverspeed,tStall,tAoA,tCrash,tOnGround,tRate,tPause;
		const int AOA_STALL_MARGIN = 6000;
		int tFlapsLever, tFlaps, tLights, tSpoilerLever, tSpoiler;
		int tGearLever, tGearN, tGearR, tGearL;
		int tPitot, tSlip,tPrecRate,tPrecType, tWind, tWindDir, tVis;
		int tPayStat;
		int tEngNumber,tEngType,tEngStart1,tEngStart2,tN2Eng1,tN2Eng2, tMix1, tProp1, tN1Eng1,tPropLever1,tPropLever2,tEngLever1;
		int apMaster, apHeadHold, apAltHold, apAppHold;

		//アラーム判定用タイマー
		DParam alarmFlaps = new DParam(5);
		/// <summary>
		/// Each DParam is set while its condition holds and cleared as soon as it does not; the
		/// matching craft flag only latches once the DParam reports alarm, so short spikes are
		/// ignored.
		/// </summary>
		DParam alarmGear = new DParam(5);
		DParam alarmGearUp = new DParam(cmn.delGear);
		DParam alarmGearDown = new DParam(cmn.delGear);
		DParam alarmSpeed = new DParam(cmn.delSpeed);
		DParam alarmBank = new DParam(cmn.delBank);
		DParam alarmTimerate = new DParam(cmn.delTimerate);
		DParam alarmDescend = new DParam(cmn.delDescend);
		DParam alarmSlip = new DParam(cmn.delSlip);
		DParam alarmSpoiler = new DParam(cmn.delSpoiler);

		/// <summary>
		/// On lift-off, pitch is only re-checked below this height difference, so a climb already
		/// under way keeps the touchdown result.
		/// </summary>
		const int minPitchAlt=30;

		//ペイロードは複数オブジェクト
		const int nPay = 61;
		/// <summary>
		/// Filled by the constructor with offsets spaced 48 apart starting at 5120, so index 0 is
		/// 5120 and index 60 is 8000.
		/// </summary>
		int[] offPay = new int[nPay];
		int[] tPay = new int[nPay];

		//単位調整用
		const double kLat=2.0951091487837895E-15;
		const double kLng=1.951563910473908E-17;
		const double kAlt=7.638800889253616E-10;
		const double kElev=0.01281578125;
		const double kHead=8.381903171539307E-8;
		const double kMagVar=0.0054931640625;
		const double kGS=2.9660713080453562E-5;
		const double kVS=7.6894687500E-1;

		//バッファ
		short S16=-1;
		/// <summary>
		/// Scratch buffers that every FSUIPC_Get overwrites; each value must be copied into craft
		/// or a local before the next read of the same size.
		/// </summary>
		int S32=-1;
		long S64=-1;
		byte[] FLT64= new byte[8];

		//結果表示用ステータス
		public string msg=string.Empty;

		/// <summary>
		/// Opens the link right away, so ok and msg already show the connection result before the
		/// first Process call.
		/// </summary>
		public FS()
		{
			fs= new Fsuipc();
			fs.FSUIPC_Initialization();
			Open();

			for(int i=0; i< nPay; i++){
				offPay[i]= 5120 + 48*i;
			}
		}

		//オープン
		public bool Open()
		{
			ok = fs.FSUIPC_Open( fsVer, ref Res );
			msg= Error(Res);

			return ok;
		}

		/// <summary>
		/// Closes and reinitialises the connection before opening again, because Open on a link
		/// that is still open would fail.
		/// </summary>
		public bool Reset()
		{
			fs.FSUIPC_Close();
			fs.FSUIPC_Initialization();
			return Open();
		}

		/// <summary>
		/// Writes zero to one of two offsets, picked by fail being 1 or 2; any other value writes
		/// nothing, and FSUIPC_Process in Process sends the write together with the reads.
		/// </summary>
		public void Write(int fail)
		{
			int wSent=0;
			int wError=0;
			switch(fail){
				case 1:
					fs.FSUIPC_Write(0x890, 0x0000, ref wError, ref wSent);
					break;
				case 2:
					fs.FSUIPC_Write(0x928, 0x0000,ref wError, ref wSent);
					break;
			}
		}

		/// <summary>
		/// Only queues requests, so it always returns true; the values stay unset until
		/// FSUIPC_Process runs, and Get must be called with the same payOk, because the payload
		/// tokens are queued only when it is true.
		/// </summary>
		public bool Read(bool payOk)
		{
			//バージョン
			fs.FSUIPC_Read(0x3308, 2, ref tVer,ref Res);
			fs.FSUIPC_Read(0x3306, 2, ref tVerUI,ref Res);

			//Latitude/longitude/alt
			fs.FSUIPC_Read(0x20, 4, ref tElev,ref Res);
			fs.FSUIPC_Read(0x2A0, 2, ref tMagVar,ref Res);
			fs.FSUIPC_Read(0x2B4, 4, ref tGS,ref Res);
			fs.FSUIPC_Read(0x2BC, 4, ref tIAS,ref Res);
			fs.FSUIPC_Read(0x2C8, 4, ref tVS,ref Res);
			fs.FSUIPC_Read(0x30C, 4, ref tTouchVS,ref Res);
			fs.FSUIPC_Read(0x11BA, 4, ref tG,ref Res);
			fs.FSUIPC_Read(0x11B8, 4, ref tGTouch,ref Res);

			fs.FSUIPC_Read(0x560, 8, ref tLat,ref Res);
			fs.FSUIPC_Read(0x568, 8, ref tLng,ref Res);
			fs.FSUIPC_Read(0x570, 8, ref tAlt,ref Res);
			fs.FSUIPC_Read(0x580, 4, ref tHead,ref Res);
			fs.FSUIPC_Read(0x578, 4, ref tPitch,ref Res);
			fs.FSUIPC_Read(0x57C, 4, ref tBank,ref Res);

			//Weight
			fs.FSUIPC_Read(0x30C0, 8, ref tFW, ref Res);
			fs.FSUIPC_Read(0x3BFC, 4, ref tZFW, ref Res);
			fs.FSUIPC_Read(0x126C, 4, ref tFuel, ref Res);
			fs.FSUIPC_Read(0x1330, 4, ref tEmpty, ref Res);

			//Overspport alarm
			fs.FSUIPC_Read(0x0366, 2, ref tOnGround, ref Res);
			fs.FSUIPC_Read(0x036c, 1, ref tStall, ref Res);
			fs.FSUIPC_Read(0x11BE, 2, ref tAoA, ref Res);
			fs.FSUIPC_Read(0x036d, 1, ref tOverspeed, ref Res);
			fs.FSUIPC_Read(0x0840, 2, ref tCrash, ref Res);

			//Flaps
			fs.FSUIPC_Read(0x0bdc, 4, ref tFlapsLever, ref Res);
			fs.FSUIPC_Read(0x0be0, 4, ref tFlaps, ref Res);
			fs.FSUIPC_Read(0x0D0C, 2, ref tLights, ref Res);

			//Spoiler
			fs.FSUIPC_Read(0x0BD0, 4, ref tSpoilerLever, ref Res);
			fs.FSUIPC_Read(0x0BD8, 4, ref tSpoiler, ref Res);

			//Gear
			fs.FSUIPC_Read(0x0BE8, 4, ref tGearLever, ref Res);
			fs.FSUIPC_Read(0x0BEC, 4, ref tGearN, ref Res);
			fs.FSUIPC_Read(0x0BF0, 4, ref tGearR, ref Res);
			fs.FSUIPC_Read(0x0BF4, 4, ref tGearL, ref Res);

			fs.FSUIPC_Read(0x0C1A, 2, ref tRate, ref Res);
			fs.FSUIPC_Read(0x0264, 2, ref tPause, ref Res);
			fs.FSUIPC_Read(0xC28C, 1, ref tPrecRate, ref Res);
			fs.FSUIPC_Read(0xC28D, 1, ref tPrecType, ref Res);
			fs.FSUIPC_Read(0xC030, 2, ref tVis, ref Res);
			fs.FSUIPC_Read(0x0E90, 2, ref tWind, ref Res);
			fs.FSUIPC_Read(0x0E92, 2, ref tWindDir, ref Res);

			fs.FSUIPC_Read(0x0609, 1, ref tEngType,ref Res);
			fs.FSUIPC_Read(0x0AEC, 2, ref tEngNumber,ref Res);
			fs.FSUIPC_Read(0x0894, 2, ref tEngStart1,ref Res);
			fs.FSUIPC_Read(0x092C, 2, ref tEngStart2,ref Res);
			fs.FSUIPC_Read(0x0896, 2, ref tN2Eng1,ref Res);
			fs.FSUIPC_Read(0x092E, 2, ref tN2Eng2,ref Res);
			fs.FSUIPC_Read(0x088e, 2, ref tPropLever1,ref Res);
			fs.FSUIPC_Read(0x0926, 2, ref tPropLever2,ref Res);
			fs.FSUIPC_Read(0x3AE8, 8, ref tEngLever1,ref Res);
			fs.FSUIPC_Read(0x3AF0, 8, ref tMix1, ref Res);
			fs.FSUIPC_Read(0x2408, 8, ref tProp1, ref Res);
			fs.FSUIPC_Read(0x2000, 8, ref tN1Eng1, ref Res);

			fs.FSUIPC_Read(0x036E, 1, ref tSlip,ref Res);
			fs.FSUIPC_Read(0x029c, 2, ref tPitot,ref Res);

			fs.FSUIPC_Read(0x07BC, 4, ref apMaster,ref Res);
			fs.FSUIPC_Read(0x07C8, 4, ref apHeadHold,ref Res);
			fs.FSUIPC_Read(0x07D0, 4, ref apAltHold,ref Res);
			fs.FSUIPC_Read(0x0800, 4, ref apAppHold,ref Res);

			// The payload tokens queued here are the ones Get reads; when payOk is false they are
			// neither requested nor used.
			if(payOk){
				//payload station
				fs.FSUIPC_Read(0x13FC, 4, ref tPayStat, ref Res);

				for(int i=0; i< nPay; i++){
					fs.FSUIPC_Read(offPay[i], 8, ref tPay[i],ref Res);
				}
				fs.FSUIPC_Read(0x1400, 8, ref tPayload, ref Res);

			}

			return true;
		}


		/// <summary>
		/// Decodes the processed reads into craft in a fixed order. Later checks use fields set
		/// earlier in the same call (ver, rAlt, ias, flaps, ground, gear), so moving a block can
		/// change its result.
		/// </summary>
		public bool Get(ref Craft craft, bool payOk)
		{

			alarm=false;

			int i;
			double d;

			//Version
			fs.FSUIPC_Get(ref tVerUI,ref S16);
			// Version 10 wins when the second version value matches; otherwise 7, 8, 13 and 14 are
			// kept as read, any other value of 9 or more becomes 9 (for example 11 gives 9), and
			// lower values give 0.
			if(S16==0x5000){
				craft.ver=10;
			}else{
				fs.FSUIPC_Get(ref tVer,ref S16);
				if(S16==7 || S16==8 || S16==13 || S16==14){
					craft.ver = S16;	// 2002:7, 2004=8
				}else if (S16>=9){	// 2006=9
					craft.ver=9;
				}else{
					craft.ver=0;
				}
			}

			//Latitude/Longitude
			fs.FSUIPC_Get(ref tLat,ref S64);
			craft.lat = S64 * kLat;	// North positive
			fs.FSUIPC_Get(ref tLng,ref S64);
			craft.lng = S64 * kLng;

			//Pause
			fs.FSUIPC_Get(ref tPause,ref S16);

			craft.pause = S16 != 0;

			// A position of exactly zero on both axes counts as paused, so craft is not updated
			// while no valid position is available.
			if(craft.lat==0 && craft.lng==0){
				craft.pause=true;
			}

			// While paused, the method returns before any other value is read, so craft keeps its
			// previous state. Only once alarmTimerate reports an alarm is the pause recorded as a
			// time-rate condition and processing continues. Unpaused, the time-rate check below keeps
			// or clears the flag and its timer.
			if(craft.pause){
				alarmTimerate.set();
				if(!alarmTimerate.alarm){
					return true;
				}
				if(!craft.timerate){
					alarm=true;
				}
				craft.timerate=true;
				alarmTimerate.clear();

				craft.pause=false;
			}

			//Altitude/Elev
			fs.FSUIPC_Get(ref tAlt,ref S64);
			craft.alt = (int)(S64 * kAlt);
			fs.FSUIPC_Get(ref tElev,ref S32);
			craft.elev = (int)(S32 * kElev);
			craft.rAlt= craft.alt-craft.elev;

			// Once the height above the elevation value passes 500 the peak touchdown values are
			// reset, so each approach collects its own maximum.
			if(craft.rAlt>500){
				craft.maxtouch=0;
				craft.maxgf=0;
			}

			//SPeed
			fs.FSUIPC_Get(ref tIAS,ref S32);
			craft.ias = S32/128;
			fs.FSUIPC_Get(ref tGS,ref S32);
			craft.gs = (int)(S32 * kGS);

			//Heading
			fs.FSUIPC_Get(ref tHead,ref S32);
			// Heading is the true value minus the variation, rounded, then wrapped into 0 to 359;
			// for example 10 minus 15 gives -5, and (-5+360)%360 gives 355.
			d=S32 * kHead;
			fs.FSUIPC_Get(ref tMagVar,ref S16);
			i=(int)Math.Round(d-S16 * kMagVar);
			craft.head=(i + 360) % 360;

			//Vs
			fs.FSUIPC_Get(ref tVS,ref S32);
			craft.vs = (int)(S32 * kVS);

			//ディセント中
			if(craft.rAlt < 2000 && craft.ttx.overDescend(craft.vs, craft.rAlt) ){
				alarmDescend.set();
				if(alarmDescend.alarm){
					if(craft.overDescend == false){
						alarm=true;
					}
					craft.overDescend = true;
				}
			}else{
				craft.overDescend = false;
				alarmDescend.clear();
			}

			//ランディング中
			fs.FSUIPC_Get(ref tTouchVS,ref S32);
			// The value read here is taken as an absolute value and only stored while on the
			// ground, further down in the ground block.
			int vs=(int)Math.Abs(S32 * kVS);
			double gf;
			if(craft.ver==10){
				fs.FSUIPC_Get(ref tG,ref S16);
				gf=(double)S16/624;
			}else{
				fs.FSUIPC_Get(ref tGTouch,ref S16);
				gf=(double)S16/624;
			}

			//----------------------
			//Weight
			fs.FSUIPC_Get(ref tZFW,ref S32);
			craft.zfw=S32/256;
			fs.FSUIPC_Get(ref tFW, 8, ref FLT64);
			craft.fw=(int)BitConverter.ToDouble(FLT64, 0);
			// For version 7 fuel is derived as total weight minus zero-fuel weight instead of
			// being read directly.
			if (craft.ver == 7) {        // 2002=7
				craft.fuel = craft.fw - craft.zfw;
			} else {
				fs.FSUIPC_Get(ref tFuel,ref S32);
				craft.fuel=S32;
			}

			//----------------------
			//Flaps & Advisory
			int f;

			fs.FSUIPC_Get(ref tFlapsLever,ref S32);
			craft.flapLever=S32;
			fs.FSUIPC_Get(ref tFlaps,ref S32);
			craft.flapSurface=S32;
			fs.FSUIPC_Get(ref tLights,ref S32);
			craft.lights=S32;

			// For version 9 with MD82 or MD83 the surface position is used in place of the lever;
			// a value below 500 falls back to the surface, and anything under 1000 then counts as
			// zero. Lever 300 with surface 800 gives 800, then 0; with surface 1200 it gives 1200.
			f = (craft.ver == 9 && (craft.ttx.icao == "MD82" || craft.ttx.icao == "MD83")) ? craft.flapSurface : craft.flapLever; // 2006 MD-82/83

			if (f < 500) f = craft.flapSurface;
			if (f < 1000) f = 0;

			//FlapAdvisory
			if (craft.flaps != f){
				craft.flaps = f;
				string flapPos=craft.ttx.posFlaps(f);
				if (flapPos != craft.Flaps){
					craft.Flaps=flapPos;
					alarm=true;
				}
			}

			if (f>0 && craft.ttx.overFlaps(f, craft.ias) ){

				alarmFlaps.set();
				if(alarmFlaps.alarm){
					if(craft.overFlaps==false){
						alarm=true;
					}
					craft.overFlaps = true;
				}
			}else{
				craft.overFlaps = false;
				alarmFlaps.clear();
			}

			//Bank
			fs.FSUIPC_Get(ref tBank,ref S32);
			craft.bank = (int)Math.Round(S32*kHead);
			// The bank limit applies only with flaps out and below 400 above the elevation value.
			if(craft.flaps>0 && craft.rAlt < 400 && craft.ttx.overBank(craft.bank, craft.rAlt) ){
				alarmBank.set();
				if(alarmBank.alarm){
					if(craft.overBank==false){
						alarm=true;
					}
					craft.overBank = true;
				}
			}else{
				craft.overBank = false;
				alarmBank.clear();
			}

			//Pitch
			fs.FSUIPC_Get(ref tPitch,ref S32);
			// Pitch is stored with its sign inverted, so the touchdown test pitch < -1 reads a
			// negative stored value.
			craft.pitch = (int)Math.Round(-S32 * kHead);

			//Ground
			fs.FSUIPC_Get(ref tOnGround,ref S16);
			// The touchdown transition samples pitch once; later ground cycles keep updating touch
			// and gf and take the larger values into maxtouch and maxgf.
			if(S16 != 0){
				if(craft.ground==false){
					alarm=true;
					craft.overPitch=craft.ttx.overPitch(craft.pitch);
					if (!craft.ttx.heli && craft.pitch < -1) craft.touchNose=true; // ヘリでサイズオーバーエラーなので対策
				}

				craft.touch=vs;
				if(vs>craft.maxtouch){
					craft.maxtouch=vs;
				}
				craft.gf=gf;
				if(gf>craft.maxgf){
					craft.maxgf=gf;
				}

				craft.ground=true;
			}else{
				// On lift-off the ride-quality sums restart, so they only cover the current
				// airborne segment.
				if(craft.ground==true){
					alarm=true;
					if(craft.rAlt<minPitchAlt){
						craft.overPitch=craft.ttx.overPitch(craft.pitch);
					}
					craft.rideSum=0;
					craft.rideN=0;
				}
				craft.ground=false;

				//Riding Quality
				fs.FSUIPC_Get(ref tG,ref S16);
				// Each airborne cycle adds the square of (value/624 minus 1), and rideN counts the
				// samples so a mean can be taken from the two.
				d=(double)S16/624-1;
				craft.rideSum+= d*d;
				craft.rideN++;
			}

			//----------------------
			//Payload
			if(payOk){
				long l = 0L;
				if(craft.ver==10){
					fs.FSUIPC_Get(ref tPayload, 8, ref FLT64);
					l=(long)BitConverter.ToDouble(FLT64, 0);
				}else{
					fs.FSUIPC_Get(ref tPayStat,ref S32);
					// The station count is clamped to the 61 queued tokens; a count of 70 reads
					// only 61, and zero or a negative count reads none and gives a payload of
					// zero.
					if(S32>nPay){
						S32=nPay;
					}
					for(i=0; i<S32; i++){
						fs.FSUIPC_Get(ref tPay[i],8, ref FLT64);
						l+=(long)BitConverter.ToDouble(FLT64, 0);
					}
				}
				craft.pay=l;
			}

			//Spoilers----------------------
			fs.FSUIPC_Get(ref tSpoilerLever,ref S32);
			// Once spoiler is latched its timer is no longer set; only a lever value of 8000 or
			// less clears both.
			if (S32 > 8000){ //DHC-8Qは green range 6500-11000
				if(craft.spoiler==false){
					alarmSpoiler.set();
					if(alarmSpoiler.alarm){
						alarm = true;
						craft.spoiler=true;
					}
				}
			}else{
				alarmSpoiler.clear();
				craft.spoiler=false;
			}

			//Gears----------------------
			bool gear;
			fs.FSUIPC_Get(ref tGearLever,ref S32);
			gear = S32!=0;

			if(craft.ver==10){
				int n,r,l;
				fs.FSUIPC_Get(ref tGearN,ref S32);
				n=S32;
				fs.FSUIPC_Get(ref tGearR,ref S32);
				r=S32;
				fs.FSUIPC_Get(ref tGearL,ref S32);
				l=S32;
				// For version 10 the three gear positions vote: two or more above 14000 mean down,
				// two or more below 2000 mean up, otherwise the lever decides. For example 16000,
				// 15000 and 1000 give ndn 2, so gear is down.
				int ndn = (n>14000 ? 1 : 0) + (r>14000 ? 1 : 0) + (l>14000 ? 1 : 0);
				int nup = (n<2000 ? 1 : 0) + (r<2000 ? 1 : 0) + (l<2000 ? 1 : 0);
				if (ndn >= 2) {
					gear = true; // 3つ中2つ以上が全出し=全出し
				} else if (nup >= 2) {
					gear = false; // 3つ中2つ以上が全格納=全格納
				}
			}

			// A gear change only takes effect after the transition timer reports alarm, and the
			// speed at that moment is checked against the extension or retraction limit; with the
			// gear already down the extended limit is checked under its own timer.
			if(gear){
				if(craft.gear==false){
					alarmGearDown.set();
					if(alarmGearDown.alarm){
						alarm=true;
						craft.overGear = craft.ttx.overGear(GearStat.Extension, craft.ias);
						craft.gear=true;
					}
				}else if(craft.ttx.overGear(GearStat.Extended, craft.ias)){
					alarmGear.set();
					if(alarmGear.alarm){
						if(craft.overGear==false){
							alarm=true;
						}
						craft.overGear = true;
					}
				}else{
					craft.overGear = false;
					alarmGear.clear();
				}
				alarmGearUp.clear();
			}else{
				if(craft.gear==true){
					alarmGearUp.set();
					if(alarmGearUp.alarm){
						alarm=true;
						craft.overGear=craft.ttx.overGear(GearStat.Retraction, craft.ias);
						craft.gear=false;
					}

					alarmGear.clear();
				}else{
					craft.overGear=false;
				}
				alarmGearDown.clear();
			}

			// Warns only when airborne, gear up, flaps zero and below 400, and never for aircraft
			// marked lsa or heli.
			craft.tooLow = !craft.ttx.lsa && !craft.ttx.heli && !craft.ground && !craft.gear && craft.rAlt < 400 && craft.flaps == 0;

			//Overspeed
			fs.FSUIPC_Get(ref tOverspeed,ref U8);
			if(U8==1){
				alarmSpeed.set();
				if(alarmSpeed.alarm){
					if(craft.overSpeed==false){
						alarm=true;
					}
					craft.overSpeed = true;
				}
			}else{
				craft.overSpeed = false;
				alarmSpeed.clear();
			}

			//Time rate
			fs.FSUIPC_Get(ref tRate, ref S16);
			// Any rate other than 0x0100 starts the time-rate timer; the pause branch above
			// latches the same flag while paused.
			if(S16!=0x0100){
				alarmTimerate.set();
				if(alarmTimerate.alarm){
					if(craft.timerate == false){
						alarm=true;
					}
					craft.timerate=true;
				}
			}else{
				craft.timerate=false;
				alarmTimerate.clear();
			}

			//----------------------
			//Stall
			bool aoa;
			fs.FSUIPC_Get(ref tStall,ref U8);
			fs.FSUIPC_Get(ref tAoA,ref S16);
			// Stall is reported only when the stall value is exactly 1 and the second value lies
			// within plus or minus AOA_STALL_MARGIN, inclusive.
			aoa = (S16 <= AOA_STALL_MARGIN && S16 >= -AOA_STALL_MARGIN);
			if(U8==1 && aoa ){
				if(craft.stall==false){
					alarm=true;
				}
				craft.stall=true;
			}else{
				craft.stall=false;
			}

			//Crash
			fs.FSUIPC_Get(ref tCrash, ref S16);
			if(S16==1){
				alarm=true;
				craft.crash=true;
			}else{
				craft.crash=false;
			}

			//Weather
			fs.FSUIPC_Get(ref tPrecRate,ref U8);
			// Builds a colon-separated string from two single digits, a two-digit value, a
			// three-digit direction and a value divided by 100, for example "3:1:05:045:15.00".
			string s = U8.ToString("0:");
			fs.FSUIPC_Get(ref tPrecType,ref U8);
			s+= U8.ToString("0:");
			fs.FSUIPC_Get(ref tWind,ref S16);
			s+= S16.ToString("00:");
			fs.FSUIPC_Get(ref tWindDir,ref S16);
			tWindDir = (int)(S16 * kMagVar);
			tWindDir = (tWindDir + 360) % 360;
			s+= tWindDir.ToString("000:");
			fs.FSUIPC_Get(ref tVis,ref S16);
			s+=( (double)S16/100).ToString("00.00", cmn.culture);
			craft.weather=s;

			//Engine
			bool propRunning;
			// Only for DH8D does a prop lever above 4000 on either side count as running, which
			// then sets engine to 1 whatever the start values are.
			propRunning= (craft.ttx.icao=="DH8D");
			if(propRunning){
				fs.FSUIPC_Get(ref tPropLever1,ref S16);
				short p1=S16;
				fs.FSUIPC_Get(ref tPropLever2,ref S16);
				int p2=S16;
				propRunning= p1>4000 || p2>4000;
			}
			fs.FSUIPC_Get(ref tEngNumber,ref S16);
			i=S16;
			fs.FSUIPC_Get(ref tEngStart1,ref S16);
			int e1=S16;
			// Engine one maps to 1 and engine two to 2, so engine holds 1, 2 or 3 to show which
			// engines run; engine two only counts when more than one engine is reported.
			if(e1>0){
				e1=1;
			}
			fs.FSUIPC_Get(ref tEngStart2,ref S16);
			int e2=S16;
			if(e2>0){
				e2=2;
			}

			n2Detect=false;
			// For these three types a start value of 0 with an N2 value above 8192 still counts
			// that engine as running.
			if(craft.ttx.icao=="B733" || craft.ttx.icao=="B734" || craft.ttx.icao=="B735"){
				fs.FSUIPC_Get(ref tN2Eng1,ref S16);
				if(e1==0 && S16>8192){
					e1=1;
					n2Detect=true;
				}
				fs.FSUIPC_Get(ref tN2Eng2,ref S16);
				if(e2==0 && S16>8192){
					e2=2;
					n2Detect=true;
				}
			}

			if((e1>0 || (i>1 && e2>0)) || propRunning){
				if(craft.engine==0){
					alarm=true;
				}
				craft.engine= propRunning ? 1 : e1+e2 ;
			}else{
				if(craft.engine>0){
					alarm=true;
				}
				craft.engine=0;
			}

			fs.FSUIPC_Get(ref tEngType,ref U8);
			// Engine type codes other than 0, 1 and 5 all collapse to '9'.
			craft.engType= ( U8==0 ? '0' : (U8==1 ? '1' : (U8==5 ? '5' : '9') ) );

			fs.FSUIPC_Get(ref tEngLever1, 8, ref FLT64);
			d = BitConverter.ToDouble(FLT64, 0);
			craft.reverse = d < 0;
			// A negative lever value sets reverse; the value times 100 becomes fpm1 for types
			// other than '0' and '1', so -0.25 gives -25 and is then clamped to 0.
			i=(int)(d*100);

			// Type '0' uses the mixture and prop values times 100, type '1' takes the N1 value as
			// read, and the result is always clamped into 0 to 100.
			if(craft.engType=='0'){
				fs.FSUIPC_Get(ref tMix1,8,ref FLT64);
				craft.mix1=(int)(BitConverter.ToDouble(FLT64, 0)*100);

				fs.FSUIPC_Get(ref tProp1, 8, ref FLT64);
				craft.fpm1=(int)(BitConverter.ToDouble(FLT64, 0)*100);
			}else{
				craft.mix1=0;
				if(craft.engType=='1'){
//	自動ｸﾗｲﾑでのN1モードはDHC8-Q
					fs.FSUIPC_Get(ref tN1Eng1, 8, ref FLT64);
					craft.fpm1=(int)BitConverter.ToDouble(FLT64, 0);
				}else{
					craft.fpm1=i;
				}
			}

			if(craft.fpm1<0){
				craft.fpm1=0;
			}else if(craft.fpm1>100){
				craft.fpm1=100;
			}

			//Slip&Skid
			long slip;
			fs.FSUIPC_Get(ref tSlip,ref U8);
			// The byte is reinterpreted as signed, so 200 becomes -56, and only a magnitude above
			// 70 while airborne starts the slip timer.
			slip = (sbyte)U8;
			if(!craft.ground && Math.Abs(slip)>70){
				alarmSlip.set();
				if(alarmSlip.alarm){
					if(craft.slip==false){
						alarm=true;
					}
					craft.slip=true;
				}
			}else{
				craft.slip=false;
				alarmSlip.clear();
			}

			//Pitot
			fs.FSUIPC_Get(ref tPitot,ref S16);
			if(S16>0){
				craft.pitot=true;
			}else{
				craft.pitot=false;
			}

			//Autopilot Mode
			fs.FSUIPC_Get(ref apMaster,ref S32);
			if(S32>0){
				craft.apMaster=true;
			}else{
				craft.apMaster=false;
			}
			fs.FSUIPC_Get(ref apHeadHold,ref S32);
			if(S32>0){
				craft.apHeadHold=true;
			}else{
				craft.apHeadHold=false;
			}
			fs.FSUIPC_Get(ref apAltHold,ref S32);
			if(S32>0){
				craft.apAltHold=true;
			}else{
				craft.apAltHold=false;
			}
			fs.FSUIPC_Get(ref apAppHold,ref S32);
			if(S32>0){
				craft.apAppHold=true;
			}else{
				craft.apAppHold=false;
			}

			return true;
		}


		/// <summary>
		/// Adds a prefix, cuts the text to 125 characters and appends a terminator, so it always
		/// fits the 128-byte buffer; each character is cast to a byte, keeping only its low 8 bits.
		/// </summary>
		public void ShowMsg(string msg,int t, bool sound, int type=0)
		{
			int dwSent=0;
			int dwError=0;
			bool res=false;
			int maxLen=125;

			msg="Soyuz FDR: "+msg;
			if(ok){
				if(msg.Length>maxLen){
					msg=msg.Substring(0,maxLen);
				}
				msg+="\0";
				byte[] bMsg=new byte[128];
				for(int i=0;i<msg.Length;i++){
					bMsg[i]=(byte)msg[i];
				}
				res = fs.FSUIPC_Write(0x3300, 128, ref bMsg, ref dwSent, ref dwError);
				// Each step runs only if the previous one succeeded, and the beep plays only when
				// all three do.
				res = res && fs.FSUIPC_Write(0x32FA, t, ref dwSent, ref dwError);
				res = res && fs.FSUIPC_Process(ref dwError);
			}

			if(res && sound){
				cmn.Beep(type);
			}



		}

		/// <summary>
		/// Runs the write, queue, process and decode steps in order, stopping at the first failure;
		/// craft keeps its earlier values if the processing call fails.
		/// </summary>
		public bool Process(ref Craft craft, bool payOk, int fail)
		{
			// The speed test uses ias from the previous cycle, since Get has not run yet in this
			// call.
			if(fail>0 && craft.ias>40){
				Write(fail);
			}


			ok=Read(payOk);
			if(ok){
				ok=fs.FSUIPC_Process(ref Res);
				msg= Error(Res);
			}
			if(ok){
				ok=Get(ref craft, payOk);
			}
			return ok;
		}

		//クローズ
		public void Close()
		{
			fs.FSUIPC_Close();
		}

		//FSUIPCのエラーコード
		private string Error(long err)
		{
			string stErr=string.Empty;

			const int	FSUIPC_ERR_OK				=0x0;  //Ok, everything went fine
			const int	FSUIPC_ERR_OPEN				=0x1;  //Attempt to Open when already Open
			const int	FSUIPC_ERR_NOFS				=0x2;  //Cannot link to FSUIPC or WideClient
			const int	FSUIPC_ERR_REGMSG			=0x3;  //Failed to Register common message with Windows
			const int	FSUIPC_ERR_ATOM				=0x4;  //Failed to create Atom for mapping filename
			const int	FSUIPC_ERR_MAP				=0x5;  //Failed to create a file mapping object
			const int	FSUIPC_ERR_VIEW				=0x6;  //Failed to open a view to the file map
			const int	FSUIPC_ERR_VERSION			=0x7;  //Incorrect version of FSUIPC, or not FSUIPC
			const int	FSUIPC_ERR_WRONGFS			=0x8;  //Sim is not version requested
			const int	FSUIPC_ERR_NOTOPEN			=0x9;  //Call cannot execute, link not Open
			const int	FSUIPC_ERR_NODATA			=0xA;  //Call cannot execute: no requests accumulated
			const int	FSUIPC_ERR_TIMEOUT			=0xB;  //IPC timed out all retries
			const int	FSUIPC_ERR_SENDMSG			=0xC;  //IPC sendmessage failed all retries
			const int	FSUIPC_ERR_DATA				=0xD;  //IPC request contains bad data
			const int	FSUIPC_ERR_RUNNING			=0xE;  //Maybe running on WideClient, but FS not running on Server, or wrong FSUIPC
			const int	FSUIPC_ERR_SIZE				=0xF;  //Read or Write request cannot be added, memory for Process is full
			const int	FSUIPC_ERR_OVERFLOW			=0x10; //Overflow on Read or Write request
			
			// Known codes become fixed text; any other value is returned as its decimal number.
			switch(err){
				case FSUIPC_ERR_OK:
					stErr="Ok";
					break;
				case FSUIPC_ERR_OPEN:
					stErr="Attempt to Open already opened FSUIPC";
					break;
				case FSUIPC_ERR_NOFS:
					stErr="Cannot link to FSUIPC or WideClient";
					break;
				case FSUIPC_ERR_REGMSG:
					stErr="Failed to Register common message with Windows";
					break;
				case FSUIPC_ERR_ATOM:
					stErr="Failed to create Atom for mapping filename";
					break;
				case FSUIPC_ERR_MAP:
					stErr="Failed to create a file mapping object";
					break;
				case FSUIPC_ERR_VIEW:
					stErr="Failed to open a view to the file map";
					break;
				case FSUIPC_ERR_VERSION:
					stErr="Incorrect version of FSUIPC (or no FSUIPC)";
					break;
				case FSUIPC_ERR_WRONGFS:
					stErr="Wrong version of FS";
					break;
				case FSUIPC_ERR_NOTOPEN:
					stErr="Call cannot execute (link not Open)";
					break;
				case FSUIPC_ERR_NODATA:
					stErr="Call cannot execute (no requests accumulated)";
					break;
				case FSUIPC_ERR_TIMEOUT:
					stErr="IPC timed out all retries";
					break;
				case FSUIPC_ERR_SENDMSG:
					stErr="IPC sendmessage failed all retries";
					break;
				case FSUIPC_ERR_DATA:
					stErr="IPC request contains bad data";
					break;
				case FSUIPC_ERR_RUNNING:
					stErr="Wrong configuration of WideClient and FSUIPC";
					break;
				case FSUIPC_ERR_SIZE:
					stErr="Wrong size of data";
					break;
				case FSUIPC_ERR_OVERFLOW:
					stErr="Buffer overflow";
					break;
				default:
					stErr=err.ToString();
					break;
			}

			return stErr;
		}
	}
}
