/*
 * Describes a model on an STM32L08 base whose JTAG link runs at 1.8 V and whose helper doubles as
 * the modem interface. ConnectSprite creates and starts the JtagSprite and caches the flash
 * version. The slot getters then map fixed regions and refuse any version other than 0. GetModem
 * returns the same helper object, so modem access shares the sprite's lifetime: it exists only
 * between ConnectSprite and DisconnectSprite. FormatSerialFlash erases the chip and stamps version
 * 0 so the checks pass again.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using OpenOCD.Modem;
using OpenOCD.Targets.Generic;

namespace OpenOCD.Targets.DM
{
    /// <summary>
    /// Remora3 Global on STM32L08; it exposes the helper program as its modem.
    /// </summary>
    public class Remora3_Global : STM32L08, IDMTarget, IRTTTarget
    {
        /// <summary>
        /// With 0 as the highest version, only flash version 0 passes the checks below.
        /// </summary>
        protected const ushort mHighestFlashVersion = 0;
        protected ushort? mFlashVersion = null;
        protected JtagSprite mJtagSprite = null;

        #region ITarget memeber functions

        public override string TargetName => "Remora3 Global";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
        {
            return this.BootTargetProbe(conX, timeout);
        }

        #endregion

        #region IDMTarget memeber functions

        public byte ProductId => 107;
        public byte[] HardwareRevs => new byte[] { 1 };
        public uint BootVersionOffset => 0xFFC;
        public uint FirmwareImageOffset => 4096;
        public uint FirmwareVersionOffset => 8192;
        /// <summary>
        /// This sits much lower in RAM than the 0x20005000 used by several other models.
        /// </summary>
        public uint? JtagSpriteOffset => 0x20001E00;
        /// <summary>
        /// This is the only model of these four that reports a 1.8 V JTAG level.
        /// </summary>
        public bool JtagIs1V8 => true;
        public uint RTTLocationPointer => 0x1FFC;
        public uint RTTSearchStartAddr => 0x20000000;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");
            await mJtagSprite.ConnectAndRun();

            // Check the state of flash, but don't format it as in this phase as it's just an app, not the run environment
            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await DMTargetExtentions.SetGenericFlashVersion(mJtagSprite, 0, mHighestFlashVersion);
            mFlashVersion = await GetFlashVersion(); // Needed for NVM addr calcs
        }

        public Task<SerialPinKey> GetSerialPinKey()
        {
            return DMTargetExtentions.GetGenericSerialPinKey(mJtagSprite);
        }

        public Task<ushort?> GetFlashVersion()
        {
            return DMTargetExtentions.GetGenericFlashVersion(mJtagSprite, 0);
        }

        public ISlot GetProgFlashFirmware()
        {
            return null;
        }

        public ISlot GetFirmware()
        {
            // The version position is 8192 - 4096 = 4096; the blob arguments evaluate to 28672 and
            // 262144.
            return new Firmware(new Blob(mJtagSprite, 28 * 1024, 256 * 1024), FirmwareVersionOffset - FirmwareImageOffset);
        }

        public ISlot GetAdminParams()
        {
            if (mFlashVersion is null || mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access AdminParams for unknown flash version");

            return new FlexiParam(new SafeSection(mJtagSprite, 20 * 1024, 4 * 6 * 1024, 4 * 1024));
        }

        public ISlot GetSystemParams()
        {
            if (mFlashVersion is null || mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access SystemParams for unknown flash version");

            return new FlexiParam(new SafeSection(mJtagSprite, 4 * 1024, 2 * 4 * 1024, 4 * 1024));
        }

        public ISlot GetDataSlot()
        {
            if (mFlashVersion is null || mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access Data slot for unknown flash version");

            // The arguments evaluate to 1585152 and 5120000, with 64 as the last argument.
            return new Data(new DataRecord(mJtagSprite, 1548 * 1024, 5000 * 1024, 64));
        }

        public ISlot GetDebugFlags()
        {
            // An unread version gives null here, while version 1 or higher throws below.
            if (mFlashVersion is null)
                return null;

            if (mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access Debug Flags for unknown flash version");

            // The flag pattern here is ten bytes, one longer than on most other models.
            return new DebugFlags(new State(mJtagSprite, 988 * 1024, 16 * 1024, 32), 1,
                new byte[] { 0x01, 0xaa, 0xaa, 0xaa, 0xaa, 0x00, 0x00, 0x00, 0x00, 0x00 });
        }

        public IModem GetModem()
        {
            // Of these four models, only this one returns a modem. It is the current helper field,
            // so the result is null before ConnectSprite or after DisconnectSprite.
            return mJtagSprite;
        }

        public async Task DisconnectSprite(Connection conX)
        {
            // Clearing the field also means a later GetModem call returns null.
            mJtagSprite = null; // Can't cleanly disconnect due to protection
            await conX.Halt();
        }

        #endregion
    }

}
