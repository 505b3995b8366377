using OpenOCD.Modem;
using System.Threading.Tasks;

namespace OpenOCD.Targets
{
	/// <summary>
	/// A board whose helper can read the SIM's identity.
	/// </summary>
	public interface ISIMTestable
	{
		Task<SimInfo> GetSimInfo();
	}
}
