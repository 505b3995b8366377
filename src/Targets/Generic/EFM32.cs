/*
 * Describes a generic EFM32 target. The attach commands select SWD and load the chip config, and
 * the detach command writes a debug-port register. TargetProbe accepts any readable word at
 * 0x0FE081FC other than all zeros or all ones, and RunSprite starts a sprite image from RAM.
 */
using System;
using System.Threading.Tasks;

namespace OpenOCD.Targets.Generic
{
	public class EFM32 : ITarget
	{
		public virtual string TargetName { get { return "EFM32"; } }

		public string ChipName { get { return "efm32"; } }

		public virtual string[] AttachCommands
		{
			get
			{
				return new string[]
				{
					"set WORKAREASIZE 0x4000",
					"transport select swd",
					"source [find target/efm32.cfg]",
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

		public virtual async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			try
			{
				uint deviceInfo = await conX.ReadWord(0x0FE081FC, timeout);
				// A value of 0 or 0xFFFFFFFF counts as no chip, and any read error also returns
				// false.
				return deviceInfo != (0) && (deviceInfo != 0xFFFFFFFF);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Loads the AXF, reads SP and PC from 0x20000000 and 0x20000004, and points the vector
		/// table at that RAM address before resuming.
		/// </summary>
		public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
		{
			if (!await conX.TryConnectTarget(true, timeout))
				throw new System.IO.IOException("EFM32RunSprite failed!");

			await conX.LoadAxfFile(pathToAxf, timeout);

			uint sp = await conX.ReadWord(0x20000000, timeout);
			await conX.SetReg("sp", sp, timeout);

			uint initPC = await conX.ReadWord(0x20000004, timeout);
			await conX.SetReg("pc", initPC, timeout);

			// force vector table to be in RAM
			await conX.WriteWord(0xE000ED08, 0x20000000, timeout);

			await conX.Resume(timeout);
		}
	}
}
