/*
 * Describes an nRF9160-based target whose flash is reached through a JTAG sprite. ConnectSprite
 * must run first: it creates the sprite and caches the flash version read at 0x58000, and that
 * version gates the params, data and debug-flag getters. Those getters return slot views over
 * fixed flash regions. The serial pin key comes from a checksummed record that the sprite reads,
 * and RunSprite starts a sprite image from RAM.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using HexIO;
using OpenOCD.Modem;

namespace OpenOCD.Targets.DM
{
	public class BarraEdge_4G : Generic.NRF9160, IRTTTarget, IDMTarget
	{
		/// <summary>
		/// Target byte values for firmware slots; FirmwareTargetByte uses the app value.
		/// </summary>
		public const byte SharedFwKeyApp = 0;
		public const byte SharedFwKeyModem = 1;
		public const byte SharedFwKeyLR1110 = 2;



		/// <summary>
		/// Only flash version 0 passes the getters' checks.
		/// </summary>
		protected const ushort mHighestFlashVersion = 0;
		protected ushort? mFlashVersion;
		protected JtagSprite mJtagSprite;

		public override string TargetName => "Barra Edge 4G";

		public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => this.BootTargetProbe(conX, timeout);

		public byte ProductId => 0x6D;

		public byte[] HardwareRevs => new byte[] { 0x1 };

		public uint BootVersionOffset => 0x200;

		public uint FirmwareImageOffset => 0x8000;

		/// <summary>
		/// The version sits 0x1000 bytes into the image, which is the relative offset GetFirmware
		/// passes.
		/// </summary>
		public uint FirmwareVersionOffset => 0x9000;

		public byte FirmwareTargetByte => SharedFwKeyApp;

		public uint? JtagSpriteOffset => 0x20020000;

		public bool JtagIs1V8 => false;

		public uint RTTSearchStartAddr => 0x20000000;

		public uint RTTLocationPointer => 0x10500;


		

		public async Task ConnectSprite(Connection conX)
		{
			// Unlike the other targets, the sprite is built with an explicit firmware folder and
			// extra arguments.
			this.mJtagSprite = new JtagSprite(conX, "Firmwares", null, null, 100);
			await this.mJtagSprite.ConnectAndRun();

			this.mFlashVersion = await this.GetFlashVersion();
		}

		public Task FormatSerialFlash()
		{
			throw new System.NotSupportedException();
		}

		public Task<SerialPinKey> GetSerialPinKey()
		{
			return GenericSerialKeyOverride(this.mJtagSprite);
		}

		/// <summary>
		/// Parses a 4-byte boot count, 4 ASCII hardware ID bytes, a 32-byte secret and a 16-bit
		/// checksum, which is 42 of the 0x2C bytes read.
		/// </summary>
		private static async Task<SerialPinKey> GenericSerialKeyOverride(JtagSprite jtagSprite)
		{
			if (jtagSprite == null)
				throw new InvalidOperationException("Must call ConnectSprite first");

			byte[] data = await jtagSprite.ReadSID(0xffb008, 0x2C);

			// Fletcher checksum over the first 40 bytes (0x2C - 4), that is the boot count,
			// hardware ID and secret; the stored value is read at offset 40.
			ushort crc = Fletchers.ComputeChecksum(data, 0, data.Length - 4);

			using (BinaryReader rdr = new BinaryReader(new MemoryStream(data)))
			{
				uint bootCount = rdr.ReadUInt32();
				string hwID = Encoding.ASCII.GetString(rdr.ReadBytes(4));
				byte[] secret = rdr.ReadBytes(32);

				// A mismatch returns null instead of throwing, so callers must handle a missing
				// key.
				if (crc != rdr.ReadUInt16())
					return null;

				return new SerialPinKey(bootCount, hwID, secret);
			}
		}

		public Task<ushort?> GetFlashVersion()
		{
			return this.mJtagSprite.GetGenericFlashVersion(0x58000);
		}

		public ISlot GetProgFlashFirmware()
		{
			return null;
		}

		public ISlot GetFirmware()
		{
			// Firmware lives in a 0x50000-byte NRFBlob at 0xAE000 and is tagged with the app
			// target byte.
			return new Firmware(
				new NRFBlob(this.mJtagSprite, 0xAE000, 0x50000),
				this.FirmwareVersionOffset - this.FirmwareImageOffset,
				this.FirmwareTargetByte,
				0
			);
		}

		public ISlot GetAdminParams()
		{
			if(this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access AdminParams for unknown flash version");

			// Two 0x1000-byte copies at locations A and B back one NRFSafeSection.
			return new FlexiParam(
				new NRFSafeSection(
					this.mJtagSprite,
					0x5D000, // Location A
					0x5E000, // Location B
					sectionLength: 0x1000
				)
			);
		}

		public ISlot GetSystemParams()
		{
			if(this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access SystemParams for unknown flash version");

			return new FlexiParam(
				new NRFSafeSection(
					this.mJtagSprite,
					0x59000, // Location A
					0x5A000, // Location B
					sectionLength: 0x1000
				)
			);
		}

		public ISlot GetDataSlot()
		{
			if(this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access Data slot for unknown flash version");

			// The data region runs from 0x6C000 for 0x42000 bytes and ends at 0xAE000, where the
			// firmware blob starts.
			return new Data(
				new DataRecord(
					this.mJtagSprite,
					0x6C000, // start
					0x42000, // size
					64 // Max record len
				)
			);
		}

		public ISlot GetDebugFlags()
		{
			// An unread version gives null here rather than an exception; only a version above the
			// highest throws.
			if(this.mFlashVersion == null)
				return null;
			if(this.mFlashVersion > mHighestFlashVersion)
				throw new IOException("Can't access Debug Flags for unknown flash version");

			// A 0x2000-byte State region from 0x68000 to 0x6A000 holds records of up to 0x20
			// bytes, and it is passed on with a minimum of 1 and the 9-byte array.
			return new DebugFlags(
				new State(
					this.mJtagSprite,
					0x68000, // start
					0x2000, // size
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
			// Drops the sprite so getters fail until ConnectSprite runs again, then halts the
			// core.
			this.mJtagSprite = null;
			await conX.Halt();
		}

		/// <summary>
		/// Loads the AXF, takes SP and PC from the first two words of the RAM vector table at
		/// 0x20030000, and points the vector table register at that table before resuming.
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
	}
}
