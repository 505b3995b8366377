/*
 * Describes one device model: fixed identity values, a flash-layout map, and getters that build
 * NVM slot objects over a JtagSprite helper. ConnectSprite must run first, because it creates the
 * sprite and caches the flash version that most slot getters check. FormatSerialFlash erases the
 * chip, stamps the highest supported version and refreshes that cache. The slot getters are
 * synchronous and only combine the cached sprite with fixed numbers. DisconnectSprite drops the
 * sprite and halts the core.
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
    public class Goldfish : EFM32, IDMTarget
    {
        /// <summary>
        /// At 0, the version checks below accept only flash version 0; a version of 1 read from the
        /// chip makes the checked getters throw.
        /// </summary>
        protected const ushort mHighestFlashVersion = 0;
        /// <summary>
        /// Stays null before the first read, or when the read returns null. Null counts as unknown
        /// and blocks the checked getters.
        /// </summary>
        protected ushort? mFlashVersion = null;
        protected JtagSprite mJtagSprite = null;


        #region ITarget memeber functions


        public override string TargetName => "Goldfish";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
        {
            return this.BootTargetProbe(conX, timeout);
        }

        #endregion


        #region IDMTarget memeber functions

        public byte ProductId => 95;
        public byte[] HardwareRevs => new byte[] { 1 };
        public uint BootVersionOffset => 4092; // 0xFFC
        public uint FirmwareImageOffset => 4096; // 0x1000
        public uint FirmwareVersionOffset => 8192; // 0x2000
        public uint? JtagSpriteOffset => 0x20005000;
        public bool JtagIs1V8 => false;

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
            // The version is written at the same argument 0 that GetFlashVersion reads, so the
            // reread below sees the value just stamped.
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
            // The second argument is the version position relative to the image start: 8192 - 4096
            // = 4096. The blob arguments evaluate to 28672 and 524288.
            return new Firmware(new Blob(mJtagSprite, 28 * 1024, 512 * 1024), FirmwareVersionOffset - FirmwareImageOffset);
        }

        public ISlot GetAdminParams()
        {
            // Throws rather than using a layout this class does not describe, when the version is
            // unread or newer than mHighestFlashVersion.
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

            return new Data(new DataRecord(mJtagSprite, 2172 * 1024, 5156 * 1024, 64));
        }

        public ISlot GetDebugFlags()
        {
            // Unlike the other checked getters, an unknown version returns null instead of
            // throwing. Only a version above the highest throws.
            if (mFlashVersion is null)
                return null;

            if (mFlashVersion > mHighestFlashVersion)
                throw new IOException("Can't access Debug Flags for unknown flash version");

            return new DebugFlags(new State(mJtagSprite, 1564 * 1024, 16*1024, 32), 1,
                new byte[] { 0x01, 0xaa, 0xaa, 0xaa, 0xaa, 0x00, 0x00, 0x00, 0x00 });
        }

        public IModem GetModem()
        {
            return null;
        }

        public async Task DisconnectSprite(Connection conX)
        {
            // After this, ConnectSprite must run again before any slot getter or FormatSerialFlash
            // is used, since they all read this field.
            mJtagSprite = null; // Can't cleanly disconnect due to protection
            await conX.Halt();
        }

        #endregion


    }
}
