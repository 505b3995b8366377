/*
 * Describes a QCX212-based target and reaches its flash through a JTAG sprite. TargetProbe first
 * confirms the chip family, then matches the bootloader ID bytes against ProductId and
 * HardwareRevs. ConnectSprite must run before the slot getters: it stores the connection and
 * sprite, and it caches the flash version that the params, data and debug-flag getters check
 * before they build views on fixed flash addresses. DoProductionInit is a separate static path. It
 * uses a generic sprite to lay out a blank chip and returns the calibration bytes it read first.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using HexIO;
using OpenOCD.Targets.Generic;
using OpenOCD.Modem;

namespace OpenOCD.Targets.DM
{
	public class BarraCoreNB : QCX212, IDMTarget
	{
		/// <summary>
		/// Highest flash layout version the slot getters accept; FormatSerialFlash and
		/// DoProductionInit both write this value, so a freshly formatted part passes the checks.
		/// </summary>
		protected new const ushort mHighestFlashVersion = 0;
		/// <summary>
		/// Cached by ConnectSprite and FormatSerialFlash. It is null before then or when no version
		/// could be read, which makes the param and data getters throw and GetDebugFlags return
		/// null.
		/// </summary>
		protected ushort? mFlashVersion;

		public override string TargetName => "Barra Core NB";

		public override async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			if (!await QCX212.IsQCX212(conX, timeout: timeout))
				return false;

			byte[] bootLoaderId = await QCX212.GetBootloaderId(conX);
			// Byte 0 of the bootloader ID must equal ProductId (0x69) and byte 1 must be in
			// HardwareRevs, so only revision 0x1 matches.
			return (bootLoaderId[0] == this.ProductId) && (HardwareRevs.Contains(bootLoaderId[1]));
		}
		
		public byte ProductId => 0x69;

		public byte[] HardwareRevs => new byte[] { 0x1 };
		
		public uint BootVersionOffset => 0x815FFE;

		public uint FirmwareImageOffset => 0x820000;

		/// <summary>
		/// The version sits 0x1000 bytes into the image (0x821000 - 0x820000), and
		/// GetProgFlashFirmware passes that difference as the relative offset.
		/// </summary>
		public uint FirmwareVersionOffset => 0x821000;
		

		public uint? JtagSpriteOffset => QCX212.JtagSpriteOffsetStatic;

		public bool JtagIs1V8 => true;

		protected Connection mSpriteConnection;

		protected JtagSprite mJtagSprite;

		public async Task ConnectSprite(Connection conX)
		{
			this.mSpriteConnection = conX;
			this.mJtagSprite = new JtagSprite(conX);
			await this.mJtagSprite.ConnectAndRun();

			// The version is read through the sprite, so it can only be read once ConnectAndRun
			// has finished.
			this.mFlashVersion = await this.GetFlashVersion();
		}

		/// <summary>
		/// Erases 0x44000 bytes from 0xBBC000 up to 0xC00000, which covers the AdminParams,
		/// SystemParams and Data regions but not the debug flags at 0xB50000, then stamps the
		/// version at the start of the range.
		/// </summary>
		public async Task FormatSerialFlash()
		{
			// Erase flash
			await this.mJtagSprite.Erase(0xBBC000, 0x44000, iTimeoutMs: 20000);

			// Set flash version
			await this.mJtagSprite.SetGenericFlashVersion(0xBBC000, mHighestFlashVersion);
			// Re-reading refreshes the cache so the slot getters accept the version just written.
			this.mFlashVersion = await this.GetFlashVersion();
		}

		public Task<SerialPinKey> GetSerialPinKey()
		{
			return QCX212.GetSerialPinKey(this.mSpriteConnection);
		}

		public Task<ushort?> GetFlashVersion()
		{
			return this.mJtagSprite.GetGenericFlashVersion(0xBBC000);
		}

		public ISlot GetProgFlashFirmware()
		{
			return new Firmware(
				new QCX212Flash(this.mJtagSprite),
				relativeVersionOffset: this.FirmwareVersionOffset - this.FirmwareImageOffset
			);
		}

		public ISlot GetFirmware()
		{
			return this.GetProgFlashFirmware();
		}

		public ISlot GetAdminParams()
		{
			// A missing version, or one above mHighestFlashVersion, means the fixed layout below
			// may not apply, so access is refused.
			if(this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access AdminParams for unknown flash version");

			// Two 0x1000-byte copies at locations A and B are handed to SafeSection as one
			// section.
			return new FlexiParam(
				new SafeSection(
					this.mJtagSprite,
					0xBBF000, // Location A
					0xBC0000, // Location B
					sectionLength: 0x1000
				)
			);
		}

		public ISlot GetSystemParams()
		{
			if(this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access SystemParams for unknown flash version");

			return new FlexiParam(
				new SafeSection(
					this.mJtagSprite,
					0xBC3000, // Location A
					0xBC4000, // Location B
					sectionLength: 0x1000
				)
			);
		}

		public ISlot GetDataSlot()
		{
			if(this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access Data slot for unknown flash version");

			// The data region runs from 0xBC7000 for 0x39000 bytes, ending exactly at 0xC00000,
			// with records of at most 0x40 bytes.
			return new Data(
				new DataRecord(
					this.mJtagSprite,
					0xBC7000, // start
					0x39000, // size
					0x40 // Max record len
				)
			);
		}

		public ISlot GetDebugFlags()
		{
			// Unlike the other getters, an unread version gives null rather than an exception;
			// only a version above the highest throws.
			if(this.mFlashVersion == null)
				return null;
			if(this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access Debug Flags for unknown flash version");

			return new BarraCoreDbgFlags(this.mJtagSprite, 0xB50000, "ufs/dvsf", 0, new byte[] { 0xAA, 0xAA, 0xAA, 0xAA });
		}

		public IModem GetModem()
		{
			return null;
		}

		/// <summary>
		/// Clears the cached connection and sprite, so getters that use them fail until
		/// ConnectSprite runs again, then halts the core.
		/// </summary>
		public async Task DisconnectSprite(Connection conX)
		{
			this.mSpriteConnection = null;
			this.mJtagSprite = null;
			await conX.Halt();
		}

		/// <summary>
		/// Returns the 0xA000 bytes read from 0x816000 before anything is erased or written, so the
		/// caller can restore them afterwards.
		/// </summary>
		public static async Task<byte[]> DoProductionInit(Connection conX, byte[] bootloader, byte[] fw, string firmwareRoot = "Firmwares")
		{
			if (!(conX.Target is QCX212))
				throw new ArgumentException("DoProductionInit requires a QCX212 target");

			// The bootloader goes to 0x804000, and 0x12000 bytes brings it up to 0x816000, where
			// the calibration area read below starts.
			if(bootloader.Length > 0x12000)
				throw new ArgumentException("Booloader is too big??!");

			JtagSprite genericJtagSprite = new JtagSprite(conX, firmwareRoot, QCX212.GenericJtagSpriteName, QCX212.JtagSpriteOffsetStatic);
			await genericJtagSprite.ConnectAndRun();

			// Read cals so we can replicate them later
			byte[] cal = await genericJtagSprite.Read(0x816000, 0xA000);

			// Clear out bootloader header
			await genericJtagSprite.Erase(0x800000, 0x1000);

			// This block is first written at 0x802000 and is copied to 0x800000 only as the last
			// step, once everything else is in place.
			byte[] headerBytes = new byte[]
			{
				0xFF, 0xFF, 0xFF, 0xFF,
				0x48, 0x4D, 0x49, 0x54,
				0xFF, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xFF, 0xEE
			}; // FF FF FF FF 48 4D 49 54 FF FF FF FF FF FF FF FF FF FF FF FF EE .... HMIT............

			// Write bootloader
			await genericJtagSprite.Write(0x802000, headerBytes, true);
			await genericJtagSprite.Write(0x804000, bootloader, true);

			// Short firmware is padded with 0xFF to 0x280000 bytes; for example, a 0x100000-byte
			// image gets 0x180000 fill bytes. A longer image is written unchanged.
			if (fw.Length < 0x280000)
			{
				byte[] fwPadded = new byte[0x280000];
				Array.Copy(fw, fwPadded, fw.Length);

				for (int i = fw.Length; i < 0x280000; i++)
					fwPadded[i] = 0xFF;

				fw = fwPadded;
			}

			await genericJtagSprite.Write(0x820000, fw, true);

			// Erase dynamic areas
			await genericJtagSprite.Erase(0xAA0000, 0x31000, iTimeoutMs: 30000);
			await genericJtagSprite.Erase(0xB48000, 0x1000);
			await genericJtagSprite.Erase(0xB50000, 0x2000);

			// Erase main flash and set fw version
			await genericJtagSprite.Erase(0xBB8000, 0x48000, null, 0, 45000);
			// The version goes inside the region just erased (0xBB8000 to 0xC00000), at the same
			// address FormatSerialFlash uses.
			await genericJtagSprite.SetGenericFlashVersion(0xBBC000, mHighestFlashVersion);

			// Final copying of bootloader header
			await genericJtagSprite.Write(0x800000, headerBytes, false);
			// Halts the core after the final header write; the returned calibration bytes are the
			// only output.
			await conX.Halt();

			return cal;
		}
	}
}
