using System;
using System.Threading.Tasks;

namespace OpenOCD.NVM
{
	/// <summary>
	/// A region of an INVM that stores one blob of varying length.
	/// </summary>
	public interface IPartition
	{
		Task<uint?> GetLength();
		Task<byte[]> Read(uint offset = 0, uint? count = null, IProgress<Tuple<uint, uint>> progress = null);
		Task Write(byte[] blob, IProgress<Tuple<uint, uint>> progress = null);
	}
}
