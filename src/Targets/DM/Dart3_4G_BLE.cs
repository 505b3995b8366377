/*
 * Describes the Dart3-4G-BLE board, an nRF9160 target that the shared boot probe matches by
 * product id 116. It maps the board's serial flash into firmware, parameter, data and debug slots
 * through a JTAG sprite helper. ConnectSprite has to run first: it creates and starts the sprite
 * and caches the flash version, which the Admin, System, Data and Debug Flags getters check before
 * they build a slot. RunSprite loads a helper image into RAM and starts it. DisconnectSprite drops
 * the sprite and halts the core.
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
    public class Dart3_4G_BLE : NRF9160, IRTTTarget, IDMTarget, ISIMTestable
    {
        #region DM Target

        #region ITarget

        public override string TargetName => "Dart3-4G-BLE";
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
            => DMTargetExtentions.BootTargetProbe(this, conX, timeout);

        #endregion
        #region IDMTarget
        #region Properties
        public byte ProductId => 116;

        public byte[] HardwareRevs => new byte[] { 1 };

        public uint BootVersionOffset => 0x200;

        public uint FirmwareImageOffset => 0x08000;

        public uint FirmwareVersionOffset => 0x09000;
        public byte FirmwareTargetByte => 0x00;

        public uint? JtagSpriteOffset => 0x2002_0000;

        public bool JtagIs1V8 => false;

        public uint RTTSearchStartAddr => 0x2000_0000;

        public uint RTTLocationPointer => 0x1_0500;

        #endregion
        #region Modem Functions
        /// <summary>
        /// Set by ConnectSprite and cleared by DisconnectSprite. The firmware, parameter, data and
        /// debug slots and GetSimInfo all read through it, so they need a connected sprite.
        /// </summary>
        protected JtagSprite mJtagSprite;

        /// <summary>
        /// The getters accept only a stored version of exactly 0, and FormatSerialFlash writes this
        /// same value after erasing.
        /// </summary>
        protected const ushort mHighestFlashVersion = 0x0000;

        /// <summary>
        /// Null until ConnectSprite reads it. While it is null, the Admin, System and Data getters
        /// throw and GetDebugFlags returns null.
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
            // Re-reads the version after writing it, so the getters see what the chip now holds
            // rather than the value that was written.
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
            // The blob is given 7 * 4096 = 0x7000 and 181 * 4096 = 0xB5000. The version field lies
            // 0x9000 - 0x8000 = 0x1000 bytes into the image. This getter does not check the flash
            // version.
            return new Firmware(new Blob(mJtagSprite, 7 * 4096, 181 * 4096), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
        }

        public ISlot GetAdminParams()
        {
            // With the limit at 0, a stored version of 1 or more throws, as does an unread
            // version.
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
            return new Data(new DataRecord(mJtagSprite, 0x217000, 475 * 4096, 64));
        }
        public ISlot GetDebugFlags()
        {
            // Unlike the other getters, a missing version gives no slot instead of an exception.
            // Only a known version above the limit throws.
            if (!mFlashVersion.HasValue)
                return null;
            if (mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access Debug Flags for unknown flash version");
            return new DebugFlags(new State(mJtagSprite, 0x167000, 0x4000, 32), 1, new byte[] { 1, 0xAA, 0xAA, 0xAA, 0xAA, 0, 0, 0, 0 });
        }

        public IModem GetModem() => null;

        public async Task DisconnectSprite(Connection conX)
        {
            // The field is cleared before the halt, so ConnectSprite must run again before any
            // slot or GetSimInfo is used.
            mJtagSprite = null;
            await conX.Halt();
        }

        public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
        {
            if (!await conX.TryConnectTarget(true, timeout)) throw new IOException("Nrf9160RunSprite failed!");

            await conX.LoadAxfFile(pathToAxf, timeout);

            //hack to fix VTOR
            uint stackPointer = await conX.ReadWord(0x20030000, timeout);
            // The first two words of a Cortex-M vector table are the initial stack pointer and the
            // reset handler address. Loading sp and pc from 0x20030000 and 0x20030004 therefore
            // starts the loaded image the way a reset would.
            await conX.SetReg("sp", stackPointer, timeout);
            uint programCounter = await conX.ReadWord(0x20030004, timeout);
            await conX.SetReg("pc", programCounter, timeout);
            // 0xE000ED08 is the Cortex-M VTOR register. It points the vector table at the helper's
            // table at 0x20030000 so interrupts use the RAM table.
            await conX.WriteWord(0xE000ED08, 0x20030000, timeout);

            await conX.Resume(timeout);
        }

        public async Task<SimInfo> GetSimInfo()
        {
            // Goes through the sprite, so ConnectSprite must have run first.
            return await mJtagSprite.ReadSimInfo();
        }

        #endregion
        #endregion
        #endregion
    }
}
