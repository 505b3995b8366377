/*
 * Identifies the attached board by reading a two-byte header of product id and hardware revision
 * from a location chosen by core type, then maps the product id to an IDMTarget instance. Auto's
 * probe stores the accepted id in mProductId and the parameterless GetActualTarget reads it, so a
 * successful TargetProbe must come first. CortexM, Auto's base, is a generic description whose
 * probe accepts either core family without reading any header.
 */
using OpenOCD.NVM;
using RENRITIA = OpenOCD.Targets.DM;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OpenOCD.Targets.Generic
{
	public class Auto : CortexM
	{
		/// <summary>
		/// Product id from the last successful probe; a failed probe leaves the previous value,
		/// initially 0.
		/// </summary>
		protected byte mProductId;

		/// <summary>
		/// Accepted hardware revisions, checked against the header's second byte; a new array is
		/// built on each read.
		/// </summary>
		public byte[] HardwareRevs { get { return new byte[] { 1, 2, 3, 4 }; } }

		public override string TargetName { get { return "Auto"; } }


		/// <summary>
		/// Meaningful only after TargetProbe returned true; otherwise it maps a stale or default
		/// id.
		/// </summary>
		public IDMTarget GetActualTarget()
		{
			return GetActualTarget(mProductId);
		}

		/// <summary>
		/// Returns a new instance on every call, or null for any id without a case; keep this
		/// switch and mRecognizedIds in step, since an id in the list but missing here lets the
		/// probe succeed while this returns null.
		/// </summary>
		public static IDMTarget GetActualTarget(byte productId)
		{
			switch (productId)
			{
				case (byte)DMProducts.Remora2: return new RENRITIA.Remora2();
				case (byte)DMProducts.G41: return new RENRITIA.G62();
				case (byte)DMProducts.Dart2: return new RENRITIA.Dart2();
				case (byte)DMProducts.YabbyWifi: return new RENRITIA.YabbyWifi();
				case (byte)DMProducts.YabbyGPS: return new RENRITIA.YabbyGps();
				case (byte)DMProducts.Falcon: return new RENRITIA.Falcon();
				case (byte)DMProducts.Bolt: return new RENRITIA.Bolt();
				case (byte)DMProducts.OysterV2: return new RENRITIA.Oyster2();
				case (byte)DMProducts.Eagle: return new RENRITIA.Eagle();
				case (byte)DMProducts.G42: return new RENRITIA.G120();
				case (byte)DMProducts.LineSag: return new RENRITIA.LineSag();
				case (byte)DMProducts.CableDrum: return new RENRITIA.CableDrum();
				case (byte)DMProducts.YabbyNLR: return new RENRITIA.YabbyNLR();
				case (byte)DMProducts.YabbyLR: return new RENRITIA.YabbyLR();
				case (byte)DMProducts.OysterV3: return new RENRITIA.Oyster3();
				case (byte)DMProducts.BoltV2: return new RENRITIA.Bolt2();
				case (byte)DMProducts.G70_4G: return new RENRITIA.G70_4G();
				case (byte)DMProducts.DartV3_4G: return new RENRITIA.Dart3_4G();
				case (byte)DMProducts.OysterEdge: return new RENRITIA.OysterEdge();
				case (byte)DMProducts.G70_2G: return new RENRITIA.G70_2G();
				case (byte)DMProducts.DartV3_2G: return new RENRITIA.Dart3_2G();
				case (byte)DMProducts.Goldfish: return new RENRITIA.Goldfish();
				case (byte)DMProducts.RemoraV3: return new RENRITIA.Remora3();
				case (byte)DMProducts.Yabby3: return new RENRITIA.Yabby3();
				case (byte)DMProducts.OysterV3LR: return new RENRITIA.Oyster3LR();
				case (byte)DMProducts.OysterV3_2G: return new RENRITIA.Oyster3_2G();
				case (byte)DMProducts.Hawk: return new RENRITIA.Hawk();
				case (byte)DMProducts.OysterV3_BLE10: return new RENRITIA.Oyster3BLE();
				case (byte)DMProducts.Yabby3LR: return new RENRITIA.Yabby3LR();
				case (byte)DMProducts.HawkSwarm: return new RENRITIA.HawkSwarm();
				case (byte)DMProducts.BarraCoreNB: return new RENRITIA.BarraCoreNB();
				case (byte)DMProducts.OysterGlobal: return new RENRITIA.Oyster3_Global();
				case (byte)DMProducts.RemoraGlobal: return new RENRITIA.Remora3_Global();
				case (byte)DMProducts.G150Global: return new RENRITIA.G150_Global();
				case (byte)DMProducts.BarraEdge_4G: return new RENRITIA.BarraEdge_4G();
				case (byte)DMProducts.BarraGPS_4G: return new RENRITIA.BarraGPS_4G();
				case (byte)DMProducts.LandatroScout: return new RENRITIA.Landatro_Scout();
				case (byte)DMProducts.HawkLite: return new RENRITIA.HawkLite();
				case (byte)DMProducts.MantaC: return new RENRITIA.MantaCRadar();
				case (byte)DMProducts.G70_4G_BLE: return new RENRITIA.G70_4G_BLE();
				case (byte)DMProducts.Dart3_4G_BLE: return new RENRITIA.Dart3_4G_BLE();
				default: return null;
			}
		}

		public override async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			try
			{
				byte[] headerData;
				//CortexM.TargetProbe would work, but it doesn't give us the CPUID which is need for QCX complete
				UInt32 idr = await conX.ReadWord(0xE000ED00, timeout);
				// Bit 10 is dropped by the mask, so 0x412FC231 and 0x410CC601 both give
				// 0x4100C200.
				if ((idr & 0xFF00FB00) == 0x4100C200) //ARM implementer 0x41, Cortex-M0/M0+/M3 class parts 0xC20/0xC60/0xC23
				{
					//QCX SDK doesnt' actually have the QCX's ResetHandler, so this is the canary for QCX (this ResetHandler is verified at end of qcX21xx.ld
					if (await QCX212.IsQCX212(conX, idr))
					{
						// GetBootloaderId may first run a sprite to enable flash access, and its
						// exception for a missing tag makes the probe return false.
						headerData = await QCX212.GetBootloaderId(conX);
					}
					else
					{
						// Other cores in this branch keep the header at 0x0FFC.
						headerData = await conX.ReadMem(0x0FFC, 2, timeout);
					}
				}
				else if ((idr & 0xFF00FB00) == 0x4100D200) //ARM implementer 0x41, Cortex-M33 part 0xD21
				{
					UInt32 mflashControl = await conX.ReadWord(0x0FE08004, timeout);
					// The fields selected by 0x3F3F0000 must equal 0x05170000 for the header to
					// come from 0x08001FFC; otherwise it is read from 0x0200.
					if ((mflashControl & 0x3F3F0000) == 0x05170000)
					{
						headerData = await conX.ReadMem(0x08001FFC, 2, timeout);
					}
					else
					{
						headerData = await conX.ReadMem(0x0200, 2, timeout);
					}
				}
				else
				{
					return false;
				}
				// Byte 0 must be in mRecognizedIds and byte 1 in HardwareRevs (1 to 4); only then
				// is the id stored.
				if (!mRecognizedIds.Contains(headerData[0]) || !HardwareRevs.Contains(headerData[1]))
					return false;
				mProductId = headerData[0];
				return true;
			}
			catch(Exception ex)
			{
				// Any failed read or check along the way reports no match.
				return false;
			}
		}

		/// <summary>
		/// Product ids the probe accepts; must list the same ids as the switch in GetActualTarget.
		/// </summary>
		protected byte[] mRecognizedIds = new byte[]
		{
			(byte)DMProducts.Remora2,
			(byte)DMProducts.G41,
			(byte)DMProducts.Dart2,
			(byte)DMProducts.YabbyWifi,
			(byte)DMProducts.YabbyGPS,
			(byte)DMProducts.Falcon,
			(byte)DMProducts.Bolt,
			(byte)DMProducts.OysterV2,
			(byte)DMProducts.Eagle,
			(byte)DMProducts.G42,
			(byte)DMProducts.LineSag,
			(byte)DMProducts.CableDrum,
			(byte)DMProducts.YabbyNLR,
			(byte)DMProducts.YabbyLR,
			(byte)DMProducts.OysterV3,
			(byte)DMProducts.BoltV2,
			(byte)DMProducts.G70_4G,
			(byte)DMProducts.DartV3_4G,
			(byte)DMProducts.OysterEdge,
			(byte)DMProducts.G70_2G,
			(byte)DMProducts.DartV3_2G,
			(byte)DMProducts.Goldfish,
			(byte)DMProducts.RemoraV3,
			(byte)DMProducts.Yabby3,
			(byte)DMProducts.OysterV3LR,
			(byte)DMProducts.OysterV3_2G,
			(byte)DMProducts.Hawk,
			(byte)DMProducts.OysterV3_BLE10,
			(byte)DMProducts.Yabby3LR,
			(byte)DMProducts.HawkSwarm,
			(byte)DMProducts.BarraCoreNB,
			(byte)DMProducts.OysterGlobal,
			(byte)DMProducts.RemoraGlobal,
			(byte)DMProducts.G150Global,
			(byte)DMProducts.BarraEdge_4G,
			(byte)DMProducts.BarraGPS_4G,
			(byte)DMProducts.LandatroScout,
			(byte)DMProducts.HawkLite,
			(byte)DMProducts.MantaC,
			(byte)DMProducts.G70_4G_BLE,
			(byte)DMProducts.Dart3_4G_BLE
		};

		public override TargetQuirks Quirks { get; set; } = TargetQuirks.PreReset;

	}

	/// <summary>
	/// Generic Cortex-M description: attaches through a hand-built SWD DAP named auto and accepts
	/// any core whose masked CPUID falls in either family.
	/// </summary>
	public class CortexM : ITarget
	{
		#region ITarget
		public virtual string TargetName { get { return "Cortex-M"; } }

		/// <summary>
		/// Must equal the _CHIPNAME set in AttachCommands so DetachCommands addresses auto.dap;
		/// Auto inherits this value.
		/// </summary>
		public string ChipName { get { return "auto"; } }

		public virtual string[] AttachCommands
		{
			get
			{
				return new string[] {
					"transport select swd",
					"source [find target/swj-dp.tcl]",
					"set _CHIPNAME auto",
					"set _CPUTAPID 0x2ba01477",
					"swj_newdap $_CHIPNAME cpu -irlen 4 -ircapture 0x1 -irmask 0xf -expected-id $_CPUTAPID -expected-id 0x6ba02477",
					"dap create $_CHIPNAME.dap -chain-position $_CHIPNAME.cpu",
					"set _TARGETNAME $_CHIPNAME.cpu",
					"target create $_TARGETNAME cortex_m -dap $_CHIPNAME.dap",
					"cortex_m reset_config sysresetreq",
					"adapter speed 5000",
					"adapter srst pulse_width 10",
					"adapter srst delay 50"
				};
			}
		}
		public virtual string[] DetachCommands { get { return new string[] { $"{ChipName}.dap dpreg 4 0" }; } }

		public virtual TargetQuirks Quirks { get; set; } = TargetQuirks.None;

		public virtual async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			try
			{
				UInt32 idr = await conX.ReadWord(0xE000ED00, timeout);
				// Same masks Auto uses, but no header is read, so any such core matches.
				return ((idr & 0xFF00FB00) == 0x4100C200) || ((idr & 0xFF00FB00) == 0x4100D200); //ARM implementer 0x41, Cortex-M0/M0+/M3 class or Cortex-M33
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Not async, so the exception is thrown at the call itself rather than through a task.
		/// </summary>
		public Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
		{
			throw new NotSupportedException();
		}

		#endregion

	}
}
