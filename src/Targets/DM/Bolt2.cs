/*
 * Exposes an NRF9160-based target's fixed memory layout and serves flash slots through a
 * JtagSprite at hard-coded addresses. ConnectSprite must run first: it creates and starts the
 * sprite and caches the flash version read at address 0. The slot getters check that cached
 * version before building their slots. FormatSerialFlash erases the chip, stamps
 * mHighestFlashVersion and refreshes the cache. DisconnectSprite clears the sprite and halts the
 * core.
 */
using System;
using System.IO;
using System.Diagnostics;
using OpenOCD.NVM;
using OpenOCD.Targets;
using OpenOCD.NVM.Partitions;
using OpenOCD.Targets.Generic;
using OpenOCD.NVM.Slots;
using OpenOCD.Modem;

using System.Threading.Tasks;

namespace OpenOCD.Targets.DM
{
    public class Bolt2 : NRF9160, IDMTarget
    {

        /// <summary>
        /// Formatting stamps this version, and the slot getters refuse any version above it.
        /// </summary>
        protected const ushort mHighestFlashVersion = 1;

        /// <summary>
        /// Stays null until ConnectSprite or FormatSerialFlash reads flash; null makes the params
        /// and data getters throw, but makes GetDebugFlags return null.
        /// </summary>
        protected ushort? mFlashVersion = null;

        /// <summary>
        /// Set by ConnectSprite and nulled by DisconnectSprite; every flash access goes through it,
        /// so it must be connected before any getter or format call.
        /// </summary>
        protected JtagSprite mJtagSprite = null;

        public override string TargetName => "Bolt2";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => DMTargetExtentions.BootTargetProbe(this, conX, timeout);

        public byte ProductId => 88;

        public byte[] HardwareRevs => new byte[] { 1 };

        public uint BootVersionOffset => 0x00000200; // At RRAM starting address

        public uint FirmwareImageOffset => 0x00008000; // At RRAM address after reserved firmware imagespace

        public uint FirmwareVersionOffset => 0x00009000; // At RRAM afters firmware image space

        public byte FirmwareTargetByte => 0x00; // Nordic Cortex-M33 firmware

        public uint? JtagSpriteOffset => 0x20005000; // Offset from SRAM start

        public bool JtagIs1V8 => false;


        // RTT search strings
        public uint RTTLocationPointer => 0x10500; // RRAM address => SRAM address

        public uint RTTSearchStartAddr => 0x20000000; // Start of SRAM

        // Handle non-static target settings
        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX);
            await mJtagSprite.ConnectAndRun();
            // Read only after ConnectAndRun, so the version comes through the started sprite; this
            // cached value drives every slot guard.
            mFlashVersion = await GetFlashVersion();
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();

            // Stamps the version at address 0, the same address GetFlashVersion reads back.
            await DMTargetExtentions.SetGenericFlashVersion(mJtagSprite, 0x000000, mHighestFlashVersion);

            // Reads flash back instead of assigning the constant, so the cache holds what the chip
            // actually stores after the write.
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey()
        {
            return DMTargetExtentions.GetGenericSerialPinKey(mJtagSprite);
        }

        public Task<ushort?> GetFlashVersion()
        {
            return DMTargetExtentions.GetGenericFlashVersion(mJtagSprite, 0x000000);
        }


        public ISlot GetProgFlashFirmware()
        {
            return null; //No Flash Programmer Mode
        }

        public ISlot GetFirmware()
        {
            // Length argument is FirmwareVersionOffset minus FirmwareImageOffset: 0x9000 - 0x8000
            // = 0x1000, i.e. 4096.
            return new Firmware(new Blob(mJtagSprite, 0x7000, 0xB5000),
                                (FirmwareVersionOffset - FirmwareImageOffset), //Image size is 741376. We dont take that literally.
                                FirmwareTargetByte);
        }

        public ISlot GetAdminParams()
        {
            // Versions 0 and 1 pass; null or 2 and above throw, e.g. a chip stamped 2 is refused.
            if (!mFlashVersion.HasValue || mFlashVersion.Value > mHighestFlashVersion)
            {
                throw new IOException("Can't access AdminParams for unknown flash version");
            }
            return new FlexiParam(new SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
        }

        public ISlot GetSystemParams()
        {
            if (!mFlashVersion.HasValue || mFlashVersion.Value > mHighestFlashVersion)
            {
                throw new IOException("Can't access SystemParams for unknown flash version");
            }
            return new FlexiParam(new SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
        }

        // Respirator is the Data slot
        public ISlot GetDataSlot()
        {
            if (!mFlashVersion.HasValue || mFlashVersion.Value > mHighestFlashVersion)
            {
                throw new IOException("Can't access Data slot for unknown flash version");
            }
            return new Data(new DataRecord(mJtagSprite, 0x1B7000, 0x215000, 64));
        }

        public ISlot GetDebugFlags()
        {
            // Unlike the other guarded getters, a missing version yields null here rather than an
            // exception.
            if (!mFlashVersion.HasValue)
            {
                return null;
            }
            if (mFlashVersion.Value > mHighestFlashVersion)
            {
                throw new IOException("Can't access Debug Flags for unknown flash version");
            }
            return new DebugFlags(new State(mJtagSprite, 0x167000, 0x4000, 32), 1, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
        }

        public IModem GetModem()
        {
            // DML NA in Bolt2
            return null;
        }

        public async Task DisconnectSprite(Connection conX)
        {
            // The field is cleared before Halt is awaited, so the sprite is dropped even if
            // halting fails.
            mJtagSprite = null;
            await conX.Halt();
        }
    }
}
