/*
 * Describes the Oyster3 Global board, which keeps firmware, parameters, data and debug flags in
 * sprite-addressed partitions rather than at STM32 EEPROM addresses. ConnectSprite starts the
 * sprite and caches the flash version. FormatSerialFlash erases chip 0 and writes version 0 back.
 * The data and parameter slots throw unless the cached version is 0. Debug flags return null when
 * no version is known. The sprite itself serves as the modem.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace OpenOCD.Targets.DM
{
    public class Oyster3_Global : Generic.STM32L08, IDMTarget, IRTTTarget
    {
        protected const ushort mHighestFlashVersion = 0;
        protected ushort? mFlashVersion;
        protected JtagSprite mJtagSprite;

        public override string TargetName => "Oyster3 Global";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
            => this.BootTargetProbe(conX, timeout);

        public byte ProductId => 106;
        public byte[] HardwareRevs => new byte[] { 0x01 };

        public uint BootVersionOffset => 0x00000FFC;
        public uint FirmwareImageOffset => 0x00001000;
        public uint FirmwareVersionOffset => 0x00002000;

        public uint? JtagSpriteOffset => 0x20001E00;
        /// <summary>
        /// This is the only board among these with JtagIs1V8 set to true.
        /// </summary>
        public bool JtagIs1V8 => true;

        public uint RTTLocationPointer => 0x00001FFC;
        public uint RTTSearchStartAddr => 0x20000000;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");

            await mJtagSprite.ConnectAndRun();

            this.mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip(0);

            // Writing version 0 right after the erase, then re-reading it, leaves the slot getters
            // able to pass their version check.
            await DMTargetExtentions.SetGenericFlashVersion(mJtagSprite, 0, mHighestFlashVersion);

            this.mFlashVersion = await GetFlashVersion();
        }

        /// <summary>
        /// The serial and pin key come from the generic helper, not from an STM EEPROM address.
        /// </summary>
        public Task<SerialPinKey> GetSerialPinKey() => DMTargetExtentions.GetGenericSerialPinKey(mJtagSprite);

        public Task<ushort?> GetFlashVersion() => DMTargetExtentions.GetGenericFlashVersion(mJtagSprite, 0);

        // No upgradeable firmware slot
        public NVM.ISlot GetProgFlashFirmware() => null;

        /// <summary>
        /// Firmware comes from a Blob partition built from 0x7000 and 0x40000, and the version
        /// still sits 0x1000 (0x2000 − 0x1000) into the image.
        /// </summary>
        public NVM.ISlot GetFirmware() =>
            new NVM.Slots.Firmware(
                new NVM.Partitions.Blob(this.mJtagSprite, 0x7000, 0x40000)
                , FirmwareVersionOffset - FirmwareImageOffset);

        /// <summary>
        /// Admin params use 0x5000 to 0x6000 and system params use 0x1000 to 0x2000, each matching
        /// its 0x1000 size argument.
        /// </summary>
        public NVM.ISlot GetAdminParams() =>
            mFlashVersion == null || mFlashVersion > mHighestFlashVersion ?
            throw new IOException("Can't access AdminParams for unknown flash version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.SafeSection(this.mJtagSprite, 0x5000, 0x6000, 0x1000));

        public NVM.ISlot GetSystemParams() =>
            mFlashVersion == null || mFlashVersion > mHighestFlashVersion ?
            throw new IOException("Can't access SystemParams for unknown flash version") :
                new NVM.Slots.FlexiParam(new NVM.Partitions.SafeSection(this.mJtagSprite, 0x1000, 0x2000, 0x1000));

        /// <summary>
        /// Data records are built from 0x123000, 0x530000 and 0x40, under the same version check as
        /// the parameters.
        /// </summary>
        public NVM.ISlot GetDataSlot() =>
            mFlashVersion == null || mFlashVersion > mHighestFlashVersion ?
            throw new IOException("Can't access Data slot for unknown flash version") :
                new NVM.Slots.Data(new NVM.Partitions.DataRecord(this.mJtagSprite, 0x123000, 0x530000, 0x40));

        /// <summary>
        /// A null version yields no debug-flags slot instead of an exception, so callers must
        /// handle null; only a version above 0 throws. The slot wraps a State partition at 0x97000
        /// with a fixed count and byte pattern.
        /// </summary>
        public NVM.ISlot GetDebugFlags() =>
            mFlashVersion == null ? null :
            mFlashVersion > mHighestFlashVersion ?
            throw new IOException("Can't access Debug Flags for unknown flash version") :
                new NVM.Slots.DebugFlags(
                    new NVM.Partitions.State(this.mJtagSprite, 0x97000, 0x4000, 0x20), 1
                    , new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });

        /// <summary>
        /// The connected sprite is returned as the modem, so this is null after DisconnectSprite.
        /// </summary>
        public Modem.IModem GetModem() => this.mJtagSprite;

        public async Task DisconnectSprite(Connection conX)
        {
            // Clears both the data access and the modem, since GetModem returns this same field.
            this.mJtagSprite = null;

            await conX.Halt();
        }
    }
}
