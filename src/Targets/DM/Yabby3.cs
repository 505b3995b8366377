/*
 * Describes the Yabby3 4G board for the JTAG tooling. It starts a helper sprite, reads the flash
 * version and hardware revision through it, and returns slot objects that map firmware, parameter,
 * data and debug-flag regions onto that sprite. ConnectSprite must run first, because it creates
 * mJtagSprite and sets mFlashVersion and mHwRev, which GetSerialPinKey and the slot getters read.
 * Revision 3 uses aligned accessors, and for data and debug flags it also uses different
 * addresses; other revisions use the plain accessors. FormatSerialFlash and DisconnectSprite
 * change this shared state afterwards.
 */
using System;
using System.Threading.Tasks;

using OpenOCD.NVM;
using OpenOCD.NVM.Slots;
using OpenOCD.NVM.Partitions;
using OpenOCD.Modem;
using OpenOCD.Targets.Generic;

namespace OpenOCD.Targets.DM
{
    public class Yabby3 : NRF9160, ITarget, IDMTarget, IRTTTarget, ISIMTestable
    {
        //Target stuff
        public override string TargetName => "Yabby3 4G";

        public override async Task<bool> TargetProbe(Connection conX, int timeout = 4000)
            => await this.BootTargetProbe(conX, timeout);

        public byte ProductId => 0x61;
        public byte[] HardwareRevs => new byte[] { 0x01, 0x02, 0x03 };
        /// <summary>
        /// Null until ConnectSprite fills it. The revision-dependent getters throw
        /// InvalidOperationException while it is null, and only the value 3 selects the aligned
        /// layout.
        /// </summary>
        private byte? mHwRev = null;

        /* Flash Image */
        public uint BootVersionOffset => 0x0200;               //Offset = image base
        public uint FirmwareImageOffset => 0x8000;             //start of firmware image
        public uint FirmwareVersionOffset => 0x9000;           //start of version tag.  Size = Version tag + CRC tag
        public byte FirmwareTargetByte => 0x00;

        /* Sprite section */
        public uint? JtagSpriteOffset => 0x20020000;
        protected JtagSprite mJtagSprite;
        protected ushort? mFlashVersion;
        public bool JtagIs1V8 => true;
        /// <summary>
        /// The parameter, data and debug-flag getters reject any flash version above this.
        /// FormatSerialFlash writes this value after erasing.
        /// </summary>
        protected const ushort mHighestFlashVersion = 3;

        /* RTT Stuff */
        public uint RTTSearchStartAddr => 0x20000000;
        public uint RTTLocationPointer => 0x10500;

        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX, "Firmwares");
            await mJtagSprite.ConnectAndRun();
            // The version is read before the hardware info. Byte 1 of that info becomes the
            // revision, so a reply whose second byte is 0x03 makes every later getter take its
            // revision-3 branch.
            mFlashVersion = await GetFlashVersion();
            byte[] hwInfo = await this.GetProductHwRev(conX);

            mHwRev = hwInfo[1]; // hw revision
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();

            // Revision 3 needs the aligned write; both branches store mHighestFlashVersion.
            if (mHwRev == 3)
            {
                await mJtagSprite.AlignedSetGenericFlashVersion(0, mHighestFlashVersion, 16, 8);
            }
            else
            {
                await mJtagSprite.SetGenericFlashVersion(0, mHighestFlashVersion);
            }
            // Re-reads the version so the getters see the value just written instead of the one
            // cached before the erase.
            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey()
        {
            // Needs ConnectSprite to have set mHwRev. Revision 3 reads the key through the aligned
            // call with 16 and 0x200; any other revision uses the generic call.
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }

            if (mHwRev == 3)
            {
                return mJtagSprite.AlignedGetGenericSerialPinKey(16, 0x200);
            }

            return mJtagSprite.GetGenericSerialPinKey();
        }

        public async Task<ushort?> GetFlashVersion() => await mJtagSprite.GetGenericFlashVersion(0);
        public ISlot GetProgFlashFirmware() => null;

        //Firmware slots
        public ISlot GetFirmware()
        {
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }

            if (mHwRev == 3)
            {
                // The version tag offset is passed relative to the image start: 0x9000 - 0x8000 =
                // 0x1000. Both branches use the same start and size and differ only in the aligned
                // blob.
                return new Firmware(new AlignedBlob(mJtagSprite, 0x7000, 0x74000, 16), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
            }
            return new Firmware(new Blob(mJtagSprite, 0x7000, 0x74000), FirmwareVersionOffset - FirmwareImageOffset, FirmwareTargetByte);
        }

        //Admin Param slots
        public ISlot GetAdminParams()
        {
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }

            // A missing version and one above 3 are both refused. For example, a chip reporting
            // version 4 throws IOException before any section object is built.
            if ((!mFlashVersion.HasValue) || (mFlashVersion > mHighestFlashVersion))
            {
                throw new System.IO.IOException("Can't access AdminParams for unknown flash version");
            }

            if (mHwRev == 3)
            {
                return new FlexiParam(new AlignedSafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000, 16));
            }
            return new FlexiParam(new SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
        }

        public ISlot GetSystemParams()
        {
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }

            if ((!mFlashVersion.HasValue) || (mFlashVersion > mHighestFlashVersion))
            {
                throw new System.IO.IOException("Can't access SystemParams for unknown flash version");
            }

            if (mHwRev == 3)
            {
                return new FlexiParam(new AlignedSafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000, 16));
            }
            return new FlexiParam(new SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
        }

        public ISlot GetDataSlot()
        {
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }

            if ((!mFlashVersion.HasValue) || (mFlashVersion > mHighestFlashVersion))
            {
                throw new System.IO.IOException("Can't access Data slot for unknown flash version");
            }

            // Revision 3 places the data records at a different base and size than other
            // revisions. Both branches pass 64 as the last argument.
            if (mHwRev == 3)
            {
                return new Data(new DataRecord(mJtagSprite, 0x00149000, 0x002B0000, 64));
            }
            return new Data(new DataRecord(mJtagSprite, 0x0012B000, 0x000CE000, 64));
        }


        public ISlot GetDebugFlags()
         {             
            if (!mHwRev.HasValue) 
            {                 
                throw new InvalidOperationException("Hardware Revision must be defined.");             
            }             
            
            // Unlike the other version-gated getters, an unknown flash version yields null here
            // instead of an exception. A version above 3 still throws.
            if (!mFlashVersion.HasValue)
            {
                return null;
            }
            
            if (mFlashVersion > mHighestFlashVersion)
            {
                throw new System.IO.IOException("Can't access Debug Flags for unknown flash version");
            }
            
            // Both branches pass the same index and byte pattern. They differ only in the state
            // region's base and size.
            if (mHwRev == 3)
            {
                return new DebugFlags(new State(mJtagSprite, 0x12F000, 0x8000, 32), 1, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
            }
            
            return new DebugFlags(new State(mJtagSprite, 0x11F000, 0x4000, 32), 1, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
        }

        public IModem GetModem() => null;

        public async Task DisconnectSprite(Connection conX)
        {
            // Drops the sprite before halting the core. Any sprite-backed call after this needs
            // ConnectSprite to run again.
            mJtagSprite = null;
            await conX.Halt();
        }

        /// <summary>
        /// Hides the base RunSprite. It connects, loads the helper image, then starts the helper
        /// from its own vector table at 0x20030000.
        /// </summary>
        new public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
        {
            if (!await conX.TryConnectTarget(true, timeout))
            {
                throw new System.IO.IOException("Nrf9160RunSprite failed!");
            }

            await conX.LoadAxfFile(pathToAxf, timeout);

            // Word 0 of a Cortex-M vector table is the initial stack pointer and word 1 the reset
            // entry. Reading them at 0x20030000 and 0x20030004 sets SP and PC before the core
            // resumes.
            UInt32 sp = await conX.ReadWord(0x20030000, timeout);
            await conX.SetReg("sp", sp, timeout);
            UInt32 pc = await conX.ReadWord(0x20030004, timeout);
            await conX.SetReg("pc", pc, timeout);

            // Writes VTOR so interrupts use the helper's vector table in RAM instead of the one in
            // flash.
            await conX.WriteWord(0xE000ED08, 0x20030000, timeout);

            // Resume runs only after SP, PC and VTOR all point into the loaded helper.
            await conX.Resume(timeout);
        }

        /// <summary>
        /// Both SIM queries go straight to the sprite, so they need ConnectSprite first.
        /// </summary>
        public async Task<SimInfo> GetSimInfo()
            => await mJtagSprite.ReadSimInfo();

        public async Task<bool> IsSIDLocked()
            => await mJtagSprite.IsSIDLocked();
    }
}
