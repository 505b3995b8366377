/*
 * Presents a firmware image stored after a bootloader in STM flash as a partition whose length is
 * read from the image itself. An image counts as present only when the last word of flash holds
 * the marker value and the length word at byte 28 of the image lies in the allowed range. Read
 * takes its bounds from GetLength; Write erases the marker's sector, programs the image, then
 * writes the marker.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace OpenOCD.NVM.Partitions
{
	public class STMFlash:IPartition
	{
		protected readonly INVM mNvm;
		protected readonly UInt32 mFlashBase;
		protected readonly UInt32 mFlashSize;
		protected readonly UInt32 mFlashSectorSize;
		protected readonly UInt32 mFwOffset;
		protected readonly UInt32 mFwLengthAddress;
		protected readonly UInt32 mCrcMarkerAddress;
		protected readonly UInt32 mCrcMarkerEraseAddress;
		protected readonly UInt32 mMinFwLength;
		protected readonly UInt32 mMaxFwLength;

		public STMFlash(INVM nvm, UInt32 flashBase, UInt32 flashSize, UInt32 bootloaderSize)
		{
			mNvm = nvm;
			mFlashBase = flashBase;
			mFlashSize = flashSize;
			mFlashSectorSize = 0x80; //V11BSP has 128B flashsectors, V12BSP has 256B flash sectors
			mFwOffset = bootloaderSize;
			mFwLengthAddress = flashBase + mFwOffset + 28;
			mCrcMarkerAddress = flashBase + flashSize - 4;
			mCrcMarkerEraseAddress = flashBase + flashSize - mFlashSectorSize;
			mMinFwLength = 32;
			// Example: flashSize 0x10000 and bootloaderSize 0x1000 allow at most 0x10000 - 0x1000
			// - 0x80 = 0xEF80 bytes, so the image never reaches the final sector holding the
			// marker.
			mMaxFwLength = flashSize - bootloaderSize- mFlashSectorSize;
		}

		public async Task<UInt32?> GetLength()
		{
			var markerBytes = await mNvm.Read(mCrcMarkerAddress, 4);
			var marker = LEBitConverter.ToUInt32(markerBytes, 0);
			if (marker != 0x550000AA) return null;
			var lenBytes = await mNvm.Read(mFwLengthAddress, 4);
			var len = LEBitConverter.ToUInt32(lenBytes, 0);
			if (len < mMinFwLength || len > mMaxFwLength) return null;
			return len;
		}

		public async Task<Byte[]> Read(UInt32 offset = 0, UInt32? count = default, IProgress<Tuple<UInt32, UInt32>> progress = null)
		{
			var maybeLen = await GetLength();
			if (maybeLen == null)
			{
				// A full read of an empty partition yields null; any other offset or count throws.
				if (offset == 0 && count == null) return null;
				throw new IOException("Seek in empty STMFlash partition");
			}
			UInt32 realLen = (UInt32)maybeLen;
			if (offset > realLen) throw new IOException("Read past end of STMFlash partition");
			if (count == null) count = realLen - offset;
			if (offset + count > realLen) throw new IOException("Read past end of STMFlash partition");
			return await mNvm.Read(mFlashBase + mFwOffset + offset, count.Value, progress);
		}

		public async Task Write(Byte[] blob, IProgress<Tuple<UInt32,UInt32>> progress = null)
		{
			if (blob != null)
			{
				if (blob.Length < mMinFwLength || blob.Length > mMaxFwLength) throw new InvalidOperationException("Fw too small / large for STMFlash partition!");
				// The Fletcher sum over the whole image must come out as 0xFFFF, so the image
				// carries its own check bytes.
				if (Fletchers.ComputeChecksum(blob, 0, -1) != 0xFFFF) throw new InvalidOperationException("Fw crc incorrect for STMFlash partition!");
				if (LEBitConverter.ToUInt32(blob, 28) != blob.Length) throw new InvalidOperationException("Fw length incorrect for STMFlash partition!");
			}
			// Erasing the marker first makes GetLength report empty while programming, and the
			// marker is written only after the image, so a write that stops partway leaves no
			// marker.
			await mNvm.Erase(mCrcMarkerEraseAddress, mFlashSectorSize, null, mFlashSectorSize);
			if (blob != null)
			{
				await mNvm.Write(mFlashBase + mFwOffset, blob, true, progress, mFlashSectorSize);
				await mNvm.Write(mCrcMarkerAddress, LEBitConverter.GetBytesLE(0x550000AA), false);
			}
		}
	}
}
