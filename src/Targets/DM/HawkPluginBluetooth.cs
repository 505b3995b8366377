/*
 * Describes one board model: fixed IDs and flash offsets, pass-through calls for a Bluetooth link,
 * and factories that map storage slots onto regions reached through a JtagSprite. ConnectSprite
 * must run first, since it creates the sprite and caches the flash version that the slot getters
 * test. Admin, system, data and debug-flag slots are built only while that cached version is known
 * and not above mHighestFlashVersion. FormatSerialFlash erases the chip and stamps that highest
 * version. DisconnectSprite drops the sprite, so calls that use it directly fail until
 * ConnectSprite runs again.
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
	public class HawkPluginBluetooth : STM32L08, IDMTarget, ITarget
	{
		/// <summary>
		/// Highest flash layout version these slot maps accept; FormatSerialFlash also writes it,
		/// so a freshly formatted chip is stamped with 0.
		/// </summary>
		protected const ushort mHighestFlashVersion = 0;

		/// <summary>
		/// Set by ConnectSprite and FormatSerialFlash; null means no version is known, and because
		/// lifted comparisons with null are false, the slot getters then throw, or return null for
		/// debug flags.
		/// </summary>
		protected ushort? mFlashVersion;

		protected JtagSprite mJtagSprite;

		public override string TargetName => "Hawk Plugin Bluetooth";

		public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			return this.BootTargetProbe(conX, timeout);
		}

		public byte ProductId => 101;

		public byte[] HardwareRevs => new byte[] { 6 };

		public uint BootVersionOffset => 0xFFC;

		public uint FirmwareImageOffset => 0x1000;

		public uint FirmwareVersionOffset => 0x2000;

		public uint? JtagSpriteOffset => 0x20004900;

		public bool JtagIs1V8 => false;

		/// <summary>
		/// Each of these pass-throughs forwards to the sprite unchanged, so with mJtagSprite null
		/// they throw NullReferenceException.
		/// </summary>
		public async Task ToggleLED()
		{
			await mJtagSprite.ToggleLED();
		}

		public async Task BleMuxOn()
		{
			await mJtagSprite.BleMuxOn();
		}

		public async Task BleMuxBL()
		{
			await mJtagSprite.BleMuxBL();
		}

		public async Task BleSetWake()
		{
			await mJtagSprite.BleSetWake();
		}

		public async Task<byte[]> BleRead()
		{
			return await mJtagSprite.BleRead();
		}

		public async Task BleWrite(byte[] blob)
		{
			await mJtagSprite.BleWrite(blob);
		}

		public async Task BleSendFw(byte[] blob, IProgress<Tuple<uint, uint>> progress = null)
		{
			await mJtagSprite.BleSendFw(blob, progress);
		}

		public async Task ConnectSprite(Connection conX)
		{
			mJtagSprite = new JtagSprite(conX, "Firmwares");
			// The sprite must be running before the version read below, since GetFlashVersion goes
			// through it.
			await mJtagSprite.ConnectAndRun(4000);
			mFlashVersion = await GetFlashVersion();
		}

		public async Task FormatSerialFlash()
		{
			// Erase, stamp the highest known version, then reread, so the cached mFlashVersion
			// matches the chip and the slot getters accept it.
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
			// No target byte is passed here, unlike the nRF9160 models. The version offset is
			// relative to the image, so 0x2000 - 0x1000 = 0x1000.
			return new Firmware(new Blob(mJtagSprite, 0x7000, 0x40000), FirmwareVersionOffset - FirmwareImageOffset);
		}

		public ISlot GetAdminParams()
		{
			// A null version fails this comparison just as a version above 0 does, so both take
			// the throw path.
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
				// The data area holds 64-byte records from 0x183000 over 0x4E2000 bytes.
				return new Data(new DataRecord(mJtagSprite, 0x183000, 0x4E2000, 64));
			}
			throw new IOException("Can't access Data slot for unknown flash version");
		}

		public ISlot GetDebugFlags()
		{
			if (!mFlashVersion.HasValue)
			{
				return null;
			}
			// Reached only with a known version: version 1 is above 0 and throws, while version 0
			// builds the slot.
			if (mFlashVersion > mHighestFlashVersion)
			{
				throw new IOException("Can't access Debug Flags for unknown flash version");
			}
			// Flag state sits in 32-byte records inside a 16 KiB region at 0xF7000; the default
			// array has ten bytes where the NRF9160-based targets pass nine.
			return new DebugFlags(new State(mJtagSprite, 0xF7000, 0x4000, 32), 1, new byte[] { 1, 0xAA, 0xAA, 0xAA, 0xAA, 0, 0, 0, 0, 0 });
		}

		public IModem GetModem()
		{
			return mJtagSprite;
		}

		public async Task DisconnectSprite(Connection conX)
		{
			// The reference is cleared before the halt, so the sprite is no longer reachable even
			// if Halt throws.
			mJtagSprite = null;
			await conX.Halt();
		}
	}
}
