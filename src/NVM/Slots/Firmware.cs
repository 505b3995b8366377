/*
 * Treats a partition as an optional one-byte shared-firmware marker, then an optional one-byte
 * target marker, then the firmware payload. GetLength and Read hide these prefix bytes, so offsets
 * and lengths refer to the payload only. GetVersion reads a little-endian 32-bit value at
 * mRelativeVersionOffset within the payload. When a target byte is configured, GetVersion first
 * checks that the stored target byte matches it. Write adds the prefix bytes only when a target
 * byte is configured.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using OpenOCD.NVM.Partitions;

namespace OpenOCD.NVM.Slots
{
    public class Firmware : ISlot
    {
        protected readonly IPartition mPartition;
        protected readonly uint mRelativeVersionOffset;
        protected readonly byte? mTargetByte;
        protected readonly byte? mbSharedFirmwareByte;

        public Firmware(IPartition partition, uint relativeVersionOffset, byte? targetByte = null, byte? sharedFirmware=null)
        {
            mPartition = partition;
            mRelativeVersionOffset = relativeVersionOffset;
            mTargetByte = targetByte;
            mbSharedFirmwareByte = sharedFirmware;
        }

        public async Task<uint?> GetLength()
        {
            uint? length = await mPartition.GetLength();

            // A null length stays null through these subtractions, and an empty partition stays 0.
            if(mbSharedFirmwareByte != null && length > 0)
                length -= 1;
            if(mTargetByte != null && length > 0)
                length -= 1;

            return length;
        }

        public async Task<uint?> GetVersion()
        {
            uint? length = await GetLength();
            // The 4 version bytes must lie inside the payload. For example, with offset 0x100 the
            // payload must be at least 0x104 bytes long.
            if(length == null || length < (mRelativeVersionOffset + 4))
                return null;

            if(mTargetByte != null)
            {
                // This reads the partition directly rather than through Read, so the target byte
                // sits at 0, or at 1 when the shared byte comes first.
                uint offset = 0;
                if(mbSharedFirmwareByte != null)
                    offset += 1;

                byte[]? targetByte = await mPartition.Read(offset,1);
                if(targetByte![0] != mTargetByte)
                    return null;
            }

            // Goes through Read, which shifts the offset past the prefix bytes.
            byte[]? ret = await Read(mRelativeVersionOffset, 4);

            return LEBitConverter.ToUInt32(ret!, 0);
        }

        public Task<byte[]?> Read(uint offset = 0, uint? count = default, IProgress<Tuple<uint, uint>>? progress = null)
        {
            if(mbSharedFirmwareByte != null)
                offset += 1;
            if(mTargetByte != null)
                offset += 1;
            return mPartition.Read(offset,count, progress);
        }

        public Task Write(uint? version, byte[] blob, IProgress<Tuple<uint, uint>>? progress = null)
        {
            // Prefixes are added only in this branch. With both bytes configured, a 10-byte blob
            // becomes 12 bytes laid out as shared byte, target byte, then the blob, and GetLength
            // later reports 10.
            if(mTargetByte != null && blob != null)
            {
                var sz = blob == null ? 0 : blob.Length;
                if(mbSharedFirmwareByte != null)
                {
                    var buf = new byte[sz+2];
                    buf[0] = (byte)mbSharedFirmwareByte;
                    buf[1] = (byte)mTargetByte;
                    if(blob != null)
                        Array.Copy(blob, 0, buf, 2, sz);
                    return mPartition.Write(buf, progress);
                }
                else
                {
                    var buf = new byte[sz+1];
                    buf[0] = (byte)mTargetByte;
                    if(blob != null)
                        Array.Copy(blob, 0, buf, 1, sz);
                    return mPartition.Write(buf, progress);
                }
            }

            return mPartition.Write(blob, progress);
        }
    }
}
