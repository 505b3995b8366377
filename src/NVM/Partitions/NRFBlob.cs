using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace OpenOCD.NVM.Partitions
{
	/// <summary>
	/// Layout is a 4-byte little-endian length word followed by the blob; a length larger than the
	/// space left after it marks the partition as empty.
	/// </summary>
	public class NRFBlob : IPartition
	{
		protected readonly INVM mNvm;
		protected readonly uint mPartitionOffset;
		protected readonly uint mTotalLength;

		protected readonly uint mBlobOffset;
		protected readonly uint mMaxBlobLength;

		public NRFBlob(INVM nvm, uint offset, uint length)
		{
			mNvm = nvm;
			mPartitionOffset = offset;
			mTotalLength = length;

			mBlobOffset = offset + 4;
			mMaxBlobLength = length - 4;
		}

		public async Task<uint?> GetLength()
		{
			uint blobLength = LEBitConverter.ToUInt32(await mNvm.Read(mPartitionOffset, 4), 0);
			// Erased flash reads as 0xFFFFFFFF, which always exceeds the maximum, so an erased
			// partition reports no length.
			if (blobLength > mMaxBlobLength)
				return null;
			return blobLength;
		}

		public async Task<byte[]> Read(uint offset = 0, uint? count = null, IProgress<Tuple<uint, uint>> progress = null)
		{
			uint blobLength = LEBitConverter.ToUInt32(await mNvm.Read(mPartitionOffset, 4), 0);
			if (blobLength > mMaxBlobLength)
			{
				if (offset == 0 && !count.HasValue)
				{
					// read of empty blob
					// just directly return null!
					return null;
				}
				throw new IOException("Seek in empty blob partition");
			}
			// The offset must be before or exactly at end of blob (last byte)
			if (offset > blobLength)
				throw new IOException("Read past end of blob partition");
			// the count, if specified, must be relative to the blob, not the partition start
			if (!count.HasValue)
				count = blobLength - offset;
			// With offset 2, no count and a 10-byte blob, count becomes 8 and the read ends
			// exactly at the blob end.
			if (offset + count > blobLength)
				throw new IOException("Read past end of blob partition");
			return await mNvm.Read(mBlobOffset + offset, count.Value, progress);
		}

		public async Task Write(byte[] blob, IProgress<Tuple<uint, uint>> progress = null)
		{
			if (blob != null && blob.Length > mMaxBlobLength)
				throw new InvalidOperationException("Blob too large for partition!");
			// start with erasing the part with the length in it, making it 'empty'
			await mNvm.Erase(mPartitionOffset, mNvm.SectorSize);
			if (blob != null)
			{
				// write blob
				// pad 'blob' to 32-bit alignment with 0xFF
				int padding = (4 - (blob.Length % 4)) % 4;
				byte[] ablobWrite = new byte[blob.Length + padding];
				blob.CopyTo(ablobWrite, 0);
				for (int j = 0; j < padding; j++)
					ablobWrite[blob.Length + j] = 0xFF;
				await mNvm.Write(mBlobOffset, ablobWrite, true, progress);
				// write length. This makes the blob 'valid'
				await mNvm.Write(mPartitionOffset, LEBitConverter.GetBytes(Convert.ToUInt32(blob.Length)));
			}
		}
	}
}
