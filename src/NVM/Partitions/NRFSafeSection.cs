using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace OpenOCD.NVM.Partitions
{
	/// <summary>
	/// Two copies of a section, each a 2-byte length, a 2-byte checksum and the blob; writes
	/// alternate between the copies so one valid copy survives an interrupted write.
	/// </summary>
	public class NRFSafeSection : IPartition
	{
		protected readonly INVM mNvm;
		protected readonly uint mSectionOneOffset;
		protected readonly uint mSectionTwoOffset;
		protected readonly uint mTotalSectionLength;

		protected readonly uint mMaxBlobLength;
		protected bool mInitialized = false;
		protected bool? mSectionOne; // is section 1 the current section (or 2)
		protected ushort? mBlobLength; // length of current section

		public NRFSafeSection(INVM nvm, uint offsetOne, uint offsetTwo, uint sectionLength)
		{
			mNvm = nvm;
			mSectionOneOffset = offsetOne;
			mSectionTwoOffset = offsetTwo;
			mTotalSectionLength = sectionLength;

			mMaxBlobLength = sectionLength - 4;
		}

		protected async Task Initialize()
		{
			if (!mInitialized)
			{
				ushort? seclenOne = await GetSectionLength(true);
				// Section one is preferred when both sections are valid, which happens if a write
				// stopped before the old copy was erased.
				if (seclenOne.HasValue)
				{
					// section one has a valid length / blob
					mBlobLength = seclenOne.Value;
					mSectionOne = true;
				}
				else
				{
					ushort? seclenTwo = await GetSectionLength(false);
					if (seclenTwo.HasValue)
					{
						// section two used, section one empty
						mBlobLength = seclenTwo.Value;
						mSectionOne = false;
					}
					else
					{
						// both sections empty!
						mBlobLength = null;
						mSectionOne = null;
					}
				}
				// Set only once the scan has finished, so a scan that throws, or a call that
				// arrives while it is under way, scans again; later state comes from Write.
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
			// hard to do ternary c? n1, n2 with nullable n1, n2
			return mBlobLength == null ? default(uint?) : (uint?)mBlobLength;
		}

		protected async Task<ushort?> GetSectionLength(bool fOne)
		{
			uint address = (fOne ? mSectionOneOffset : mSectionTwoOffset);
			ushort len = LEBitConverter.ToUInt16(await mNvm.Read(address, 2), 0);
			// An erased length reads as 0xFFFF, which exceeds the maximum for any section smaller
			// than 65539 bytes.
			if (len > mMaxBlobLength)
				return null;
			// a zero length counts as empty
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
			// section length word is first, so blob data follows (offset by four)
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
				// pad 'blob' to 32-bit alignment with 0xFF
				int need4BytPad = (4 - (blob.Length % 4)) % 4;
				byte[] blobReal = new byte[blob.Length + need4BytPad];
				blob.CopyTo(blobReal, 0);
				for (int i = 0; i < need4BytPad; i++)
					blobReal[blob.Length + i] = 0xFF;
				// section header: length and checksum, written last to make the section valid
				byte[] abFirstWord = new byte[4];
				LEBitConverter.GetBytes((ushort)blob.Length).CopyTo(abFirstWord, 0);
				// crc is of the original blob
				Fletchers.ComputeChecksumBytes(blob, 0, -1).CopyTo(abFirstWord, 2);
				await mNvm.Write(address + 4, blobReal, false, progress);
				// The header is written after the data, so the section becomes valid only once the
				// data is complete.
				await mNvm.Write(address, abFirstWord);
				// erase the other section after a successful write
				await FormatSection(!writeSectionOne);
				mSectionOne = writeSectionOne;
				mBlobLength = (ushort)blob.Length;
			}
		}
	}
}
