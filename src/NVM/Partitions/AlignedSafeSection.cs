using System;
using System.Threading.Tasks;

namespace OpenOCD.NVM.Partitions
{
	/// <summary>
	/// Two copies of a section, each a 2-byte length, a 2-byte checksum and the blob; writes go to
	/// the copy not in use, and the other copy is erased only afterwards.
	/// </summary>
	public class AlignedSafeSection : IPartition
	{
		protected readonly INVM mNvm;
		protected readonly uint mSectionOneOffset;
		protected readonly uint mSectionTwoOffset;
		protected readonly uint mTotalSectionLength;

		protected readonly uint mMaxBlobLength;
		protected bool mInitialized = false;
		protected bool? mSectionOne; // in use section 1
		protected ushort? mBlobLength; // in use section's blob length

		//expected alignment of the word. 
		protected ushort mAlignLength;

		public AlignedSafeSection(INVM nvm, uint offsetOne, uint offsetTwo, uint sectionLength, ushort alignLength)
		{
			mNvm = nvm;
			mSectionOneOffset = offsetOne;
			mSectionTwoOffset = offsetTwo;
			mTotalSectionLength = sectionLength;

			mMaxBlobLength = sectionLength - 4; //account for header 
			mAlignLength = alignLength;
			// The header takes four bytes of the first aligned word, so a smaller alignment could
			// not hold it.
			if (mAlignLength < 4)
			{
				throw new ArgumentException("Alignment less than four is not supported.");
			}
		}

		/// <summary>
		/// Initializes the state of this partition, computing whether section one or 
		/// two is the newer working section, establishes the 'canonical' copy of the
		/// blob length.  
		/// </summary>
		protected async Task Initialize()
		{
			if (!mInitialized)
			{
				ushort? blobLength = await GetSectionLength(true);
				// Section one wins when both sections are valid, which can happen if a write
				// stopped before the old copy was erased.
				if (blobLength.HasValue)
				{
					// section one has a valid length / blob
					mBlobLength = blobLength.Value;
					mSectionOne = true;
				}
				else
				{
					blobLength = await GetSectionLength(false);
					if (blobLength.HasValue)
					{
						// section two used, section one empty
						mBlobLength = blobLength.Value;
						mSectionOne = false;
					}
					else
					{
						// both sections empty!
						mBlobLength = null;
						mSectionOne = null;
					}
				}
				// Set only once the scan has finished, so a scan that throws is tried again; later
				// changes are tracked only in memory.
				mInitialized = true;
			}
		}

		protected Task FormatSection(bool fOne)
		{
			return mNvm.Erase(fOne ? mSectionOneOffset : mSectionTwoOffset, mTotalSectionLength);
		}

		public async Task<uint?> GetLength()
		{
			await Initialize();
			return mBlobLength == null ? default(uint?) : (uint?)mBlobLength;
		}

		protected async Task<ushort?> GetSectionLength(bool fOne)
		{
			uint address = (fOne ? mSectionOneOffset : mSectionTwoOffset);
			ushort len = LEBitConverter.ToUInt16(await mNvm.Read(address, 2), 0);
			// A length over the maximum, including an erased 0xFFFF, or a zero length, counts as
			// an empty section.
			if (len > mMaxBlobLength)
				return null;
			if (len == 0)
				return null;
			ushort crc = LEBitConverter.ToUInt16(await mNvm.Read(address + 2, 2), 0);
			// A checksum mismatch means the section was written only in part and is treated as
			// empty.
			if (Fletchers.ComputeChecksum(await mNvm.Read(address + 4, len), 0, -1) != crc)
				return null;
			return len;
		}

		public async Task<byte[]> Read(uint offset = 0, uint? count = null, IProgress<Tuple<uint, uint>> progress = null)
		{
			await Initialize();
			if (mSectionOne == null)
			{
				// note the limit (0,null) is valid here as a seek to zero in an empty 
				// section.
				if (offset == 0 && !count.HasValue)
				{
					// read of empty safesection
					// just directly return null!
					return null;
				}
				throw new System.IO.IOException("Seek in empty safesection");
			}
			// The offset must be before or exactly at end of blob (last byte)
			if (offset > mBlobLength)
				throw new System.IO.IOException("Read past end of safesection");
			// the count, if specified, must be relative to the blob
			if (!count.HasValue)
				count = mBlobLength - offset;
			if (offset + count > mBlobLength)
				throw new System.IO.IOException("Read past end of safesection");
			uint section = mSectionOne.Value ? mSectionOneOffset : mSectionTwoOffset;
			// length and checksum come first, so blob data follows (offset by four)
			return await mNvm.Read((section + 4) + offset, count.Value, progress);
		}

		public async Task Write(byte[] blob, IProgress<Tuple<uint, uint>> progress = null)
		{
			await Initialize();
			// which section is to be written? the 'other' one, unless empty (then section one)
			bool writeSectionOne = ((mSectionOne == null) || (mSectionOne != true));
			if (blob == null)
			{
				// 'erase' ends up erasing both sections
				await FormatSection(writeSectionOne);
				await FormatSection(!writeSectionOne);
				mSectionOne = null;
				mBlobLength = null;
			}
			else
			{
				if (blob.Length > mMaxBlobLength)
					throw new System.IO.IOException("Blob too big for safesection!");
				await FormatSection(writeSectionOne);
				uint address = (writeSectionOne ? mSectionOneOffset : mSectionTwoOffset);
				// the first aligned word holds the header and the start of the data
				byte[] startWord = new byte[mAlignLength];

				for (int i = 0; i < mAlignLength; i++)
				{
					startWord[i] = 0xFF;
				}
				int bytesWritten = 0;
				int remainingBytes = blob.Length;

				// The first aligned word holds up to alignLength minus 4 data bytes after the
				// header, e.g. 8-byte alignment with a 20-byte blob puts 4 bytes here and leaves
				// 16.
				int firstBytes = (mAlignLength - 4 < blob.Length) ? (mAlignLength - 4) : blob.Length;
				if (firstBytes > 0)
				{
					System.Buffer.BlockCopy(blob, 0, startWord, 4, firstBytes);
					bytesWritten += firstBytes;
					remainingBytes -= firstBytes;
				}
				if (remainingBytes == 0)
				{
					// done
					LEBitConverter.GetBytes((ushort)blob.Length).CopyTo(startWord, 0);
					// crc is of the original blob
					Fletchers.ComputeChecksumBytes(blob, 0, -1).CopyTo(startWord, 2);
					await mNvm.Write(address + 0, startWord);
					// erase the other section after a successful write
					await FormatSection(!writeSectionOne);
					mSectionOne = writeSectionOne;
					mBlobLength = (ushort)blob.Length;
					return;
				}

				// pad the remaining data to the align length with 0xFF
				int needExtraPad = (mAlignLength - remainingBytes % mAlignLength) % mAlignLength;
				byte[] blobNext = new byte[remainingBytes + needExtraPad];
				Buffer.BlockCopy(blob, bytesWritten, blobNext, 0, remainingBytes);
				for (int j = 0; j < needExtraPad; j++)
					blobNext[remainingBytes + j] = 0xFF;

				// write length space 
				LEBitConverter.GetBytes((ushort)blob.Length).CopyTo(startWord, 0);
				// crc is of the original blob
				Fletchers.ComputeChecksumBytes(blob, 0, -1).CopyTo(startWord, 2);

				// The data goes in before the header word, so the section only reads as valid once
				// everything is present.
				await mNvm.Write(address + mAlignLength, blobNext, false, progress);
				await mNvm.Write(address, startWord);
				// erase the other section after a successful write
				await FormatSection(!writeSectionOne);
				mSectionOne = writeSectionOne;
				mBlobLength = (ushort)blob.Length;
			}
		}
	}
}
