/*
 * Exposes a 4-byte flag word at mOffset inside the whole content of a State partition. The content
 * is read once into mBlob and padded from mDefaults. Each write splices the new word into that
 * cache and writes the entire blob back.
 */
#nullable enable
using System;
using System.Linq;
using System.Threading.Tasks;
using OpenOCD.NVM.Partitions;

namespace OpenOCD.NVM.Slots
{
    public class DebugFlags : ISlot
    {
        protected State mState;
        protected int mOffset;
        protected byte[] mDefaults;
        protected byte[]? mBlob;

        public DebugFlags(State statePartition, int offset, byte[] defaults)
        {
            mState = statePartition;
            mOffset = offset;
            mDefaults = defaults;
        }

        public Task<uint?> GetVersion()
        {
            throw new NotSupportedException();
        }


        public async Task<byte[]?> Read(uint offset = 0, uint? count = default, IProgress<Tuple<uint, uint>>? progress = null)
        {
            // Sanity check - should only try an 4 byte read from file offset 0
            if(offset != 0x0 || (count != null && count != 4))
                throw new InvalidOperationException("Invalid read of debug flags");

            // Loads only while the cache is empty. Later reads and writes work from mBlob and do
            // not reread the partition.
            if(mBlob == null)
                mBlob = await mState.Read(0, default, progress);

            // A null partition read yields a copy of the defaults. For example, 2 stored bytes
            // with 8-byte defaults become the 2 stored bytes followed by default bytes 2–7.
            if(mBlob == null)
                mBlob = mDefaults.ToArray();
            else if(mBlob.Length < mDefaults.Length)
                mBlob = mBlob.Concat(mDefaults.Skip(mBlob.Length)).ToArray();

            return mBlob.Skip(mOffset).Take(4).ToArray();
        }

        public async Task Write(uint? version, byte[] blob, IProgress<Tuple<uint, uint>>? progress = null)
        {
            // Sanity check - should only try to write 4 byte flags
            if(blob == null || blob.Length != 4)
                throw new InvalidOperationException("Invalid write to debug flags");

            await Read(0, null, progress);
            // Keeps bytes before mOffset and after mOffset+4, and replaces the 4 between them. The
            // cache is updated before the partition write, so it holds the new word even if that
            // write fails.
            mBlob = mBlob!.Take(mOffset).Concat(blob).Concat(mBlob!.Skip(mOffset + 4)).ToArray();
            await mState.Write(mBlob);
        }
    }
}
