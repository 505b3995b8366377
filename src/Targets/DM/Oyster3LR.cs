/*
 * Describes the Oyster3 LR board with fixed product, revision and offset values, plus slot
 * factories built over a JtagSprite. ConnectSprite starts the sprite and caches the version word
 * at 0x08080000. Both parameter slots are gated on that word being 0. Firmware always comes from
 * internal flash, and DisconnectSprite clears the sprite and halts the core.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;

namespace OpenOCD.Targets.DM
{
    public class Oyster3LR : Generic.STM32L08, IDMTarget
    {
        protected const ushort mHighestEEPROMVersion = 0;
        /// <summary>
        /// Filled through GetFlashVersion, which simply forwards to GetEEPROMVersion, so the flash
        /// and EEPROM versions are one value here.
        /// </summary>
        protected ushort? mEEPROMVersion;
        protected JtagSprite mJtagSprite;

        public override string TargetName => "Oyster3 LR";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
            => this.BootTargetProbe(conX, timeout);

        public byte ProductId => 98;
        public byte[] HardwareRevs => new byte[] { 0x01 };

        public uint BootVersionOffset => 0x00000FFC;
        public uint FirmwareImageOffset => 0x00001000;
        public uint FirmwareVersionOffset => 0x00002000;

        public uint? JtagSpriteOffset => 0x20001000;
        public bool JtagIs1V8 => false;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");

            await mJtagSprite.ConnectAndRun();

            this.mEEPROMVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() =>
            DMTargetExtentions.GetSTMLoRaSerialPinKey(mJtagSprite, 0x08080008);

        public Task<ushort?> GetEEPROMVersion() =>
            DMTargetExtentions.GetSTMFlashVersion(mJtagSprite, 0x08080000);

        /// <summary>
        /// A caller asking for a flash version gets the same word at 0x08080000.
        /// </summary>
        public Task<ushort?> GetFlashVersion() => GetEEPROMVersion();


        public NVM.ISlot GetProgFlashFirmware() =>
            new NVM.Slots.Firmware(
                new NVM.Partitions.STMFlash(this.mJtagSprite, 0x08000000, 0x30000, FirmwareImageOffset)
                , FirmwareVersionOffset - FirmwareImageOffset);

        /// <summary>
        /// No other firmware location exists for this board.
        /// </summary>
        public NVM.ISlot GetFirmware() => GetProgFlashFirmware();

        /// <summary>
        /// Uses the same EEPROM sections as the CableDrum version 1 settings and YabbyLR: 0x44
        /// bytes for admin and 0x1a0 bytes for system.
        /// </summary>
        public NVM.ISlot GetAdminParams() =>
            mEEPROMVersion == null || mEEPROMVersion > mHighestEEPROMVersion ?
            throw new IOException("Can't access AdminParams for unknown EEPROM version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.STMSafeSection(this.mJtagSprite, 0x08080048, 0x0808008c, 0x44));

        public NVM.ISlot GetSystemParams() =>
            mEEPROMVersion == null || mEEPROMVersion > mHighestEEPROMVersion ?
            throw new IOException("Can't access SystemParams for unknown EEPROM version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.STMSafeSection(this.mJtagSprite, 0x080800c0, 0x08080260, 0x1a0));

        public NVM.ISlot GetDataSlot() => null;

        public NVM.ISlot GetDebugFlags() => null;

        public Modem.IModem GetModem() => null;

        public async Task DisconnectSprite(Connection conX)
        {
            // Any getter called after this needs a fresh ConnectSprite.
            this.mJtagSprite = null;

            await conX.Halt();
        }
    }
}
