using System;
using System.Threading.Tasks;

namespace OpenOCD.NVM
{
	/// <summary>
	/// A versioned item kept on a board's flash (firmware, parameters, data, debug flags).
	/// </summary>
	public interface ISlot
	{
		Task<uint?> GetVersion();
		Task<byte[]> Read(uint offset = 0, uint? count = null, IProgress<Tuple<uint, uint>> progress = null);
		Task Write(uint? version, byte[] blob, IProgress<Tuple<uint, uint>> progress = null);
	}
}
