/*
 * Declares offset-based read, write and erase over flash that is erased in sectors; write and
 * erase also take a sectorSize argument defaulting to 0, besides the SectorSize property.
 */
using System;
using System.Threading.Tasks;

namespace OpenOCD.NVM
{
	/// <summary>
	/// Byte-addressed non-volatile memory that is erased in sectors.
	/// </summary>
	public interface INVM
	{
		uint SectorSize { get; }

		Task<byte[]> Read(uint flashOffset, uint totalLen, IProgress<Tuple<uint, uint>> progress = null);
		Task Write(uint flashOffset, byte[] blob, bool preErase = false, IProgress<Tuple<uint, uint>> progress = null, uint sectorSize = 0);
		Task Erase(uint flashOffset, uint totalLen, IProgress<Tuple<uint, uint>> progress = null, uint sectorSize = 0, int iTimeoutMs = 0);
	}
}
