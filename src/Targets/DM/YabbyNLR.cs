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
    /// <summary>
    /// Same revision-switched structure as Oyster Edge, but the highest flash version is 3, and the
    /// getters accept versions 1 through 3 with a single layout.
    /// </summary>
    public class YabbyNLR : NRF9160, IDMTarget, ISIMTestable
    {

        /// <summary>
        /// Formatting stamps version 3, and the guards below refuse any version above it.
        /// </summary>
        protected const ushort mHighestFlashVersion = 3;

        protected ushort? mFlashVersion = null;

        protected JtagSprite mJtagSprite = null;

        protected byte? mHwRev = null;

        public override string TargetName => "Yabby NLR";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => DMTargetExtentions.BootTargetProbe(this, conX, timeout);

        public byte ProductId => 85;

        public byte[] HardwareRevs => new byte[] { 1, 2, 3 };

        public uint BootVersionOffset => 0x00000200; // At RRAM starting address

        public uint FirmwareImageOffset => 0x00008000; // At RRAM address after reserved firmware imagespace

        public uint FirmwareVersionOffset => 0x00009000; // At RRAM afters firmware image space

        public byte FirmwareTargetByte => 0x00; // Nordic Cortex-M33 firmware

        public uint? JtagSpriteOffset => 0x20020000; // Offset from SRAM start

        public bool JtagIs1V8 => true;

        // RTT search strings
        public uint RTTSearchStartAddr => 0x20000000; // Start of SRAM

        public uint RTTLocationPointer => 0x10500; // As per the Zephyr #ifdef I found

        // Handle non-static target settings
        /// <param name="conX">A Connection. Kind of just like JtagConnect()</param>
        public async Task ConnectSprite(Connection conX)
        {
            mJtagSprite = new JtagSprite(conX);
            await mJtagSprite.ConnectAndRun();
            mFlashVersion = await GetFlashVersion();
            // Endian = "Bytes sent Least Significant-first" explicitly accounted for here.
            byte[] productHwRev = await DMTargetExtentions.GetProductHwRev(this, conX);
            // Index 1 of the little-endian pair is the hardware revision, and fewer than two bytes
            // throws.
            mHwRev = productHwRev[1]; // Little Endian
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();

            // A null revision formats with the default, unaligned header.
            switch (mHwRev)
            {
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4
                    await DMTargetExtentions.AlignedSetGenericFlashVersion(mJtagSprite, 0x000000, mHighestFlashVersion, 16, 8);
                    break;
                default:
                    await DMTargetExtentions.SetGenericFlashVersion(mJtagSprite, 0x000000, mHighestFlashVersion);
                    break;
            }

            mFlashVersion = await GetFlashVersion();
        }

        public Task<SerialPinKey> GetSerialPinKey()
        {
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }
            switch (mHwRev)
            {
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4
                    return DMTargetExtentions.AlignedGetGenericSerialPinKey(mJtagSprite, 16, 0x200);
                default: // OYSTER_EDGE_DM PROD_REV_1 and VERIDIUM (and)NLR_NTN_DM REV2, REV3  && DEFAULT
                    return DMTargetExtentions.GetGenericSerialPinKey(mJtagSprite);
            }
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
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }
            switch (mHwRev)
            {
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4
                    // The image spans 0x82000 = 532480 bytes from 0x7000. The value passed to
                    // Firmware is 0x1000.
                    return new Firmware(new AlignedBlob(mJtagSprite, 0x7000, 0x82000, 16),
                                        (FirmwareVersionOffset - FirmwareImageOffset), //Image size is 532,480. We dont take that literally.
                                        FirmwareTargetByte);
                default: // NLR_DM PROD_REV_1 and VERIDIUM (and)NLR_NTN_DM REV2, REV3  && DEFAULT
                    return new Firmware(new Blob(mJtagSprite, 0x7000, 0x82000),
                                        (FirmwareVersionOffset - FirmwareImageOffset), //Image size is 532,480. We dont take that literally.
                                        FirmwareTargetByte);
            }
        }

        public ISlot GetAdminParams()
        {
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }
            // Flash versions 0 through 3 share one layout, and null or anything above 3 is
            // refused.
            if (!mFlashVersion.HasValue || mFlashVersion.Value > mHighestFlashVersion)
            {
                throw new IOException("Can't access AdminParams for unknown flash version");
            }
            switch (mHwRev)
            {
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4
                    return new FlexiParam(new AlignedSafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000, 16));
                default: // NLR_DM PROD_REV_1 and VERIDIUM (and)NLR_NTN_DM REV2, REV3  && DEFAULT
                    return new FlexiParam(new SafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000));
            }
        }

        public ISlot GetSystemParams()
        {
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }
            if (!mFlashVersion.HasValue || mFlashVersion.Value > mHighestFlashVersion)
            {
                throw new IOException("Can't access SystemParams for unknown flash version");
            }
            switch (mHwRev)
            {
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4
                    return new FlexiParam(new AlignedSafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000, 16));
                default: // NLR_DM PROD_REV_1 and VERIDIUM (and)NLR_NTN_DM REV2, REV3  && DEFAULT
                    return new FlexiParam(new SafeSection(mJtagSprite, 0x1000, 0x2000, 0x1000));
            }
        }

        // Respirator is the Data slot
        public ISlot GetDataSlot()
        {
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }
            if (!mFlashVersion.HasValue || mFlashVersion.Value > mHighestFlashVersion)
            {
                throw new IOException("Can't access Data slot for unknown flash version");
            }
            switch (mHwRev)
            {
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4 Respirator in DCache core closer to PT
                    // For revision 3 the data slot is 0x148000 with length 0x2B0000, ending at
                    // 0x3F8000. The default is 0x124000 with length 0xD4000, ending at 0x1F8000.
                    return new Data(new DataRecord(mJtagSprite, 0x148000, 0x2B0000, 64));
                default: // NLR_DM PROD_REV_1 and VERIDIUM (and)NLR_NTN_DM REV2, REV3  && DEFAULT
                    return new Data(new DataRecord(mJtagSprite, 0x124000, 0xD4000, 64));
            }
        }

        public ISlot GetDebugFlags()
        {
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }
            if (!mFlashVersion.HasValue)
            {
                return null;
            }
            if (mFlashVersion.Value > mHighestFlashVersion)
            {
                throw new IOException("Can't access Debug Flags for unknown flash version");
            }
            switch (mHwRev)
            {
                // Revision 3 deliberately falls through to the default, so every revision shares
                // one debug-flag location at 0x118000.
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4
                default: // OYSTER_EDGE_DM PROD_REV_1 and VERIDIUM (and)OE_NTN_DM REV2, REV3  && DEFAULT
                    return new DebugFlags(new State(mJtagSprite, 0x118000, 0x4000, 32), 1, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
            }
        }

        public IModem GetModem()
        {
            // DML NA in Yabby NLR DMs
            return null;
        }

        public async Task DisconnectSprite(Connection conX)
        {
            mJtagSprite = null;
            await conX.Halt();
        }

        /// <summary>
        /// The vector table is read from 0x20030000, so the image must be linked with its table
        /// there.
        /// </summary>
        public async Task RunSprite(Connection conX, string pathToAxf, int timeout = 4000)
        {
            if (!await conX.TryConnectTarget(true, timeout))
            {
                throw new IOException("Nrf9160RunSprite failed!");
            }

            await conX.LoadAxfFile(pathToAxf, timeout);
            // Read stack pointer and reset handler from the vector table
            var stackPtr = await conX.ReadWord(0x20030000, timeout);
            await conX.SetReg("sp", stackPtr, timeout);
            var resetHandler = await conX.ReadWord(0x20030004, timeout);
            await conX.SetReg("pc", resetHandler, timeout);

            // Set the vector table offset
            await conX.WriteWord(0xE000ED08, 0x20030000, timeout);

            // Let 'er rip!
            await conX.Resume(timeout);
        }

        /// <summary>
        /// A unique DMTargetExtention to retrieve IMSI and ICCID info through
        /// JTAG.
        /// </summary>
        /// <returns>
        /// SimInfo.cs Object
        /// </returns>
        public async Task<SimInfo> GetSimInfo()
        {
            return await mJtagSprite.ReadSimInfo();
        }

        /// <summary>
        /// Like GetSimInfo, this requires a connected sprite.
        /// </summary>
        public async Task<bool> IsSIDLocked()
        {
            return await mJtagSprite.IsSIDLocked();
        }
    }
}
