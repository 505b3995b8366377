namespace OpenOCD.Targets
{
	/// <summary>
	/// A target whose firmware keeps a SEGGER RTT control block: where to find its address, and
	/// where to start searching for it.
	/// </summary>
	public interface IRTTTarget
	{
		uint RTTLocationPointer { get; }
		uint RTTSearchStartAddr { get; }
	}
}
