using OpenOCD.SPI;

namespace OpenOCD.Targets
{
	/// <summary>
	/// A board with an LR1110 radio on one of its helper's SPI ports.
	/// </summary>
	public interface ILR1110Target
	{
		uint LR1110MinSupportedFirmware(uint hostFwVersion);
		uint LR1110MaxSupportedFirmware(uint hostFwVersion);
		bool LR1110UsesAlmanac();
		IPort LR1110GetSpiPort();
	}
}
