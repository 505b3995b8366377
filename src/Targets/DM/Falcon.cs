/*
 * Describes a target board with two serial-flash layouts, chosen by hardware revision and reached
 * through a JtagSprite. ConnectSprite starts the sprite, caches the flash version and then reads
 * the revision byte into mHwRev. The firmware, data and debug-flag getters branch on that byte:
 * revisions up to 2 take one set of addresses, and higher revisions take the other. The params,
 * data and debug-flag getters throw IOException for a null version or one above 1.
 * FormatSerialFlash rewrites and rereads the version, and DisconnectSprite drops the sprite and
 * halts.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OpenOCD.Modem;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using OpenOCD.Targets.Generic;

namespace OpenOCD.Targets.DM
{
    public class Falcon : Generic.EFM32, IDMTarget
    {
        protected const ushort mHighestFlashVersion = 1;
        protected ushort? mFlashVersion = null;
        /// <summary>
        /// Stays 0 until ConnectSprite sets it, and 0 falls into the revision-1-to-2 branches of
        /// the getters.
        /// </summary>
        protected byte mHwRev;
        protected JtagSprite mJtagSprite = null;
        public override string TargetName => "Falcon Cellular";
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => this.BootTargetProbe(conX, timeout);

        public byte ProductId => 0x4A;
        public byte[] HardwareRevs => new byte[] { 0x01, 0x02, 0x03, 0x04 };
        public uint BootVersionOffset => 0xFFC;
        public uint FirmwareImageOffset => 0x1000;
        public uint FirmwareVersionOffset => 0x2000;
        public uint? JtagSpriteOffset => 0x2000_5000;
        public bool JtagIs1V8 => false;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX);
            await mJtagSprite.ConnectAndRun();
            mFlashVersion = await GetFlashVersion();
            byte[] hw = await this.GetProductHwRev(conX);
            // Only index 1 of the returned bytes is kept, so the array must hold at least two
            // bytes or this line throws.
            mHwRev = hw[1];
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            // Formatting stamps version 1, the highest this model accepts.
            await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);
            // Rereads so mFlashVersion reflects the stamped value rather than an assumed one.
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() => mJtagSprite.GetGenericSerialPinKey();

        public Task<ushort?> GetFlashVersion() => mJtagSprite.GetGenericFlashVersion();

        public ISlot GetProgFlashFirmware() => null;

        public ISlot GetFirmware()
        {
            // Revisions 1 and 2 use a 0x20000 blob, and 3 and up use 0x80000. Both pass a version
            // offset of 0x2000 - 0x1000 = 0x1000.
            if (mHwRev <= 0x2) return new Firmware(new Blob(mJtagSprite, 0x7000, 0x0002_0000), FirmwareVersionOffset - FirmwareImageOffset);
            return new Firmware(new Blob(mJtagSprite, 0x7000, 0x0008_0000), FirmwareVersionOffset - FirmwareImageOffset);
        }

        public ISlot GetAdminParams()

        {
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion) throw new IOException("Can't access AdminParams for unknown flash version");
            return new FlexiParam(new SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
        }

        public ISlot GetSystemParams()
        {
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion) throw new IOException("Can't access SystemParams for unknown flash version");
            return new FlexiParam(new SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
        }

        public ISlot GetDataSlot()
        {
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion) throw new IOException("Can't access Data slot for unknown flash version");
            // For example, mHwRev 2 picks the 0x000D_3000 record and mHwRev 3 picks the
            // 0x0013_3000 one.
            if (mHwRev <= 0x02) return new Data(new DataRecord(mJtagSprite, 0x000D_3000, 0x002E_E000, 0b0100_0000)); // each block has generous 64 bytes
            return new Data(new DataRecord(mJtagSprite, 0x0013_3000, 0x0028_E000, 0b0100_0000)); // each block has generous 64 bytes
        }

        public ISlot GetDebugFlags()
        {
            // Version 0 passes and gets flags, while version 2 already exceeds the limit of 1 and
            // throws.
            if (mFlashVersion == null) return null;
            if (mFlashVersion > mHighestFlashVersion) throw new IOException("Can't access Debug Flags for unknown flash version");
            if (mHwRev <= 0x02) return new DebugFlags(new State(mJtagSprite, 0x0008_7000, 0x4000, 0x20), 0x01, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
            return new DebugFlags(new State(mJtagSprite, 0x000E_7000, 0x4000, 0x20), 0x01, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
        }

        public IModem GetModem() => mJtagSprite;

        public async Task DisconnectSprite(Connection conX)
        {
            // Released before halting, so the getters then need a fresh ConnectSprite.
            mJtagSprite = null;
            await conX.Halt();
        }
    }
}
