/*
 * Describes the G70-2G board on the STM32L08 base for device-management and RTT tools.
 * ConnectSprite creates a JtagSprite over the connection, starts it and stores the flash format
 * version it reads. The parameter, data and debug-flag getters validate that stored version before
 * building NVM slots over the same sprite. FormatSerialFlash erases the chip and writes the
 * version. DisconnectSprite clears the sprite and halts the core, so ConnectSprite must come
 * before any of these calls.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace OpenOCD.Targets.DM
{
    public class G70_2G : Generic.STM32L08, IDMTarget, IRTTTarget
    {
        /// <summary>
        /// Highest format version supported; FormatSerialFlash stamps it and the getters refuse
        /// anything above it.
        /// </summary>
        protected const UInt16 mHighestFlashVersion = 0;

        /// <summary>
        /// Stored flash version, set by ConnectSprite and FormatSerialFlash; null means
        /// GetFlashVersion returned no value.
        /// </summary>
        protected UInt16? mFlashVersion;

        /// <summary>
        /// One instance backs every slot and the modem; it is null outside a ConnectSprite and
        /// DisconnectSprite pair.
        /// </summary>
        protected JtagSprite mJtagSprite;

        public override string TargetName => "G70-2G";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
        {
            // Hands the same connection and timeout, default 4000, to BootTargetProbe.
            return this.BootTargetProbe(conX, timeout);
        }

        public Byte ProductId => 0x5D;

        /// <summary>
        /// Each read returns a new array, so callers cannot alter later results.
        /// </summary>
        public Byte[] HardwareRevs => new byte[] { 0x01 };

        public UInt32 BootVersionOffset => 0xFF4;
        public UInt32 FirmwareImageOffset => 0x1000;
        /// <summary>
        /// The firmware slot receives 0x2000 - 0x1000 = 0x1000 as its version offset.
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

            // Stored so the getters can check the version without another chip read.
            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);

            // The value is re-read so the field holds what the chip reports after the write.
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() => mJtagSprite.GetGenericSerialPinKey();
        public Task<UInt16?> GetFlashVersion() => mJtagSprite.GetGenericFlashVersion(0);
        
        public NVM.ISlot GetProgFlashFirmware()
        {
            // Always null; this board gives no programming-flash slot.
            return null;
        }

        public NVM.ISlot GetFirmware()
        {
            // Skips the version check, so firmware stays reachable when the version is unknown or
            // too high.
            return new NVM.Slots.Firmware(new NVM.Partitions.Blob(mJtagSprite, 0x7000, 0x40000), FirmwareVersionOffset - FirmwareImageOffset);
        }

        public NVM.ISlot GetAdminParams()
        {
            // Only 0 passes, since the limit is 0 and the type is unsigned; null throws too.
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion)
            {
                throw new IOException("Can't access AdminParams for unknown flash version");
            }

            // Differs from the SystemParams section only in its first two numbers.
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
            // An unknown version returns null rather than throwing; only a version above the limit
            // raises an exception.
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
            // The sprite doubles as the modem, so the result is null when no sprite is connected.
            return mJtagSprite;
        }

        public async Task DisconnectSprite(Connection conX)
        {
            // Cleared before halting, so the reference is gone even if Halt throws.
            mJtagSprite = null;
            await conX.Halt();
        }
    }
}
