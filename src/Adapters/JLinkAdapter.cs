/*
 * Finds connected J-Link adapters by USB instance ID and supplies the OpenOCD commands that select
 * the jlink driver and, through SpecifyIDCommand, a given serial; an empty serial falls back to
 * the shared pattern that accepts any serial.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace OpenOCD.Adapters
{
	public class JLinkAdapter:IAdapter
	{
		/// <summary>
		/// The negative lookahead accepts any four-character product ID except 1008.
		/// </summary>
		private const String mBaseRegex = "^USB\\\\VID_1366&PID_(?!1008)....\\\\";
		private Regex mSpecificRegex = null;

		public String AdapterName => "JLink";
		public String[] AdapterCommands => new string[] { "adapter driver jlink" };
		public String AdapterIDString { get; }
		public String SpecifyIDCommand => "jlink serial";
		public String SpecificID { get; }

		public JLinkAdapter(String expectedSerial = "")
		{
			SpecificID = expectedSerial;
			if (String.IsNullOrEmpty(SpecificID)) mSpecificRegex = mGenericRegex;
			else mSpecificRegex = new Regex(mBaseRegex + Regex.Escape(SpecificID) + "$", RegexOptions.Compiled);
		}

		public Task<String[]> GetAllConnectedIds()
		{
			return AdapterFinder.GetAdapterSerials(mSpecificRegex);
		}

		static private Regex mGenericRegex = new Regex(mBaseRegex + ".*$", RegexOptions.Compiled);
	}
}
