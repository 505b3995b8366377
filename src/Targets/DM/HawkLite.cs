using OpenOCD.Modem;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using OpenOCD.Targets.Generic;
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Runtime.CompilerServices;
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

		public byte[] HardwareRevs => new byte[1] { 1 };

		public uint BootVersionOffset => 512u;

		public uint FirmwareImageOffset => 32768u;

		public uint FirmwareVersionOffset => 36864u;

		public byte FirmwareTargetByte => 0;

		public uint? JtagSpriteOffset => 537001984u;

		public bool JtagIs1V8 => false;

		public uint RTTSearchStartAddr => 536870912u;

		public uint RTTLocationPointer => 66816u;

		public async Task ConnectSprite(Connection conX)
		{
			mJtagSprite = new JtagSprite(conX, "Firmwares");
			await mJtagSprite.ConnectAndRun(4000);
			mFlashVersion = await GetFlashVersion();
		}

		public async Task FormatSerialFlash()
		{
			await mJtagSprite.EraseChip();
			await mJtagSprite.SetGenericFlashVersion(0u, mHighestFlashVersion);
			mFlashVersion = await GetFlashVersion();
		}

		public Task<SerialPinKey> GetSerialPinKey()
		{
			return mJtagSprite.GetGenericSerialPinKey();
		}

		public Task<ushort?> GetFlashVersion()
		{
			return mJtagSprite.GetGenericFlashVersion(0u);
		}

		public ISlot GetProgFlashFirmware()
		{
			return null;
		}

		public ISlot GetFirmware()
		{
			return new Firmware(new Blob(mJtagSprite, 28672u, 1048576u), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
		}

		public ISlot GetAdminParams()
		{
			// A lifted null compare is false, so an unread flash version falls through to the
			// throw, as does any version above 0.
			if (mFlashVersion <= mHighestFlashVersion)
			{
				return new FlexiParam(new SafeSection(mJtagSprite, 20480u, 24576u, 4096u));
			}
			throw new IOException("Can't access AdminParams for unknown flash version");
		}

		public ISlot GetSystemParams()
		{
			if (mFlashVersion <= mHighestFlashVersion)
			{
				return new FlexiParam(new SafeSection(mJtagSprite, 4096u, 8192u, 4096u));
			}
			throw new IOException("Can't access SystemParams for unknown flash version");
		}

		public ISlot GetDataSlot()
		{
			if (mFlashVersion <= mHighestFlashVersion)
			{
				// Data records are 64 bytes each, starting at 2433024 and spanning 5529600 bytes.
				return new Data(new DataRecord(mJtagSprite, 2433024u, 5529600u, 64u));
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
			// The flag state is kept in 32-byte records inside a 64 KiB region at 2301952.
			return new DebugFlags(new State(mJtagSprite, 2301952u, 65536u, 32u), 1, new byte[9] { 1, 170, 170, 170, 170, 0, 0, 0, 0 });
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
			// The first two words at 537067520 are read as the image's initial stack pointer and
			// then its reset address.
			uint addr = await conX.ReadWord(537067520u, timeout);
			await conX.SetReg("sp", addr, timeout);
			uint pc = await conX.ReadWord(537067524u, timeout);
			await conX.SetReg("pc", pc, timeout);
			// The image's table address is written into the vector table register, so exceptions
			// are served by the loaded image rather than by the flash firmware.
			await conX.WriteWord(3758157064u, 537067520u, timeout);
			await conX.Resume(timeout);
		}

		public async Task<SimInfo> GetSimInfo()
		{
			return await mJtagSprite.ReadSimInfo();
		}
	}
}
