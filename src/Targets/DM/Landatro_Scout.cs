/*
 * Describes an nRF9160-based target whose flash is reached through a JTAG sprite, with its layout
 * addressed from 0. ConnectSprite must run first: it creates the sprite and caches the flash
 * version at offset 0, which gates the params, data and debug-flag getters. FormatSerialFlash
 * erases the whole chip and restamps the version. RunSprite starts a sprite image from RAM, and
 * GetSimInfo reads SIM data through the sprite.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.IO;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using HexIO;
using OpenOCD.Modem;

namespace OpenOCD.Targets.DM
{
	public class Landatro_Scout : Generic.NRF9160, IRTTTarget, IDMTarget, ISIMTestable
	{
		/// <summary>
		/// The getters accept flash versions up to 3, and FormatSerialFlash writes 3.
		/// </summary>
		protected const ushort mHighestFlashVersion = 0x0003;
		protected ushort? mFlashVersion;
		protected JtagSprite mJtagSprite;

		public override string TargetName => "Landatro Scout";

		public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => this.BootTargetProbe(conX, timeout);
		
		public byte ProductId => 0x6F;

		public byte[] HardwareRevs => new byte[] { 0x1 };

		public uint BootVersionOffset => 0x200;

		public uint FirmwareImageOffset => 0x8000;

		public uint FirmwareVersionOffset => 0x9000;

		public byte FirmwareTargetByte => 0x00; // Compat with other devices at the hub

		public uint? JtagSpriteOffset => 0x20020000;

		public bool JtagIs1V8 => false;

		public uint RTTSearchStartAddr => 0x20000000;

		public uint RTTLocationPointer => 0x10500;
		

		public async Task ConnectSprite(Connection conX)
		{
			this.mJtagSprite = new JtagSprite(conX);
			await this.mJtagSprite.ConnectAndRun();

			this.mFlashVersion = await this.GetFlashVersion();
		}

		/// <summary>
		/// Erases the whole chip, stamps the highest version at offset 0, and re-reads it so the
		/// cache matches.
		/// </summary>
		public async Task FormatSerialFlash()
		{
			await this.mJtagSprite.EraseChip(0x00);
			await this.mJtagSprite.SetGenericFlashVersion(0x00, mHighestFlashVersion);
			this.mFlashVersion = await this.GetFlashVersion();
		}

		public Task<SerialPinKey> GetSerialPinKey() => this.mJtagSprite.GetGenericSerialPinKey();

		public Task<ushort?> GetFlashVersion()
		{
			return this.mJtagSprite.GetGenericFlashVersion(0x00);
		}

		public ISlot GetProgFlashFirmware()
		{
			return null;
		}

		public ISlot GetFirmware()
		{
			// Firmware is a 0x70000-byte Blob at 0x7000, with the version 0x1000 bytes into the
			// image.
			return new Firmware(
				new Blob(this.mJtagSprite, 0x7000, 0x70000),
				this.FirmwareVersionOffset - this.FirmwareImageOffset,
				this.FirmwareTargetByte, // compat with other devices at the hub
				null
			);
		}

		public ISlot GetAdminParams()
		{
			if(this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access AdminParams for unknown flash version");

			// Two 0x1000-byte copies at 0x5000 and 0x6000 back one SafeSection.
			return new FlexiParam(
				new SafeSection(
					this.mJtagSprite,
					0x5000, // Location A
					0x6000, // Location B
					sectionLength: 0x1000
				)
			);
		}

		public ISlot GetSystemParams()
		{
			if(this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access SystemParams for unknown flash version");

			// SystemParams use the pair at 0x1000 and 0x2000, below the AdminParams pair.
			return new FlexiParam(
				new SafeSection(
					this.mJtagSprite,
					0x1000, // Location A
					0x2000, // Location B
					sectionLength: 0x1000
				)
			);
		}

		public ISlot GetDataSlot()
		{
			if(this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access Data slot for unknown flash version");

			// The data region runs from 0x14B000 for 0x17C000 bytes, ending at 0x2C7000, with
			// records of at most 64 bytes.
			return new Data(
				new DataRecord(
					this.mJtagSprite,
					0x14B000, // start (start of flash + size of firmware)
					0x17C000, // size of flash - firmware - bootloader - (normal) ota bootloader
					64 // Max record len
				)
			);
		}

		public ISlot GetDebugFlags()
		{
			// An unread version gives null here rather than an exception; only a version above 3
			// throws.
			if(this.mFlashVersion == null)
				return null;
			if(this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access Debug Flags for unknown flash version");

			// A 0x4000-byte State region from 0x12F000 to 0x133000 holds records of up to 0x20
			// bytes, passed on with a minimum of 1 and the 9-byte array.
			return new DebugFlags(
				new State(
					this.mJtagSprite,
					0x12F000, // start
					0x4000, // size
					0x20 // Max record len
				),
				1, // min
				new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00}
			);
		}

		public IModem GetModem()
		{
			return null;
		}

		public async Task DisconnectSprite(Connection conX)
		{
			this.mJtagSprite = null;
			await conX.Halt();
		}


		/// <summary>
		/// Same RAM start sequence as the other nRF9160 targets: SP and PC are read from 0x20030000
		/// and 0x20030004, and the vector table is pointed there.
		/// </summary>
		public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000) 
		{
			if (!await conX.TryConnectTarget(true, timeout))
				throw new System.IO.IOException("Nrf9160RunSprite failed!");

			await conX.LoadAxfFile(pathToAxf, timeout);

			uint sp = await conX.ReadWord(0x20030000, timeout);
			await conX.SetReg("sp", sp, timeout);

			uint initPC = await conX.ReadWord(0x20030004, timeout);
			await conX.SetReg("pc", initPC, timeout);

			// force vector table to be in RAM
			await conX.WriteWord(0xE000ED08, 0x20030000, timeout);

			await conX.Resume(timeout);
		}

		/// <summary>
		/// Uses the cached sprite, so ConnectSprite must have run first.
		/// </summary>
		public async Task<SimInfo> GetSimInfo()
		{
			return await this.mJtagSprite.ReadSimInfo();
		}
	}
}
