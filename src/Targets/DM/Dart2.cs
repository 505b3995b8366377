/*
 * Maps one target board onto the generic programming flow, pairing fixed identity values with the
 * serial-flash layout reached through a JtagSprite. Callers connect first: ConnectSprite starts
 * the sprite and stores the flash version, and the later getters read that field without touching
 * the flash. The params, data and debug-flag getters reject a null or too-new version with
 * IOException, while firmware access is unguarded. FormatSerialFlash erases, stamps version 2 and
 * rereads, and DisconnectSprite releases the sprite and halts the connection.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OpenOCD;
using OpenOCD.Modem;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.NVM.Slots;
using OpenOCD.Targets.Generic;

namespace OpenOCD.Targets.DM
{
    public class Dart2 : Generic.LPC11, IDMTarget
    {
        protected const ushort mHighestFlashVersion = 2;
        protected ushort? mFlashVersion = null;
        protected JtagSprite mJtagSprite = null;
        public override string TargetName => "Dart 2";
        public override TargetQuirks Quirks { get; set; } = TargetQuirks.PreReset;
        /// <summary>
        /// Probing goes through BootTargetProbe with the same timeout, 4000 by default, instead of
        /// the base probe.
        /// </summary>
        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => this.BootTargetProbe(conX, timeout);

        public byte ProductId => 0x44;
        public byte[] HardwareRevs => new byte[] { 0x01, 0x02 };
        public uint BootVersionOffset => 0xFFC;
        public uint FirmwareImageOffset => 0x1000;
        public uint FirmwareVersionOffset => 0x2000;
        public uint? JtagSpriteOffset => 0x1000_1F80;
        public bool JtagIs1V8 => false;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX);
            await mJtagSprite.ConnectAndRun();
            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey() => mJtagSprite.GetGenericSerialPinKey();

        /// <summary>
        /// Can yield null, which the guarded getters treat as an unknown layout.
        /// </summary>
        public Task<ushort?> GetFlashVersion() => mJtagSprite.GetGenericFlashVersion();

        public ISlot GetProgFlashFirmware() => null;

        /// <summary>
        /// The blob starts at 0x7000 and takes 0x40000 where Bolt takes 0x20000; the version offset
        /// handed to Firmware is 0x2000 - 0x1000 = 0x1000.
        /// </summary>
        public ISlot GetFirmware() => new Firmware(new Blob(mJtagSprite, 0x7000, 0x40000), FirmwareVersionOffset - FirmwareImageOffset);

        public ISlot GetAdminParams()
        {
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion) throw new IOException("Can't access AdminParams for unknown flash version");
            return new FlexiParam(new SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
        }

        public ISlot GetSystemParams()
        {
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion) throw new IOException("Can't access SystemParams for unknown flash version");
            return new FlexiParam(new SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
        }

        public ISlot GetDataSlot()
        {
            if (mFlashVersion == null || mFlashVersion > mHighestFlashVersion) throw new IOException("Can't access Data slot for unknown flash version");
            return new Data(new DataRecord(mJtagSprite, 0x0013_7000, 0x002A_9000, 0b0100_0000)); // each block has generous 64 bytes
        }

        public ISlot GetDebugFlags()
        {
            // Only null returns no slot. Version 0 gets debug flags here, so 0 and 2 both pass
            // while 3 throws.
            if (mFlashVersion == null) return null;
            if (mFlashVersion > mHighestFlashVersion) throw new IOException("Can't access Debug Flags for unknown flash version");
            return new DebugFlags(new State(mJtagSprite, 0x000A_7000, 0x4000, 0x20), 0x01, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
        }

        public IModem GetModem() => mJtagSprite;

        public async Task DisconnectSprite(Connection conX)
        {
            // Nulled before Halt, so a new ConnectSprite is needed before any slot or modem
            // access.
            mJtagSprite = null;
            await conX.Halt();
        }
    }
}
