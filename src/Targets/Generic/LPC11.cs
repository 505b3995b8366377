/*
 * Describes a generic LPC11xx target. TargetProbe matches one fixed boot ROM word. RunSprite halts
 * just past that word, sets one bit in a control register, loads the image into RAM at 0x10000000,
 * sets SP and PC from its first two words, and writes 1 to 0x40048000 before resuming.
 */
using System;
using System.Threading.Tasks;

namespace OpenOCD.Targets.Generic
{
	public class LPC11 : ITarget
	{
		public virtual string TargetName { get { return "LPC11"; } }

		public string ChipName { get { return "lpc11xx"; } }

		public virtual string[] AttachCommands
		{
			get
			{
				return new string[]
				{
					"set WORKAREASIZE 0x3F00",
					"transport select swd", 
					"source [find target/lpc11xx.cfg]",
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
		/// Any exception during the read means "not this chip" rather than an error.
		/// </summary>
		public virtual async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
		{
			try
			{
				// The probe matches one fixed word in the boot ROM. RunSprite runs to an address
				// just after it.
				return (await conX.ReadWord(0x1FFF00F0, timeout) == 0x47086841);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
		{
			if(!await conX.TryConnectTarget(true, timeout))
				throw new System.IO.IOException("LPC11RunSprite failed!");

			// Stops at 0x1FFF00F2, two bytes past the probed word, before the register below is
			// changed.
			await conX.RunTo(0x1FFF00F2, timeout);
			uint clockControl = await conX.ReadWord(0x40048080, timeout);
			// Read-modify-write sets bit 26 (0x04000000) and keeps every other bit of the word at
			// 0x40048080.
			clockControl |= (1 << 26);
			await conX.WriteWord(0x40048080, clockControl, timeout);

			await conX.LoadAxfFile(pathToAxf, timeout);

			// Here the image's vector table starts at 0x10000000, so SP and PC come from
			// 0x10000000 and 0x10000004.
			uint sp = await conX.ReadWord(0x10000000, timeout);
			await conX.SetReg("sp", sp, timeout);

			uint initPC = await conX.ReadWord(0x10000004, timeout);
			await conX.SetReg("pc", initPC, timeout);

			// Make chip boot from RAM
			await conX.WriteWord(0x40048000, 1, timeout);

			// Resumes from the PC set above, since the core was halted at 0x1FFF00F2.
			await conX.Resume(timeout);
		}
	}
}
