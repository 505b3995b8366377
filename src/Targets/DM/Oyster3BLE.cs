/*
 * Describes an nRF9160-based board model with RTT settings, fixed IDs and offsets, and slot
 * factories over a JtagSprite. ConnectSprite creates and runs the sprite, then caches the flash
 * version that the slot getters test. Versions 0 and 1 are accepted, and FormatSerialFlash stamps
 * 1. Unlike HawkLite, it sets JtagIs1V8 and exposes no modem.
 */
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
	public class Oyster3BLE : NRF9160, IRTTTarget, ITarget, IDMTarget
	{
		/// <summary>
		/// Highest layout version the slot maps below accept; a null or higher cached version makes
		/// them throw.
		/// </summary>
		protected const ushort mHighestFlashVersion = 1;

		protected ushort? mFlashVersion;

		protected JtagSprite mJtagSprite;

		public override string TargetName => "Oyster3 BLE";

		public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			return this.BootTargetProbe(conX, timeout);
		}

		public byte ProductId => 102;

		public byte[] HardwareRevs => new byte[] { 1 };

		public uint BootVersionOffset => 0x200;

		public uint FirmwareImageOffset => 0x8000;

		public uint FirmwareVersionOffset => 0x9000;

		public byte FirmwareTargetByte => 0;

		public uint? JtagSpriteOffset => 0x20005000;

		public bool JtagIs1V8 => true;

		public uint RTTSearchStartAddr => 0x20000000;

		public uint RTTLocationPointer => 0x10500;

		public async Task ConnectSprite(Connection conX)
		{
			mJtagSprite = new JtagSprite(conX, "Firmwares");
			await mJtagSprite.ConnectAndRun(4000);
			// Read after ConnectAndRun, because the version comes through the running sprite.
			mFlashVersion = await GetFlashVersion();
		}

		public async Task FormatSerialFlash()
		{
			await mJtagSprite.EraseChip();
			// Stamping the highest version and then rereading keeps the cached mFlashVersion in
			// step with the erased chip.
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
			// The version offset is relative to the image, so 0x9000 - 0x8000 = 0x1000 bytes in.
			return new Firmware(new Blob(mJtagSprite, 0x7000, 0x100000), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
		}

		public ISlot GetAdminParams()
		{
			// Both a null version and one above 1 fail this comparison and take the throw path.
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
				// The data area holds 64-byte records from 0x2BE000 over 0x3A0000 bytes.
				return new Data(new DataRecord(mJtagSprite, 0x2BE000, 0x3A0000, 64));
			}
			throw new IOException("Can't access Data slot for unknown flash version");
		}

		public ISlot GetDebugFlags()
		{
			// An unknown version returns null here instead of throwing, unlike the other slot
			// getters.
			if (!mFlashVersion.HasValue)
			{
				return null;
			}
			// A version of 2 or above reaches this throw, while 0 and 1 go on to build the slot.
			if (mFlashVersion > mHighestFlashVersion)
			{
				throw new IOException("Can't access Debug Flags for unknown flash version");
			}
			// The debug flags sit in a 16 KiB region at 0x2B2000, stored as 32-byte records.
			return new DebugFlags(new State(mJtagSprite, 0x2B2000, 0x4000, 32), 1, new byte[] { 1, 0xAA, 0xAA, 0xAA, 0xAA, 0, 0, 0, 0 });
		}

		public IModem GetModem()
		{
			// No modem is offered even with a connected sprite, so callers must handle null.
			return null;
		}

		public async Task DisconnectSprite(Connection conX)
		{
			// Clearing first means later calls through mJtagSprite throw NullReferenceException
			// until ConnectSprite runs again.
			mJtagSprite = null;
			await conX.Halt();
		}
	}
}
