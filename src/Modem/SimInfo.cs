namespace OpenOCD.Modem
{
	/// <summary>
	/// The SIM's identity as the helper reports it; iResult 0x55AA means success.
	/// </summary>
	public class SimInfo
	{
		public ushort iResult;
		public string sIccid;
		public ulong iImei;
		public ulong iImsi;
	}
}
