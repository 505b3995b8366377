/*
 * Stores a 4-byte little-endian version followed by the parameter bytes in one partition.
 * GetLength and Read refer to the bytes after the version. A null version with null data passes
 * null to the partition.
 */
#nullable enable
using System;
using System.Linq;
using System.Threading.Tasks;
using OpenOCD.NVM.Partitions;

namespace OpenOCD.NVM.Slots
{
    public class FlexiParam : ISlot
    {
        protected readonly IPartition mPartition;

        public FlexiParam(IPartition partition)
        {
            mPartition = partition;
        }

        public async Task<uint?> GetLength()
        {
            uint? length = await mPartition.GetLength();
            // A stored length under 4 cannot hold the version, so it is treated as invalid.
            if(length == null || length < 4)
                return null;
            return length - 4;
        }

        public async Task<uint?> GetVersion()
        {
            if(await GetLength() == null)
                return null;
            byte[]? version = await mPartition.Read(0, 4);
            return LEBitConverter.ToUInt32(version!, 0);
        }

        public async Task<byte[]?> Read(uint offset = 0, uint? count = default, IProgress<Tuple<uint, uint>>? progress = null)
        {
            // Only a whole-content read reports invalid data as null. Other reads are passed on,
            // shifted past the version field.
            if(offset == 0 && count is null && await GetLength() is null)
                return null;
            return await mPartition.Read(offset + 4, count, progress);
        }

        public Task Write(uint? version, byte[]? blob, IProgress<Tuple<uint, uint>>? progress = null)
        {
            // Parameters always need a version. A version alone is written as just its 4 bytes.
            if(version is null && blob != null)
                throw new InvalidOperationException("Can't write parameters without a version");

            if(version is null)
                return mPartition.Write(null, progress);

            byte[] versionBytes = LEBitConverter.GetBytes(version!.Value);

            if(blob == null)
                return mPartition.Write(versionBytes, progress);

            // For example, version 3 with a 6-byte blob writes 10 bytes: the version in
            // little-endian form, then the blob.
            return mPartition.Write(versionBytes.Concat(blob).ToArray(),progress);
        }
    }
}
