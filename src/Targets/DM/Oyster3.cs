/*
 * Describes a model whose data-slot size depends on its hardware revision, read once at connect
 * time. ConnectSprite starts the JtagSprite helper, caches the flash version, and stores the
 * second byte of the revision reply. The slot getters then pick fixed regions from those cached
 * values and reject unknown flash versions. FormatSerialFlash erases the chip and stamps version
 * 2, so the checks pass afterwards. DisconnectSprite clears the helper and halts the core; a new
 * ConnectSprite is needed before further slot access.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using OpenOCD.Modem;
using OpenOCD.Targets.Generic;

namespace OpenOCD.Targets.DM
{
    public class Oyster3 : NRF9160, IDMTarget, IRTTTarget
    {
        /// <summary>
        /// Flash versions 0, 1 and 2 pass the checks; 3 or higher makes the checked getters throw.
        /// </summary>
        protected const ushort mHighestFlashVersion = 2;
        protected ushort? mFlashVersion = null;
        /// <summary>
        /// Left at its default of 0 until ConnectSprite runs, so the data slot uses the
        /// non-revision-2 size before then.
        /// </summary>
        protected byte mHwRev;
        protected JtagSprite mJtagSprite = null;

        #region ITarget member functions

        public override string TargetName => "Oyster3 4G";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
        {
            return this.BootTargetProbe(conX, timeout);
        }

        #endregion

        #region IDMTarget member functions

        public byte ProductId => 87;
        public byte[] HardwareRevs => new byte[] { 1, 2 };
        public uint BootVersionOffset => 512; // 0x200
        public uint FirmwareImageOffset => 32 * 1024; // 0x8000
        public uint FirmwareVersionOffset => 36 * 1024; // 0x9000
        public byte FirmwareTargetByte => 0;
        public uint? JtagSpriteOffset => 0x20005000;
        public bool JtagIs1V8 => false;
        public uint RTTSearchStartAddr => 0x20000000;
        public uint RTTLocationPointer => 0x10500;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");
            await mJtagSprite.ConnectAndRun();

            // Check the state of flash, but don't format it as in this phase as it's just an app, not the run environment
            mFlashVersion = await GetFlashVersion();

            // Get the Rev to determine classification
            byte[] rev = await this.GetProductHwRev(conX);
            // Only the second byte of the reply is kept. The revision reply must therefore hold at
            // least two bytes.
            mHwRev = rev[1];
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await DMTargetExtentions.SetGenericFlashVersion(mJtagSprite, 0, mHighestFlashVersion);
            // Without this reread the cached version would still hold the pre-erase value, and the
            // getters would check against stale data.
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
            // The version position relative to the image is 36864 - 32768 = 4096, and
            // FirmwareTargetByte 0 is passed through.
            return new Firmware(new Blob(mJtagSprite, 28 * 1024, 1024 * 1024), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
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

            // Both branches start at 2460 KiB (2519040). Revision 2 gets 1300 KiB (1331200); every
            // other revision value, including the default 0, gets 5400 KiB (5529600).
            if (mHwRev == 0x02)
                return new Data(new DataRecord(mJtagSprite, 2460 * 1024, 1300 * 1024, 64));

            return new Data(new DataRecord(mJtagSprite, 2460 * 1024, 5400 * 1024, 64));
        }

        public ISlot GetDebugFlags()
        {
            // An unread version returns null here rather than throwing, unlike the other checked
            // getters.
            if (mFlashVersion is null)
                return null;

            if (mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access Debug Flags for unknown flash version");

            return new DebugFlags(new State(mJtagSprite, 2332 * 1024, 64 * 1024, 32), 1,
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
    }
}
