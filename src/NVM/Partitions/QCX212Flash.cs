using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OpenOCD.NVM.Partitions
{
	/// <summary>
	/// A fixed firmware layout in flash: a header area with a marker, the firmware image, and a
	/// delta area with its meta area.
	/// </summary>
	public class QCX212Flash : IPartition
	{
		protected readonly INVM mNvm;

		protected readonly uint mFlashBase;
		protected readonly uint mFlashLimit;

		protected readonly uint mFirmwareHeaderBase;

		protected readonly uint mFwBase;
		protected readonly uint mFwLimit;

		protected readonly uint mFwLengthAddress;
		protected readonly uint mMinFwLength;
		protected readonly uint mMaxFwLength;

		// these regions need special handling in order to boot/run the firmware, it seems.
		protected readonly uint mFwDeltaBase;
		protected readonly uint mFwDeltaMetaBase;

		public QCX212Flash(INVM nvm)
		{
			mNvm = nvm;

			mFlashBase = 0x0080_0000;
			mFlashLimit = 0x00C0_0000;
			// firmware header area, 8k into flash
			mFirmwareHeaderBase = mFlashBase + 0x2000;

			// firmware image follows the first 128k
			mFwBase = mFlashBase + 0x0002_0000;
			mFwLimit = mFlashBase + 0x002A_0000;

			// length field inside the firmware image
			mFwLengthAddress = mFwBase + 0x1c;
			mMaxFwLength = mFwLimit - mFwBase;
			// Half the image area is the smallest length accepted, so small garbage values read as
			// empty.
			mMinFwLength = mMaxFwLength / 2; // a guard against garbage lengths. Guess.

			mFwDeltaBase = mFlashBase + 0x002D_0000;

			// delta meta area, starts with 'ADUPS' when the delta area is in use
			mFwDeltaMetaBase = mFlashBase + 0x0034_8000;
		}

		// return the length of the firmware in the space (length before all padding)
		// or null if empty / invalid
		public async Task<uint?> GetLength()
		{
			// The 21 bytes read here are the same length as the header that Write puts down.
			byte[] abTestHeader = await mNvm.Read(mFirmwareHeaderBase, 21);
			// header must carry the 'HMIT' marker and 0xEE end marker
			if (!((abTestHeader[4] == 'H') && (abTestHeader[5] == 'M') && (abTestHeader[6] == 'I') && (abTestHeader[7] == 'T') && (abTestHeader[20] == 0xEE)))
				return null;
			// An erased delta word reads as 0xFFFFFFFF, and only a written delta area needs the
			// meta marker.
			if (LEBitConverter.ToUInt32(await mNvm.Read(mFwDeltaBase, 4), 0) != 0xFFFFFFFF)
			{
				// when the delta area is not erased, the meta area must start with 'ADUPS'
				byte[] abADUPS = new byte[] { (byte)'A', (byte)'D', (byte)'U', (byte)'P', (byte)'S' };
				if (!(await mNvm.Read(mFwDeltaMetaBase, 5)).SequenceEqual(abADUPS))
					return null;
			}
			// firmware length
			uint cbFirmwareLength = LEBitConverter.ToUInt32(await mNvm.Read(mFwLengthAddress, 4), 0);
			if (cbFirmwareLength < mMinFwLength || cbFirmwareLength > mMaxFwLength)
			{
				return null;
			}
			return cbFirmwareLength;
		}

		public async Task<byte[]> Read(uint offset = 0, uint? count = null, IProgress<Tuple<uint, uint>> progress = null)
		{
			uint? cbLength = await GetLength();
			if (!cbLength.HasValue)
			{
				// note the limit (0,null) is valid here as a seek to zero in an empty 
				// section.
				if (offset == 0 && !count.HasValue)
				{
					// read of empty partition
					// just directly return null!
					return null;
				}
				throw new IOException("Seek in empty QCX212Flash partition");
			}
			if (offset > cbLength)
				throw new IOException("Read past end of QCX212Flash partition");
			// the count, if specified, must be relative to the firmware start
			if (!count.HasValue)
				count = cbLength - offset;
			if (offset + count > cbLength)
				throw new IOException("Read past end of QCX212Flash partition");

			return await mNvm.Read(mFwBase + offset, count.Value, progress);
		}

		public async Task Write(byte[] blob, IProgress<Tuple<uint, uint>> progress = null)
		{
			if (blob != null)
			{
				if (blob.Length < mMinFwLength || blob.Length > mMaxFwLength)
					throw new InvalidOperationException("Fw too small / large for QCX212Flash partition!");
				// The image must carry its own checksum, so that the Fletcher sum over the whole
				// blob comes to 0xFFFF.
				if (Fletchers.ComputeChecksum(blob, 0, -1) != 0xFFFF)
					throw new InvalidOperationException("Fw crc incorrect for QCX212Flash partition!");
				// The length field at byte 28 matches mFwLengthAddress, so GetLength reads back
				// this same value.
				if (LEBitConverter.ToUInt32(blob, 28) != blob.Length)
					throw new InvalidOperationException("Fw length incorrect for QCX212Flash partition!");
			}

			// The header goes first, so the firmware reads as absent until the new header is
			// written at the end.
			await mNvm.Erase(mFirmwareHeaderBase, 0x1000);
			if (LEBitConverter.ToUInt32(await mNvm.Read(mFwDeltaBase, 4), 0) != 0xFFFFFFFF)
			{
				await mNvm.Erase(mFwDeltaBase, 0x1000);
			}
			byte[] abAdups = new byte[] { (byte)'A', (byte)'D', (byte)'U', (byte)'P', (byte)'S', (byte)'D', (byte)'M' };
			await mNvm.Write(mFwDeltaMetaBase, abAdups, true);

			if (blob != null)
			{
				// pad the firmware image to the full area with 0xFF
				if (blob.Length < mMaxFwLength)
				{
					// The image is padded with 0xFF to the full area, so the whole area gets
					// written.
					byte[] abPad = new byte[mMaxFwLength];
					System.Array.Copy(blob, abPad, blob.Length);
					for (int i = blob.Length; i < mMaxFwLength; i++)
						abPad[i] = 0xFF;
					blob = abPad;
				}
				// write
				await mNvm.Write(mFwBase, blob, true, progress); // length and crc are inside blob
				// header that marks the firmware as bootable
				byte[] abHeaderReset = new byte[] {
				0xFF, 0xFF, 0xFF, 0xFF,
				0x48, 0x4D, 0x49, 0x54,
				0xFF, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xFF,
				0xEE
			};
				// The header is written last, so only a completed image write makes the partition
				// readable.
				await mNvm.Write(mFirmwareHeaderBase, abHeaderReset);
			}
		}
	}
}
