#nullable enable
using System;
using System.IO;
using System.Threading.Tasks;

namespace OpenOCD.NVM.Partitions;

/// <summary>
/// Partition holding a 4-byte little-endian length, then the blob, padded with 0xFF to mAlignLength
/// multiples.
/// </summary>
public class AlignedBlob : IPartition
{
    protected readonly INVM mNvm;
    protected readonly uint mPartitionOffset;
    protected readonly uint mTotalLength;
    protected readonly uint mBlobOffset;
    protected readonly uint mMaxBlobLength;
    protected readonly ushort mAlignLength;
    public AlignedBlob(INVM nvm, uint offset, uint length, ushort alignLength)
    {
        mNvm = nvm;
        mPartitionOffset = offset;
        mTotalLength = length;
        mAlignLength = alignLength;
        mBlobOffset = offset+4; // blob data always follows the 4 byte length
        mMaxBlobLength = length - 4;
        // The first aligned chunk must hold the 4-byte length prefix.
        if(mAlignLength < 4)
            throw new ArgumentException("Alignment less than four is not supported.");
    }

    /// <summary>
    /// Get the actual length of the 'blob' portion of the data. If this appears corrupted or invalid,
    /// null will be returned instead.
    /// </summary>
    public async Task<uint?> GetLength()
    {
        byte[] lengthBytes = await mNvm.Read(mPartitionOffset, 4);
        var length = LEBitConverter.ToUInt32(lengthBytes, 0);
        // A length beyond capacity, such as all-0xFF erased flash, is reported as no valid blob.
        if(length > mMaxBlobLength)
            return null;
        return length;
    }

    /// <summary>
    /// Read bytes from the 'blob' portion of the data. This is not at offset 0 in the partition, but 4 bytes into it,
    /// right after the length prefix; offset 0 of this call is the first byte of the blob.
    /// </summary>
    public async Task<byte[]?> Read(uint offset = 0, uint? count = default, IProgress<Tuple<uint, uint>>? progress = null)
    {
        // The length of the "blob" (aka the length of the actual data passed in to Write())
        var length = LEBitConverter.ToUInt32(await mNvm.Read(mPartitionOffset, 4), 0);
        if(length > mMaxBlobLength)
        {
            // Whole reads of an invalid partition return null; ranged reads of it throw.
            if(offset == 0 && count is null)
                return null;
            throw new IOException("Seek in empty blob partition");
        }

        if(offset > length)
            throw new IOException("Read past end of blob partition");

        if(count == null)
            count = length - offset;

        if((offset + count) > length)
            throw new IOException("Read past end of blob partition");

        return await mNvm.Read(mBlobOffset+offset, count.Value, progress);
    }

    /// <summary>
    /// Write the given blob to the partition, erasing it first and writing the length+data+padding.
    /// This currently does not validate in range of NVM space, nor that the erasure doesn't erase below the start of NVM
    /// </summary>
    public async Task Write(byte[]? blob, IProgress<Tuple<uint, uint>>? progress = null)
    {
        if(blob != null && blob.Length > mMaxBlobLength)
            throw new InvalidOperationException("Blob too large for partition!");

        // Needs at least as many bytes as we want aligned in the blob.
        await mNvm.Erase(mPartitionOffset, mNvm.SectorSize);

        if(blob != null)
        {
            // Write the initial piece with the size just the erasure 
            var initial = new byte[mAlignLength];
            for(var i = 0; i < mAlignLength; i++)
                initial[i] = 0xFF;
            var index = 0;
            var blobLen = blob.Length;
            // Copy the first part of the blob data into the "initial" buffer
            var firstBytes = (mAlignLength-4) < blob.Length ? (mAlignLength-4) : blob.Length;
            if(firstBytes > 0)
            {
                Buffer.BlockCopy(blob, 0, initial, 4, firstBytes);
                index += firstBytes;
                blobLen -= firstBytes;
            }

            // Write the blob's total length prefix
            LEBitConverter.GetBytes((uint)blob.Length).CopyTo(initial, 0);

            // We now have the 'initial' block which is filled with the length/whatever
            // Write it
            if(blobLen == 0)
            {
                await mNvm.Write(mPartitionOffset, initial, false);
                return;
            }

            // We have more data than just the first section
            var paddingBytes = mAlignLength - (blobLen % mAlignLength);
            // if modulo 0, then we're naturall aligned
            paddingBytes %= mAlignLength;
            var paddedBlob = new byte[blobLen + paddingBytes];
            Buffer.BlockCopy(blob, index, paddedBlob, 0, blobLen);
            for(var i = 0; i < paddingBytes; i++)
                paddedBlob[blobLen + i] = 0xFF;

            // Write the initial block first
            await mNvm.Write(mPartitionOffset, initial, false);

            // and now write the remaining block
            await mNvm.Write(mPartitionOffset+mAlignLength, paddedBlob, true, progress);
        }
    }
}
