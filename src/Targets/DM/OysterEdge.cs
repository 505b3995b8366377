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
    /// Oyster Edge layouts depend on the hardware revision byte read at connect time. Revision 3
    /// uses 16-byte aligned accessors and its own data and debug-flag addresses, and every other
    /// revision shares the default layout.
    /// </summary>
    public class OysterEdge : NRF9160, IDMTarget, ISIMTestable
    {

        protected const ushort mHighestFlashVersion = 1;

        protected ushort? mFlashVersion = null; //This is the SER_DEV_HDR_VERSION for flash transactions

        protected byte? mHwRev = null;

        protected JtagSprite mJtagSprite = null;

        public override string TargetName => "Oyster Edge";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => DMTargetExtentions.BootTargetProbe(this, conX, timeout);

        public byte ProductId => 92;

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
            // Index 1 of the little-endian product/revision pair is taken as the hardware
            // revision. If fewer than two bytes come back, this throws.
            mHwRev = productHwRev[1]; // Little Endian
        }

        public async Task FormatSerialFlash()
        {
            await mJtagSprite.EraseChip();

            // A null mHwRev falls through to the default branch here, because this method does not
            // check for it the way the getters do.
            switch (mHwRev)
            {
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4
                    // Revision 3 writes the version header through the aligned path, with 16 and 8
                    // as the alignment arguments.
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
            // Every getter below needs ConnectSprite to have run first, because mHwRev is only set
            // there.
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }
            switch (mHwRev)
            {
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4
                    // Revision 3 reads the key with 16-byte alignment, with 0x200 passed as the
                    // extra argument.
                    return DMTargetExtentions.AlignedGetGenericSerialPinKey(mJtagSprite, 16, 0x200);
                default: // OYSTER_EDGE_DM PROD_REV_1 and VERIDIUM (and)OE_NTN_DM REV2, REV3  && DEFAULT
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
                case 3: // OYSTER_EDGE_NTN_DM PROD_REV_4
                    // The image spans 0x64000 = 409600 bytes from 0x7000. The value passed to
                    // Firmware is 0x9000 - 0x8000 = 0x1000.
                    return new Firmware(new AlignedBlob(mJtagSprite, 0x7000, 0x64000, 16),
                                        (FirmwareVersionOffset - FirmwareImageOffset), //Image size is 409,600. We dont take that literally.
                                        FirmwareTargetByte);
                default: // OYSTER_EDGE_DM PROD_REV_1 and VERIDIUM (and)OE_NTN_DM REV2, REV3  && DEFAULT
                    return new Firmware(new Blob(mJtagSprite, 0x7000, 0x64000),
                                        (FirmwareVersionOffset - FirmwareImageOffset), //Image size is 409,600. We dont take that literally.
                                        FirmwareTargetByte);
            }
        }

        public ISlot GetAdminParams()
        {
            if (!mHwRev.HasValue)
            {
                throw new InvalidOperationException("Hardware Revision must be defined.");
            }
            // Flash versions up to 1 have a known layout, and null is rejected as well.
            if (!mFlashVersion.HasValue || mFlashVersion.Value > mHighestFlashVersion)
            {
                throw new IOException("Can't access AdminParams for unknown flash version");
            }
            switch (mHwRev)
            {
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4
                    return new FlexiParam(new AlignedSafeSection(mJtagSprite, 0x5000, 0x6000, 0x1000, 16));
                default: // OYSTER_EDGE_DM PROD_REV_1 and VERIDIUM (and)OE_NTN_DM REV2, REV3  && DEFAULT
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
                default: // OYSTER_EDGE_DM PROD_REV_1 and VERIDIUM (and)OE_NTN_DM REV2, REV3  && DEFAULT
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
                    // For revision 3 the data slot moves to 0xFC000 with length 0x2FC000, ending
                    // at 0x3F8000. The default layout uses 0xE0000 with length 0x118000, ending at
                    // 0x1F8000.
                    return new Data(new DataRecord(mJtagSprite, 0xFC000, 0x2FC000, 64));
                default: // OYSTER_EDGE_DM PROD_REV_1 and VERIDIUM (and)OE_NTN_DM REV2, REV3  && DEFAULT
                    return new Data(new DataRecord(mJtagSprite, 0xE0000, 0x118000, 64));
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
                case 3: /// OYSTER_EDGE_NTN_DM PROD_REV_4
                    // For revision 3 the debug-flag state doubles to 0x8000 at 0xE4000. Other
                    // revisions use 0x4000 at 0xD4000.
                    return new DebugFlags(new State(mJtagSprite, 0xE4000, 0x8000, 32), 1, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
                default: // OYSTER_EDGE_DM PROD_REV_1 and VERIDIUM (and)OE_NTN_DM REV2, REV3  && DEFAULT
                    return new DebugFlags(new State(mJtagSprite, 0xD4000, 0x4000, 32), 1, new byte[] { 0x01, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00 });
            }
        }

        public IModem GetModem()
        {
            // DML NA in Oyster Edge DMs
            return null;
        }

        public async Task DisconnectSprite(Connection conX)
        {
            mJtagSprite = null;
            await conX.Halt();
        }

        /// <summary>
        /// This loads a helper image into RAM and starts it by hand. It takes sp and pc from the
        /// image's vector table at 0x20030000 and 0x20030004.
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
            // sp must be set before resume, because the reset handler expects the stack the vector
            // table names.
            await conX.SetReg("pc", resetHandler, timeout);

            // Set the vector table offset
            await conX.WriteWord(0xE000ED08, 0x20030000, timeout);

            // Let 'er rip!
            await conX.Resume(timeout);
        }

        /// <summary>
        /// A unique DMTargetExtention to retrieve IMSI and ICCID info through JTAG
        /// </summary>
        /// <returns>
        /// SimInfo.cs Object
        /// </returns>
        public async Task<SimInfo> GetSimInfo()
        {
            // mJtagSprite must come from ConnectSprite, because it is null before connecting and
            // after DisconnectSprite.
            return await mJtagSprite.ReadSimInfo();
        }
    }
}
