/*
 * Describes the G150-Global board, an EFM32 target that the shared boot probe matches by product
 * id 108. It maps its serial flash into firmware, parameter, data and debug slots through a JTAG
 * sprite. ConnectSprite creates and starts the sprite and caches the flash version. The Admin,
 * System, Data and Debug Flags getters read that version as a high-byte major number and a
 * low-byte state number and compare each against a fixed limit. GetModem hands out the sprite
 * itself.
 */
using System.IO;
using System.Threading.Tasks;

using OpenOCD.Modem;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using OpenOCD.Targets.Generic;
using OpenOCD.Targets;

namespace OpenOCD.Targets.DM
{
    public class G150_Global : EFM32, IDMTarget
    {
        #region DM Target

        #region ITarget

        public override string TargetName => "G150-Global";
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
            => DMTargetExtentions.BootTargetProbe(this, conX, timeout);

        #endregion
        #region IDMTarget
        #region Properties
        /// <summary>
        /// Identifiers used by BootTargetProbe to match this board. They must stay unique among the
        /// RENRITIA targets.
        /// </summary>
        public byte ProductId => 108;

        public byte[] HardwareRevs => new byte[] { 1 };

        public uint BootVersionOffset => 0xffc;

        public uint FirmwareImageOffset => 0x1000;

        public uint FirmwareVersionOffset => 0x2000;

        public uint? JtagSpriteOffset => 0x2000_5000;

        public bool JtagIs1V8 => false;

        #endregion
        #region Modem Functions
        protected JtagSprite mJtagSprite;

        /// <summary>
        /// The stored version packs the major number in its high byte and the state number in its
        /// low byte. Both parts must be at or below these limits.
        /// </summary>
        protected const byte mHighestFlashMajorVersion = 0x01;
        protected const byte mHighestFlashStateVersion = 0x00;

        /// <summary>
        /// Null until ConnectSprite reads it. While null, the Admin, System and Data getters throw
        /// and GetDebugFlags returns null.
        /// </summary>
        protected ushort? mFlashVersion;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX);
            await mJtagSprite.ConnectAndRun();

            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip(0);
            // 0x0100 is major 1, state 0, the highest pair the getters accept, so a freshly
            // formatted chip passes their checks.
            await mJtagSprite.SetGenericFlashVersion(0, 0x0100);
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey()
            => mJtagSprite.GetGenericSerialPinKey();

        public Task<ushort?> GetFlashVersion()
            => mJtagSprite.GetGenericFlashVersion(0);

        public ISlot GetProgFlashFirmware()
        {
            return null;
        }

        public ISlot GetFirmware()
        {
            // The blob is given 7 * 4096 = 0x7000 and 128 * 4096 = 0x80000, and the version lies
            // 0x2000 - 0x1000 = 0x1000 into the image. No target byte is passed, unlike on the
            // nRF9160 boards.
            return new Firmware(new Blob(mJtagSprite, 7 * 4096, 128 * 4096), FirmwareVersionOffset - FirmwareImageOffset);
        }

        public ISlot GetAdminParams()
        {
            // Example: 0x0100 gives major 1 and state 0 and passes. 0x0101 fails because state 1 >
            // 0, and 0x0200 fails because major 2 > 1.
            if (!mFlashVersion.HasValue || (mFlashVersion >> 8) > mHighestFlashMajorVersion
                || (mFlashVersion & 0x00ff) > mHighestFlashStateVersion)
            {
                throw new IOException("Can't access AdminParams for unknown flash version");
            }
            return new FlexiParam(new SafeSection(mJtagSprite, 5 * 4096, 6 * 4096, 4096));
        }

        public ISlot GetSystemParams()
        {
            if (!mFlashVersion.HasValue || (mFlashVersion >> 8) > mHighestFlashMajorVersion
                || (mFlashVersion & 0x00ff) > mHighestFlashStateVersion)
            {
                throw new IOException("Can't access SystemParams for unknown flash version");
            }
            return new FlexiParam(new SafeSection(mJtagSprite, 1 * 4096, 2 * 4096, 4096));
        }
        public ISlot GetDataSlot()
        {
            if (!mFlashVersion.HasValue || (mFlashVersion >> 8) > mHighestFlashMajorVersion
                || (mFlashVersion & 0x00ff) > mHighestFlashStateVersion)
            {
                throw new IOException("Can't access Data slot for unknown flash version");
            }
            return new Data(new DataRecord(mJtagSprite, 0x209000, 0x554000, 64));
        }
        public ISlot GetDebugFlags()
        {
            // A missing version yields no slot here instead of an exception. Only a known version
            // beyond either limit throws.
            if (!mFlashVersion.HasValue)
                return null;
            if ((mFlashVersion >> 8) > mHighestFlashMajorVersion
                || (mFlashVersion & 0x00ff) > mHighestFlashStateVersion)
            {
                throw new IOException("Can't access Debug Flags for unknown flash version");
            }
            return new DebugFlags(new State(mJtagSprite, 0x159000, 0x4000, 32), 1, new byte[] { 1, 0xAA, 0xAA, 0xAA, 0xAA, 0, 0, 0,0, 0});
        }

        /// <summary>
        /// Returns the sprite as the modem, so the result is null before ConnectSprite and after
        /// DisconnectSprite.
        /// </summary>
        public IModem GetModem()
            => mJtagSprite;

        public async Task DisconnectSprite(Connection conX)
        {
            // Cleared before the halt, so slots, GetModem and any further sprite calls need a new
            // ConnectSprite.
            mJtagSprite = null;
            await conX.Halt();
        }
        #endregion
        #endregion
        #endregion
    }
}
