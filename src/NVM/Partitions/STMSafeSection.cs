/*
 * Keeps one blob in two alternating EEPROM sections so that a valid copy survives a write that
 * stops partway. Each section starts with an 8-byte header of length, Fletcher sum and the bitwise
 * complements of both, followed by the blob padded to whole words. Initialize scans section one,
 * then section two, and caches which holds the valid copy and its length; Read, GetLength and
 * Write all use that cache, and Write updates it.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace OpenOCD.NVM.Partitions
{
	public class STMSafeSection : IPartition
	{
		protected readonly INVM mNvm;
		protected readonly UInt32 mSectionOneAddress;
		protected readonly UInt32 mSectionTwoAddress;
		protected readonly UInt32 mMaxBlobLength;
		protected Boolean mInitialized = false;
		protected Boolean? mSectionOne = null;
		protected UInt16? mBlobLength = null;

		public STMSafeSection(INVM nvm, UInt32 eepromAddressOne, UInt32 eepromAddressTwo, UInt32 sectionLength)
		{
			// Headers and padded data are handled in 4-byte words, so addresses and section length
			// must be multiples of 4.
			if ((eepromAddressOne & 0x3) != 0 || (eepromAddressTwo & 0x3) != 0 || (sectionLength & 0x3) != 0) throw new InvalidProgramException("STMSafeSections are word aligned!");
			if (sectionLength <= 8) throw new InvalidProgramException("STMSafeSection too small!");
			mNvm = nvm;
			mSectionOneAddress = eepromAddressOne;
			mSectionTwoAddress = eepromAddressTwo;
			// The header takes 8 bytes; for example a section length of 0x40 leaves room for a
			// 56-byte blob.
			mMaxBlobLength = sectionLength - 8;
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
			UInt32 sectionOffset = fOne ? mSectionOneAddress : mSectionTwoAddress;
			return mNvm.Erase(sectionOffset, 8, null, 4);
		}
		protected async Task<UInt16?> GetSectionLength(Boolean fOne)
		{
			UInt32 address = fOne ? mSectionOneAddress : mSectionTwoAddress;
			var rawLenSum = await mNvm.Read(address, 8);
			// The first word (length in the low half, sum in the high half) must equal the
			// complement of the second, which rejects an all-0xFF erased header.
			if (LEBitConverter.ToUInt32(rawLenSum, 0) != ~LEBitConverter.ToUInt32(rawLenSum, 4)) return null;
			var blobLen = LEBitConverter.ToUInt16(rawLenSum, 0);
			if (blobLen > mMaxBlobLength) return null; //It will never fit in the sector
			var fletchers = LEBitConverter.ToUInt16(rawLenSum, 2);
			var rawBlob = await mNvm.Read(address + 8, blobLen);
			if (Fletchers.ComputeChecksum(rawBlob, 0, -1) != fletchers) return null;
			return blobLen;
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
			var readOffset = mSectionOne.Value ? mSectionOneAddress : mSectionTwoAddress;
			return await mNvm.Read(readOffset + 8 + offset, count.Value, progress);
		}
		public async Task Write(Byte[] blob, IProgress<Tuple<UInt32,UInt32>> progress = null)
		{
			await Initialize();
			// The new copy goes to the section not holding the valid copy: section two when
			// section one is valid, section one otherwise.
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
			// The header is written only after the data, and the old header is erased only after
			// that, so until then the old copy still validates; if both validate, Initialize picks
			// section one.
			await FormatSection(writeSectionOne);
			var writeOffset = writeSectionOne ? mSectionOneAddress : mSectionTwoAddress;
            // Prepad, assert: blob.Length <= mMaxBlobLength
            Byte[] prepaddedBlob = new Byte[(blob.Length + 3) / 4 * 4];
            Array.Copy(blob, prepaddedBlob, blob.Length); // Padded with zeros, no flip required
            await mNvm.Write(writeOffset + 8, prepaddedBlob, true, progress, 4);
			UInt16 blobLen = (UInt16)blob.Length;
			var blobSum = Fletchers.ComputeChecksum(blob, 0, -1);
			Byte[] header = new Byte[8];
			using (var writer = new BinaryWriter(new MemoryStream(header)))
			{
				writer.Write(blobLen);
				writer.Write(blobSum);
				writer.Write((UInt16)(~blobLen));
				writer.Write((UInt16)(~blobSum));
			}

			await mNvm.Write(writeOffset, header, false);
			await FormatSection(!writeSectionOne);
			mSectionOne = writeSectionOne;
			mBlobLength = (UInt16)blob.Length;
		}
	}
}
