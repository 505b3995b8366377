using OpenOCD.Modem;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using OpenOCD.Targets.Generic;
using System;
using System.IO;
using System.Threading.Tasks;
namespace OpenOCD.Targets.DM
{
	/// <summary>
	/// Target description for the Hawk Lite on an nRF9160, where storage is reached through a
	/// helper program loaded into target RAM.
	/// </summary>
	public class HawkLite : NRF9160, IRTTTarget, ITarget, IDMTarget, ISIMTestable
	{
		protected const ushort mHighestFlashVersion = 0;

		protected ushort? mFlashVersion;

		protected JtagSprite mJtagSprite;

		public override string TargetName => "Hawk Lite";

		public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			return this.BootTargetProbe(conX, timeout);
		}

		public byte ProductId => 112;

		public byte[] HardwareRevs => new byte[] { 1 };

		public uint BootVersionOffset => 0x200;

		public uint FirmwareImageOffset => 0x8000;

		public uint FirmwareVersionOffset => 0x9000;

		public byte FirmwareTargetByte => 0;

		public uint? JtagSpriteOffset => 0x20020000;

		public bool JtagIs1V8 => false;

		public uint RTTSearchStartAddr => 0x20000000;

		public uint RTTLocationPointer => 0x10500;

		public async Task ConnectSprite(Connection conX)
		{
			mJtagSprite = new JtagSprite(conX, "Firmwares");
			await mJtagSprite.ConnectAndRun(4000);
			mFlashVersion = await GetFlashVersion();
		}

		public async Task FormatSerialFlash()
		{
			await mJtagSprite.EraseChip();
			await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);
			mFlashVersion = await GetFlashVersion();
		}

		public Task<SerialPinKey> GetSerialPinKey()
		{
			return mJtagSprite.GetGenericSerialPinKey();
		}

		public Task<ushort?> GetFlashVersion()
		{
			return mJtagSprite.GetGenericFlashVersion(0);
		}

		public ISlot GetProgFlashFirmware()
		{
			return null;
		}

		public ISlot GetFirmware()
		{
			return new Firmware(new Blob(mJtagSprite, 0x7000, 0x100000), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
		}

		public ISlot GetAdminParams()
		{
			// A lifted null compare is false, so an unread flash version falls through to the
			// throw, as does any version above 0.
			if (mFlashVersion <= mHighestFlashVersion)
			{
				return new FlexiParam(new SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
			}
			throw new IOException("Can't access AdminParams for unknown flash version");
		}

		public ISlot GetSystemParams()
		{
			if (mFlashVersion <= mHighestFlashVersion)
			{
				return new FlexiParam(new SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
			}
			throw new IOException("Can't access SystemParams for unknown flash version");
		}

		public ISlot GetDataSlot()
		{
			if (mFlashVersion <= mHighestFlashVersion)
			{
				// Data records are 64 bytes each, starting at 0x252000 and spanning 0x546000 bytes.
				return new Data(new DataRecord(mJtagSprite, 0x252000, 0x546000, 64));
			}
			throw new IOException("Can't access Data slot for unknown flash version");
		}

		public ISlot GetDebugFlags()
		{
			// An unknown flash version gives no debug flags instead of an exception, unlike the
			// other area getters.
			if (!mFlashVersion.HasValue)
			{
				return null;
			}
			if (mFlashVersion > mHighestFlashVersion)
			{
				throw new IOException("Can't access Debug Flags for unknown flash version");
			}
			// The flag state is kept in 32-byte records inside a 64 KiB region at 0x232000.
			return new DebugFlags(new State(mJtagSprite, 0x232000, 0x10000, 32), 1, new byte[] { 1, 0xAA, 0xAA, 0xAA, 0xAA, 0, 0, 0, 0 });
		}

		public IModem GetModem()
		{
			return mJtagSprite;
		}

		public async Task DisconnectSprite(Connection conX)
		{
			// The reference is dropped before halting, so later slot calls can't reach a helper
			// that is no longer running.
			mJtagSprite = null;
			await conX.Halt();
		}

		public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
		{
			// With alwaysReset set, the core is reset and halted before the probe.
			if (!(await conX.TryConnectTarget(alwaysReset: true, timeout)))
			{
				throw new IOException("Nrf9160RunSprite failed!");
			}
			await conX.LoadAxfFile(pathToAxf, timeout);
			// The first two words at 0x20030000 are read as the image's initial stack pointer and
			// then its reset address.
			uint sp = await conX.ReadWord(0x20030000, timeout);
			await conX.SetReg("sp", sp, timeout);
			uint pc = await conX.ReadWord(0x20030004, timeout);
			await conX.SetReg("pc", pc, timeout);
			// The image's table address is written into the vector table register, so exceptions
			// are served by the loaded image rather than by the flash firmware.
			await conX.WriteWord(0xE000ED08, 0x20030000, timeout);
			await conX.Resume(timeout);
		}

		public async Task<SimInfo> GetSimInfo()
		{
			return await mJtagSprite.ReadSimInfo();
		}
	}
}
