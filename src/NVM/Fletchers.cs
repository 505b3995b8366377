/*
 * Computes a two-byte running checksum: the first byte sums the data, and the second sums each
 * running value of the first; both wrap modulo 256 because they are stored as bytes.
 */
namespace OpenOCD.NVM
{
	public static class Fletchers
	{
		public static ushort ComputeChecksum(byte[] bytes, int offset = 0, int count = -1)
		{
			byte[] sums = ComputeChecksumBytes(bytes, offset, count);
			// The first sum becomes the low byte: for data {1, 2} the sums end as 3 and 4, giving
			// 3 + 4 * 256 = 1027.
			return (ushort)(sums[0] + sums[1] * 256);
		}

		public static byte[] ComputeChecksumBytes(byte[] bytes, int offset = 0, int count = -1)
		{
			byte[] sums = new byte[2];
			sums[0] = 0;
			sums[1] = 0;

			if(count < 0)
			{
				count = bytes.Length - offset;
			}

			for(int i = offset; i < offset + count; ++i)
			{
				sums[0] += bytes[i];
				sums[1] += sums[0];
			}

			return sums;
		}
	}
}
