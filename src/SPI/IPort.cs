using System;
using System.Threading.Tasks;

namespace OpenOCD.SPI
{
	/// <summary>
	/// An SPI bus that runs Transfer scripts and gives back each script's reply bytes.
	/// </summary>
	public interface IPort
	{
		Task<byte[][]> DoTransfer(Transfer[] t, IProgress<Tuple<uint, uint>> progress = null);
		int GetMaxTransferSize();
	}
}
