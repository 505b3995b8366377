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
	/// Target description for the Hawk Swarm on an EFM32 Series 2, which supports flash layout
	/// versions 0 and 1.
	/// </summary>
	public class HawkSwarm : EFM32S2, IDMTarget, ITarget
	{
		protected const ushort mHighestFlashVersion = 1;

		protected ushort? mFlashVersion;

		protected JtagSprite mJtagSprite;

		public override string TargetName => "Hawk Swarm";

		public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			return this.BootTargetProbe(conX, timeout);
		}

		public byte ProductId => 104;

		public byte[] HardwareRevs => new byte[1] { 1 };

		public uint BootVersionOffset => 134225916u;

		public uint FirmwareImageOffset => 134225920u;

		public uint FirmwareVersionOffset => 134234112u;

		public uint? JtagSpriteOffset => 536920064u;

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
			// A format writes layout version 1, the highest one this class accepts.
			await mJtagSprite.SetGenericFlashVersion(0u, mHighestFlashVersion);
			mFlashVersion = await GetFlashVersion();
		}

		public async Task<SerialPinKey> GetSerialPinKey()
		{
			// The 8-byte key package holds a 4-byte serial, 2 bytes that are skipped, and a 2-byte
			// checksum over the first 6 bytes.
			byte[] rawKeyPackage = await mJtagSprite.ReadSID(8u, 8u);
			ushort dataChk = Fletchers.ComputeChecksum(rawKeyPackage, 0, rawKeyPackage.Length - 2);
			using (BinaryReader br = new BinaryReader(new MemoryStream(rawKeyPackage)))
			{
				uint serialId = br.ReadUInt32();
				br.ReadUInt16();
				// When the checksum doesn't match, null is returned rather than an exception.
				if (dataChk != br.ReadUInt16())
				{
					return null;
				}
				// Only the serial is recovered; the PIN is empty and the key is a zero-length
				// array.
				return new SerialPinKey(serialId, "", new byte[0]);
			}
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
			// The image offsets are absolute flash addresses, but their difference is still
			// 134234112 - 134225920 = 8192.
			return new Firmware(new Blob(mJtagSprite, 12288u, 536576u), FirmwareVersionOffset - FirmwareImageOffset);
		}

		public ISlot GetAdminParams()
		{
			// This model has no admin parameter area and no debug flags, so both getters always
			// return null.
			return null;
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
				return new Data(new DataRecord(mJtagSprite, 1241088u, 4096000u, 64u));
			}
			throw new IOException("Can't access Data slot for unknown flash version");
		}

		public ISlot GetDebugFlags()
		{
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
