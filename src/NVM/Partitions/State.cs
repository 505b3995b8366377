using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace OpenOCD.NVM.Partitions
{
	/*
	*  On-flash partition layout:
	* 0 +--begin 1st block-------+
	*   | Length [1 byte]        | // 0 < Length < BlockSize - 3
	*   | Data Bytes Stored      | // N bytes
	*   | 0xFF until Length + 2  |
	*   | Fletchers Checksum     | // 2 bytes
	* B +--begin 2nd block-------+
	*   | Length [1 byte]        |
	*   | ...
	* L-B +--begin last block--+
	*   | Length [1 byte]      |
	*   | ...
	*   | Fletchers Checksum   |
	* L +----------------------+
	* 
	* The head is always the last block in a sector, followed
	* by a block of 0xFF. The head of the state is after
	* the last non-0xFF block.
	* 
	*/
	/// <summary>
	/// Blocks are written in a ring. Each write lands at the head, and the head moves forward
	/// one block, wrapping at mTotalLength.
	/// </summary>
	public class State:IPartition
	{
		protected readonly INVM mNvm;
		protected readonly UInt32 mPartitionOffset;
		protected readonly UInt32 mTotalLength;
		protected readonly UInt32 mBlockSize;

		protected Boolean mInitialized = false;
		protected UInt32? mHeadOffset;

		public State(INVM nvm, UInt32 offset, UInt32 length, UInt32 blockSize)
		{
			mNvm = nvm;
			mPartitionOffset = offset;
			mTotalLength = length;
			mBlockSize = blockSize;
			if (length % blockSize != 0) throw new InvalidDataException("State partitions must hold an integral number of blocks");
			// At least two blocks per sector are needed, because the erased block that marks the
			// head must share a sector with written data.
			if (blockSize >= nvm.SectorSize) throw new InvalidDataException("State partitions must hold >1 blocks per sector");
		}

		/// <summary>
		/// A block counts as erased when every byte in range is 0xFF. The length is clamped to the
		/// end of raw.
		/// </summary>
		private Boolean IsErased(Byte[] raw, UInt32 offset = 0, UInt32 length = UInt32.MaxValue)
		{
			if (offset > raw.Length) throw new InvalidProgramException();
			length = Math.Min((UInt32)raw.Length - offset, length);
			for (UInt32 i = offset; i < offset + length; i++) if (raw[i] != 0xff) return false;
			return true;
		}
		private async Task<UInt32?> FindHeadOffset(IProgress<Tuple<UInt32, UInt32>> progress = null)
		{
			if (mInitialized) return mHeadOffset;

			UInt32? firstLastErasedBlockOffset = null;
			// Checks only the last block of each sector. The first sector whose last block is
			// erased holds the head.
			for (UInt32 offset = mNvm.SectorSize - mBlockSize; offset < mTotalLength; offset += mNvm.SectorSize)
			{
				var last = await mNvm.Read(mPartitionOffset + offset, mBlockSize);
				if (progress != null) progress.Report(Tuple.Create(offset, mTotalLength + mNvm.SectorSize - mBlockSize));
				if (IsErased(last, 0))
				{
					firstLastErasedBlockOffset = offset;
					break;
				}
			}

			if (firstLastErasedBlockOffset != null)
			{
				// Rounds down to the start of that sector. For example, with a sector size of 256,
				// offset 240 gives 0.
				UInt32 startSector = (firstLastErasedBlockOffset.Value / mNvm.SectorSize) * mNvm.SectorSize;
				var sectorProgress = new ProgressProxy(progress, mTotalLength, 0);
				var headSector = await mNvm.Read(mPartitionOffset + startSector, mNvm.SectorSize - mBlockSize, sectorProgress);

				mHeadOffset = firstLastErasedBlockOffset;

				// Walks back over the erased blocks until a written one is found. The head is the
				// first erased block after it.
				while(mHeadOffset > startSector)
				{
					if (!IsErased(headSector, mHeadOffset.Value - mBlockSize - startSector, mBlockSize)) break;
					mHeadOffset = mHeadOffset - mBlockSize;
				}
			}
			// Caches the result, including a null, for the life of this object. Write keeps
			// mHeadOffset current afterwards.
			mInitialized = true;
			return mHeadOffset;
		}

		public Task<UInt32?> GetLength()
		{
			throw new NotSupportedException();
		}

		public async Task<Byte[]> Read(UInt32 offset = 0, UInt32? count = null, IProgress<Tuple<UInt32, UInt32>> progress = null)
		{
			var totalProgress = new ProgressProxy(progress, 0, mBlockSize);
			var headOffsetResult = await FindHeadOffset(totalProgress);
			if (headOffsetResult == null) throw new InvalidDataException("Corrupt state partition!");
			// The newest record sits one block before the head. Adding mTotalLength keeps the
			// unsigned subtraction from wrapping when the head is 0.
			UInt32 readOffset = ((headOffsetResult.Value - mBlockSize) + mTotalLength) % mTotalLength; //Last block

			totalProgress = new ProgressProxy(progress, mTotalLength + mNvm.SectorSize - mBlockSize, 0);
			// Steps back through at most 10 older blocks looking for one with a valid checksum. It
			// returns null if none is found.
			for (int attempt = 0; attempt < 10; attempt++)
			{
				var block = await mNvm.Read(mPartitionOffset + readOffset, mBlockSize, totalProgress);
				var length = block[0];
				var realSum = LEBitConverter.ToUInt16(block, (Int32)(mBlockSize - 2));
				var computedSum = Fletchers.ComputeChecksum(block, 0, (Int32)mBlockSize - 2);
				// The length byte is checked so that Take stays inside the checksummed area.
				if (length <= mBlockSize - 3 && realSum == computedSum) return block.Skip(1).Take(length).ToArray();
				readOffset = (readOffset - mBlockSize + mTotalLength) % mTotalLength;
			}
			return null;
		}

		public async Task Write(Byte[] blob, IProgress<Tuple<UInt32, UInt32>> progress = null)
		{
			var headOffset = await FindHeadOffset();
			if (headOffset == null) throw new InvalidDataException("Corrupt state partition!");
			// One byte is needed for the length, so a payload holds at most 255 bytes, and two for
			// the checksum. An empty payload is refused, since a length of 0 cannot be told apart in
			// Read's bounds check.
			if (blob == null || blob.Length == 0 || blob.Length > Byte.MaxValue || blob.Length + 3 > mBlockSize) throw new InvalidOperationException("Invalid arguments to state write!");

			var block = new Byte[mBlockSize];
			block[0] = (Byte)blob.Length;
			Array.Copy(blob, 0, block, 1, blob.Length);
			// The unused bytes are filled with 0xFF to match the erased flash. The checksum covers
			// them.
			for (Int32 n = 1 + blob.Length; n < block.Length - 2; n++) block[n] = 0xff;
			var chk = Fletchers.ComputeChecksumBytes(block, 0, block.Length - 2);
			block[block.Length - 2] = chk[0];
			block[block.Length - 1] = chk[1];

			UInt32 newHeadOffset = ((headOffset.Value + mBlockSize) % mTotalLength);

			// When the next head falls in another sector, that sector is erased first so the head
			// marker stays erased. The write itself goes to the old head offset.
			if (headOffset / mNvm.SectorSize != newHeadOffset / mNvm.SectorSize) // Either head block is last of sector => need to erase new one OR new head blocks crosses the boundary of a 0xFF region
			{
				await mNvm.Erase(mPartitionOffset + newHeadOffset, mNvm.SectorSize, null);
				if (progress != null) progress.Report(Tuple.Create(mBlockSize, 2 * mBlockSize));
				var writeProgress = new ProgressProxy(progress, mBlockSize, 0);
				await mNvm.Write(mPartitionOffset + headOffset.Value, block, false, writeProgress);
			}
			else
			{
				await mNvm.Write(mPartitionOffset + headOffset.Value, block, false, progress);
			}
			mHeadOffset = newHeadOffset;
		}



		/// <summary>
		/// Shifts and stretches the reported progress so that several steps add up to one overall
		/// range.
		/// </summary>
		private class ProgressProxy : IProgress<Tuple<UInt32, UInt32>>
		{
			IProgress<Tuple<UInt32, UInt32>> mTarget;
			UInt32 mOffset;
			UInt32 mRemainder;
			public ProgressProxy(IProgress<Tuple<UInt32, UInt32>> target, UInt32 offset, UInt32 remainder)
			{
				mTarget = target;
				mOffset = offset;
				mRemainder = remainder;
			}

			public void Report(Tuple<UInt32, UInt32> value)
			{
				if (mTarget != null) mTarget.Report(Tuple.Create(mOffset + value.Item1, mOffset + value.Item2 + mRemainder));
			}
		}

		/// <summary>
		/// Reads, increments the first 4 bytes, and writes back through two laps of the ring. The
		/// first loop builds a new State each time, so head discovery is exercised from the flash
		/// on every pass.
		/// </summary>
		public static async Task TestStatePartition(INVM nvm, UInt32 offset, UInt32 length, UInt32 blockSize)
		{
			for (Int32 n = 0; n < 2 * length / blockSize; n++)
			{
				var state = new State(nvm, offset, length, blockSize);
				var block = await state.Read();
				System.Diagnostics.Debug.Assert(block.Length >= 4);
				var tmp = LEBitConverter.GetBytes(LEBitConverter.ToUInt32(block, 0) + 1);
				Array.Copy(tmp, 0, block, 0, 4);
				await state.Write(block);
			}

			var initState = new State(nvm, offset, length, blockSize);
			for (Int32 n = 0; n < 2 * length / blockSize; n++)
			{
				var block = await initState.Read();
				System.Diagnostics.Debug.Assert(block.Length >= 4);
				var tmp = LEBitConverter.GetBytes(LEBitConverter.ToUInt32(block, 0) + 1);
				Array.Copy(tmp, 0, block, 0, 4);
				await initState.Write(block);
			}
		}
	}
}
