/*
 * Describes the Oyster3 2G device on the EFM32S2 target, with identity and layout constants plus
 * serial-flash operations performed through a JtagSprite in SRAM. ConnectSprite creates the sprite
 * and caches the flash layout version. The parameter, data and debug-flag accessors refuse to
 * build slots unless that version is 0, while firmware and modem access only need the sprite. The
 * same sprite object is handed out as the modem, and DisconnectSprite clears it and halts the
 * core.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using OpenOCD.NVM;
using OpenOCD.NVM.Slots;
using OpenOCD.NVM.Partitions;
using OpenOCD.Modem;
using OpenOCD.Targets.Generic;


namespace OpenOCD.Targets.DM
{
    public class Oyster3_2G : EFM32S2, IDMTarget
    {
        // protected is inherited, let's not break flash - which 
        // is already protected.
        protected const UInt16 mHighestFlashVersion = 0x000;
        /// <summary>
        /// Null until ConnectSprite or FormatSerialFlash stores the read result; the gated
        /// accessors accept only 0, the value of mHighestFlashVersion.
        /// </summary>
        protected UInt16? mFlashVersion = null;  // updated by ConnectSprite().

        // The JTAG Sprite in SRAM.
        protected JtagSprite mJtagSprite = null;

        #region "Target Parameters"

        // Target Constants - DM mandatory
        public override String TargetName { get { return "Oyster3 2G"; } }
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) { return this.BootTargetProbe(conX, timeout); }
        public byte ProductId { get { return 0x63; } }
        public byte[] HardwareRevs { get { return new byte[] { 0x01 }; } }
        public UInt32 BootVersionOffset { get { return 0x8001FFC; } }
        public UInt32 FirmwareImageOffset { get { return 0x8002000; } }
        /// <summary>
        /// GetFirmware passes this offset minus the image offset, 0x8003000 − 0x8002000 = 0x1000,
        /// as a position relative to the image.
        /// </summary>
        public UInt32 FirmwareVersionOffset { get { return 0x8003000; } }
        public UInt32? JtagSpriteOffset { get { return 0x2000C000; } }
        public Boolean JtagIs1V8 { get { return true; } }

        #endregion

        #region "Target Operations"

        // sprite
        public async Task ConnectSprite(Connection conX)
        {
            // The sprite must exist before GetFlashVersion runs, because that read and every slot
            // accessor go through this field.
            mJtagSprite = new JtagSprite(conX);
            // Load and start the sprite.
            await mJtagSprite.ConnectAndRun();
            // Get the flash version.
            mFlashVersion = await this.GetFlashVersion();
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
            // Reads through the sprite, so it needs a prior ConnectSprite.
            return await DMTargetExtentions.GetGenericSerialPinKey(mJtagSprite);
        }

        /// <summary>
        /// This will be called during ConnectSprite().
        /// </summary>
        public async Task<UInt16?> GetFlashVersion()
        {
            // Reads offset 0u, where FormatSerialFlash writes mHighestFlashVersion after the chip
            // erase.
            return await DMTargetExtentions.GetGenericFlashVersion(mJtagSprite, 0u);
        }

        // Programmed flash
        public ISlot GetProgFlashFirmware()
        {
            return null;
        }

        // Slot accessors
        public ISlot GetFirmware()
        {
            // No target byte is passed here (null), and the image is read without any
            // flash-version check.
            return new Firmware(new Blob(mJtagSprite, 0x00007000, 0x00047000), FirmwareVersionOffset - FirmwareImageOffset, null, null);
        }

        public ISlot GetAdminParams()
        {
            // Only a read version of 0 passes; null (not yet read) or, for example, 1 (1 > 0)
            // throws before any section is built.
            if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access AdminParams for unknown flash version"); }
            else
            {
                // The second section start is one section size past the first: 0x6000 − 0x5000 =
                // 0x1000.
                return new FlexiParam(new SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
            }
        }

        public ISlot GetSystemParams()
        {
            if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access SystemParams for unknown flash version"); }
            else
            {
                return new FlexiParam(new SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
            }
        }

        public ISlot GetDataSlot()
        {
            if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access Data slot for unknown flash version"); }
            else
                return new Data(new DataRecord(mJtagSprite, 0x00133000, 0x003E8000, 0x40));
        }

        public ISlot GetDebugFlags()
        {
            // An unread version gives null here instead of the exception the other gated accessors
            // throw.
            if (!mFlashVersion.HasValue) { return null; }
            else if (mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access Debug Flags for unknown flash version"); }
            else
            {
                var secDbgFlags = new State(mJtagSprite, 0x000A7000, 0x00004000, 0x00000020);
                return new DebugFlags(secDbgFlags, 0x01, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
            }
        }

        public IModem GetModem()
        {
            // The sprite doubles as the modem, so this returns null before ConnectSprite and after
            // DisconnectSprite.
            return mJtagSprite;
        }

        // disconnect
        public async Task DisconnectSprite(Connection conX)
        {
            // Cleared before halting, so later calls find no sprite even if Halt fails.
            mJtagSprite = null;
            // Halt the target.
            await conX.Halt();
        }

        #endregion
    }
}
