/*
 * Loads a helper firmware image (the "sprite") onto a halted target through the debug connection,
 * then exchanges commands with it through two mailbox buffers in target RAM. The commands cover
 * flash read, write and erase, the SID area, modem and other UARTs, BLE control and firmware
 * chunks, SPI transfers and SIM details. ConnectAndRun must run first: it starts the sprite and
 * learns the buffer and sector sizes that every later call depends on. A command is sent by
 * waiting for a buffer to go idle, writing a CRC-protected header and payload into it, and setting
 * its Result word to QUEUED, after which the host polls that word. Bulk operations alternate
 * between buffers 0 and 1, staging the next chunk while the sprite works on the current one.
 */
using OpenOCD.NVM;
using OpenOCD.SPI;
using OpenOCD.Modem;
using System.Threading.Tasks;
using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using System.Text;

/*********************************************
 Shared buffer layout (repeated once for the second buffer)

 Magic     (4)
 BufLen    (4)
 SectorSize(4)
 Crc       (4)  // Over BufLen and SectorSize at start-up, afterwards starting at Command
 Command   (4)
 Offset    (4)
 Length    (4)
 Data[BufLen]
 Result    (4)
 MagicTwo  (4)
*********************************************/
namespace OpenOCD.Targets
{
    /// <summary>
    /// Implements both the flash interface and the modem interface over one sprite session, so
    /// flash and modem calls share the same two buffers and the sizes read by ConnectAndRun.
    /// </summary>
    public class JtagSprite : INVM, IModem
    {
        /// <summary>
        /// Byte offsets of the fixed header words, measured from the start of a buffer; each word
        /// is 4 bytes, so Data begins at byte 28. Result and MagicTwo come after Data, so their
        /// offsets depend on the buffer size and are computed properties below.
        /// </summary>
        protected const uint mMagicOneOffset = 0 * 4;
        protected const uint mBufferSizeOffset = 1 * 4;
        protected const uint mSectorSizeOffset = 2 * 4;
        protected const uint mCrcOffset = 3 * 4;
        protected const uint mCommandOffset = 4 * 4;
        protected const uint mOffsetOffset = 5 * 4;
        protected const uint mLenOffset = 6 * 4;
        protected const uint mDataOffset = 7 * 4;
        protected const uint mMagicOne = 0x7A7F2102; // Should be passed as little endian
        protected const uint mMagicTwo = 0x8244382C; // Should be passed as little endian

        /// <summary>
        /// Values written into a buffer's Command word; the sprite reads the word back from target
        /// memory, so the numbers must stay as they are.
        /// </summary>
        protected enum SpriteCmd
        {
            NO_OP = 0,
            READ_FLASH = 1,
            WRITE_FLASH = 2,
            ERASE_FLASH = 3,
            ERASE_CHIP = 4,
            READ_SID = 5,
            WRITE_SID = 6,
            CHECK_SID = 7,
            LOCK_SID = 8,
            READ_MODEM = 9,
            WRITE_MODEM = 10,
            SPI_TRANS = 11,
            GET_SIM_INFO = 12,
            TOGGLE_LED = 13,
            BLE_MUX_ON = 14,
            BLE_MUX_BL = 15,
            BLE_SET_WAKE = 16,
            BLE_UART_READ = 17,
            BLE_UART_WRITE = 18,
            BLE_FW_CHUNK = 19
        };

        /// <summary>
        /// States of a buffer's Result word. The host writes QUEUED to hand a buffer over;
        /// WaitForBuffer accepts only these four values and throws on anything else read from the
        /// word.
        /// </summary>
        protected enum SpriteResult
        {
            /// <summary>
            /// Implicitly 0, which is why ExecuteBuffer and the full-buffer path of
            /// WriteAndExecuteBuffer write a plain 0 into the Result word.
            /// </summary>
            QUEUED,
            EXECUTING = 0x12345678,
            SUCCESS   = 0x55AA55FF,
            FAILURE   = 0x55FFDEAD
        };

        /// <summary>
        /// Debug connection used for every target memory access, halt and sprite launch.
        /// </summary>
        protected Connection mConX;
        protected string mFirmwareRoot;
        protected string mSpriteName;
        /// <summary>
        /// Target address of buffer 0; buffer 1 follows at this address plus mBufferTwoOffset. When
        /// null, ConnectAndRun refuses to start.
        /// </summary>
        protected uint? miSpriteOffset;
        /// <summary>
        /// Per-access timeout in ms for each single memory read or write, separate from the
        /// command-completion timeouts below.
        /// </summary>
        protected int miJTAGTimeout;
        /// <summary>
        /// Default time in ms that flash, SID and LED-style commands get to finish.
        /// </summary>
        protected int miFlashTimeout;
        /// <summary>
        /// Default time in ms that modem, UART and BLE commands get to finish.
        /// </summary>
        protected int miModemTimeout;
        /// <summary>
        /// Data capacity of each buffer, read from the sprite. It stays 0 until ConnectAndRun
        /// succeeds, and most public methods test for 0 to detect that state.
        /// </summary>
        protected uint miBufferSize;
        /// <summary>
        /// Flash sector size reported by the sprite; used as the default erase granularity and by
        /// EraseDelay.
        /// </summary>
        protected uint miSectorSize;
        /// <summary>
        /// Optional per-sector wait in ms, added after an erase is queued; null disables the wait.
        /// </summary>
        protected readonly uint? miEraseDelayMsPerSector;

        /// <summary>
        /// Result follows the data area. For example, with a 1024-byte buffer, Result is at 1052,
        /// MagicTwo at 1056, and buffer two starts at 1060. The buffer-two offset therefore also
        /// serves as the stride between the two buffers.
        /// </summary>
        protected uint mResultOffset { get { return (mDataOffset + miBufferSize); } }
        protected uint mMagicTwoOffset { get { return (mResultOffset + 4); } }
        protected uint mBufferTwoOffset { get { return (mMagicTwoOffset + 4); } }

        /// <summary>
        /// Only valid after ConnectAndRun; a zero value is taken to mean the sprite has not
        /// reported yet.
        /// </summary>
        public uint SectorSize
        {
            get
            {
                if (miSectorSize == 0)
                    throw new InvalidOperationException("Must ConnectAndRun before reading sector size!");
                return miSectorSize;
            }
        }

        /// <summary>
        /// An explicit sprite name takes its offset from spriteOffset, which may be null and then
        /// makes ConnectAndRun throw. Without a name, the connection's target must be an IDMTarget,
        /// which supplies the offset and, later, the firmware file name.
        /// </summary>
        public JtagSprite(Connection conX, string firmwareRoot = "Firmwares", string spriteName = null, uint? spriteOffset = null, uint? iEraseDelayPerSector = null)
        {
            if (spriteName != null)
            {
                mSpriteName = spriteName;
                miSpriteOffset = spriteOffset;
            }
            else if(conX.Target is IDMTarget)
            {
                // The sprite name stays null on this path, which makes ConnectAndRun build the
                // firmware path from the product id and hardware revision.
                IDMTarget target = conX.Target as IDMTarget;
                miSpriteOffset = target.JtagSpriteOffset;
            }
            else
            {
                throw new ArgumentException("JtagSprite needs a connection to an IDMTarget, or a specific sprite name");
            }
            mConX = conX;
            mFirmwareRoot = firmwareRoot;
            // Default timeouts in ms: 4 s for single accesses and flash commands, 10 s for modem
            // commands.
            miJTAGTimeout = 4000;
            miFlashTimeout = 4000;
            miModemTimeout = 10000;
            miEraseDelayMsPerSector = iEraseDelayPerSector;
        }

        /// <summary>
        /// x &amp; (~x + 1) keeps only the lowest set bit, because ~x + 1 is the two's complement
        /// negation. The result equals x only when exactly one bit is set. Example: for 8 the
        /// lowest bit is 8, so the result is true; for 12 the lowest bit is 4, so the result is
        /// false.
        /// </summary>
        protected bool IsPwrOfTwo(uint x)
        {
            return x != 0 && (x & (~x + 1)) == x;
        }

        /// <summary>
        /// Starts the sprite and reads the buffer geometry from it. The timeout is one budget, in
        /// ms, shared by all the magic-word polls. The debug calls that halt the target, write the
        /// first word and run the sprite are also given this timeout, except for the fixed 4000 ms
        /// used when loading the image.
        /// </summary>
        public async Task ConnectAndRun(int timeout = 4000)
        {
            if (miSpriteOffset == null)
            {
                throw new IOException("Target doesn't support serial flash or modem access");
            }
            string firmwarePath;
            // An explicit sprite name wins, as in the constructor.
            if (mSpriteName == null && mConX.Target is IDMTarget)
            {
                IDMTarget target = mConX.Target as IDMTarget;
                // The target reports a byte pair: product id, then hardware revision. Both must
                // match the target's expectations before any firmware is chosen.
                byte[] idRev = await target.GetProductHwRev(mConX, 4000);
                if (idRev[0] != target.ProductId || !target.HardwareRevs.Contains(idRev[1]))
                {
                    throw new IOException("ConnectAndRun failed!");
                }
                // The file name is built from the two reported bytes. For example, product 3 at
                // revision 2 gives "Firmwares/3.2.sf.axf" under the default root.
                firmwarePath = mFirmwareRoot + "/" + idRev[0] + "." + idRev[1] + ".sf.axf";
            }
            else
            {
                firmwarePath = mFirmwareRoot + "/" + mSpriteName;
            }
            await mConX.Halt(timeout);
            // Clears the first magic word before launching, so a value left by an earlier run
            // cannot satisfy the poll below.
            await mConX.WriteWord(miSpriteOffset.Value, 0, timeout);
            await mConX.RunSprite(firmwarePath, 4000);

            // TickCount is cast to uint and subtracted unchecked, so the elapsed time stays
            // correct when the counter wraps past its maximum.
            unchecked
            {
                //First wait for the initial magic value to get written

                uint startTime = (uint)Environment.TickCount;
                // This loop polls with back-to-back debug reads and no delay between them, until
                // the sprite writes MagicOne at buffer 0.
                while ((await mConX.ReadWord(miSpriteOffset.Value, timeout)) != mMagicOne)
                {
                    if (((uint)Environment.TickCount) - startTime > timeout)
                    {
                        throw new IOException("ConnectAndRun failed!");
                    }
                }

                // Once that's valid, get the buffer length and sector size
                miBufferSize = await mConX.ReadWord(miSpriteOffset.Value + mBufferSizeOffset, timeout);
                // Rejects buffer sizes outside 64 to 65536 bytes, since every other offset and
                // chunk length is derived from this value.
                if ((miBufferSize < 64) || (miBufferSize > 65536))
                {
                    throw new IOException("Flash buffer size failed sanity check!");
                }
                miSectorSize = await mConX.ReadWord(miSpriteOffset.Value + mSectorSizeOffset, timeout);

                // Packs the two words into 8 little-endian bytes, with the buffer size first and
                // the sector size second, matching their order in the header. The CRC the sprite
                // stored must match a checksum of these bytes.
                byte[] sizeWords = LEBitConverter.GetBytes((((ulong)miSectorSize) << 32) | miBufferSize);
                if (await mConX.ReadWord(miSpriteOffset.Value + mCrcOffset, timeout) != Crc32.ComputeChecksum(sizeWords))
                {
                    throw new IOException("ConnectAndRun failed!");
                }

                // Now wait for the second magic word in each buffer
                while ((await mConX.ReadWord(miSpriteOffset.Value + mMagicTwoOffset, timeout)) != mMagicTwo)
                {
                    if (((uint)Environment.TickCount) - startTime > timeout)
                    {
                        throw new IOException("ConnectAndRun failed!");
                    }
                }
                // The sprite is ready only once both magic words of both buffers are present.
                // Buffer 1's MagicOne sits at the stride offset, and its MagicTwo sits at the
                // stride plus the MagicTwo offset.
                while ((await mConX.ReadWord(miSpriteOffset.Value + mBufferTwoOffset, timeout)) != mMagicOne)
                {
                    if (((uint)Environment.TickCount) - startTime > timeout)
                    {
                        throw new IOException("ConnectAndRun failed!");
                    }
                }
                while ((await mConX.ReadWord(miSpriteOffset.Value + mBufferTwoOffset + mMagicTwoOffset, timeout)) != mMagicTwo)
                {
                    if (((uint)Environment.TickCount) - startTime > timeout)
                    {
                        throw new IOException("ConnectAndRun failed!");
                    }
                }
            }
        }

        /// <summary>
        /// Polls a buffer's Result word until the command there reaches a final state. With
        /// mustComplete false it also returns as soon as the sprite reports EXECUTING, which the
        /// pipelined loops use to check that the command has been picked up. QUEUED keeps the loop
        /// polling. Any value outside the enum throws at once, and going past timeout ms throws a
        /// timeout error.
        /// </summary>
        private async Task<uint> WaitForBuffer(uint iBuffer, int timeout, bool mustComplete = true)
        {
            // iBuffer is 0 or 1, so this gives either the base address or the base plus one buffer
            // stride.
            uint iOffset = miSpriteOffset.Value + (iBuffer * mBufferTwoOffset);            
            uint startTime = (uint)Environment.TickCount;
            while(((uint)Environment.TickCount) - startTime <= timeout)
            {
                uint result = await mConX.ReadWord(iOffset + mResultOffset, miJTAGTimeout);
                switch((SpriteResult)result)
                {
                    case SpriteResult.EXECUTING:
                        if (mustComplete == false)
                            return result;
                        break;

                    case SpriteResult.SUCCESS:
                    case SpriteResult.FAILURE:
                        return result;

                    case SpriteResult.QUEUED:
                        break;

                    default:
                        throw new IOException("WaitForBuffer failed!");
                }
            }
            throw new IOException("WaitForBuffer timed out!");
        }

        /// <summary>
        /// Stages a command in a buffer without starting it. It writes, from the Crc word onward,
        /// the CRC, command, offset, len and payload bytes in a single memory write, and leaves
        /// Result untouched. len is sent as given and is separate from the payload size: reads pass
        /// a requested length with no payload. A slice of payload is chosen by index and count;
        /// without a count it runs to the end of the array. A slice larger than the buffer is
        /// rejected before anything is written.
        /// </summary>
        private async Task WriteBuffer(uint iBuffer, SpriteCmd cmd, uint offset = 0, uint len = 0, byte[] payload = null, uint index = 0, uint? count = null)
        {
            uint payloadOffsetInBuffer = miSpriteOffset.Value + (iBuffer * mBufferTwoOffset) + mCrcOffset;

            uint dataLen = 0;
            if(payload != null)
            {
                if(index > payload.Length)
                {
                    throw new IOException("Invalid write buffer offset");
                }
                if(count == null)
                {
                    dataLen = (uint)payload.Length - index;
                }
                else
                {
                    if((index + count.Value) > payload.Length)
                    {
                        throw new IOException("Invalid write buffer count");
                    }
                    dataLen = count.Value;
                }
            }            
            if(dataLen > miBufferSize)
            {
                throw new IOException("Invalid write buffer size");
            }

            // 16 header bytes (CRC, command, offset, length), then the data. BinaryWriter writes
            // each word little-endian, as the sprite expects.
            byte[] buf = new byte[16 + dataLen];
            using (MemoryStream mem = new MemoryStream(buf))
            using (BinaryWriter writer = new BinaryWriter(mem))
            {
                // A placeholder for the CRC, which is filled in after the rest of the block is
                // serialised.
                writer.Write((uint)0);
                writer.Write((uint)cmd);
                writer.Write(offset);
                writer.Write(len);
                if (payload != null)
                {
                    writer.Write(payload, (int)index, (int)dataLen);
                }
            }
            // The checksum starts at byte 4, so it covers the command, offset, length and data but
            // not its own word, and is then copied over the placeholder.
            Array.Copy(Crc32.ComputeChecksumBytes(buf, 4), 0, buf, 0, 4);
            await mConX.WriteMem(payloadOffsetInBuffer, buf, miJTAGTimeout);
        }

        /// <summary>
        /// Hands a staged buffer to the sprite by writing QUEUED (0) into its Result word. It then
        /// optionally sleeps executeDelay ms, which callers use to wait out an erase before
        /// polling.
        /// </summary>
        private async Task ExecuteBuffer(uint iBuffer, uint? executeDelay = null)
        {
            uint resultOffsetInBuffer = miSpriteOffset.Value + (iBuffer * mBufferTwoOffset) + mResultOffset;
            await mConX.WriteWord(resultOffsetInBuffer, 0, miJTAGTimeout);

            if (executeDelay != null)
            {
                await Task.Delay((int)executeDelay.Value);
            }
        }

        /// <summary>
        /// Estimates an erase wait as the number of whole or partial sectors times the configured
        /// ms per sector. Example: a 10000-byte erase with 4096-byte sectors is 2 full sectors with
        /// 1808 bytes left over, so 3 sectors; at 50 ms per sector that is 150 ms. It uses the
        /// sector size the sprite reported, not any sectorSize override passed to Write or Erase.
        /// </summary>
        private uint? EraseDelay(uint eraseLen)
        {
            if (miEraseDelayMsPerSector == null)
                return null;
            uint remainingBytes = eraseLen % miSectorSize;
            uint iTotalSectors = eraseLen / miSectorSize;
            if (remainingBytes > 0)
                iTotalSectors += 1;
            return iTotalSectors * miEraseDelayMsPerSector.Value;
        }

        /// <summary>
        /// Stages and starts a command in one call, with the same argument checks as WriteBuffer.
        /// </summary>
        private async Task WriteAndExecuteBuffer(uint iBuffer, SpriteCmd cmd, uint offset = 0, uint len = 0, byte[] payload = null, uint index = 0, uint? count = null, uint? executeDelay = null)
        {
            /// This prevents issues at the cost of an extra round-trip
            /// Previously Crc, command, offset and length were written separately then the result location was cleared
            /// At high SWD clock speeds these could be written too closely together.
            uint payloadOffsetInBuffer = miSpriteOffset.Value + (iBuffer * mBufferTwoOffset) + mCrcOffset;
            uint resultOffsetInBuffer = miSpriteOffset.Value + (iBuffer * mBufferTwoOffset) + mResultOffset;

            uint dataLen = 0;
            if (payload != null)
            {
                if (index > payload.Length)
                {
                    throw new IOException("Invalid write buffer offset");
                }
                if (count == null)
                {
                    dataLen = (uint)payload.Length - index;
                }
                else
                {
                    if ((index + count.Value) > payload.Length)
                    {
                        throw new IOException("Invalid write buffer count");
                    }
                    dataLen = count.Value;
                }
            }

            if (dataLen > miBufferSize)
            {
                throw new IOException("Invalid write buffer size");
            }

            // When the data fills the whole buffer, the Result word follows it directly in memory.
            // The block is then extended by 4 zero bytes so that one memory write sets the header,
            // the data and Result = QUEUED together.
            if ((payload != null) && (dataLen == miBufferSize))
            {
                byte[] buf = new byte[16 + miBufferSize + 4];
                using (MemoryStream mem = new MemoryStream(buf))
                using (BinaryWriter writer = new BinaryWriter(mem))
                {
                    writer.Write((uint)0);
                    writer.Write((uint)cmd);
                    writer.Write(offset);
                    writer.Write(len);
                    writer.Write(payload, (int)index, (int)dataLen);
                    writer.Write((uint)0);
                }
                // Here the CRC is limited to 12 + buffer-size bytes from offset 4, so it covers
                // the command, offset, length and data but excludes the trailing Result word that
                // shares the block.
                Array.Copy(Crc32.ComputeChecksumBytes(buf, 4, (int)(12 + miBufferSize)), 0, buf, 0, 4);
                await mConX.WriteMem(payloadOffsetInBuffer, buf, miJTAGTimeout);
                 
                if (executeDelay != null)
                {
                    await Task.Delay((int)executeDelay.Value);
                }
            }
            else
            {
                // A shorter payload does not reach the Result word, so the block is written first
                // and Result is cleared by a second write. This keeps the command fully in place
                // before it is queued.
                byte[] buf = new byte[16 + dataLen];
                using (MemoryStream mem = new MemoryStream(buf))
                using (BinaryWriter writer = new BinaryWriter(mem))
                {
                    writer.Write((uint)0);
                    writer.Write((uint)cmd);
                    writer.Write(offset);
                    writer.Write(len);
                    if (payload != null)
                    {
                        writer.Write(payload, (int)index, (int)dataLen);
                    }
                }
                Array.Copy(Crc32.ComputeChecksumBytes(buf, 4), 0, buf, 0, 4);
                await mConX.WriteMem(payloadOffsetInBuffer, buf, miJTAGTimeout);
                await mConX.WriteWord(resultOffsetInBuffer, 0, miJTAGTimeout);

                if (executeDelay != null)
                {
                    await Task.Delay((int)executeDelay.Value);
                }
            }            
        }

        /// <summary>
        /// Reads a reply from a buffer's Crc word onward and checks it. With a known len, it reads
        /// exactly 16 + len bytes and requires the sprite's length word to equal len. With a null
        /// len, it learns the length from the reply itself. Either way the CRC must match, and only
        /// the data bytes are returned.
        /// </summary>
        private async Task<byte[]> ReadBuffer(uint iBuffer, uint? len)
        {
            uint payloadOffsetInBuffer = miSpriteOffset.Value + (iBuffer * mBufferTwoOffset) + mCrcOffset;

            if(len != null)
            {
                // mCommandOffset is 16, which is also the size of the header counted from the Crc
                // word (CRC, command, offset, length). So this reads the header plus len data
                // bytes.
                byte[] returnData = await mConX.ReadMem(payloadOffsetInBuffer, mCommandOffset + len.Value, miJTAGTimeout);

                // Byte 12 of the block is the length word the sprite wrote back.
                if(LEBitConverter.ToUInt32(returnData, 12) != len.Value)
                {
                    throw new IOException("ReadBuffer failed!");
                }
                if(LEBitConverter.ToUInt32(returnData, 0) != Crc32.ComputeChecksum(returnData, 4, -1))
                {
                    throw new IOException("ReadBuffer failed!");
                }

                byte[] returnVal = new byte[len.Value];
                Array.Copy(returnData, 16, returnVal, 0, (int)len.Value);

                return returnVal;
            }
            else
            {
                // Speculatively reads up to 256 data bytes along with the header, so short replies
                // need only one memory read.
                uint specLen = Math.Min(4 * 64, miBufferSize);
                byte[] returnData = await mConX.ReadMem(payloadOffsetInBuffer, mCommandOffset + specLen, miJTAGTimeout);
                len = LEBitConverter.ToUInt32(returnData, 12);

                // A reported length larger than the buffer means a damaged reply, so it is
                // rejected before it can size any array.
                if (len.Value > miBufferSize)
                {
                    throw new IOException("ReadBuffer failed!");
                }
                
                // Trims or extends the block to exactly 16 + len bytes. For example, with a
                // 1024-byte buffer and a 600-byte reply, the first read gets 272 bytes, the array
                // grows to 616, and the 344 missing bytes are read next into index 272.
                Array.Resize<byte>(ref returnData, (int)(16 + len.Value));

                if(len.Value > specLen)
                {
                    Array.Copy(await mConX.ReadMem(payloadOffsetInBuffer + mCommandOffset + specLen, len.Value - specLen, miJTAGTimeout), 0, returnData, (int)(mCommandOffset + specLen), (int)(len.Value - specLen));
                }

                // The CRC covers everything after its own word, including any bytes fetched in the
                // second read.
                if (LEBitConverter.ToUInt32(returnData, 0) != Crc32.ComputeChecksum(returnData, 4))
                {
                    throw new IOException("ReadBuffer failed!");
                }

                byte[] returnVal = new byte[len.Value];
                Array.Copy(returnData, 16, returnVal, 0, (int)len.Value);

                return returnVal;
            }
        }

        /// <summary>
        /// Queues the command in buffer 0 once that buffer is idle, then returns without waiting
        /// for the sprite's result. BleMuxOn, BleMuxBL and BleSetWake follow the same pattern.
        /// </summary>
        public async Task ToggleLED()
        {
            uint chunkBuffer = 0;

            await WaitForBuffer(chunkBuffer, miFlashTimeout);

            await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.TOGGLE_LED);
        }

        public async Task BleMuxOn()
        {
            uint chunkBuffer = 0;

            await WaitForBuffer(chunkBuffer, miFlashTimeout);

            await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.BLE_MUX_ON);
        }
        public async Task BleMuxBL()
        {
            uint chunkBuffer = 0;

            await WaitForBuffer(chunkBuffer, miFlashTimeout);

            await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.BLE_MUX_BL);
        }
        public async Task BleSetWake()
        {
            uint chunkBuffer = 0;

            await WaitForBuffer(chunkBuffer, miFlashTimeout);

            await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.BLE_SET_WAKE);
        }

        /// <summary>
        /// Requests up to a full buffer of BLE UART data and returns however many bytes the sprite
        /// reports.
        /// </summary>
        public async Task<byte[]> BleRead()
        {
            if (miBufferSize == 0)
                throw new InvalidOperationException("Call ConnectAndRun before using!");

            await WaitForBuffer(0, miModemTimeout);

            // The length field carries the maximum number of bytes wanted, and no payload is sent.
            await WriteAndExecuteBuffer(0, SpriteCmd.BLE_UART_READ, 0, miBufferSize);

            if (await WaitForBuffer(0, miModemTimeout) != (uint)SpriteResult.SUCCESS)
            {
                throw new IOException("read failed");
            }

            return await ReadBuffer(0, null);
        }

        /// <summary>
        /// Sends blob over the BLE UART in buffer-sized chunks, using the same double-buffered
        /// pipeline as WriteOnly. An empty blob sends nothing. Without a prior ConnectAndRun the
        /// buffer size is 0, so the chunk length is 0 and nothing is sent either.
        /// </summary>
        public async Task BleWrite(byte[] blob)
        {
            uint totalLen = (uint)blob.Length;

            uint chunkBlobOffset = 0;
            uint chunkLen = Math.Min(totalLen - chunkBlobOffset, miBufferSize);
            uint chunkBuffer = 0;

            uint nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
            uint nextChunkBlobOffset = chunkBlobOffset + chunkLen;
            // XOR with 1 flips between buffers 0 and 1.
            uint nextChunkBuffer = chunkBuffer ^ 1;

            if (chunkLen > 0)
            {
                // The first chunk is queued directly; the other buffer must also be idle before it
                // can be staged in the loop.
                await WaitForBuffer(chunkBuffer, miModemTimeout);

                await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.BLE_UART_WRITE, 0, chunkLen, blob, chunkBlobOffset, chunkLen);

                if (nextChunkLen > 0)
                {
                    await WaitForBuffer(nextChunkBuffer, miModemTimeout);
                }
            }
            // On each pass the current buffer holds a running chunk. The next chunk is staged in
            // the other buffer, the current one is checked without blocking, and only then is the
            // next one queued. So the next buffer is queued only after the current one has left
            // QUEUED.
            while (chunkLen > 0)
            {
                uint? chunkResult = null;

                if (nextChunkLen > 0)
                {
                    await WriteBuffer(nextChunkBuffer, SpriteCmd.BLE_UART_WRITE, 0, nextChunkLen, blob, nextChunkBlobOffset, nextChunkLen);

                    chunkResult = await WaitForBuffer(chunkBuffer, miModemTimeout, false);
                    await ExecuteBuffer(nextChunkBuffer);
                }

                // When there was no next chunk, or the quick check saw EXECUTING, the loop blocks
                // until the current chunk reaches SUCCESS or FAILURE.
                if ((chunkResult == null) || (chunkResult == (uint)SpriteResult.EXECUTING))
                {
                    chunkResult = await WaitForBuffer(chunkBuffer, miModemTimeout);
                }

                if (chunkResult != (uint)SpriteResult.SUCCESS)
                {
                    throw new IOException("Modem write failed");
                }

                chunkBlobOffset = nextChunkBlobOffset;
                chunkLen = nextChunkLen;
                chunkBuffer = nextChunkBuffer;

                // Example: 2500 bytes with a 1024-byte buffer go out as 1024 bytes in buffer 0,
                // 1024 in buffer 1 and 452 in buffer 0. After that the next length works out to 0
                // and the loop ends.
                nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
                nextChunkBlobOffset = chunkBlobOffset + chunkLen;
                nextChunkBuffer = chunkBuffer ^ 1;
            }
        }

        /// <summary>
        /// Sends firmware for the BLE device in fixed 128-byte chunks, regardless of the buffer
        /// size, using the same pipeline as BleWrite. After each chunk it reports bytes done
        /// against the total.
        /// </summary>
        public async Task BleSendFw(byte[] blob, IProgress<Tuple<uint,uint>> progress = null)
        {
            uint totalLen = (uint)blob.Length;

            uint chunkBlobOffset = 0;
            uint BLE_DFU_CHUNK_SIZE = 128;
            uint chunkLen = Math.Min(totalLen - chunkBlobOffset, BLE_DFU_CHUNK_SIZE);
            uint chunkBuffer = 0;

            uint nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, BLE_DFU_CHUNK_SIZE);
            uint nextChunkBlobOffset = chunkBlobOffset + chunkLen;
            uint nextChunkBuffer = chunkBuffer ^ 1;

            if (chunkLen > 0)
            {
                await WaitForBuffer(chunkBuffer, miModemTimeout);

                await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.BLE_FW_CHUNK, 0, chunkLen, blob, chunkBlobOffset, chunkLen);

                if (nextChunkLen > 0)
                {
                    await WaitForBuffer(nextChunkBuffer, miModemTimeout);
                }
            }
            while (chunkLen > 0)
            {
                uint? chunkResult = null;

                if (nextChunkLen > 0)
                {
                    await WriteBuffer(nextChunkBuffer, SpriteCmd.BLE_FW_CHUNK, 0, nextChunkLen, blob, nextChunkBlobOffset, nextChunkLen);

                    chunkResult = await WaitForBuffer(chunkBuffer, miModemTimeout, false);
                    await ExecuteBuffer(nextChunkBuffer);
                }

                if ((chunkResult == null) || (chunkResult == (uint)SpriteResult.EXECUTING))
                {
                    chunkResult = await WaitForBuffer(chunkBuffer, miModemTimeout);
                }

                if (chunkResult != (uint)SpriteResult.SUCCESS)
                {
                    throw new IOException("Modem write failed");
                }

                chunkBlobOffset = nextChunkBlobOffset;
                chunkLen = nextChunkLen;
                chunkBuffer = nextChunkBuffer;

                nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, BLE_DFU_CHUNK_SIZE);
                nextChunkBlobOffset = chunkBlobOffset + chunkLen;
                nextChunkBuffer = chunkBuffer ^ 1;

                // chunkBlobOffset has already moved past the finished chunk, so the report counts
                // completed bytes.
                if (progress != null)
                    progress.Report(new Tuple<uint, uint>(chunkBlobOffset, totalLen));
            }
        }

        /// <summary>
        /// Reads totalLen bytes from flashOffset in buffer-sized chunks. The read of the next chunk
        /// is queued in the other buffer before the current chunk's data is collected, so the
        /// sprite reads ahead while the host copies data. A length of 0 returns an empty array.
        /// </summary>
        public async Task<byte[]> Read(uint flashOffset, uint totalLen, IProgress<Tuple<uint,uint>> progress = null)
        {
            if(miBufferSize == 0)
                throw new InvalidOperationException("Call ConnectAndRun before using!");

            byte[] blob = new byte[totalLen];

            uint chunkBlobOffset = 0;
            uint chunkLen = Math.Min(totalLen - chunkBlobOffset, miBufferSize);
            uint chunkFlashOffset = flashOffset + chunkBlobOffset;
            uint chunkBuffer = 0;

            uint nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
            uint nextChunkFlashOffset = chunkFlashOffset + chunkLen;
            uint nextChunkBlobOffset = chunkBlobOffset + chunkLen;
            uint nextChunkBuffer = chunkBuffer ^ 1;

            // Buffer 0 starts the first read at once; buffer 1 must be idle before the loop queues
            // into it.
            if (chunkLen > 0)
            {
                await WaitForBuffer(chunkBuffer, miFlashTimeout);

                await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.READ_FLASH, chunkFlashOffset, chunkLen);

                if (nextChunkLen > 0)
                {
                    await WaitForBuffer(nextChunkBuffer, miFlashTimeout);
                }
            }
            while (chunkLen > 0)
            {
                if (nextChunkLen > 0)
                {
                    // Reads carry no payload, so the next request is queued immediately, without
                    // the staged non-blocking step the write loops use.
                    await WriteAndExecuteBuffer(nextChunkBuffer, SpriteCmd.READ_FLASH, nextChunkFlashOffset, nextChunkLen);
                }

                uint chunkResult = await WaitForBuffer(chunkBuffer, miFlashTimeout);
                if(chunkResult != (uint)SpriteResult.SUCCESS)
                {
                    throw new IOException("Flash read failed");
                }
                // The reply length is fixed to chunkLen, so ReadBuffer rejects a reply whose
                // length word differs.
                Array.Copy(await ReadBuffer(chunkBuffer, chunkLen), 0, blob, chunkBlobOffset, chunkLen);

                chunkBlobOffset = nextChunkBlobOffset;
                chunkLen = nextChunkLen;
                chunkFlashOffset = nextChunkFlashOffset;
                chunkBuffer = nextChunkBuffer;

                nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
                nextChunkFlashOffset = chunkFlashOffset + chunkLen;
                nextChunkBlobOffset = chunkBlobOffset + chunkLen;
                nextChunkBuffer = chunkBuffer ^ 1;

                if(progress != null)
                    progress.Report(new Tuple<uint, uint>(chunkBlobOffset, totalLen));
            }

            return blob;
        }

        /// <summary>
        /// Selects plain programming or erase-then-program. A sectorSize of 0 means the sprite's
        /// reported size, and it only matters on the erase path.
        /// </summary>
        public Task Write(uint flashOffset, byte[] blob, bool preErase, IProgress<Tuple<uint,uint>> progress = null, uint sectorSize = 0)
        {
            if (miBufferSize == 0)
                throw new InvalidOperationException("Call ConnectAndRun before using!");
            if (sectorSize == 0)
                sectorSize = miSectorSize;

            if (!preErase)
                return WriteOnly(flashOffset, blob, progress);
            else
                return EraseAndWrite(flashOffset, blob, progress, sectorSize);
        }

        /// <summary>
        /// Programs blob at flashOffset with no erase, chunk by chunk through the double-buffered
        /// pipeline, reporting bytes done after each chunk.
        /// </summary>
        protected async Task WriteOnly(uint flashOffset, byte[] blob, IProgress<Tuple<uint, uint>> progress)
        {
            uint totalLen = (uint)blob.Length;

            uint chunkBlobOffset = 0;
            uint chunkLen = Math.Min(totalLen - chunkBlobOffset, miBufferSize);
            uint chunkFlashOffset = flashOffset + chunkBlobOffset;
            uint chunkBuffer = 0;

            uint nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
            uint nextChunkFlashOffset = chunkFlashOffset + chunkLen;
            uint nextChunkBlobOffset = chunkBlobOffset + chunkLen;
            uint nextChunkBuffer = chunkBuffer ^ 1;

            if (chunkLen > 0)
            {
                await WaitForBuffer(chunkBuffer, miFlashTimeout);

                await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.WRITE_FLASH, chunkFlashOffset, chunkLen, blob, chunkBlobOffset, chunkLen);

                if (nextChunkLen > 0)
                {
                    await WaitForBuffer(nextChunkBuffer, miFlashTimeout);
                }
            }
            while (chunkLen > 0)
            {
                uint? chunkResult = null;

                if (nextChunkLen > 0)
                {
                    await WriteBuffer(nextChunkBuffer, SpriteCmd.WRITE_FLASH, nextChunkFlashOffset, nextChunkLen, blob, nextChunkBlobOffset, nextChunkLen);

                    chunkResult = await WaitForBuffer(chunkBuffer, miFlashTimeout, false);
                    await ExecuteBuffer(nextChunkBuffer);
                }

                if ((chunkResult == null) || (chunkResult == (uint)SpriteResult.EXECUTING))
                {
                    chunkResult = await WaitForBuffer(chunkBuffer, miFlashTimeout);
                }
                
                if(chunkResult != (uint)SpriteResult.SUCCESS)
                {
                    throw new IOException("Flash write failed");
                }
                
                chunkBlobOffset = nextChunkBlobOffset;
                chunkLen = nextChunkLen;
                chunkFlashOffset = nextChunkFlashOffset;
                chunkBuffer = nextChunkBuffer;

                nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
                nextChunkFlashOffset = chunkFlashOffset + chunkLen;
                nextChunkBlobOffset = chunkBlobOffset + chunkLen;
                nextChunkBuffer = chunkBuffer ^ 1;

                if (progress != null)
                    progress.Report(new Tuple<uint, uint>(chunkBlobOffset, totalLen));
            }
        }

        /// <summary>
        /// Interleaves sector erases with writes across the two buffers. A range is erased before
        /// any chunk is written into it, and each new erase is issued only once the next chunk
        /// would run past the erased area. The chunk* variables describe the chunk most recently
        /// handed to the sprite for writing, or the one waiting to be written after a pending
        /// erase; the nextChunk* variables describe the one after it.
        /// </summary>
        protected async Task EraseAndWrite(uint flashOffset, byte[] blob, IProgress<Tuple<uint, uint>> progress, uint sectorSize)
        {
            uint totalLen = (uint)blob.Length;

            // Erasing starts at the first sector boundary at or after the start
            uint eraseFlashOffset = (flashOffset + sectorSize - 1) / sectorSize * sectorSize;
            // True while the current buffer holds an erase whose range the chunk in chunk* is
            // waiting for.
            bool eraseFlashPending = false;

            // We start on buffer zero with no writes ongoing

            uint currentBuffer = 0;
            // currentBuffer is the buffer with a command in flight; nextBuffer is where the
            // following command is staged.
            uint nextBuffer = 1;
            uint chunkBlobOffset = 0;
            uint chunkLen = Math.Min(totalLen - chunkBlobOffset, miBufferSize);
            uint chunkFlashOffset = flashOffset + chunkBlobOffset;
            uint nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
            uint nextChunkFlashOffset = chunkFlashOffset + chunkLen;
            uint nextChunkBlobOffset = chunkBlobOffset + chunkLen;

            // Ensure we have something to do, and that we can do it, before starting
            if(chunkLen > 0)
            {
                await WaitForBuffer(currentBuffer, miFlashTimeout);
                await WaitForBuffer(nextBuffer, miFlashTimeout);

                /*************************************************
                * Here we erase the sectors covering the first
                * chunk so that a subsequent erase won't impact 
                * the writing of the data being sent from here
                **************************************************/

                uint eraseLen = ((chunkLen + sectorSize - 1) / sectorSize) * sectorSize;
                // The first erase is rounded up to whole sectors covering the first chunk, and it
                // waits out the configured erase delay before the loop starts polling.
                await WriteAndExecuteBuffer(currentBuffer, SpriteCmd.ERASE_FLASH, eraseFlashOffset, eraseLen, null, 0, 0, EraseDelay(eraseLen));
                eraseFlashOffset += eraseLen;
                eraseFlashPending = true;
            }

            // Example with 4096-byte sectors, a 1024-byte buffer and 2500 bytes at 8192. The code
            // erases 8192 to 12288, then writes chunk 1 while the erase is checked, then writes
            // chunk 2 and then the 452-byte tail, both inside the erased range. A final pass waits
            // for the tail and exits.
            while (chunkLen > 0)
            {
                uint? lastResult = null;
                bool chunkCompleted;

                // After an erase, the chunk that was waiting for it is written next. The chunk
                // variables are not advanced, because that chunk is only now starting.
                if(eraseFlashPending)
                {
                    await WriteBuffer(nextBuffer, SpriteCmd.WRITE_FLASH, chunkFlashOffset, chunkLen, blob, chunkBlobOffset, chunkLen);

                    lastResult = await WaitForBuffer(currentBuffer, miFlashTimeout, false);
                    await ExecuteBuffer(nextBuffer);
                    eraseFlashPending = false;
                    chunkCompleted = false;
                }
                else if(nextChunkLen > 0 && (nextChunkFlashOffset + nextChunkLen <= eraseFlashOffset)) // Room for write in current erase range
                {
                    await WriteBuffer(nextBuffer, SpriteCmd.WRITE_FLASH, nextChunkFlashOffset, nextChunkLen, blob, nextChunkBlobOffset, nextChunkLen);
                    lastResult = await WaitForBuffer(currentBuffer, miFlashTimeout, false);
                    await ExecuteBuffer(nextBuffer);
                    eraseFlashPending = false;
                    chunkCompleted = true;
                }
                else
                {
                    // Otherwise the next chunk needs more erased space. An erase rounded up to
                    // whole sectors is queued from the current boundary, and that chunk's write
                    // follows on the next pass.
                    if (nextChunkLen > 0)
                    {
                        uint eraseLen = ((nextChunkLen + sectorSize - 1) / sectorSize) * sectorSize;
                        await WriteBuffer(nextBuffer, SpriteCmd.ERASE_FLASH, eraseFlashOffset, eraseLen);
                        lastResult = await WaitForBuffer(currentBuffer, miFlashTimeout, false);
                        // The erase delay is applied after queuing, so the host sleeps while the
                        // sprite erases.
                        await ExecuteBuffer(nextBuffer, EraseDelay(eraseLen));
                        eraseFlashOffset += eraseLen;
                        eraseFlashPending = true;
                    }
                    else
                    {
                        // With no next chunk there is nothing to erase, and the pass just waits
                        // for the last write in flight.
                        eraseFlashPending = false;
                    }
                    chunkCompleted = true;
                }

                // If someone didn't slot in with a quick result, block until the result comes.
                if (lastResult == null || lastResult == (uint)SpriteResult.EXECUTING)
                {
                    lastResult = await WaitForBuffer(currentBuffer, miFlashTimeout);
                }

                if (lastResult != (uint)SpriteResult.SUCCESS)
                {
                    throw new IOException("Flash write/erase failed");
                }

                // The buffer just checked becomes free for staging, and the one queued this pass
                // becomes the current one.
                currentBuffer = nextBuffer;
                nextBuffer = nextBuffer ^ 1;

                // After a completed chunk, move on to the next boundaries
                if (chunkCompleted)
                {
                    chunkBlobOffset = nextChunkBlobOffset;
                    chunkLen = nextChunkLen;
                    chunkFlashOffset = nextChunkFlashOffset;

                    nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
                    nextChunkFlashOffset = chunkFlashOffset + chunkLen;
                    nextChunkBlobOffset = chunkBlobOffset + chunkLen;

                    if (progress != null)
                        progress.Report(new Tuple<uint, uint>(chunkBlobOffset, totalLen));
                }
            }
        }

        /// <summary>
        /// Erases a sector-aligned range with a single ERASE_FLASH command in buffer 0, then waits
        /// up to iTimeoutMs (default: the flash timeout) for it to finish. Both the start and the
        /// length must be multiples of the sector size, or it throws before touching the target.
        /// </summary>
        public async Task Erase(uint flashOffset, uint totalLen, IProgress<Tuple<uint, uint>> progress = null, uint sectorSize = 0, int iTimeoutMs = 0)
        {
            if (miBufferSize == 0)
                throw new InvalidOperationException("Call ConnectAndRun before using!");
            if (sectorSize == 0)
                sectorSize = miSectorSize;

            if ((flashOffset % sectorSize) != 0)
                throw new InvalidOperationException("Attempted to erase mid-sector");

            if ((totalLen % sectorSize) != 0)
                throw new InvalidOperationException("Attempted to erase fractional sector");

            if (iTimeoutMs == 0)
                iTimeoutMs = miFlashTimeout;
            
            await WaitForBuffer(0, miFlashTimeout);

            // The count is passed as null, and no payload is sent, so the sprite gets a header
            // with the whole range in its offset and length fields.
            await WriteAndExecuteBuffer(0, SpriteCmd.ERASE_FLASH, flashOffset, totalLen, null, 0, null, EraseDelay(totalLen));

            // The sprite gives no progress of its own during an erase, so a timer produces an
            // estimate. DispatcherTimer ticks run on the dispatcher of the thread that created it,
            // so the estimate only advances while that dispatcher is processing.
            DispatcherTimer timer = new DispatcherTimer();
            uint reportedLen = 0;
            try
            {
                timer.Interval = new TimeSpan(0, 0, 0, 0, 40);
                timer.Tick += delegate
                {
                    // Adds one sector every 40 ms but stays below totalLen, so the estimate never
                    // reports the erase as finished.
                    if(reportedLen + sectorSize < totalLen)
                    {
                        reportedLen += sectorSize;
                        if (progress != null)
                            progress.Report(new Tuple<uint, uint>(reportedLen, totalLen));
                    }
                };
                timer.Start();

                if (await WaitForBuffer(0, iTimeoutMs) != (uint)SpriteResult.SUCCESS)
                {
                    throw new IOException("Flash erase failed");
                }
            }
            finally
            {
                timer.Stop();
                reportedLen = totalLen;
            }
        }

        /// <summary>
        /// Queues a whole-chip erase and waits up to iTimeoutMs, or the flash timeout when 0, for
        /// it to succeed.
        /// </summary>
        public async Task EraseChip(int iTimeoutMs = 0)
        {
            if (miBufferSize == 0)
                throw new InvalidOperationException("Call ConnectAndRun before using!");

            if (iTimeoutMs == 0)
                iTimeoutMs = miFlashTimeout;

            await WaitForBuffer(0, miFlashTimeout);

            await WriteAndExecuteBuffer(0, SpriteCmd.ERASE_CHIP);

            if (await WaitForBuffer(0, iTimeoutMs) != (uint)SpriteResult.SUCCESS)
            {
                throw new IOException("Chip erase failed");
            }
        }

        /// <summary>
        /// Reads the SID area with the same read-ahead, double-buffered scheme as Read, using
        /// READ_SID and no progress reports.
        /// </summary>
        public async Task<byte[]> ReadSID(uint flashOffset, uint totalLen)
        {
            if (miBufferSize == 0)
                throw new InvalidOperationException("Call ConnectAndRun before using!");

            byte[] blob = new byte[totalLen];

            uint chunkBlobOffset = 0;
            uint chunkLen = Math.Min(totalLen - chunkBlobOffset, miBufferSize);
            uint chunkFlashOffset = flashOffset + chunkBlobOffset;
            uint chunkBuffer = 0;

            uint nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
            uint nextChunkFlashOffset = chunkFlashOffset + chunkLen;
            uint nextChunkBlobOffset = chunkBlobOffset + chunkLen;
            uint nextChunkBuffer = chunkBuffer ^ 1;

            if (chunkLen > 0)
            {
                await WaitForBuffer(chunkBuffer, miFlashTimeout);

                await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.READ_SID, chunkFlashOffset, chunkLen);

                if (nextChunkLen > 0)
                {
                    await WaitForBuffer(nextChunkBuffer, miFlashTimeout);
                }
            }
            while (chunkLen > 0)
            {
                if (nextChunkLen > 0)
                {
                    await WriteAndExecuteBuffer(nextChunkBuffer, SpriteCmd.READ_SID, nextChunkFlashOffset, nextChunkLen);
                }

                uint chunkResult = await WaitForBuffer(chunkBuffer, miFlashTimeout);
                if(chunkResult != (uint)SpriteResult.SUCCESS)
                {
                    throw new IOException("Flash SID read failed");
                }
                Array.Copy(await ReadBuffer(chunkBuffer, chunkLen), 0, blob, chunkBlobOffset, chunkLen);

                chunkBlobOffset = nextChunkBlobOffset;
                chunkLen = nextChunkLen;
                chunkFlashOffset = nextChunkFlashOffset;
                chunkBuffer = nextChunkBuffer;

                nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
                nextChunkFlashOffset = chunkFlashOffset + chunkLen;
                nextChunkBlobOffset = chunkBlobOffset + chunkLen;
                nextChunkBuffer = chunkBuffer ^ 1;
            }

            return blob;
        }

        /// <summary>
        /// Writes the SID area with the same staged pipeline as WriteOnly, using WRITE_SID. An
        /// empty blob, or a buffer size of 0 before ConnectAndRun, sends nothing.
        /// </summary>
        public async Task WriteSID(uint flashOffset, byte[] blob)
        {
            uint totalLen = (uint)blob.Length;

            uint chunkBlobOffset = 0;
            uint chunkLen = Math.Min(totalLen - chunkBlobOffset, miBufferSize);
            uint chunkFlashOffset = flashOffset + chunkBlobOffset;
            uint chunkBuffer = 0;

            uint nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
            uint nextChunkFlashOffset = chunkFlashOffset + chunkLen;
            uint nextChunkBlobOffset = chunkBlobOffset + chunkLen;
            uint nextChunkBuffer = chunkBuffer ^ 1;

            if (chunkLen > 0)
            {
                await WaitForBuffer(chunkBuffer, miFlashTimeout);

                await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.WRITE_SID, chunkFlashOffset, chunkLen, blob, chunkBlobOffset, chunkLen);

                if (nextChunkLen > 0)
                {
                    await WaitForBuffer(nextChunkBuffer, miFlashTimeout);
                }
            }
            while (chunkLen > 0)
            {
                uint? chunkResult = null;

                if (nextChunkLen > 0)
                {
                    await WriteBuffer(nextChunkBuffer, SpriteCmd.WRITE_SID, nextChunkFlashOffset, nextChunkLen, blob, nextChunkBlobOffset, nextChunkLen);

                    chunkResult = await WaitForBuffer(chunkBuffer, miFlashTimeout, false);
                    await ExecuteBuffer(nextChunkBuffer);
                }

                if ((chunkResult == null) || (chunkResult == (uint)SpriteResult.EXECUTING))
                {
                    chunkResult = await WaitForBuffer(chunkBuffer, miFlashTimeout);
                }

                if (chunkResult != (uint)SpriteResult.SUCCESS)
                {
                    throw new IOException("Flash SID write failed");
                }

                chunkBlobOffset = nextChunkBlobOffset;
                chunkLen = nextChunkLen;
                chunkFlashOffset = nextChunkFlashOffset;
                chunkBuffer = nextChunkBuffer;

                nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
                nextChunkFlashOffset = chunkFlashOffset + chunkLen;
                nextChunkBlobOffset = chunkBlobOffset + chunkLen;
                nextChunkBuffer = chunkBuffer ^ 1;
            }
        }

        /// <summary>
        /// Asks the sprite for the SID lock state and reads back exactly one byte; any nonzero
        /// value counts as locked.
        /// </summary>
        public async Task<bool> IsSIDLocked()
        {
            if (miBufferSize == 0)
                throw new InvalidOperationException("Call ConnectAndRun before using!");

            await WaitForBuffer(0, miFlashTimeout);

            await WriteAndExecuteBuffer(0, SpriteCmd.CHECK_SID);

            if (await WaitForBuffer(0, miFlashTimeout) != (uint)SpriteResult.SUCCESS)
            {
                throw new IOException("SID status check failed");
            }

            return ((await ReadBuffer(0, 1))[0] != 0);
        }

        public async Task LockSID()
        {
            if (miBufferSize == 0)
                throw new InvalidOperationException("Call ConnectAndRun before using!");

            await WaitForBuffer(0, miFlashTimeout);

            await WriteAndExecuteBuffer(0, SpriteCmd.LOCK_SID);

            if (await WaitForBuffer(0, miFlashTimeout) != (uint)SpriteResult.SUCCESS)
            {
                throw new IOException("SID lock failed");
            }
        }

        /// <summary>
        /// The modem is UART 0, so these two methods delegate to the UART calls.
        /// </summary>
        public Task<byte[]> ReadModem()
        {
            return ReadUart(0);
        }

        public Task WriteModem(byte[] blob)
        {
            return WriteUart(0, blob);
        }

        /// <summary>
        /// The UART number travels in the header's offset field, and the length field asks for up
        /// to a full buffer. The reply length is taken from the sprite's header, so it may be
        /// anything from 0 to the buffer size.
        /// </summary>
        public async Task<byte[]> ReadUart(uint uart)
        {
            if (miBufferSize == 0)
                throw new InvalidOperationException("Call ConnectAndRun before using!");

            await WaitForBuffer(0, miModemTimeout);
            
            await WriteAndExecuteBuffer(0, SpriteCmd.READ_MODEM, uart, miBufferSize);

            if (await WaitForBuffer(0, miModemTimeout) != (uint)SpriteResult.SUCCESS)
            {
                throw new IOException("Modem read failed");
            }

            return await ReadBuffer(0, null);
        }

        /// <summary>
        /// Writes blob to the given UART in buffer-sized chunks through the staged double-buffered
        /// pipeline, repeating the UART number in the offset field of every chunk.
        /// </summary>
        public async Task WriteUart(uint uart, byte[] blob)
        {
            uint totalLen = (uint)blob.Length;

            uint chunkBlobOffset = 0;
            uint chunkLen = Math.Min(totalLen - chunkBlobOffset, miBufferSize);
            uint chunkBuffer = 0;

            uint nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
            uint nextChunkBlobOffset = chunkBlobOffset + chunkLen;
            uint nextChunkBuffer = chunkBuffer ^ 1;

            if (chunkLen > 0)
            {
                await WaitForBuffer(chunkBuffer, miModemTimeout);

                await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.WRITE_MODEM, uart, chunkLen, blob, chunkBlobOffset, chunkLen);

                if (nextChunkLen > 0)
                {
                    await WaitForBuffer(nextChunkBuffer, miModemTimeout);
                }
            }
            while (chunkLen > 0)
            {
                uint? chunkResult = null;

                if (nextChunkLen > 0)
                {
                    await WriteBuffer(nextChunkBuffer, SpriteCmd.WRITE_MODEM, uart, nextChunkLen, blob, nextChunkBlobOffset, nextChunkLen);

                    chunkResult = await WaitForBuffer(chunkBuffer, miModemTimeout, false);
                    await ExecuteBuffer(nextChunkBuffer);
                }

                if ((chunkResult == null) || (chunkResult == (uint)SpriteResult.EXECUTING))
                {
                    chunkResult = await WaitForBuffer(chunkBuffer, miModemTimeout);
                }

                if (chunkResult != (uint)SpriteResult.SUCCESS)
                {
                    throw new IOException("Modem write failed");
                }

                chunkBlobOffset = nextChunkBlobOffset;
                chunkLen = nextChunkLen;
                chunkBuffer = nextChunkBuffer;

                nextChunkLen = Math.Min(totalLen - chunkBlobOffset - chunkLen, miBufferSize);
                nextChunkBlobOffset = chunkBlobOffset + chunkLen;
                nextChunkBuffer = chunkBuffer ^ 1;
            }
        }

        /// <summary>
        /// Runs each SPI transfer as its own SPI_TRANS command on port spi, alternating buffers so
        /// the next transfer is staged while the current one executes. Each transfer's serialised
        /// bytes must fit in one buffer, or WriteBuffer throws. Each reply must be exactly
        /// GetReplySize bytes long. An empty array returns an empty result with no target access.
        /// </summary>
        public async Task<byte[][]> DoSpiTransfers(uint spi, Transfer[] transfers, IProgress<Tuple<uint,uint>> progress = null)
        {
            byte[][] results = new byte[transfers.Length][];

            int total = transfers.Length;
            uint buffer = 0;
            uint nextBuffer = buffer ^ 1;

            if (total > 0)
            {
                byte[] commandBytes = transfers[0].GetCommandBytes();
                // Waits are bounded by each transfer's own timeout, not by the class-wide
                // timeouts.
                await WaitForBuffer(buffer, transfers[0].TimeoutMs);
                await WriteAndExecuteBuffer(buffer, SpriteCmd.SPI_TRANS, spi, (uint)commandBytes.Length, commandBytes);

                if (total > 1)
                {
                    await WaitForBuffer(nextBuffer, transfers[1].TimeoutMs);
                }
            }

            for (int index = 0; index < total; ++index)
            {
                uint? result = null;

                if ((index + 1) < total)
                {
                    byte[] commandBytes = transfers[index + 1].GetCommandBytes();
                    await WriteBuffer(nextBuffer, SpriteCmd.SPI_TRANS, spi, (uint)commandBytes.Length, commandBytes);
                    // The quick check uses the current transfer's timeout and returns as soon as
                    // the sprite is executing, so the next transfer is queued right behind it.
                    result = await WaitForBuffer(buffer, transfers[index].TimeoutMs, false);
                    await ExecuteBuffer(nextBuffer);
                }

                if ((result == null) || (result == (uint)SpriteResult.EXECUTING))
                {
                    result = await WaitForBuffer(buffer, transfers[index].TimeoutMs);
                }

                if (result != (uint)SpriteResult.SUCCESS)
                {
                    throw new IOException("SPI transfer failed");
                }

                // Reply lengths vary by transfer, so the length is read from the sprite's header
                // instead of being passed in.
                results[index] = await ReadBuffer(buffer, null);
                if (results[index].Length != transfers[index].GetReplySize())
                    throw new IOException($"SPI transfer produced {results[index].Length} != {transfers[index].GetReplySize()} bytes!");

                // Reports the zero-based index of the finished transfer, so the last report is
                // total - 1.
                if (progress != null)
                    progress.Report(new Tuple<uint,uint>((uint)index, (uint)total));

                buffer = nextBuffer;
                nextBuffer = buffer ^ 1;
            }

            return results;
        }

        public IPort GetSpiPort(uint port)
        {
            return new SpiPort(port, this);
        }

        /// <summary>
        /// Binds a port number to this sprite, so SPI callers can issue transfers without passing
        /// the port each time.
        /// </summary>
        private class SpiPort : IPort
        {
            private uint mPort;
            private JtagSprite mSprite;

            public SpiPort(uint port, JtagSprite sprite)
            {
                mPort = port;
                mSprite = sprite;
            }

            public Task<byte[][]> DoTransfer(Transfer[] t, IProgress<Tuple<uint,uint>> progress = null)
            {
                return mSprite.DoSpiTransfers(mPort, t, progress);
            }

            /// <summary>
            /// The largest single transfer is one buffer's worth of data; this is 0 until
            /// ConnectAndRun has run.
            /// </summary>
            public int GetMaxTransferSize()
            {
                return (int)mSprite.miBufferSize;
            }
        }

        /// <summary>
        /// Fetches the SIM details as a fixed 38-byte record: a 2-byte result code, a 20-byte ICCID
        /// string padded with NULs, then the 8-byte IMEI and the 8-byte IMSI.
        /// </summary>
        public async Task<SimInfo> ReadSimInfo()
        {
            if (miBufferSize == 0)
                throw new InvalidOperationException("Call ConnectAndRun before using!");

            uint chunkBuffer = 0;

            await WaitForBuffer(chunkBuffer, miFlashTimeout);

            await WriteAndExecuteBuffer(chunkBuffer, SpriteCmd.GET_SIM_INFO);

            // The SIM query gets 2 s more than the usual flash timeout.
            if (await WaitForBuffer(chunkBuffer, miFlashTimeout + 2000) != (uint)SpriteResult.SUCCESS)
            {
                throw new IOException("Failed to acquire SIM information");
            }
            //here, sprite should return the 38 Bytes Sim_info struct
            //if it wasn't, something is wrong and we should terminate instead of incrementing a pointer into null
            byte[] simInfo = await ReadBuffer(chunkBuffer, 38);
            if(simInfo.Length != 38)
            {
                throw new InvalidDataException("Sim Info Buffer returned had the incorrect length");
            }
            SimInfo ret = new SimInfo();
            //first Two Bytes are the Result Code from Sprite, 21930 (0x55AA)=Success anything else=failure, do not attempt to parse the rest of the returned object
            ret.iResult = BitConverter.ToUInt16(simInfo, 0);
            if (ret.iResult != 0x55AA)
            {
                throw new ArgumentException("Unable to get Sim Information. Error code: " + ret.iResult);
            }

            // Bytes 2 to 21 hold the ICCID text; trailing NUL padding is trimmed.
            byte[] iccid = new byte[20];
            System.Array.Copy(simInfo, 2, iccid, 0, 20);
            ret.sIccid = Encoding.UTF8.GetString(iccid).TrimEnd('\0');

            // The IMEI starts at byte 22 and the IMSI at byte 30, 8 bytes each. BitConverter reads
            // them in the host's byte order.
            ret.iImei = BitConverter.ToUInt64(simInfo, 22);
            ret.iImsi = BitConverter.ToUInt64(simInfo, 30);

            return ret;
        }
    }
}
