/*
 * Describes the G70-4G board on the NRF9160 base for device-management and RTT tools.
 * ConnectSprite builds a JtagSprite over the connection, runs it and caches the flash format
 * version. Before returning NVM slots over that sprite, the parameter, data and debug-flag getters
 * check the cached version. FormatSerialFlash erases the chip and stamps the highest version.
 * DisconnectSprite clears the sprite and halts the core, so these calls depend on an earlier
 * ConnectSprite.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace OpenOCD.Targets.DM
{
    public class G70_4G : Generic.NRF9160, IDMTarget, IRTTTarget
    {
        /// <summary>
        /// Slot getters accept versions 0 through 2.
        /// </summary>
        protected const UInt16 mHighestFlashVersion = 2;

        /// <summary>
        /// Cached format version; null when GetFlashVersion returns no value, which most getters
        /// reject.
        /// </summary>
        protected UInt16? mFlashVersion;

        /// <summary>
        /// The single sprite that every slot wraps; it is null before ConnectSprite and after
        /// DisconnectSprite.
        /// </summary>
        protected JtagSprite mJtagSprite;

        public override string TargetName => "G70-4G";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
        {
            // Passes the connection and timeout, default 4000, through to BootTargetProbe.
            return this.BootTargetProbe(conX, timeout);
        }

        public Byte ProductId => 0x59;

        /// <summary>
        /// Built anew on each read, so a caller's edits do not persist.
        /// </summary>
        public Byte[] HardwareRevs => new byte[] { 0x01 };

        public UInt32 BootVersionOffset => 0x200;
        public UInt32 FirmwareImageOffset => 0x8000;
        /// <summary>
        /// Gives the firmware slot a version offset of 0x9000 - 0x8000 = 0x1000.
        /// </summary>
        public UInt32 FirmwareVersionOffset => 0x9000;

        /// <summary>
        /// Passed to the firmware slot as its third argument.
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

            // Cached so the getters need no further chip reads.
            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);          // Flash version 2

            // Re-read so the cache holds the chip's answer after stamping.
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() => mJtagSprite.GetGenericSerialPinKey();
        public Task<UInt16?> GetFlashVersion() => mJtagSprite.GetGenericFlashVersion(0);

        public NVM.ISlot GetProgFlashFirmware()
        {
            // Always null; there is no programming-flash slot to return.
            return null;
        }

        public NVM.ISlot GetFirmware()
        {
            // No version check, so this works even with an unknown or too-high version.
            return new NVM.Slots.Firmware(new NVM.Partitions.Blob(mJtagSprite, 0x7000, 0xB5000), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
        }

        public NVM.ISlot GetAdminParams()
        {
            // Versions 0 through 2 pass; null or 3 and above throws.
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion)
            {
                throw new IOException("Can't access AdminParams for unknown flash version");
            }

            // Shares its section shape with SystemParams apart from the first two numbers.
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
            // Null returns null here instead of throwing; versions above 2 still throw.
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
            // Always null; no modem is exposed for this board.
            return null;
        }

        public async Task DisconnectSprite(Connection conX)
        {
            // Dropped before the halt, so the reference is gone even if Halt throws.
            mJtagSprite = null;
            await conX.Halt();
        }
    }
}
