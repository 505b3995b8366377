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
	/// Target description for the Bluetooth plugin on an STM32L0, which also passes the module's
	/// mux, wake, read, write and firmware commands on to the helper.
	/// </summary>
	public class HawkPluginBluetooth : STM32L08, IDMTarget, ITarget
	{
		protected const ushort mHighestFlashVersion = 0;

		protected ushort? mFlashVersion;

		protected JtagSprite mJtagSprite;

		public override string TargetName => "Hawk Plugin Bluetooth";

		public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			return this.BootTargetProbe(conX, timeout);
		}

		public byte ProductId => 101;

		public byte[] HardwareRevs => new byte[1] { 6 };

		public uint BootVersionOffset => 4092u;

		public uint FirmwareImageOffset => 4096u;

		public uint FirmwareVersionOffset => 8192u;

		public uint? JtagSpriteOffset => 536889600u;

		public bool JtagIs1V8 => false;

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
			// No target byte is passed here, unlike the nRF9160 models. The version offset is
			// relative to the image, so 8192 - 4096 = 4096.
			return new Firmware(new Blob(mJtagSprite, 28672u, 262144u), FirmwareVersionOffset - FirmwareImageOffset);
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
				// The data area holds 64-byte records from 1585152 over 5120000 bytes.
				return new Data(new DataRecord(mJtagSprite, 1585152u, 5120000u, 64u));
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
			// The debug flag default here is 10 bytes long, one byte more than on the nRF9160
			// models.
			return new DebugFlags(new State(mJtagSprite, 1011712u, 16384u, 32u), 1, new byte[10] { 1, 170, 170, 170, 170, 0, 0, 0, 0, 0 });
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
