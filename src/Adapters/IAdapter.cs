using System;
using System.Threading.Tasks;

namespace OpenOCD.Adapters
{
	/// <summary>
	/// A kind of debug probe: the OpenOCD commands that select its driver and one probe by serial,
	/// and the serials of those plugged in.
	/// </summary>
	public interface IAdapter
	{
		String AdapterName { get; }
		String[] AdapterCommands { get; }
		String AdapterIDString { get; }
		String SpecifyIDCommand { get; }
		String SpecificID { get; }

		Task<String[]> GetAllConnectedIds();
	}
}
