/*
 * Describes the Yabby Edge LR board. It has fixed product, revision, offset and RTT values, slot
 * factories over a JtagSprite, and a few LR1110 helpers. ConnectSprite starts the sprite and
 * caches the version word at 0x08080000, which gates both parameter slots. The firmware, serial
 * and LR1110 SPI access all go through the sprite, so ConnectSprite has to run before them.
 * DisconnectSprite clears the sprite and halts the core.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;

using OpenOCD.SPI;

namespace OpenOCD.Targets.DM
{
    public class YabbyLR : Generic.STM32L08, IDMTarget, IRTTTarget, ILR1110Target
    {
        protected const ushort mHighestFlashVersion = 0;
        protected ushort? mFlashVersion;
        protected JtagSprite mJtagSprite;

        public override string TargetName => "Yabby Edge LR";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
            => this.BootTargetProbe(conX, timeout);

        public byte ProductId => 86;

        /// <summary>
        /// Two hardware revisions, 0x01 and 0x02, are accepted, where the other boards here list
        /// one.
        /// </summary>
        public byte[] HardwareRevs => new byte[] { 0x01, 0x02 };

        public uint BootVersionOffset => 0x00000FFC;
        public uint FirmwareImageOffset => 0x00001000;
        public uint FirmwareVersionOffset => 0x00002000;

        public uint? JtagSpriteOffset => 0x20002700;
        public bool JtagIs1V8 => false;

        public uint RTTLocationPointer => 0x00001FFC;
        public uint RTTSearchStartAddr => 0x20000000;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");

            await mJtagSprite.ConnectAndRun();

            this.mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() =>
            DMTargetExtentions.GetSTMLoRaSerialPinKey(mJtagSprite, 0x08080008);

        /// <summary>
        /// The word read here becomes mFlashVersion, and only a value of 0 opens the parameter
        /// slots.
        /// </summary>
        public Task<ushort?> GetFlashVersion() =>
            DMTargetExtentions.GetSTMFlashVersion(mJtagSprite, 0x08080000);

        public NVM.ISlot GetProgFlashFirmware() =>
            new NVM.Slots.Firmware(
                new NVM.Partitions.STMFlash(this.mJtagSprite, 0x08000000, 0x30000, FirmwareImageOffset)
                , FirmwareVersionOffset - FirmwareImageOffset);

        /// <summary>
        /// Firmware always comes from the internal flash slot at 0x08000000, with its version
        /// 0x1000 into the image.
        /// </summary>
        public NVM.ISlot GetFirmware() => GetProgFlashFirmware();

        /// <summary>
        /// Uses the same EEPROM sections as Oyster3LR and the CableDrum version 1 settings, where
        /// each end address minus start equals the size (0x8c − 0x48 = 0x44).
        /// </summary>
        public NVM.ISlot GetAdminParams() =>
            mFlashVersion == null || mFlashVersion > mHighestFlashVersion ?
            throw new IOException("Can't access AdminParams for unknown flash version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.STMSafeSection(this.mJtagSprite, 0x08080048, 0x0808008c, 0x44));

        public NVM.ISlot GetSystemParams() =>
            mFlashVersion == null || mFlashVersion > mHighestFlashVersion ?
            throw new IOException("Can't access SystemParams for unknown flash version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.STMSafeSection(this.mJtagSprite, 0x080800c0, 0x08080260, 0x1a0));

        // No data slot
        public NVM.ISlot GetDataSlot() => null;

        // No debug flags
        public NVM.ISlot GetDebugFlags() => null;

        // No modem
        public Modem.IModem GetModem() => null;

        public async Task DisconnectSprite(Connection conX)
        {
            // After this, the LR1110 SPI port and every slot need a new ConnectSprite.
            this.mJtagSprite = null;

            await conX.Halt();
        }

        // For now at least, define a handful of LR1110-specific functions
        public uint LR1110MinSupportedFirmware(uint hostFwVersion) => 0x010303;
        /// <summary>
        /// The supported window is fixed at 0x010303 through 0x010307, and hostFwVersion is not
        /// consulted by either bound.
        /// </summary>
        public uint LR1110MaxSupportedFirmware(uint hostFwVersion) => 0x010307;

        /// <summary>
        /// Always reports that the almanac is used, for every revision.
        /// </summary>
        public bool LR1110UsesAlmanac() => true;

        /// <summary>
        /// Port 1 of the sprite serves as the LR1110 SPI port, so the sprite must be connected.
        /// </summary>
        public IPort LR1110GetSpiPort() => mJtagSprite.GetSpiPort(1);
    }
}
