/*
 * Describes the Yabby WiFi board. It starts a JTAG helper sprite, reads the flash version through
 * it, and returns slot objects that map firmware, parameter, data and debug-flag regions onto that
 * sprite. ConnectSprite must run first, because it creates mJtagSprite and sets mFlashVersion,
 * which the parameter, data and debug-flag getters check against the highest known version, 1.
 * Nothing branches on hardware revision, so each getter has a single layout, and the sprite itself
 * serves as the modem.
 */
using System;
using System.Threading.Tasks;

using OpenOCD.Modem;
using OpenOCD.NVM;
using OpenOCD.NVM.Slots;
using OpenOCD.NVM.Partitions;
using OpenOCD.Targets.Generic;

namespace OpenOCD.Targets.DM
{
    public class YabbyWifi : EFM32, ITarget, IDMTarget
    {
        //Target stuff
        public override string TargetName => "Yabby WiFi";

        public override async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
            => await this.BootTargetProbe(conX, timeout);

        public byte ProductId => 0x48;
        public byte[] HardwareRevs => new byte[] { 0x01, 0x02 };

        /* Flash Image */
        public uint BootVersionOffset => 0x0FFC;               //Offset = image base
        public uint FirmwareImageOffset => 0x1000;             //start of firmware image
        public uint FirmwareVersionOffset => 0x2000;           //start of version tag.  Size = Version tag + CRC tag

        /* Sprite section */
        public uint? JtagSpriteOffset => 0x20004000;
        protected JtagSprite mJtagSprite;
        protected ushort? mFlashVersion;
        public bool JtagIs1V8 => false;
        /// <summary>
        /// Flash versions up to 1 are understood; FormatSerialFlash writes exactly that value.
        /// </summary>
        protected const ushort mHighestFlashVersion = 1;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");
            await mJtagSprite.ConnectAndRun();
            // Only the flash version is cached here; no hardware revision is read for this board.
            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();
            await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);
            // Re-reads the version after writing it, so the gated getters accept the formatted
            // chip without a reconnect.
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey()
            => mJtagSprite.GetGenericSerialPinKey();


        public async Task<ushort?> GetFlashVersion() => await mJtagSprite.GetGenericFlashVersion(0);
        public ISlot GetProgFlashFirmware() => null;

        //Firmware slots
        public ISlot GetFirmware()
        {
            // The version tag offset is relative to the image start: 0x2000 - 0x1000 = 0x1000.
            // This constructor call passes no target byte.
            return new Firmware(new Blob(mJtagSprite, 0x7000, 0x20000), FirmwareVersionOffset - FirmwareImageOffset);
        }

        //Admin Param slots
        public ISlot GetAdminParams()
        {
            // A null version or one above 1 throws. For example, a reported version of 2 raises
            // IOException before the section is created.
            if ((!mFlashVersion.HasValue) || (mFlashVersion > mHighestFlashVersion))
            {
                throw new System.IO.IOException("Can't access AdminParams for unknown flash version");
            }
            return new FlexiParam(new SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
        }

        public ISlot GetSystemParams()
        {
            if ((!mFlashVersion.HasValue) || (mFlashVersion > mHighestFlashVersion))
            {
                throw new System.IO.IOException("Can't access SystemParams for unknown flash version");
            }
            return new FlexiParam(new SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
        }

        public ISlot GetDataSlot()
        {
            if ((!mFlashVersion.HasValue) || (mFlashVersion > mHighestFlashVersion))
            {
                throw new System.IO.IOException("Can't access Data slot for unknown flash version");
            }
            return new Data(new DataRecord(mJtagSprite, 0x8F000, 0x2EE000, 64));
        }


        public ISlot GetDebugFlags()
        {
            // An unknown version returns null instead of throwing. A version above 1 still raises
            // IOException.
            if (!mFlashVersion.HasValue)
            {
                return null;
            }
            if (mFlashVersion > mHighestFlashVersion)
            {
                throw new System.IO.IOException("Can't access Debug Flags for unknown flash version");
            }
            return new DebugFlags(new State(mJtagSprite, 0x27000, 0x20000, 32), 0, new byte[] { 0xAA, 0xAA, 0xAA, 0xAA });
        }

        /// <summary>
        /// The returned modem is the sprite instance itself, so it is null before ConnectSprite and
        /// after DisconnectSprite.
        /// </summary>
        public IModem GetModem() => mJtagSprite;

        public async Task DisconnectSprite(Connection conX)
        {
            // Clears the sprite before halting. Slot getters and GetModem then have no sprite
            // until ConnectSprite runs again.
            mJtagSprite = null;
            await conX.Halt();
        }
    }
}
