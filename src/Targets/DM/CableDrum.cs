/*
 * Describes the Cable Drum Tracker board with fixed product, revision, offset and RTT values, plus
 * slot factories built over a JtagSprite. ConnectSprite must run first. It creates and starts the
 * sprite, decides from the serial whether the bootloader is old, and caches the EEPROM and flash
 * versions that gate the parameter slots. On an old bootloader with an EEPROM version but no flash
 * version, it copies the version 1 EEPROM parameters into flash. DisconnectSprite drops the sprite
 * and halts the core.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;

namespace OpenOCD.Targets.DM
{
    public class CableDrum : Generic.STM32L08, IDMTarget, IRTTTarget
    {
        /// <summary>
        /// Only version 0 of each layout is accepted: the slot getters throw when a cached version
        /// is null or above these limits.
        /// </summary>
        protected const ushort mHighestEepromVersion = 0;
        protected const ushort mHighestFlashVersion = 0;
        /// <summary>
        /// Set by ConnectSprite, and for flash also by FormatSerialFlash; the slot getters check
        /// only these cached values, not the target.
        /// </summary>
        protected ushort? mEepromVersion;
        protected ushort? mFlashVersion;
        /// <summary>
        /// Decides whether GetFirmware uses the internal flash slot, and whether ConnectSprite may
        /// copy the EEPROM settings.
        /// </summary>
        protected bool mIsOldBootloader;
        protected JtagSprite mJtagSprite;

        public override string TargetName => "Cable Drum Tracker";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
            => this.BootTargetProbe(conX, timeout);

        public byte ProductId => 84;
        public byte[] HardwareRevs => new byte[] { 0x01 };

        public uint BootVersionOffset => 0x00000FFC;
        public uint FirmwareImageOffset => 0x00001000;
        public uint FirmwareVersionOffset => 0x00002000;

        public uint? JtagSpriteOffset => 0x20001E00;
        public bool JtagIs1V8 => false;

        public uint RTTLocationPointer => 0x00001FFC;
        public uint RTTSearchStartAddr => 0x20000000;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");

            await mJtagSprite.ConnectAndRun();

            // The serial is read through the sprite, so this has to follow ConnectAndRun.
            var pinKey = await this.GetSerialPinKey();

            // Serials at or below this fixed threshold count as old bootloaders; any higher serial
            // takes the newer path.
            mIsOldBootloader = pinKey.Serial <= 0x70B3D57050010F0F;

            this.mEepromVersion = await GetEEPROMVersion();
            this.mFlashVersion = await GetFlashVersion();

            // Check for unflashed old bootloaders
            if (mIsOldBootloader && this.mEepromVersion != null && this.mFlashVersion == null)
            {
                // This is set before the writes below because GetAdminParams and GetSystemParams
                // throw while mFlashVersion is null.
                this.mFlashVersion = 0x0000;

                // Copy admin from EEPROM V1 => Flash
                var oldAdminParams = await this.GetV1EepromAdminParams().Read();

                // Each flash copy is stamped with the current time, not with any time read from
                // EEPROM.
                await this.GetAdminParams().Write(Timestamp.CurrentTimestamp(), oldAdminParams);

                var oldSysParams = await this.GetV1EepromSystemParams().Read();

                await this.GetSystemParams().Write(Timestamp.CurrentTimestamp(), oldSysParams);

                // Now set the flash version to 0x0000
                await DMTargetExtentions.SetGenericFlashVersion(this.mJtagSprite, 0, 0x0000);
            }
        }

        /// <summary>
        /// Reads 8 bytes past the version word that GetEEPROMVersion reads at 0x08080000.
        /// </summary>
        public Task<SerialPinKey> GetSerialPinKey() =>
            DMTargetExtentions.GetSTMLoRaSerialPinKey(mJtagSprite, 0x08080008);

        public Task<ushort?> GetEEPROMVersion() =>
            DMTargetExtentions.GetSTMFlashVersion(mJtagSprite, 0x08080000);

        // Upgradeable firmware slot
        public NVM.ISlot GetProgFlashFirmware() =>
            new NVM.Slots.Firmware(
                new NVM.Partitions.STMFlash(this.mJtagSprite, 0x08000000, 0x30000, FirmwareImageOffset)
                , FirmwareVersionOffset - FirmwareImageOffset);

        // Version 1 settings...
        public NVM.ISlot GetV1EepromAdminParams() =>
            this.mEepromVersion == null || this.mEepromVersion > mHighestEepromVersion ?
            throw new IOException("Can't access AdminParams for unknown eeprom version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.STMSafeSection(this.mJtagSprite, 0x08080048, 0x0808008c, 0x44));

        /// <summary>
        /// The second address sits exactly the size argument past the first (0x08080260 −
        /// 0x080800c0 = 0x1a0), as in the admin section (0x8c − 0x48 = 0x44).
        /// </summary>
        public NVM.ISlot GetV1EepromSystemParams() =>
            this.mEepromVersion == null || this.mEepromVersion > mHighestEepromVersion ?
            throw new IOException("Can't access SystemParams for unknown eeprom version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.STMSafeSection(this.mJtagSprite, 0x080800c0, 0x08080260, 0x1a0));

        /// <summary>
        /// Erases chip 0 and writes version 0 at the offset GetFlashVersion reads. It then re-reads
        /// that version so the flash parameter getters check the fresh value.
        /// </summary>
        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip(0);

            await DMTargetExtentions.SetGenericFlashVersion(mJtagSprite, 0, mHighestFlashVersion);

            this.mFlashVersion = await GetFlashVersion();
        }

        public Task<ushort?> GetFlashVersion() =>
            DMTargetExtentions.GetGenericFlashVersion(mJtagSprite, 0);

        public NVM.ISlot GetFirmware()
        {
            // Old bootloaders keep firmware in the internal flash slot. Otherwise a Blob partition
            // from 0x1000 is used, with the same version offset 0x2000 − 0x1000 = 0x1000.
            if (mIsOldBootloader)
                return this.GetProgFlashFirmware();
            else
                return new NVM.Slots.Firmware(
                    new NVM.Partitions.Blob(this.mJtagSprite, 0x1000, 0x31000)
                    , FirmwareVersionOffset - FirmwareImageOffset);
        }

        /// <summary>
        /// The flash parameter sections start at 0x32000 and 0x34000, each spanning 0x1000 between
        /// its two addresses, and can only be reached with a cached flash version of 0.
        /// </summary>
        public NVM.ISlot GetAdminParams() =>
            this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion ?
            throw new IOException("Can't access AdminParams for unknown flash version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.SafeSection(this.mJtagSprite, 0x32000, 0x33000, 0x1000));

        public NVM.ISlot GetSystemParams() =>
            this.mFlashVersion == null || this.mFlashVersion > mHighestFlashVersion ?
            throw new IOException("Can't access SystemParams for unknown flash version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.SafeSection(this.mJtagSprite, 0x34000, 0x35000, 0x1000));

        /// <summary>
        /// The slots and modem this board lacks are returned as null rather than thrown.
        /// </summary>
        public NVM.ISlot GetDataSlot() => null;

        public NVM.ISlot GetDebugFlags() => null;

        public Modem.IModem GetModem() => null;

        public async Task DisconnectSprite(Connection conX)
        {
            // The sprite is cleared before halting, so every getter that uses it needs
            // ConnectSprite to run again.
            this.mJtagSprite = null;

            await conX.Halt();
        }
    }
}
