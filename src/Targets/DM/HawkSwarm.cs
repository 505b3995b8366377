/*
 * Describes an EFM32S2-based board model: IDs, absolute flash offsets, and slot factories over a
 * JtagSprite that ConnectSprite creates before caching the flash version. Unlike the other models,
 * it builds its serial key from a checksummed SID read instead of the generic key. It offers no
 * admin parameters or debug flags, and its system and data slots accept flash versions 0 and 1.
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
	public class HawkSwarm : EFM32S2, IDMTarget, ITarget
	{
		/// <summary>
		/// Versions up to 1 pass the slot checks, and FormatSerialFlash stamps 1.
		/// </summary>
		protected const ushort mHighestFlashVersion = 1;

		protected ushort? mFlashVersion;

		protected JtagSprite mJtagSprite;

		public override string TargetName => "Hawk Swarm";

		public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			return this.BootTargetProbe(conX, timeout);
		}

		public byte ProductId => 104;

		public byte[] HardwareRevs => new byte[] { 1 };

		public uint BootVersionOffset => 0x8001FFC;

		public uint FirmwareImageOffset => 0x8002000;

		public uint FirmwareVersionOffset => 0x8004000;

		public uint? JtagSpriteOffset => 0x2000C000;

		public bool JtagIs1V8 => false;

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

		public async Task<SerialPinKey> GetSerialPinKey()
		{
			byte[] rawKeyPackage = await mJtagSprite.ReadSID(8, 8);
			// The checksum covers every byte except the last two, which hold the stored value; for
			// an 8-byte package, bytes 0 to 5 are checked against bytes 6 and 7.
			ushort dataChk = Fletchers.ComputeChecksum(rawKeyPackage, 0, rawKeyPackage.Length - 2);
			using (BinaryReader br = new BinaryReader(new MemoryStream(rawKeyPackage)))
			{
				// BinaryReader reads little-endian: four bytes of serial id, then two skipped
				// bytes, then the stored checksum.
				uint serialId = br.ReadUInt32();
				br.ReadUInt16();
				if (dataChk != br.ReadUInt16())
				{
					// A mismatch yields null, not an exception; a package shorter than eight bytes
					// makes BinaryReader throw EndOfStreamException instead.
					return null;
				}
				// Only the serial id is carried over, and the other two parts are left empty.
				return new SerialPinKey(serialId, "", new byte[0]);
			}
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
			// The image offsets are absolute flash addresses, but their difference is still
			// 0x8004000 - 0x8002000 = 0x2000.
			return new Firmware(new Blob(mJtagSprite, 0x3000, 0x83000), FirmwareVersionOffset - FirmwareImageOffset);
		}

		public ISlot GetAdminParams()
		{
			// Returns null at every flash version, so callers get no admin slot from this model.
			return null;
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
				return new Data(new DataRecord(mJtagSprite, 0x12F000, 0x3E8000, 64));
			}
			throw new IOException("Can't access Data slot for unknown flash version");
		}

		public ISlot GetDebugFlags()
		{
			// Returns null regardless of flash version, unlike the other models, which build a
			// DebugFlags slot.
			return null;
		}

		public IModem GetModem()
		{
			return mJtagSprite;
		}

		public async Task DisconnectSprite(Connection conX)
		{
			mJtagSprite = null;
			await conX.Halt();
		}
	}
}
