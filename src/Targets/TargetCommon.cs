/*
 * Shared helpers for product targets and their sprites: extension methods read a product header
 * and firmware version, and decode serial/PIN/key and flash-version records read through a
 * JtagSprite. Most records end in a Fletchers.ComputeChecksum value over the bytes before it and
 * yield null when it or a marker mismatches; the STM EEPROM version record instead stores
 * complemented copies of its fields. Sprite helpers throw InvalidOperationException when given a
 * null sprite.
 */
using OpenOCD.NVM;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace OpenOCD.Targets
{
	/// <summary>
	/// Serial is 64-bit because the STM layout stores 8 bytes; the other layouts widen a 32-bit
	/// serial.
	/// </summary>
	public class SerialPinKey
	{
		public UInt64 Serial;
		public string Pin;
		public byte[] Key;
		public SerialPinKey(UInt64 serial, string pin, byte[] key)
		{
			Serial = serial;
			Pin = pin;
			Key = key;
		}
	}

	public static class DMTargetExtentions
	{
		/// <summary>
		/// First word of every generic flash-version record.
		/// </summary>
		const UInt32 FLASH_VERSION_MARKER = 0x00FF55AA;
		const UInt16 STM_EEPROM_MARKER = 0x55AA;

		public static async Task<byte[]> GetProductHwRev(this IDMTarget target, Connection conX, int timeout = 4000)
		{
			return await conX.ReadMem(target.BootVersionOffset, 2, timeout);
		}

		/// <summary>
		/// True only when byte 0 of the header equals ProductId and byte 1 is in HardwareRevs; read
		/// failures give false.
		/// </summary>
		public static async Task<bool> BootTargetProbe(this IDMTarget target, Connection conX, int timeout = 4000)
		{
			try
			{
				byte[] header = await target.GetProductHwRev(conX, timeout);
				if (header[0] != target.ProductId || !target.HardwareRevs.Contains(header[1]))
					return false;
				return true;
			} catch(Exception)
			{
				return false;
			}
		}

		public static async Task<byte[]> GetFirmwareVersion(this IDMTarget target, Connection conX, int timeout = 4000)
		{
			return await conX.ReadMem(target.FirmwareVersionOffset, 4, timeout);
		}

		public static async Task<SerialPinKey> GetGenericSerialPinKey(this JtagSprite jtagSprite)
		{
			if (jtagSprite == null)
				throw new InvalidOperationException("Must call ConnectSprite first");

			// Reads 42 bytes at SID offset 8: 4-byte serial, 4 ASCII PIN characters, 32-byte key,
			// then a checksum of the first 40 bytes.
			byte[] data = await jtagSprite.ReadSID(8, 42);
			UInt16 crc = Fletchers.ComputeChecksum(data, 0, data.Length - 2);
			using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
			{
				UInt32 serial = reader.ReadUInt32();
				string pin = Encoding.ASCII.GetString(reader.ReadBytes(4));
				byte[] key = reader.ReadBytes(32);
				if(crc != reader.ReadUInt16())
					return null;
				return new SerialPinKey(serial, pin, key);
			}
		}

		public static async Task<SerialPinKey> AlignedGetGenericSerialPinKey(this JtagSprite jtagSprite, UInt32 alignment, UInt32 otpAddress = 8)
		{
			if (jtagSprite == null)
				throw new InvalidOperationException("Must call ConnectSprite first");

			// The read is padded up to a multiple of alignment: for alignment 8, 42 % 8 = 2 gives
			// 6 bytes of padding and a 48-byte read, and the checksum still covers bytes 0 to 39.
			// An exact multiple still adds a full unit (alignment 2 reads 44), and 0 throws
			// DivideByZeroException.
			UInt32 paddingLength = alignment - (42 % alignment);
			UInt32 readLength = 42 + paddingLength;
			byte[] data = await jtagSprite.ReadSID(otpAddress, readLength);
			UInt16 crc = Fletchers.ComputeChecksum(data, 0, data.Length - 2 - (int)paddingLength);
			using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
			{
				UInt32 serial = reader.ReadUInt32();
				string pin = Encoding.ASCII.GetString(reader.ReadBytes(4));
				byte[] key = reader.ReadBytes(32);
				if (crc != reader.ReadUInt16())
					return null;
				return new SerialPinKey(serial, pin, key);
			}
		}

		public static async Task<SerialPinKey> GetSTMLoRaSerialPinKey(JtagSprite jtagSprite, UInt32 eepromOffset)
		{
			if (jtagSprite == null)
				throw new InvalidOperationException("Must call ConnectSprite first");

			// 48-byte layout: 8-byte serial stored in reverse byte order, 32-byte key, 4 skipped
			// bytes, 2 PIN bytes and a checksum over the first 46 bytes.
			byte[] data = await jtagSprite.Read(eepromOffset, 48);
			UInt16 crc = Fletchers.ComputeChecksum(data, 0, data.Length - 2);
			using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
			{
				UInt64 serial = LEBitConverter.ReverseBytes(reader.ReadUInt64());
				byte[] key = reader.ReadBytes(32);
				reader.ReadBytes(4);
				byte[] pin = reader.ReadBytes(2);
				// Each PIN nibble becomes one decimal digit, so bytes 0x12 0x34 give 1234.
				string pinString = (pin[0] >> 4).ToString() + (pin[0] & 0xf).ToString() + (pin[1] >> 4).ToString() + (pin[1] & 0xf).ToString();
				if (crc != reader.ReadUInt16())
					return null;
				return new SerialPinKey(serial, pinString, key);
			}
		}

		public static async Task<UInt16?> GetGenericFlashVersion(this JtagSprite jtagSprite, UInt32 flashOffset = 0)
		{
			if (jtagSprite == null)
				throw new InvalidOperationException("Must call ConnectSprite first");

			// Record is the marker (4 bytes), the version (2) and a checksum over those 6 bytes.
			byte[] data = await jtagSprite.Read(flashOffset, 8);
			UInt16 crc = Fletchers.ComputeChecksum(data, 0, data.Length - 2);
			using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
			{
				if(FLASH_VERSION_MARKER != reader.ReadUInt32())
					return null;
				UInt16 version = reader.ReadUInt16();
				if (crc != reader.ReadUInt16())
					return null;
				return version;
			}
		}

		public static async Task SetGenericFlashVersion(this JtagSprite jtagSprite, UInt32 flashOffset, UInt16 version)
		{
			if (jtagSprite == null)
				throw new InvalidOperationException("Must call ConnectSprite first");

			byte[] data = new byte[8];
			using (BinaryWriter writer = new BinaryWriter(new MemoryStream(data)))
			{
				writer.Write(FLASH_VERSION_MARKER);
				writer.Write(version);
				// Flush pushes the marker and version into data before the checksum is computed
				// over its first 6 bytes.
				writer.Flush();
				UInt16 crc = Fletchers.ComputeChecksum(data, 0, data.Length - 2);
				writer.Write(crc);
			}

			await jtagSprite.Write(flashOffset, data, true);
		}

		public static async Task AlignedSetGenericFlashVersion(this JtagSprite jtagSprite, UInt32 flashOffset, UInt16 version, int alignment, int versionLength = 8)
		{
			if (jtagSprite == null)
				throw new InvalidOperationException("Must call ConnectSprite first");

			// Same padding rule as AlignedGetGenericSerialPinKey: alignment 8 with the default
			// length adds 8 zero bytes for a 16-byte write, and alignment 16 also gives 16.
			int paddingLength = alignment - (versionLength % alignment);
			byte[] data = new byte[versionLength + paddingLength];
			using (BinaryWriter writer = new BinaryWriter(new MemoryStream(data)))
			{
				writer.Write(FLASH_VERSION_MARKER);
				writer.Write(version);
				writer.Flush();
				UInt16 crc = Fletchers.ComputeChecksum(data, 0, versionLength - 2);
				writer.Write(crc);
			}

			await jtagSprite.Write(flashOffset, data, true);
		}

		public static async Task<UInt16?> GetSTMFlashVersion(JtagSprite jtagSprite, uint eepromOffset)
		{
			if (jtagSprite == null)
				throw new InvalidOperationException("Must call ConnectSprite first");

			// No checksum here: the version and marker are followed by their bitwise complements,
			// so version 3 is stored as 03 00 AA 55 FC FF 55 AA.
			byte[] data = await jtagSprite.Read(eepromOffset, 8);
			using(BinaryReader reader = new BinaryReader(new MemoryStream(data)))
			{
				UInt16 version = reader.ReadUInt16();
				if (STM_EEPROM_MARKER != reader.ReadUInt16())
					return null;
				if (version != (UInt16)~reader.ReadUInt16())
					return null;
				if (STM_EEPROM_MARKER != (UInt16)~reader.ReadUInt16())
					return null;
				return version;
			}
		}
    
		[Obsolete("Use ConnectSprite")]
		public static async Task ConnectNvm(this IDMTarget target, Connection conX)
		{
			await target.ConnectSprite(conX);
		}

		[Obsolete("Use DisconnectSprite")]
		public static async Task DisconnectNvm(this IDMTarget target, Connection conX)
		{
			await target.DisconnectSprite(conX);
		}
	}
}
