using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OpenOCD.NVM.Partitions
{
	/// <summary>
	/// A circular log of fixed-size blocks; erased blocks (all 0xFF) split the newest record from
	/// the oldest.
	/// </summary>
	public class DataRecord : IPartition
	{
		protected readonly INVM mNvm;
		protected readonly uint mPartitionOffset;
		protected readonly uint mTotalLength;
		protected readonly uint mBlockSize;

		public DataRecord(INVM nvm, uint offset, uint length, uint blockSize)
		{
			mNvm = nvm;
			mPartitionOffset = offset;
			mTotalLength = length;
			mBlockSize = blockSize;
			// A partial trailing block would break the wrap-around arithmetic in Read.
			if (length % blockSize != 0)
				throw new System.IO.InvalidDataException("DataRecord partitions must hold an integral number of blocks");
		}

		public Task<uint?> GetLength()
		{
			throw new NotSupportedException();
		}

		private bool IsErased(byte[] raw, uint offset)
		{
			for (uint i = offset; i < offset + mBlockSize; i++)
			{
				if (raw[i] != 0xFF)
					return false;
			}
			return true;
		}

		public async Task<byte[]> Read(uint offset = 0, uint? count = null, IProgress<Tuple<uint, uint>> progress = null)
		{
			// We can't handle any other condition here.
			if (offset != 0 || count != null)
				throw new NotSupportedException();

			byte[] data = await mNvm.Read(mPartitionOffset, mTotalLength, progress);
			uint? start_block = null;

			// The lifetime of this partition looks like
			//
			// 0   block1 block2 block3 ...
			// erased
			//      ^----- initial file that fills flash
			//                           ^ edit 1
			//                                  ^ edit 2
			//                                           ^ edit 3
			//                                                    ^ edit 4
			//                            ^----- new value that overflows the partition
			//            ^------------- since block1 is erased, the data starts here.

			// First, check if the first block is erased. If so,
			// to find the start entry, we go backward until we
			// find the first unerased entry.  The block after it
			// is the first free one.
			//
			// Otherwise if there is data in the first block,
			// go forward until the first erased entry.
			// That block is the first free.
			if (IsErased(data, 0))
			{
				// Walks backward from the last block; the unsigned index wraps above mTotalLength
				// after block 0, which ends the loop.
				for (uint block = mTotalLength - mBlockSize; block < mTotalLength; block -= mBlockSize)
				{
					if (!IsErased(data, block))
					{
						// The block after the last written one is the first free one, wrapping to
						// 0 at the end.
						start_block = ((block + mBlockSize) % mTotalLength);
						break;
					}
				}
			}
			else
			{
				for (uint block = 0; block < mTotalLength; block += mBlockSize)
				{
					if (IsErased(data, block))
					{
						start_block = block;
						break;
					}
				}
			}
			// No boundary was found, so the partition is either fully erased or fully written, and
			// an empty array comes back.
			if (start_block == null)
				return new byte[] { };

			// Now move forward to the first non-erased value, wrapping around.
			uint end_block = ((start_block.Value + mBlockSize) % mTotalLength);
			// Skips the run of erased blocks to reach the oldest record.
			while (IsErased(data, end_block))
			{
				end_block = (end_block + mBlockSize) % mTotalLength;
			}

			// Now take the bytes from end_block up to start_block.  If they
			// wrap around the partition bounds, we first get the bytes from
			// end_block to the partition end and then tack on the bytes from 0 to start_block.
			byte[] ret;
			if (start_block > end_block)
			{
				uint len = start_block.Value - end_block;
				ret = new byte[len];
				Array.Copy(data, end_block, ret, 0, len);
			}
			else
			{
				// Wrapped case, e.g. total 40, block size 10, start 10 and end 30 gives 20 bytes
				// from 30 to 40 and then 10 bytes from 0.
				ret = new byte[mTotalLength + start_block.Value - end_block];
				Array.Copy(data, end_block, ret, 0, mTotalLength - end_block);
				Array.Copy(data, 0, ret, mTotalLength - end_block, start_block.Value);
			}
			return ret;
		}

		public async Task Write(byte[] blob, IProgress<Tuple<uint, uint>> progress = null)
		{
			if (blob != null)
				throw new NotSupportedException();
			await mNvm.Erase(mPartitionOffset, mTotalLength, progress);
		}
	}
}
