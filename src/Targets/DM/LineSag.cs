/*
 * Describes the Line Sag Sensor board with fixed product, revision and offset values, plus slot
 * factories built over a JtagSprite. ConnectSprite creates and starts the sprite and caches the
 * version word that gates both parameter slots. Each getter needs a connected sprite.
 * DisconnectSprite clears the sprite and halts the core.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;

namespace OpenOCD.Targets.DM
{
    public class LineSag : Generic.STM32L08, IDMTarget
    {
        /// <summary>
        /// Only a cached version of exactly 0 passes the checks in GetAdminParams and
        /// GetSystemParams.
        /// </summary>
        protected const ushort mHighestFlashVersion = 0;
        protected ushort? mFlashVersion;
        protected JtagSprite mJtagSprite;

        public override string TargetName => "Line Sag Sensor";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
            => this.BootTargetProbe(conX, timeout);

        public byte ProductId => 83;
        public byte[] HardwareRevs => new byte[] { 0x01 };

        public uint BootVersionOffset => 0x00000FFC;
        public uint FirmwareImageOffset => 0x00001000;
        public uint FirmwareVersionOffset => 0x00002000;

        public uint? JtagSpriteOffset => 0x20001200;
        public bool JtagIs1V8 => false;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");

            await mJtagSprite.ConnectAndRun();

            this.mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() =>
            DMTargetExtentions.GetSTMLoRaSerialPinKey(mJtagSprite, 0x08080008);

        /// <summary>
        /// Reads the version word at 0x08080000, the same address CableDrum reads as its EEPROM
        /// version.
        /// </summary>
        public Task<ushort?> GetFlashVersion() =>
            DMTargetExtentions.GetSTMFlashVersion(mJtagSprite, 0x08080000);

        public NVM.ISlot GetProgFlashFirmware() =>
            new NVM.Slots.Firmware(
                new NVM.Partitions.STMFlash(this.mJtagSprite, 0x08000000, 0x30000, FirmwareImageOffset)
                , FirmwareVersionOffset - FirmwareImageOffset);

        /// <summary>
        /// Firmware always comes from the internal flash slot based at 0x08000000.
        /// </summary>
        public NVM.ISlot GetFirmware() => GetProgFlashFirmware();

        /// <summary>
        /// This board's layout differs from the other L08 boards here: admin spans 0x80 from
        /// 0x08080038 to 0x080800b8, and system spans 0x164 from 0x08080138 to 0x0808029C.
        /// </summary>
        public NVM.ISlot GetAdminParams() =>
            mFlashVersion == null || mFlashVersion > mHighestFlashVersion ?
            throw new IOException("Can't access AdminParams for unknown flash version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.STMSafeSection(this.mJtagSprite, 0x08080038, 0x080800b8, 0x80));

        public NVM.ISlot GetSystemParams() =>
            mFlashVersion == null || mFlashVersion > mHighestFlashVersion ?
            throw new IOException("Can't access SystemParams for unknown flash version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.STMSafeSection(this.mJtagSprite, 0x08080138, 0x0808029C, 0x164));

        public NVM.ISlot GetDataSlot() => null;

        public NVM.ISlot GetDebugFlags() => null;

        public Modem.IModem GetModem() => null;

        public async Task DisconnectSprite(Connection conX)
        {
            // Because the sprite is cleared first, any later getter call needs ConnectSprite
            // again.
            this.mJtagSprite = null;

            await conX.Halt();
        }
    }
}
