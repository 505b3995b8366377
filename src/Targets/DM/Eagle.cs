/*
 * Defines a target board whose serial flash is accessed through a JtagSprite, with identity values
 * and a flash-version limit for this model. ConnectSprite must run before the getters: it creates
 * the sprite, starts it and caches the version. The guarded getters compare that cache with
 * mHighestFlashVersion, which is 1 here, and throw IOException on null or larger values.
 * FormatSerialFlash writes version 1 after erasing and rereads it, and DisconnectSprite clears the
 * sprite before halting.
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
    public class Eagle : Generic.EFM32, IDMTarget
    {
        /// <summary>
        /// Lower than Bolt's 2, so a flash reporting version 2 is refused on this board.
        /// </summary>
        protected const ushort mHighestFlashVersion = 1;
        protected ushort? mFlashVersion = null;
        protected JtagSprite mJtagSprite = null;
        /// <summary>
        /// There is no Quirks override here, so this board keeps whatever the EFM32 base sets.
        /// </summary>
        public override string TargetName => "Eagle";
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => this.BootTargetProbe(conX, timeout);

        public byte ProductId => 0x4E;
        public byte[] HardwareRevs => new byte[] { 0x01, 0x02 };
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
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() => mJtagSprite.GetGenericSerialPinKey();

        public Task<ushort?> GetFlashVersion() => mJtagSprite.GetGenericFlashVersion();

        public ISlot GetProgFlashFirmware() => null;

        /// <summary>
        /// The version offset passed is 0x2000 - 0x1000 = 0x1000 from the image start; no version
        /// check guards firmware access.
        /// </summary>
        public ISlot GetFirmware() => new Firmware(new Blob(mJtagSprite, 0x7000, 0x0008_0000), FirmwareVersionOffset - FirmwareImageOffset);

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
            return new Data(new DataRecord(mJtagSprite, 0x001B_5000, 0x001F_4000, 0b0100_0000)); // each block has generous 64 bytes
        }

        public ISlot GetDebugFlags()
        {
            // Version 0 still produces debug flags. Only null yields none, and 2 or more throws.
            if (mFlashVersion == null) return null;
            if (mFlashVersion > mHighestFlashVersion) throw new IOException("Can't access Debug Flags for unknown flash version");
            return new DebugFlags(new State(mJtagSprite, 0x0016_9000, 0x4000, 0x20), 0x01, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
        }

        public IModem GetModem() => mJtagSprite;

        public async Task DisconnectSprite(Connection conX)
        {
            // Cleared first, leaving GetModem returning null until the next ConnectSprite.
            mJtagSprite = null;
            await conX.Halt();
        }
    }
}
