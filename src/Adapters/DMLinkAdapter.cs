/*
 * Identifies DMLink debug adapters, a ULink variant, by matching USB instance IDs against a fixed
 * vendor/product prefix plus an optional serial, and sends adapter-specific DAP commands over an
 * open Connection. The constructor picks either the shared any-serial pattern or one pinned to a
 * serial, and GetAllConnectedIds hands that pattern to AdapterFinder.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace OpenOCD.Adapters
{
	public class DMLinkAdapter : ULinkAdapter
	{
		public enum DAPCmdId:ushort
		{
			UARTWrite = 0x84,
			DisablePower = 0x90,
			SetVProg3v3 = 0x8F,
			SetVProg1v8 = 0x8E,
			GetTargetVoltage = 0x91,
			GetFWVersion = 0x92,
			RebootIntoBootLoader = 0x93,
			EnableTestingFunctions = 0x9B,
			SetLED = 0x9C,
			ControlLEDs = 0x9D,
			WriteUniqueDeviceIDToUART = 0x9E,
			Get3v3VinVoltage = 0x9F
		}

		/// <summary>
		/// Anchored prefix of a USB instance ID; the doubled escaping yields literal backslashes
		/// around the VID/PID part, and the serial follows the second one.
		/// </summary>
		private const string mBaseRegex = "^USB\\\\VID_248D&PID_0008\\\\";
		private Regex mSpecificRegex = null;

	   public override string AdapterName => "DMLink";

        public DMLinkAdapter(string expectedSerial = "")
		:base(expectedSerial)
		{
			if (String.IsNullOrEmpty(SpecificID)) mSpecificRegex = mGenericRegex;
			else mSpecificRegex = new Regex(mBaseRegex + Regex.Escape(SpecificID) + "$", RegexOptions.Compiled);
		}

		public override Task<String[]> GetAllConnectedIds()
		{
			return AdapterFinder.GetAdapterSerials(mSpecificRegex);
		}

		// See https://labs.ti.com/gf/project/stellaris_programmer/wiki/?pagename=DAPcommands#Discussion%20and%20RoadMap for Protocoll description
		public async Task<Boolean> SendDAPCmd(DAPCmdId id, Byte[] payload, Connection con)
		{
			// The command id takes the first slot and each payload byte is widened into its own
			// 16-bit slot; a null payload sends the id alone.
			var payloadLength = payload == null ? 1 : 1 + payload.Length;
			UInt16[] cmd = new UInt16[payloadLength];
			cmd[0] = (UInt16)id;
			for (Int32 n = 1; n < cmd.Length; n++) cmd[n] = payload[n - 1];
			await con.SendDAPCommand(cmd, 2000);
			return true; // If no exception was thrown, we can assume it is working
		}

		static private Regex mGenericRegex = new Regex(mBaseRegex + ".*$", RegexOptions.Compiled);

		public static async Task<Boolean> IsDMLink(String serial)
		{
			var serials = await AdapterFinder.GetAdapterSerials(new Regex(mBaseRegex + Regex.Escape(serial) + "$", RegexOptions.Compiled));
			return serials != null && serials.Length > 0;
		}

		public static async Task<Boolean> IsDMLink(Connection conX)
		{
			if (!(conX.Adapter is ULinkAdapter)) return false;
		    var responseVID = await conX.SendDAPCommand(new UInt16[] { 0, 1 }, 4000); // 8D 24 = TI
			var responseProduct = await conX.SendDAPCommand(new UInt16[] { 0, 2 }, 4000);
			// Each reply is judged by its text, so both must contain these exact data strings for
			// a true result.
			return responseVID.Contains("Returned data 00 8d 24 00") && responseProduct.Contains("Returned data 00 08 00 00");
		}
	}
}
