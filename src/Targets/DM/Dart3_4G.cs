/*
 * Describes the Dart3-4G board on the NRF9160 base for device-management and RTT tools.
 * ConnectSprite creates a JtagSprite over the connection, runs it and caches the flash format
 * version. The parameter, data and debug-flag getters check that cache before wrapping regions of
 * the same sprite in NVM slots. FormatSerialFlash erases the chip and stamps the highest version.
 * DisconnectSprite drops the sprite and halts the core, so every getter needs a prior
 * ConnectSprite.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace OpenOCD.Targets.DM
{
    public class Dart3_4G : Generic.NRF9160, IDMTarget, IRTTTarget
    {
        /// <summary>
        /// Getters accept format versions up to 2.
        /// </summary>
        protected const UInt16 mHighestFlashVersion = 2;

        /// <summary>
        /// Cached result of GetFlashVersion, refreshed by ConnectSprite and FormatSerialFlash; a
        /// null value means the version could not be read.
        /// </summary>
        protected UInt16? mFlashVersion;

        /// <summary>
        /// Shared by every slot this class builds; it is null until ConnectSprite and again after
        /// DisconnectSprite.
        /// </summary>
        protected JtagSprite mJtagSprite;

        public override string TargetName => "Dart3-4G";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
        {
            // Forwards the caller's timeout, default 4000, to BootTargetProbe.
            return this.BootTargetProbe(conX, timeout);
        }

        public Byte ProductId => 0x5B;

        /// <summary>
        /// A fresh array on each read, so changes made by a caller do not carry over.
        /// </summary>
        public Byte[] HardwareRevs => new byte[] { 0x01 };

        public UInt32 BootVersionOffset => 0x200;
        public UInt32 FirmwareImageOffset => 0x8000;
        /// <summary>
        /// The version offset passed to the firmware slot is 0x9000 - 0x8000 = 0x1000.
        /// </summary>
        public UInt32 FirmwareVersionOffset => 0x9000;

        /// <summary>
        /// Passed as the third argument of the firmware slot.
        /// </summary>
        public byte FirmwareTargetByte => 0x00;

        public UInt32? JtagSpriteOffset => 0x20005000;
        public Boolean JtagIs1V8 => false;

        public UInt32 RTTLocationPointer => 0x10500;
        public UInt32 RTTSearchStartAddr => 0x20000000;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");
            await mJtagSprite.ConnectAndRun();

            // Cached so later getters can check the version without reading the chip.
            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);          // Flash version 2

            // Re-reading means the cache reflects what the chip returns after the stamp.
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() => mJtagSprite.GetGenericSerialPinKey();
        public Task<UInt16?> GetFlashVersion() => mJtagSprite.GetGenericFlashVersion(0);

        public NVM.ISlot GetProgFlashFirmware()
        {
            // Always null; callers have to cope with having no programming-flash slot.
            return null;
        }

        public NVM.ISlot GetFirmware()
        {
            // Built without a version check, so it works even when the version is null or too
            // high.
            return new NVM.Slots.Firmware(new NVM.Partitions.Blob(mJtagSprite, 0x7000, 0xB5000), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
        }

        public NVM.ISlot GetAdminParams()
        {
            // Versions 0, 1 and 2 pass; 3 or above throws, and so does null.
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion)
            {
                throw new IOException("Can't access AdminParams for unknown flash version");
            }

            // Same section shape as SystemParams except for the first two numbers.
            return new NVM.Slots.FlexiParam(new NVM.Partitions.SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
        }

        public NVM.ISlot GetSystemParams()
        {
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion)
            {
                throw new IOException("Can't access SystemParams for unknown flash version");
            }

            return new NVM.Slots.FlexiParam(new NVM.Partitions.SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
        }

        public NVM.ISlot GetDataSlot()
        {
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion)
            {
                throw new IOException("Can't access Data slot for unknown flash version");
            }

            return new NVM.Slots.Data(new NVM.Partitions.DataRecord(mJtagSprite, 0x217000, 0x1DB000, 0x40));
        }

        public NVM.ISlot GetDebugFlags()
        {
            // A null version returns null here instead of throwing, unlike the other getters; a
            // version above 2 still throws.
            if (mFlashVersion == null)
            {
                return null;
            }
            else if (mFlashVersion > mHighestFlashVersion)
            {
                throw new IOException("Can't access Debug Flags for unknown flash version");
            }

            return new NVM.Slots.DebugFlags(new NVM.Partitions.State(mJtagSprite, 0x167000, 0x4000, 0x20), 1, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
        }

        public Modem.IModem GetModem()
        {
            // Always null, so callers get no modem from this board.
            return null;
        }

        public async Task DisconnectSprite(Connection conX)
        {
            // Cleared first so the sprite is dropped even if Halt fails.
            mJtagSprite = null;
            await conX.Halt();
        }
    }
}
