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
	/// Target description for the Oyster3 BLE on an nRF9160, with a 1.8 V JTAG interface and flash
	/// layout versions up to 1.
	/// </summary>
	public class Oyster3BLE : NRF9160, IRTTTarget, ITarget, IDMTarget
	{
		protected const ushort mHighestFlashVersion = 1;

		protected ushort? mFlashVersion;

		protected JtagSprite mJtagSprite;

		public override string TargetName => "Oyster3 BLE";

		public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			return this.BootTargetProbe(conX, timeout);
		}

		public byte ProductId => 102;

		public byte[] HardwareRevs => new byte[1] { 1 };

		public uint BootVersionOffset => 512u;

		public uint FirmwareImageOffset => 32768u;

		public uint FirmwareVersionOffset => 36864u;

		public byte FirmwareTargetByte => 0;

		public uint? JtagSpriteOffset => 536891392u;

		public bool JtagIs1V8 => true;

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
			// The flash is formatted to layout version 1; the getters below accept versions 0 and
			// 1 only.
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
			// The version offset is relative to the image, so 36864 - 32768 = 4096 bytes in.
			return new Firmware(new Blob(mJtagSprite, 28672u, 1048576u), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
		}

		public ISlot GetAdminParams()
		{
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
				// The data area holds 64-byte records from 2875392 over 3801088 bytes.
				return new Data(new DataRecord(mJtagSprite, 2875392u, 3801088u, 64u));
			}
			throw new IOException("Can't access Data slot for unknown flash version");
		}

		public ISlot GetDebugFlags()
		{
			if (!mFlashVersion.HasValue)
			{
				return null;
			}
			if (mFlashVersion > mHighestFlashVersion)
			{
				throw new IOException("Can't access Debug Flags for unknown flash version");
			}
			// The debug flags sit in a 16 KiB region at 2826240, stored as 32-byte records.
			return new DebugFlags(new State(mJtagSprite, 2826240u, 16384u, 32u), 1, new byte[9] { 1, 170, 170, 170, 170, 0, 0, 0, 0 });
		}

		public IModem GetModem()
		{
			// This target exposes no modem, even though a helper connection exists.
			return null;
		}

		public async Task DisconnectSprite(Connection conX)
		{
			mJtagSprite = null;
			await conX.Halt();
		}
	}
}
