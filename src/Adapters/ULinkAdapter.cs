/*
 * Matches Keil ULink probes by USB instance path: vendor C251, any four-character product id, then
 * the serial. The constructor picks the pattern and GetAllConnectedIds hands it to AdapterFinder.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace OpenOCD.Adapters
{
	/// <summary>
	/// A Keil ULink, driven by OpenOCD's CMSIS-DAP driver.
	/// </summary>
	public class ULinkAdapter:IAdapter
	{
		private const String mBaseRegex = "^USB\\\\VID_C251&PID_....\\\\";
		private Regex mSpecificRegex = null;

		public virtual String AdapterName => "ULink";
		public String[] AdapterCommands => new string[] { "adapter driver cmsis-dap" };
		public String AdapterIDString { get; }
		public String SpecifyIDCommand => "cmsis-dap serial";
		public String SpecificID { get; }

		public ULinkAdapter(String expectedSerial = "")
		{
			SpecificID = expectedSerial;
			// A null or empty serial shares the static pattern that accepts any serial; otherwise
			// the serial is escaped and anchored, so it must match exactly.
			if (String.IsNullOrEmpty(SpecificID)) mSpecificRegex = mGenericRegex;
			else mSpecificRegex = new Regex(mBaseRegex + Regex.Escape(SpecificID) + "$", RegexOptions.Compiled);
		}

		public virtual Task<String[]> GetAllConnectedIds()
		{
			return AdapterFinder.GetAdapterSerials(mSpecificRegex);
		}

		static private Regex mGenericRegex = new Regex(mBaseRegex + ".*$", RegexOptions.Compiled);
	}
}
