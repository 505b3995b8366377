using OpenOCD.NVM;
using System.Threading.Tasks;

namespace OpenOCD.Targets
{
	/// <summary>
	/// A tracking-device board: its identity header, flash layout, helper and the NVM slots laid
	/// out on its flash. The slot getters need ConnectSprite first.
	/// </summary>
	public interface IDMTarget : ITarget
	{
		byte ProductId { get; }
		byte[] HardwareRevs { get; }
		uint BootVersionOffset { get; }
		uint FirmwareImageOffset { get; }
		uint FirmwareVersionOffset { get; }
		uint? JtagSpriteOffset { get; }
		bool JtagIs1V8 { get; }

		Task ConnectSprite(Connection conX);
		Task DisconnectSprite(Connection conX);

		Task<SerialPinKey> GetSerialPinKey();
		Task<ushort?> GetFlashVersion();

		ISlot GetProgFlashFirmware();
		ISlot GetFirmware();
		ISlot GetAdminParams();
		ISlot GetSystemParams();
		ISlot GetDataSlot();
		ISlot GetDebugFlags();

		Modem.IModem GetModem();
	}
}
