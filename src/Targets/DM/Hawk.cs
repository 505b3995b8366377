/*
 * Describes the Hawk board, an nRF9160 target that the shared boot probe matches by product id
 * 100. It maps its serial flash into firmware, parameter, data and debug slots through a JTAG
 * sprite. ConnectSprite must run first: it starts the sprite and caches the flash version, which
 * the Admin, System, Data and Debug Flags getters require to be exactly 0. Its firmware, data and
 * debug regions are larger or placed differently than on the Dart3 and G70 boards.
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
    public class Hawk : NRF9160, IRTTTarget, IDMTarget
    {
        #region DM Target

        #region ITarget

        public override string TargetName => "Hawk";
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
            => DMTargetExtentions.BootTargetProbe(this, conX, timeout);

        #endregion
        #region IDMTarget
        #region Properties
        public byte ProductId => 100;

        public byte[] HardwareRevs => new byte[] { 1 };

        public uint BootVersionOffset => 0x200;

        public uint FirmwareImageOffset => 0x08000;

        public uint FirmwareVersionOffset => 0x09000;
        public byte FirmwareTargetByte => 0x00;

        /// <summary>
        /// The sprite location differs from most other nRF9160 boards, which use 0x20020000.
        /// </summary>
        public uint? JtagSpriteOffset => 0x2000_5000;

        public bool JtagIs1V8 => false;

        public uint RTTSearchStartAddr => 0x2000_0000;

        public uint RTTLocationPointer => 0x1_0500;

        #endregion
        #region Modem Functions
        /// <summary>
        /// Set by ConnectSprite and cleared by DisconnectSprite. Every slot built below reads and
        /// writes through it.
        /// </summary>
        protected JtagSprite mJtagSprite;

        /// <summary>
        /// Only a stored version of 0 passes the getters. FormatSerialFlash writes this value after
        /// erasing the chip.
        /// </summary>
        protected const ushort mHighestFlashVersion = 0x0000;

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
            await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);
            // Re-reads the version so the getters use what the chip now reports.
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
            // The image starts at 0x7000 and is sized 256 * 4096 = 1 MiB, larger than on the Dart3
            // and G70 boards.
            return new Firmware(new Blob(mJtagSprite, 7 * 4096, 256 * 4096), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
        }

        public ISlot GetAdminParams()
        {
            // Example: a stored version of 1 throws here, as does an unread version.
            if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access AdminParams for unknown flash version");
            return new FlexiParam(new SafeSection(mJtagSprite, 5 * 4096, 6 * 4096, 4096));
        }

        public ISlot GetSystemParams()
        {
            if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access SystemParams for unknown flash version");
            return new FlexiParam(new SafeSection(mJtagSprite, 1 * 4096, 2 * 4096, 4096));
        }
        public ISlot GetDataSlot()
        {
            if (!mFlashVersion.HasValue || mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access Data slot for unknown flash version");
            // The data record is given 0x252000 and 0x546000 (1350 * 4096), where the Dart3 and
            // G70 boards use 0x217000 and 475 * 4096.
            return new Data(new DataRecord(mJtagSprite, 0x252000, 0x546000, 64));
        }
        public ISlot GetDebugFlags()
        {
            // A missing version gives no slot instead of an exception. Only a known version above
            // 0 throws.
            if (!mFlashVersion.HasValue)
                return null;
            if (mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access Debug Flags for unknown flash version");
            // The debug flag region is sized 0x10000 here, against 0x4000 on most other boards.
            return new DebugFlags(new State(mJtagSprite, 0x232000, 0x10000, 32), 1, new byte[] { 1, 0xAA, 0xAA, 0xAA, 0xAA, 0, 0, 0, 0 });
        }

        public IModem GetModem() => null;

        public async Task DisconnectSprite(Connection conX)
        {
            // Cleared before the halt, so ConnectSprite must run again before any slot is used.
            mJtagSprite = null;
            await conX.Halt();
        }
        #endregion
        #endregion
        #endregion
    }
}
