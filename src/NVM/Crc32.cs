/*
 * Computes a table-driven CRC-32 with the reflected polynomial 0xEDB88320. The static constructor
 * builds a 256-entry table once, ComputeChecksum then consumes one byte per lookup, and
 * ComputeChecksumBytes passes the result to LEBitConverter.GetBytes.
 */
namespace OpenOCD.NVM
{
	public static class Crc32
	{
		static uint[] table;
		static Crc32()
		{
			const uint poly = 0xedb88320;
			table = new uint[256];
			// Each entry is the byte value i run through eight shift-and-conditional-xor rounds,
			// so the loop in ComputeChecksum needs one lookup per byte instead of eight rounds.
			for (uint i = 0; i < table.Length; ++i)
			{
				uint temp = i;
				for (int j = 8; j > 0; --j)
				{
					if ((temp & 1) == 1)
					{
						temp = (temp >> 1) ^ poly;
					}
					else
					{
						temp >>= 1;
					}
				}
				table[i] = temp;
			}
		}

		public static uint ComputeChecksum(byte[] bytes, int offset = 0, int count = -1)
		{
			// The register starts at all ones and is inverted on return; a negative count means
			// from offset to the end of the array.
			uint crc = 0xffffffff;
			if(count < 0)
			{
				count = bytes.Length - offset;
			}

			for(int i = offset; i < offset + count; ++i)
			{
				byte index = (byte)(((crc) & 0xff) ^ bytes[i]);
				crc = (crc >> 8) ^ table[index];
			}
			return ~crc;
		}

		public static byte[] ComputeChecksumBytes(byte[] bytes, int offset = 0, int count = -1)
		{
			return LEBitConverter.GetBytes(ComputeChecksum(bytes, offset, count));
		}
	}
}
