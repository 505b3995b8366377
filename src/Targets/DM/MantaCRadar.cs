/*
 * Describes the Manta C Radar device on the NRF9160 target, whose flash layout depends on its
 * hardware revision. ConnectSprite creates the JtagSprite, caches the flash layout version, then
 * reads product info to cache the revision. Later flash operations go through that sprite and
 * branch on the cached revision: revisions above 1 get aligned partition types and, for firmware,
 * data and debug flags, different arguments, while revision 1 gets the plain types. Parameter,
 * data and debug-flag accessors also require the cached flash version to be 0. RunSprite loads and
 * starts an AXF image independently, and DisconnectSprite clears the sprite and halts.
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
    public class MantaCRadar : NRF9160, IRTTTarget, IDMTarget, ISIMTestable
    {
        // protected is inherited, let's not break flash - which 
        // is already protected.
        protected const UInt16 mHighestFlashVersion = 0x000;
        protected UInt16? mFlashVersion = null;  // updated by ConnectSprite().

        // The JTAG Sprite in SRAM.
        protected JtagSprite mJtagSprite = null;
        /// <summary>
        /// Null until ConnectSprite caches it from product info. HardwareRevs lists 1 and 2, and
        /// the slot accessors throw InvalidOperationException while this is null. A value above 1
        /// selects the aligned layouts.
        /// </summary>
        protected Byte? mHwRev = null;

        #region "Target Parameters"

        // Target Constants - DM mandatory
        public override String TargetName { get { return "Manta C Radar"; } }
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) { return this.BootTargetProbe(conX, timeout); }
        public byte ProductId { get { return 0x71; } }
        public byte[] HardwareRevs { get { return new byte[] { 0x01, 0x02 }; } }
        public UInt32 BootVersionOffset { get { return 0x0000200; } }
        public UInt32 FirmwareImageOffset { get { return 0x0008000; } }
        public UInt32 FirmwareVersionOffset { get { return 0x0009000; } }
        public Byte FirmwareTargetByte { get { return 0x00; } }
        public UInt32? JtagSpriteOffset { get { return 0x20020000; } }
        public Boolean JtagIs1V8 { get { return true; } }

        // IRTTTarget - mandatory
        public UInt32 RTTSearchStartAddr { get { return 0x20000000; } }
        public UInt32 RTTLocationPointer { get { return 0x00010500; } }
        #endregion
        #region "Target Operations"

        // sprite
        public async Task ConnectSprite(Connection conX)
        {
            // Created first because GetFlashVersion, the product-info read below and all slot
            // accessors depend on this field being set.
            mJtagSprite = new JtagSprite(conX);
            // Load and start the sprite.
            await mJtagSprite.ConnectAndRun();
            // Get the flash version.
            mFlashVersion = await this.GetFlashVersion();
            // This runs after the flash version read, so mHwRev is still null while
            // GetFlashVersion runs; that read passes only offset 0u and never uses the revision.
            // Byte 1 of the returned product info is kept as the revision.
            var prodInfo = await this.GetProductHwRev(conX);
            mHwRev = prodInfo[1];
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
            // The start address is the vector-table word 4 bytes past the stack pointer. SP and PC
            // are both set before resuming, so the core starts at the sprite entry with its own
            // stack.
            var startupAddr = await conX.ReadWord(0x20030004u, timeout);
            await conX.SetReg("pc", startupAddr, timeout);
            // Point the vector table at the sprite's table.
            await conX.WriteWord(0xE000ED08u, 0x20030000u, timeout);
            // Resumed only after SP, PC and the vector table are set, so the core never runs the
            // image with stale registers.
            await conX.Resume(timeout);
        }

        // SIM info
        public async Task<SimInfo> GetSimInfo()
        {
            // Depends on the sprite created by ConnectSprite; after DisconnectSprite the field is
            // null again.
            return await mJtagSprite.ReadSimInfo();
        }

        // SID lock test.
        public async Task<Boolean> IsSIDLocked()
        {
            // Same precondition as GetSimInfo: the sprite field must still hold the instance that
            // ConnectSprite created.
            return await mJtagSprite.IsSIDLocked();
        }

        /// <summary>
        /// This will be called during ConnectSprite().
        /// </summary>
        public async Task<UInt16?> GetFlashVersion()
        {
            // Offset 0u is where FormatSerialFlash writes the version, using the aligned writer
            // for any revision other than exactly 0x01.
            return await DMTargetExtentions.GetGenericFlashVersion(mJtagSprite, 0u);
        }

        // format
        public async Task FormatSerialFlash()
        {
            // Erase the whole chip.
            await mJtagSprite.EraseChip(0);
            // Now write the flash version.
            if (mHwRev == 0x01)
                await DMTargetExtentions.SetGenericFlashVersion(mJtagSprite, 0u, mHighestFlashVersion);
            else
                await DMTargetExtentions.AlignedSetGenericFlashVersion(mJtagSprite, 0u, mHighestFlashVersion, 16, 8);
            // Update the Flash version.
            mFlashVersion = await this.GetFlashVersion();
        }

        // Serial pin key.
        public Task<SerialPinKey> GetSerialPinKey()
        {
            // This method is not async, so a missing revision throws straight from the call
            // instead of being stored in the returned task. Revision 2 uses the aligned reader
            // with 0x10 and 0x0200, and revision 1 uses the generic reader.
            if (!mHwRev.HasValue) { throw new InvalidOperationException("Hardware Revision must be defined."); }
            else
                return (mHwRev > 0x01) ? DMTargetExtentions.AlignedGetGenericSerialPinKey(mJtagSprite, 0x10, 0x0200) : DMTargetExtentions.GetGenericSerialPinKey(mJtagSprite);
        }

        // Programmed flash
        public ISlot GetProgFlashFirmware()
        {
            return null;
        }

        // Slot accessors
        public ISlot GetFirmware()
        {
            // For revision 2 the image is read through an AlignedBlob with 0xB7000 and an extra
            // 0x10 argument, and for revision 1 through a plain Blob with 0x100000. Both pass the
            // version offset 0x9000 − 0x8000 = 0x1000.
            if (!mHwRev.HasValue) { throw new InvalidOperationException("Hardware Revision must be defined."); }
            else
                return (mHwRev > 0x01)
                    ? new Firmware(new AlignedBlob(mJtagSprite, 0x00007000, 0xB7000, 0x10), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte, null)
                    : new Firmware(new Blob(mJtagSprite, 0x00007000, 0x100000), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte, null);
        }

        public ISlot GetAdminParams()
        {
            // The revision is checked before the flash version, so an unconnected instance reports
            // InvalidOperationException even though its version is also missing.
            if (!mHwRev.HasValue) { throw new InvalidOperationException("Hardware Revision must be defined."); }
            else if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access AdminParams for unknown flash version"); }
            else
            {
                // Both revisions use the same section addresses, with starts 0x1000 apart;
                // revision 2 only switches to the aligned section type with its extra 16 argument.
                return (mHwRev > 0x01) ? new FlexiParam(new AlignedSafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000, 16)) : new FlexiParam(new SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
            }
        }

        public ISlot GetSystemParams()
        {
            if (!mHwRev.HasValue) { throw new InvalidOperationException("Hardware Revision must be defined."); }
            else if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access SystemParams for unknown flash version"); }
            else
            {
                // Same scheme as the admin sections, one section size lower: starts at 0x1000 and
                // 0x2000, 0x1000 long, aligned type only for revision 2.
                return (mHwRev > 0x01) ? new FlexiParam(new AlignedSafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000, 16)) : new FlexiParam(new SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
            }
        }

        public ISlot GetDataSlot()
        {
            // Unlike the parameter slots, both data-record arguments change with the revision
            // (0x1E3000/0x21B000 against 0x273000/0x540000), so a new revision needs its own
            // values here.
            if (!mHwRev.HasValue) { throw new InvalidOperationException("Hardware Revision must be defined."); }
            else if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access Data slot for unknown flash version"); }
            else
                return (mHwRev > 0x01) ?
                    new Data(new DataRecord(mJtagSprite, 0x001E3000, 0x0021B000, 0x40)) :
                    new Data(new DataRecord(mJtagSprite, 0x00273000, 0x00540000, 0x40));

        }

        public ISlot GetDebugFlags()
        {
            // Checks run in this order: a missing revision throws, a missing flash version returns
            // null, and a version above 0 throws. The State start then moves with the revision
            // (0x1C7000 for revision 2, 0x267000 for revision 1), while size, flag byte and
            // pattern stay the same.
            if (!mHwRev.HasValue) { throw new InvalidOperationException("Hardware Revision must be defined."); }
            else if (!mFlashVersion.HasValue) { return null; }
            else if (mFlashVersion > mHighestFlashVersion) { throw new IOException("Can't access Debug Flags for unknown flash version"); }
            else
            {
                return 
                (mHwRev > 0x01) ?
                    new DebugFlags(new State(mJtagSprite, 0x001C7000, 0x00004000, 0x00000020), 0x01, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 }) :
                    new DebugFlags(new State(mJtagSprite, 0x00267000, 0x00004000, 0x00000020), 0x01, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
            }
        }

        public IModem GetModem()
        {
            return null;
        }

        // disconnect
        public async Task DisconnectSprite(Connection conX)
        {
            // Cleared before halting, so a failing Halt still leaves every sprite-based accessor
            // without a sprite until ConnectSprite runs again.
            mJtagSprite = null;
            // Halt the target.
            await conX.Halt();
        }

        #endregion
    }
}
