/*
 * Keeps one blob in two alternating NVM sections, each laid out as a 2-byte length, the blob, and
 * a 2-byte Fletcher checksum in the section's last two bytes. Initialize scans section one, then
 * section two, caching which holds a valid copy and its length for Read, GetLength and Write.
 * Write fills the section not holding the valid copy and erases the other afterwards.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace OpenOCD.NVM.Partitions
{
	public class SafeSection:IPartition
	{
		protected readonly INVM mNvm;
		protected readonly UInt32 mSectionOneOffset;
		protected readonly UInt32 mSectionTwoOffset;
		protected readonly UInt32 mTotalSectionLength;
		protected readonly UInt32 mMaxBlobLength;
		protected Boolean mInitialized = false;
		protected Boolean? mSectionOne = null;
		protected UInt16? mBlobLength = null;

		public SafeSection(INVM nvm, UInt32 offsetOne, UInt32 offsetTwo, UInt32 sectionLength)
		{
			mNvm = nvm;
			mSectionOneOffset = offsetOne;
			mSectionTwoOffset = offsetTwo;
			mTotalSectionLength = sectionLength;
			// Four bytes go to length and checksum; for example a 64-byte section holds up to 60
			// blob bytes at offsets 2 to 61, with the checksum at 62.
			mMaxBlobLength = sectionLength - 4;
		}

		protected async Task Initialize()
		{
			if (mInitialized) return;
			var sectionOne = await GetSectionLength(true);
			if (sectionOne != null)
			{
				mBlobLength = sectionOne.Value;
				mSectionOne = true;
				mInitialized = true;
				return;
			}
			var sectionTwo = await GetSectionLength(false);
			if (sectionTwo != null)
			{
				mBlobLength = sectionTwo.Value;
				mSectionOne = false;
				mInitialized = true;
				return;
			}
			mBlobLength = null;
			mSectionOne = null;
			// Set only once the scan has finished, so a scan that throws is tried again.
			mInitialized = true;
		}
		protected Task FormatSection(Boolean fOne)
		{
			UInt32 sectionOffset = fOne ? mSectionOneOffset : mSectionTwoOffset;
			return mNvm.Erase(sectionOffset, mTotalSectionLength, null);
		}
		protected async Task<UInt16?> GetSectionLength(Boolean fOne)
		{
			UInt32 address = fOne ? mSectionOneOffset : mSectionTwoOffset;
			var rawLen = await mNvm.Read(address, 2);
			var len = LEBitConverter.ToUInt16(rawLen, 0);
			if (len > mMaxBlobLength) return null; //It will never fit in the sector
			// A zero length counts as no copy, so a section storing length 0 is never chosen.
			if (len == 0) return null; //Erased / empty section
			var rawChk = await mNvm.Read(address + mTotalSectionLength - 2, 2);
			var fletchers = LEBitConverter.ToUInt16(rawChk, 0);
			var rawBlob = await mNvm.Read(address + 2, len);
			// The checksum covers only the blob bytes, not the length field.
			if (Fletchers.ComputeChecksum(rawBlob, 0, -1) != fletchers) return null;
			return len;
		}
		public async Task<UInt32?> GetLength()
		{
			await Initialize();
			return mBlobLength;
		}
		public async Task<Byte[]> Read(UInt32 offset = 0, UInt32? count = null, IProgress<Tuple<UInt32, UInt32>> progress = null)
		{
			await Initialize();
			if (mSectionOne == null)
			{
				if (offset == 0 && count == null) return null;
				else throw new IOException("Seek in empty safesection");
			}
			if (offset > mBlobLength) throw new IOException("Read past end of safesection");
			if (count == null) count = mBlobLength - offset;
			if (offset + count > mBlobLength) throw new IOException("Read past end of safesection");
			var readOffset = mSectionOne.Value ? mSectionOneOffset : mSectionTwoOffset;
			return await mNvm.Read(readOffset + 2 + offset, count.Value, progress);
		}
		public async Task Write(Byte[] blob, IProgress<Tuple<UInt32, UInt32>> progress = null)
		{
			await Initialize();
			// Section one is written when nothing is valid or section two holds the current copy;
			// otherwise section two.
			var writeSectionOne = mSectionOne == null || mSectionOne != true;
			if (blob == null)
			{
				await FormatSection(writeSectionOne);
				await FormatSection(!writeSectionOne);
				mSectionOne = null;
				mBlobLength = null;
				return;
			}
			if (blob.Length > mMaxBlobLength) throw new IOException("Blob too big for safesection!");
			// The target section is erased in full, then blob, length and checksum are written,
			// and only after that is the old section erased, so the previous copy stays in flash
			// until the new one is complete.
			await FormatSection(writeSectionOne);
			var writeOffset = writeSectionOne ? mSectionOneOffset : mSectionTwoOffset;
			await mNvm.Write(writeOffset + 2, blob, false, progress, 0);
			var lengthBytes = LEBitConverter.GetBytes((UInt16)blob.Length);
			await mNvm.Write(writeOffset, lengthBytes, false, progress);
			var fletchers = Fletchers.ComputeChecksumBytes(blob, 0, -1);
			await mNvm.Write(writeOffset + mTotalSectionLength - 2, fletchers, false);
			await FormatSection(!writeSectionOne);
			mSectionOne = writeSectionOne;
			mBlobLength = (UInt16)blob.Length;
		}
	}
}
