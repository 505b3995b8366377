using System.Threading.Tasks;

namespace OpenOCD.Modem
{
	/// <summary>
	/// The modem's UART as the helper reaches it.
	/// </summary>
	public interface IModem
	{
		Task<byte[]> ReadModem();
		Task WriteModem(byte[] blob);
	}
}
