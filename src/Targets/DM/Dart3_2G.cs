/*
 * Describes the Dart3-2G board on the STM32L08 base for device-management and RTT tools.
 * ConnectSprite creates a JtagSprite over the connection, starts it and caches the flash format
 * version it reads. The parameter, data and debug-flag getters check that cached version before
 * building NVM slots over the same sprite. FormatSerialFlash erases the chip and stamps a new
 * version. DisconnectSprite drops the sprite and halts the core, so ConnectSprite has to run
 * before any getter or FormatSerialFlash.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace OpenOCD.Targets.DM
{
    public class Dart3_2G : Generic.STM32L08, IDMTarget, IRTTTarget
    {
        /// <summary>
        /// Highest storage format version this layout supports; FormatSerialFlash stamps it and the
        /// slot getters refuse anything above it.
        /// </summary>
        protected const UInt16 mHighestFlashVersion = 0;

        /// <summary>
        /// Cached format version, set at connect and after formatting; it is null when
        /// GetFlashVersion returns null, and the getters treat that as unknown.
        /// </summary>
        protected UInt16? mFlashVersion;

        /// <summary>
        /// Set by ConnectSprite and cleared by DisconnectSprite; every slot and GetModem are built
        /// on this one instance.
        /// </summary>
        protected JtagSprite mJtagSprite;

        public override string TargetName => "Dart3-2G";

        /// <summary>
        /// Passes the caller's timeout, default 4000, straight to BootTargetProbe.
        /// </summary>
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
        {
            return this.BootTargetProbe(conX, timeout);
        }

        public Byte ProductId => 0x5E;

        /// <summary>
        /// A new array is built on each read, so a caller that changes it does not affect later
        /// reads.
        /// </summary>
        public Byte[] HardwareRevs => new byte[] { 0x01 };

        public UInt32 BootVersionOffset => 0xFF4;
        public UInt32 FirmwareImageOffset => 0x1000;
        /// <summary>
        /// The firmware slot gets FirmwareVersionOffset minus FirmwareImageOffset, here 0x2000 -
        /// 0x1000 = 0x1000.
        /// </summary>
        public UInt32 FirmwareVersionOffset => 0x2000;

        public UInt32? JtagSpriteOffset => 0x20001E00;
        public Boolean JtagIs1V8 => false;

        public UInt32 RTTLocationPointer => 0x1FFC;
        public UInt32 RTTSearchStartAddr => 0x20000000;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");
            await mJtagSprite.ConnectAndRun();

            // Cached so the getters can check the version without querying the chip again.
            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);

            // Re-reading makes the cache hold what the chip now reports rather than the constant
            // just written.
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() => mJtagSprite.GetGenericSerialPinKey();
        public Task<UInt16?> GetFlashVersion() => mJtagSprite.GetGenericFlashVersion(0);

        public NVM.ISlot GetProgFlashFirmware()
        {
            // Always null, so callers must handle a missing programming-flash slot.
            return null;
        }

        public NVM.ISlot GetFirmware()
        {
            // No version check here, so the firmware slot is available even when the flash version
            // is null or too high.
            return new NVM.Slots.Firmware(new NVM.Partitions.Blob(mJtagSprite, 0x7000, 0x40000), FirmwareVersionOffset - FirmwareImageOffset);
        }

        public NVM.ISlot GetAdminParams()
        {
            // With a limit of 0 and an unsigned type, only version 0 passes; null throws as well.
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion)
            {
                throw new IOException("Can't access AdminParams for unknown flash version");
            }

            // AdminParams and SystemParams use the same section shape and differ only in the first
            // two numbers.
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

            return new NVM.Slots.Data(new NVM.Partitions.DataRecord(mJtagSprite, 0x137000, 0x2A9000, 0x40));
        }

        public NVM.ISlot GetDebugFlags()
        {
            // Unlike the other getters, an unknown version gives null instead of an exception,
            // while a version above the limit still throws.
            if (mFlashVersion == null)
            {
                return null;
            }
            else if (mFlashVersion > mHighestFlashVersion)
            {
                throw new IOException("Can't access Debug Flags for unknown flash version");
            }

            return new NVM.Slots.DebugFlags(new NVM.Partitions.State(mJtagSprite, 0xA7000, 0x4000, 0x20), 1, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
        }

        public Modem.IModem GetModem()
        {
            // The sprite itself acts as the modem, so this is null before ConnectSprite and after
            // DisconnectSprite.
            return mJtagSprite;
        }

        public async Task DisconnectSprite(Connection conX)
        {
            // Cleared before the halt, so the reference is dropped even if Halt throws.
            mJtagSprite = null;
            await conX.Halt();
        }
    }
}
