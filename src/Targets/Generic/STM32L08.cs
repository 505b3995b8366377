/*
 * Describes a generic STM32L08 target. The attach commands select SWD and the chip config, the
 * detach command writes a debug-port register, TargetProbe checks a masked word at 0xE000ED00, and
 * RunSprite starts a sprite image from RAM at 0x20000000.
 */
using System;
using System.Threading.Tasks;

namespace OpenOCD.Targets.Generic
{
	public class STM32L08 : ITarget
	{
		public virtual string TargetName { get { return "STM32L08"; } }

		public string ChipName { get { return "stm32l08"; } }

		public virtual string[] AttachCommands
		{
			get
			{
				return new string[]
				{
					"set WORKAREASIZE 0x5000",
					"transport select swd",
					"source [find target/stm32l08.cfg]",
					"adapter speed 5000",
					"adapter srst pulse_width 10",
					"adapter srst delay 50",
				};
			}
		}

		public virtual string[] DetachCommands
		{
			get
			{
				return new string[]
				{
					ChipName + ".dap dpreg 4 0"
				};
			}
		}

		public virtual TargetQuirks Quirks { get; set; }

		/// <summary>
		/// Loads the AXF, sets SP and PC from the first two words at 0x20000000, and points the
		/// vector table there before resuming.
		/// </summary>
		public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
		{
			if (!await conX.TryConnectTarget(true, timeout))
				throw new System.IO.IOException("STM32RunSprite failed!");

			await conX.LoadAxfFile(pathToAxf, timeout);

			uint sp = await conX.ReadWord(0x20000000, timeout);
			await conX.SetReg("sp", sp, timeout);

			uint initPC = await conX.ReadWord(0x20000004, timeout);
			await conX.SetReg("pc", initPC, timeout);

			// force vector table to be in RAM
			await conX.WriteWord(0xE000ED08, 0x20000000, timeout);

			await conX.Resume(timeout);
		}

		public virtual async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			try
			{
				// Only the top byte and the third byte are compared. For example, 0x410FC601 &
				// 0xFF00FF00 = 0x4100C600 matches, while a read error returns false.
				return (await conX.ReadWord(0xE000ED00, timeout) & 0xFF00FF00) == 0x4100C600;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
