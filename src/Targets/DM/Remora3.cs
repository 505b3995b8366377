/*
 * Describes a model that also loads and starts its own helper program and reports SIM details
 * through the connected helper. RunSprite connects, loads the program, takes the stack pointer and
 * entry point from the first two words of its vector table, points the vector table register there
 * and resumes. ConnectSprite then wraps the running helper in a JtagSprite and caches the flash
 * version used by the checked slot getters. FormatSerialFlash stamps version 1 after erasing.
 * GetSimInfo and every slot getter need ConnectSprite to have run, and DisconnectSprite undoes
 * that.
 */
using System.IO;
using System.Threading.Tasks;

using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using OpenOCD.Modem;
using OpenOCD.Targets.Generic;

namespace OpenOCD.Targets.DM
{
    public class Remora3 : NRF9160, IDMTarget, IRTTTarget, ISIMTestable
    {
        /// <summary>
        /// Versions 0 and 1 pass the checks; anything higher makes the checked getters throw.
        /// </summary>
        protected const ushort mHighestFlashVersion = 1;
        protected ushort? mFlashVersion = null;
        protected JtagSprite mJtagSprite = null;


        #region ITarget member functions

        public override string TargetName => "Remora3 4G";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
        {
            return this.BootTargetProbe(conX, timeout);
        }

        #endregion

        public byte ProductId => 96;
        public byte[] HardwareRevs => new byte[] { 1 };
        public uint BootVersionOffset => 512; // 0x200
        public uint FirmwareImageOffset => 32 * 1024; // 0x8000
        public uint FirmwareVersionOffset => 36 * 1024; // 0x9000
        public byte FirmwareTargetByte => 0;
        /// <summary>
        /// This differs from the base address that RunSprite reads its vector table from.
        /// </summary>
        public uint? JtagSpriteOffset => 0x20020000;
        public bool JtagIs1V8 => false;
        public uint RTTSearchStartAddr => 0x20000000;
        public uint RTTLocationPointer => 0x10500;

        #region IDMTarget memeber functions

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");
            await mJtagSprite.ConnectAndRun();

            // Check the state of flash, but don't format it as in this phase as it's just an app, not the run environment
            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await DMTargetExtentions.SetGenericFlashVersion(mJtagSprite, 0, mHighestFlashVersion);
            mFlashVersion = await GetFlashVersion(); // Needed for NVM addr calcs
        }

        public Task<SerialPinKey> GetSerialPinKey()
        {
            return DMTargetExtentions.GetGenericSerialPinKey(mJtagSprite);
        }

        public Task<ushort?> GetFlashVersion()
        {
            return DMTargetExtentions.GetGenericFlashVersion(mJtagSprite, 0);
        }

        public ISlot GetProgFlashFirmware()
        {
            return null;
        }

        public ISlot GetFirmware()
        {
            // The version position is 36864 - 32768 = 4096; the blob arguments evaluate to 28672
            // and 1048576.
            return new Firmware(new Blob(mJtagSprite, 28 * 1024, 1024*1024), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
        }

        public ISlot GetAdminParams()
        {
            if (mFlashVersion is null || mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access AdminParams for unknown flash version");

            return new FlexiParam(new SafeSection(mJtagSprite, 20 * 1024, 4 * 6 * 1024, 4 * 1024));
        }

        public ISlot GetSystemParams()
        {
            if (mFlashVersion is null || mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access SystemParams for unknown flash version");

            return new FlexiParam(new SafeSection(mJtagSprite, 4 * 1024, 2 * 4 * 1024, 4 * 1024));
        }

        public ISlot GetDataSlot()
        {
            if (mFlashVersion is null || mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access Data slot for unknown flash version");

            // The arguments evaluate to 2875392 and 3801088, with 64 as the last argument.
            return new Data(new DataRecord(mJtagSprite, 2808 * 1024, 3712 * 1024, 64));
        }

        public ISlot GetDebugFlags()
        {
            // Returns null instead of throwing when the version is unknown, so callers can treat
            // the flags as absent.
            if (mFlashVersion is null)
                return null;

            if (mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access Debug Flags for unknown flash version");

            return new DebugFlags(new State(mJtagSprite, 2760 * 1024, 16 * 1024, 32), 1,
                new byte[] { 0x01, 0xaa, 0xaa, 0xaa, 0xaa, 0x00, 0x00, 0x00, 0x00 });
        }

        public IModem GetModem()
        {
            return null;
        }

        public async Task DisconnectSprite(Connection conX)
        {
            mJtagSprite = null; // Can't cleanly disconnect due to protection
            await conX.Halt();
        }

        #endregion

        #region IDMNrf9x60 member functions

        /// <summary>
        /// Hides the inherited RunSprite with the `new` modifier, so calls through a base-class
        /// reference still reach the base method. Each step receives the same timeout separately,
        /// so the total wait can exceed it.
        /// </summary>
        public new async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
        {
            // Stops before loading anything if the target cannot be connected, and reports the
            // failure as an IOException.
            if (!await conX.TryConnectTarget(true, timeout))
                throw new IOException("Nrf9160RunSprite failed!");

            await conX.LoadAxfFile(pathToAxf, timeout);

            // The word at the base of the loaded image is taken as the initial stack pointer. This
            // follows the Cortex-M vector table layout, where the reset entry is the next word.
            uint sp = await conX.ReadWord(0x20030000, timeout);
            await conX.SetReg("sp", sp, timeout);

            // The PC must be set from the loaded table before Resume, or the core would continue
            // from wherever it was halted.
            uint pc = await conX.ReadWord(0x20030000 + 4, timeout);
            await conX.SetReg("pc", pc, timeout);

            // Vector table offset register (VTOR) points at the helper's table
            await conX.WriteWord(0xE000ED08, 0x20030000, timeout);

            // Resume comes last, so the core starts only after SP, PC and the vector table
            // register all point into the loaded program.
            await conX.Resume(timeout);
        }


        #endregion

        #region ISIMTestable member functions


        /// <summary>
        /// Reads through the helper created by ConnectSprite, so it must not be called before
        /// connecting or after DisconnectSprite.
        /// </summary>
        public async Task<SimInfo> GetSimInfo()
        {
            return await mJtagSprite.ReadSimInfo();
        }

        #endregion

    }
}
