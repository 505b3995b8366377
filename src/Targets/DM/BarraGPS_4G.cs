/*
 * Describes a BarraGPS 4G device on the NRF9160 target. It holds fixed identity and layout
 * constants and reaches the device's serial flash through a JtagSprite running in SRAM.
 * ConnectSprite must run first: it creates the sprite that every flash operation reads through,
 * and it caches the flash layout version. The parameter, data and debug-flag accessors check that
 * cached version before they build their slots. RunSprite is a separate path that loads an AXF
 * image over the raw connection and starts it, and DisconnectSprite drops the sprite and halts the
 * core.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using OpenOCD.NVM;
using OpenOCD.NVM.Slots;
using OpenOCD.NVM.Partitions;
using OpenOCD.Modem;
using OpenOCD.Targets.Generic;

namespace OpenOCD.Targets.DM
{
    public class BarraGPS_4G : NRF9160, IRTTTarget, IDMTarget, ISIMTestable
    {
        // protected is inherited.
        protected const UInt16 mHighestFlashVersion = 0x000;
        /// <summary>
        /// Null until ConnectSprite or FormatSerialFlash stores the result of GetFlashVersion, and
        /// also null when that read yields no version. The slot accessors accept only values up to
        /// mHighestFlashVersion, which is 0, so version 0 is the only layout they open.
        /// </summary>
        protected UInt16? mFlashVersion = null;  // updated by ConnectSprite().

        // The JTAG Sprite in SRAM.
        protected JtagSprite mJtagSprite = null;
        #region "Target Parameters"

        // Target Constants - DM mandatory
        public override string TargetName { get { return "BarraGPS 4G"; } }
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) { return this.BootTargetProbe(conX, timeout); }
        public byte ProductId { get { return 0x6E; } }
        public byte[] HardwareRevs { get { return new byte[] { 0x01 }; } }
        public UInt32 BootVersionOffset { get { return 0x0000200; } }
        public UInt32 FirmwareImageOffset { get { return 0x0008000; } }
        /// <summary>
        /// GetFirmware passes the difference of these two offsets, 0x9000 − 0x8000 = 0x1000, so the
        /// version location is given relative to the image start.
        /// </summary>
        public UInt32 FirmwareVersionOffset { get { return 0x0009000; } }
        public Byte FirmwareTargetByte { get { return 0x00; } }
        public UInt32? JtagSpriteOffset { get { return 0x20020000; } }
        public Boolean JtagIs1V8 { get { return false; } }

        // IRTTTarget - mandatory
        public UInt32 RTTSearchStartAddr { get { return 0x20000000; } }
        public UInt32 RTTLocationPointer { get { return 0x00010500; } }
        #endregion

        #region "Target Operations"

        // sprite
        public async Task ConnectSprite(Connection conX)
        {
            // The sprite is created before anything else because GetFlashVersion below and every
            // later slot accessor read through this field.
            mJtagSprite = new JtagSprite(conX);
            // Load and start the sprite.
            await mJtagSprite.ConnectAndRun();
            // Get the flash version.
            mFlashVersion = await this.GetFlashVersion();
        }

        // run sprite
        public async Task RunSprite(Connection conX, String pathToAxf, Int32 timeout = 4000)
        {
            // Connect to the target.
            if (!await conX.TryConnectTarget(true, timeout))
                throw new IOException("Nrf9160RunSprite failed!");
            // load the axf - not the hexes.
            await conX.LoadAxfFile(pathToAxf, timeout);
            // Read the initial stack pointer from the sprite's vector table.
            var initialSP = await conX.ReadWord(0x20030000u, timeout);
            // Update the armcore sp and pc appropriately.
            await conX.SetReg("sp", initialSP, timeout);
            // In the vector table, the start address sits in the word 4 bytes past the stack
            // pointer. SP and PC are both set before resuming, so execution begins at the sprite's
            // entry on its own stack.
            var startupAddr = await conX.ReadWord(0x20030004u, timeout);
            await conX.SetReg("pc", startupAddr, timeout);
            // Point the vector table at the sprite's table.
            await conX.WriteWord(0xE000ED08u, 0x20030000u, timeout);
            // Resume comes last, so the core runs only once the registers and the vector table
            // point at the loaded image.
            await conX.Resume(timeout);
        }

        // SIM info
        public async Task<SimInfo> GetSimInfo()
        {
            // Reads through the current sprite, so ConnectSprite must have run and
            // DisconnectSprite must not have cleared the field since.
            return await mJtagSprite.ReadSimInfo();
        }

        /// <summary>
        /// This will be called during ConnectSprite().
        /// </summary>
        public async Task<UInt16?> GetFlashVersion()
        {
            // Reads offset 0u, the same offset that FormatSerialFlash writes the version to after
            // erasing the chip.
            return await DMTargetExtentions.GetGenericFlashVersion(mJtagSprite, 0u);
        }

        // format
        public async Task FormatSerialFlash()
        {
            // Erase the whole chip.
            await mJtagSprite.EraseChip(0);
            // Now write the flash version.
            await DMTargetExtentions.SetGenericFlashVersion(mJtagSprite, 0u, mHighestFlashVersion);
            // Update the Flash version.
            mFlashVersion = await this.GetFlashVersion();
        }

        // Serial pin key.
        public async Task<SerialPinKey> GetSerialPinKey()
        {
            return await DMTargetExtentions.GetGenericSerialPinKey(mJtagSprite);
        }

        // Programmed flash
        public ISlot GetProgFlashFirmware()
        {
            return null;
        }

        // Slot accessors
        public ISlot GetFirmware()
        {
            // Firmware is read as a plain Blob and needs only the sprite: unlike the parameter
            // slots, it has no flash-version gate.
            var partFW = new Blob(mJtagSprite, 0x00007000, 0x00100000);
            return new Firmware(partFW, FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte, null);
        }

        public ISlot GetAdminParams()
        {
            // A null version (not yet read) throws, and so does any version above 0. For example,
            // a stored version of 1 gives 1 > 0 and throws, so these section addresses are only
            // used for the layout this class knows.
            if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access AdminParams for unknown flash version"); }
            else
            {
                // The two section starts are exactly one section size apart: 0x6000 − 0x5000 =
                // 0x1000.
                return new FlexiParam(new SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
            }
        }

        public ISlot GetSystemParams()
        {
            if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access SystemParams for unknown flash version"); }
            else
            {
                // The same spacing as the admin sections holds here, 0x2000 − 0x1000 = 0x1000,
                // placing these sections below the admin pair.
                return new FlexiParam(new SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
            }
        }

        public ISlot GetDataSlot()
        {
            if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access Data slot for unknown flash version"); }
            return new Data(new DataRecord(mJtagSprite, 0x00267000, 0x000EE000, 0x40));
        }

        public ISlot GetDebugFlags()
        {
            // Unlike the other gated accessors, an unread version returns null instead of
            // throwing; only a version above 0 is an error.
            if (!mFlashVersion.HasValue) { return null; }
            else if (mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access Debug Flags for unknown flash version"); }
            else
            {
                var secDbgFlags = new State(mJtagSprite, 0x00247000, 0x00010000, 0x00000020);
                return new DebugFlags(secDbgFlags, 0x01, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
            }
        }

        public IModem GetModem()
        {
            return null;
        }

        // disconnect
        public async Task DisconnectSprite(Connection conX)
        {
            // The reference is cleared before halting, so even if Halt fails, every later
            // sprite-based call sees a null sprite until ConnectSprite runs again.
            mJtagSprite = null;
            // Halt the target.
            await conX.Halt();
        }
        #endregion
    }
}
