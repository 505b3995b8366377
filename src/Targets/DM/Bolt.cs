/*
 * Describes one target board for the generic programming flow: fixed identity values plus the
 * serial-flash layout it reaches through a JtagSprite. ConnectSprite must run first; it builds the
 * sprite on the connection, starts it and caches the flash version. The params, data and
 * debug-flag getters check that cached version and throw IOException when it is null or above
 * mHighestFlashVersion. FormatSerialFlash restamps the version, and DisconnectSprite drops the
 * sprite and halts.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OpenOCD;
using OpenOCD.Modem;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using OpenOCD.Targets.Generic;

namespace OpenOCD.Targets.DM
{
    public class Bolt : Generic.EFM32, IDMTarget
    {
        protected const ushort mHighestFlashVersion = 2;
        /// <summary>
        /// Null before ConnectSprite and whenever the sprite reports no version; the guarded
        /// getters treat null as an unknown layout.
        /// </summary>
        protected ushort? mFlashVersion = null;
        protected JtagSprite mJtagSprite = null;
        public override string TargetName => "Bolt";
        public override TargetQuirks Quirks { get; set; } = TargetQuirks.PreReset;
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => this.BootTargetProbe(conX, timeout);

        public byte ProductId => 0x4B;
        public byte[] HardwareRevs => new byte[] { 0x01, 0x02 };
        public uint BootVersionOffset => 0xFFC;
        public uint FirmwareImageOffset => 0x1000;
        public uint FirmwareVersionOffset => 0x2000;
        public uint? JtagSpriteOffset => 0x2000_4000;
        public bool JtagIs1V8 => false;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX);
            await mJtagSprite.ConnectAndRun();
            // Cached here because the slot getters below read only this field and never query the
            // flash themselves.
            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);
            // Reads the version back instead of assigning it, so the cache matches what the sprite
            // sees after the erase and write.
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() => mJtagSprite.GetGenericSerialPinKey();

        public Task<ushort?> GetFlashVersion() => mJtagSprite.GetGenericFlashVersion();

        public ISlot GetProgFlashFirmware() => null;

        /// <summary>
        /// The version offset is passed relative to the image start, 0x2000 - 0x1000 = 0x1000; this
        /// getter makes no flash-version check.
        /// </summary>
        public ISlot GetFirmware() => new Firmware(new Blob(mJtagSprite, 0x7000, 0x20000), FirmwareVersionOffset - FirmwareImageOffset);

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
            return new Data(new DataRecord(mJtagSprite, 0x000F_7000, 0x002C_6000, 0b0100_0000)); // each block has generous 64 bytes
        }

        public ISlot GetDebugFlags()
        {
            // Unlike the other getters, version 0 also yields null here: 0 gives null, 1 or 2
            // gives a slot, and 3 throws.
            if (mFlashVersion == null || mFlashVersion == 0) return null;
            if (mFlashVersion > mHighestFlashVersion) throw new IOException("Can't access Debug Flags for unknown flash version");
            return new DebugFlags(new State(mJtagSprite, 0x0008_7000, 0x4000, 0x20), 0x01, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
        }

        public IModem GetModem() => mJtagSprite;

        public async Task DisconnectSprite(Connection conX)
        {
            // After this, GetModem returns null, and slots need another ConnectSprite before they
            // are built.
            mJtagSprite = null;
            await conX.Halt();
        }
    }
}
