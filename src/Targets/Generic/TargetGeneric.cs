/*
 * Describes individual debug targets driven through OpenOCD. Each class supplies Tcl attach and
 * detach commands, default quirks, a probe that reads identifying memory over a Connection and
 * reports any exception as false, and a RunSprite that either throws NotSupportedException or
 * loads an AXF helper image and starts it from its vector table. QCX212 adds static helpers that
 * run its sprite and poll a mailbox to enable flash reads, then read a bootloader id and factory
 * calibration records from fixed flash addresses.
 */
using OpenOCD.NVM;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace OpenOCD.Targets.Generic
{
	public class EFM32S2 : ITarget
	{
		#region ITarget
		public virtual string TargetName { get { return "EFM32S2"; } }

		public string ChipName { get { return "efm32s2"; } }

		public virtual string[] AttachCommands
		{
			get
			{
				// WORKAREASIZE is set before the config script is sourced, since the script reads
				// that variable when it creates the target.
				return new string[] {
					"set WORKAREASIZE 0x4000",
					"transport select swd",
					"source [find target/efm32s2.cfg]",
					"adapter speed 10000",
					"adapter srst pulse_width 10",
					"adapter srst delay 50"
				};
			}
		}
		/// <summary>
		/// Writes zero to debug-port register 4 (CTRL/STAT), dropping the power-up requests; the
		/// prefix must name the DAP created during attach.
		/// </summary>
		public virtual string[] DetachCommands { get { return new string[] { $"{ChipName}.dap dpreg 4 0" }; } }

		public virtual TargetQuirks Quirks { get; set; } = TargetQuirks.None;

		public virtual async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			try
			{
				UInt32 cpuid = await conX.ReadWord(0xE000ED00, timeout);
				// The mask keeps the implementer and the upper part-number bits except bit 10,
				// dropping variant and revision: a CPUID of 0x410FD212 gives 0x4100D200 and
				// matches.
				return (cpuid & 0xFF00FB00) == 0x4100D200; //ARM implementer 0x41, Cortex-M33 part 0xD21
			}
			catch(Exception ex)
            {
				return false;
            }
		}

		/// <summary>
		/// Connects, loads the image, then starts it by hand: the first two words of the loaded
		/// vector table become SP and PC, VTOR is pointed at the table so exceptions use the
		/// sprite's handlers, and the core resumes. The AXF must place its vector table at
		/// 0x20000000, and those words are read only after the load.
		/// </summary>
		public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
		{
			if (!await conX.TryConnectTarget(true, timeout))
				throw new IOException("EFM32S2RunSprite failed!");
			await conX.LoadAxfFile(pathToAxf, timeout);
			UInt32 sp = await conX.ReadWord(0x20000000, timeout);
			await conX.SetReg("sp", sp, timeout);
			UInt32 pc = await conX.ReadWord(0x20000004, timeout);
			await conX.SetReg("pc", pc, timeout);
			await conX.WriteWord(0xE000ED08, 0x20000000, timeout);
			await conX.Resume(timeout);
		}

		#endregion

	}

	public class QCX212 : ITarget
	{
		const string GenericJtagSpriteAxfName = "qcx212.sf.axf";

		public static string GenericJtagSpriteName { get { return GenericJtagSpriteAxfName; } }
		/// <summary>
		/// Mailbox word: cleared before the sprite starts and polled until the sprite writes the
		/// ready value.
		/// </summary>
		public static UInt32 JtagSpriteOffsetStatic { get { return 0x402000; } }


		#region ITarget

		public virtual string TargetName { get { return "QCX212"; } }

		public string ChipName { get { return "qcx212"; } }

		public virtual string[] AttachCommands
		{
			get
			{
				// Builds the DAP and target by hand; each line uses names set by earlier ones, so
				// the order is fixed, and _CHIPNAME must equal ChipName for DetachCommands to
				// address qcx212.dap.
				return new string[] {
					"transport select swd",
					"source [find target/swj-dp.tcl]",
					"set _CHIPNAME qcx212",
					"set _CPUTAPID 0x2ba01477",
					"swj_newdap $_CHIPNAME cpu -irlen 4 -ircapture 0x1 -irmask 0xf -expected-id $_CPUTAPID -expected-id 0x6ba02477",
					"dap create $_CHIPNAME.dap -chain-position $_CHIPNAME.cpu",
					"set _TARGETNAME $_CHIPNAME.cpu",
					"target create $_TARGETNAME cortex_m -dap $_CHIPNAME.dap",
					"$_TARGETNAME configure -work-area-phys 0x443C00 -work-area-size 0x200 -work-area-backup 0",
					"cortex_m reset_config sysresetreq",
					"adapter speed 18000",
					"adapter srst pulse_width 10",
					"adapter srst delay 50"
				};
			}
		}
		public virtual string[] DetachCommands { get { return new string[] { $"{ChipName}.dap dpreg 4 0" }; } }

		public virtual TargetQuirks Quirks { get; set; } = TargetQuirks.PreReset;

		public virtual Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			return IsQCX212(conX, null, timeout);
		}

		/// <summary>
		/// True only when the CPUID equals 0x412FC231 exactly, so another revision is rejected, and
		/// the 16 bytes at address 612 (0x264) equal the fingerprint; a supplied cpuId skips the
		/// register read, and any error gives false.
		/// </summary>
		public static async Task<bool> IsQCX212(Connection conX, uint? cpuId = null, int timeout = 4000)
		{
			try
			{
				if(!cpuId.HasValue)
				{
					cpuId = await conX.ReadWord(0xE000ED00, timeout);
				}
				if (cpuId.Value != 0x412FC231) //ARM Cortex-M3 r2p1
					return false;
				//The bootloader always starts at 0, so till now there's no way to adjust it though firmware.  We'll check the basic exception handler.
				byte[] fingerprint = new byte[] { 0x00, 0x24, 0x00, 0x25, 0x00, 0x26, 0x00, 0xBF, 0x02, 0xE0, 0x02, 0xF0, 0x6D, 0xFC, 0x76, 0x1C};
				if (!(await conX.ReadMem(612, 16, timeout)).SequenceEqual(fingerprint))
					return false;
				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		public Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
        {
			return RunSpriteStatic(conX, pathToAxf, timeout);
		}

		public static async Task RunSpriteStatic(Connection conX, string pathToAxf, int timeout = 4000)
		{
			// Resets and halts instead of calling TryConnectTarget, so the image loads into a chip
			// fresh from reset; its vector table must sit at 0x400000.
			await conX.ResetAndHalt(timeout);
			await conX.LoadAxfFile(pathToAxf, timeout);
			UInt32 sp = await conX.ReadWord(0x400000, timeout);
			await conX.SetReg("sp", sp, timeout);
			UInt32 pc = await conX.ReadWord(0x400004, timeout);
			await conX.SetReg("pc", pc, timeout);
			await conX.WriteWord(0xE000ED08, 0x400000, timeout);
			await conX.Resume(timeout);
		}

		#endregion

		/// <summary>
		/// Runs the sprite, waits for its ready value in the mailbox and leaves the core halted;
		/// throws IOException if the value does not appear within timeout milliseconds.
		/// </summary>
		static async Task EnableFlashAccess(Connection conX, int timeout = 4000, string firmwareRoot = "Firmwares")
		{
			string path = $"{firmwareRoot}/{GenericJtagSpriteAxfName}";
			await conX.Halt(timeout);
			// Clearing first stops a value left by an earlier run from ending the wait at once.
			await conX.WriteWord(JtagSpriteOffsetStatic, 0x0, timeout);
			await QCX212.RunSpriteStatic(conX, path, 4000);
			UInt32 start = (UInt32)Environment.TickCount;
			const UInt32 INDICATOR = 0x7A7F2102;
			uint mailbox = 0;
			while (mailbox != INDICATOR)
			{
				// Elapsed time is taken modulo 2^32, so TickCount wrapping is harmless: start
				// 0xFFFFFF00 (TickCount -256) and a later TickCount of 256 give 512.
				if ((uint)(Environment.TickCount - start) > timeout)
					throw new IOException("EnableFlashAccess failed!");
				mailbox = await conX.ReadWord(JtagSpriteOffsetStatic, timeout);
			}
			await conX.Halt(timeout);
		}

		public static async Task<byte[]> GetBootloaderId(Connection conX, int timeout = 4000)
        {
			UInt32 xipStatus = await conX.ReadWord(0x0FFF0000, timeout);
			// The sprite is run only when bit 16 of this status word is clear.
			if((xipStatus & 0x00010000) == 0)
				await QCX212.EnableFlashAccess(conX, timeout);
			const UInt32 bootIdAddress = 0x815FF8u;
			// The first six ASCII characters must equal a fixed tag, else InvalidDataException;
			// the last two bytes are returned, and Auto.TargetProbe treats them as product id and
			// hardware revision.
			byte[] bootIdRaw = await conX.ReadMem(bootIdAddress, 8, timeout);
			string bootId = Encoding.ASCII.GetString(bootIdRaw, 0, 6);
			if (bootId != "BC660K")
				throw new InvalidDataException("Bootload id missing!");
			byte[] rev = new byte[2];
			Array.Copy(bootIdRaw, 6, rev, 0, 2);
			return rev;
		}

		public static async Task<SerialPinKey> GetSerialPinKey(Connection conX)
		{
			byte[] data = await ReadFactoryCal(conX, 9, 256, 42);
			// A missing or short record holds no serial/PIN/key.
			if (data.Length < 42)
				return null;
			// Checksum over the first 40 bytes; layout is a 4-byte little-endian serial, 4 ASCII
			// PIN characters, a 32-byte key, then the stored checksum, and a mismatch yields null.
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

		/// <summary>
		/// Each type 0 to 9 has a 0x1000-byte block in two banks, with a counter at +4, a 16-bit
		/// size at +8 and payload from +12; the bank with the higher counter is read, ties going to
		/// bank B. For type 9 the counters sit at 0xBAD004 and 0xBB7004.
		/// </summary>
		public static async Task<byte[]> ReadFactoryCal(Connection conX, uint type, uint offset, uint maxLen, int timeout = 4000)
		{
			if (type > 9)
				throw new ArgumentException("ReadFactoryCal type too large");

			const UInt32 BankABase = 0xBA4000;
			const UInt32 BankBBase = 0xBAE000;
			const UInt32 blockSize = 0x1000;
			uint iTypeOffset = type * blockSize;
			const UInt32 iCounterOffset = 4;
			const UInt32 iSizeOffset = 8;
			const UInt32 iPayloadOffset = 12;

			UInt32 BankACounter = await conX.ReadWord(BankABase + iTypeOffset + iCounterOffset);
			UInt32 BankBCounter = await conX.ReadWord(BankBBase + iTypeOffset + iCounterOffset);
			UInt32 iBankBase = BankACounter > BankBCounter ? BankABase : BankBBase;
			UInt32 TargetTypeBase = iBankBase + iTypeOffset;
			uint length = (ushort)await conX.ReadWord(TargetTypeBase + iSizeOffset);
			// Caps the size at the 4084 bytes after the header so a bad size cannot read past the
			// block.
			length = Math.Min(length, blockSize - iPayloadOffset);
			if(offset >= length)
				return new byte[0];
			// Size 300, offset 256, maxLen 42: 44 bytes remain and 42 are read from block offset
			// 268.
			uint readLength = Math.Min(length - offset, maxLen);
			if (readLength == 0)
				return new byte[0];
			return await conX.ReadMem(TargetTypeBase + iPayloadOffset + offset, readLength, timeout);
		}

	}

	public class LPC13 : ITarget
	{
		#region ITarget
		public virtual string TargetName { get { return "LPC13"; } }

		public string ChipName { get { return "lpc13xx"; } }

		public virtual string[] AttachCommands
		{
			get
			{
				return new string[] {
					"set WORKAREASIZE 0x3F00",
					"transport select swd",
					"source [find target/lpc13xx.cfg]",
					"adapter speed 5000",
					"adapter srst pulse_width 10",
					"adapter srst delay 50"
				};
			}
		}
		public virtual string[] DetachCommands { get { return new string[] { $"{ChipName}.dap dpreg 4 0" }; } }

		public virtual TargetQuirks Quirks { get; set; } = TargetQuirks.None;

		/// <summary>
		/// Matches only when the word at 0x1FFF000C equals the fixed value; CPUID is not read.
		/// </summary>
		public virtual async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			try
			{
				UInt32 devId = await conX.ReadWord(0x1FFF000C, timeout);
				return devId == 0x1FFF0FAB;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Being async, the method delivers NotSupportedException through the returned task, not at
		/// the call.
		/// </summary>
		public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
		{
			await Task.Delay(0);
			throw new NotSupportedException();
		}
		#endregion

	}

	public class NRF9160 : ITarget
	{
		#region ITarget
		public virtual string TargetName { get { return "NRF9160"; } }
		public string ChipName { get { return "nrf9160"; } }

		public virtual string[] AttachCommands
		{
			get
			{
				return new string[] {
					"transport select swd",
					"source [find target/nrf91.cfg]",
					"adapter srst pulse_width 10",
					"adapter srst delay 50"
				};
			}
		}
		public virtual string[] DetachCommands { get { return new string[] { $"{ChipName}.dap dpreg 4 0" }; } }

		public virtual TargetQuirks Quirks { get; set; } = TargetQuirks.None;

		/// <summary>
		/// Same check as EFM32S2, so the probe alone cannot tell the two apart.
		/// </summary>
		public virtual async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			try
			{
				UInt32 cpuid = await conX.ReadWord(0xE000ED00, timeout);
				return (cpuid & 0xFF00FB00) == 0x4100D200; //ARM implementer 0x41, Cortex-M33 part 0xD21
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
		{
			// Same start-up as EFM32S2.RunSprite; the vector table must be at 0x20000000.
			if (!await conX.TryConnectTarget(true, timeout))
				throw new IOException("Nrf9160RunSprite failed!");
			await conX.LoadAxfFile(pathToAxf, timeout);
			UInt32 sp = await conX.ReadWord(0x20000000, timeout);
			await conX.SetReg("sp", sp, timeout);
			UInt32 pc = await conX.ReadWord(0x20000004, timeout);
			await conX.SetReg("pc", pc, timeout);
			await conX.WriteWord(0xE000ED08, 0x20000000, timeout);
			await conX.Resume(timeout);
		}

		#endregion

	}

	public class STM32F1 : ITarget
	{
		#region ITarget
		public virtual string TargetName { get { return "STM32F1"; } }
		public string ChipName { get { return "stm32f1x"; } }

		public virtual string[] AttachCommands
		{
			get
			{
				return new string[] {
					"set WORKAREASIZE 0x5000",
					"transport select swd",
					"source [find target/stm32f1x.cfg]",
					"adapter speed 5000",
					"adapter srst pulse_width 10",
					"adapter srst delay 50"
				};
			}
		}
		public virtual string[] DetachCommands { get { return new string[] { $"{ChipName}.dap dpreg 4 0" }; } }

		public virtual TargetQuirks Quirks { get; set; } = TargetQuirks.None;

		public virtual async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			try
			{
				UInt32 cpuid = await conX.ReadWord(0xE000ED00, timeout);
				// Keeps the whole part number, dropping variant and revision: 0x412FC231 gives
				// 0x4100C230 and matches.
				return (cpuid & 0xFF00FFF0) == 0x4100C230; //ARM implementer 0x41, Cortex-M3 part 0xC23
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// NotSupportedException arrives through the returned task, as for LPC13.
		/// </summary>
		public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
		{
			await Task.Delay(0);
			throw new NotSupportedException();
		}

		#endregion

	}
}
