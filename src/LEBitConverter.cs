/*
 * Converts between integer primitives and byte arrays in a fixed byte order, whatever the host's
 * order. The To methods read with BitConverter in host order and swap the bytes only on a
 * big-endian host, so the array is always read as little-endian; GetBytes delegates to GetBytesLE.
 * ReverseBytes swaps bytes with masks and shifts, and GetBytesLE and GetBytesBE choose the plain
 * or the swapped value by host order. For example, 0x12345678 gives {0x78, 0x56, 0x34, 0x12} from
 * GetBytesLE and {0x12, 0x34, 0x56, 0x78} from GetBytesBE.
 */
using System;
using System.Linq;
using System.Text;

namespace OpenOCD
{
    public static class LEBitConverter
    {
        #region Conversion to Primitives
        /// <summary>
        /// Reads eight bytes from startIndex as little-endian; BitConverter throws if value is null
        /// or fewer than eight bytes remain from startIndex.
        /// </summary>
        public static UInt64 ToUInt64(byte[] value, int startIndex)
        {
            UInt64 ret = BitConverter.ToUInt64(value, startIndex);
            if (BitConverter.IsLittleEndian)
                return ret;
            else
                return ReverseBytes(ret);
        }

        /// <summary>
        /// On a little-endian host the bytes {0x78, 0x56, 0x34, 0x12} give 0x12345678 directly, and
        /// a big-endian host reaches the same value after the swap.
        /// </summary>
        public static UInt32 ToUInt32(byte[] value, int startIndex)
        {
            UInt32 ret = BitConverter.ToUInt32(value, startIndex);
            if (BitConverter.IsLittleEndian)
                return ret;
            else
                return ReverseBytes(ret);
        }

        /// <summary>
        /// Startindex must leave at least two bytes in value.
        /// </summary>
        public static UInt16 ToUInt16(byte[] value, int startIndex)
        {
            UInt16 ret = BitConverter.ToUInt16(value, startIndex);
            if (BitConverter.IsLittleEndian)
                return ret;
            else
                return ReverseBytes(ret);
        }

        /// <summary>
        /// Signed reads swap the raw bits, so eight 0xFF bytes give -1 on either host order.
        /// </summary>
        public static Int64 ToInt64(byte[] value, int startIndex)
        {
            Int64 ret = BitConverter.ToInt64(value, startIndex);
            if (BitConverter.IsLittleEndian)
                return ret;
            else
                return ReverseBytes(ret);
        }

        public static Int32 ToInt32(byte[] value, int startIndex)
        {
            Int32 ret = BitConverter.ToInt32(value, startIndex);
            if (BitConverter.IsLittleEndian)
                return ret;
            else
                return ReverseBytes(ret);
        }

        public static Int16 ToInt16(byte[] value, int startIndex)
        {
            Int16 ret = BitConverter.ToInt16(value, startIndex);
            if (BitConverter.IsLittleEndian)
                return ret;
            else
                return ReverseBytes(ret);
        }

        #endregion Conversion to Primitives

        #region Conversion from Primitives
       /// <summary>
       /// Each GetBytes overload returns a new little-endian array as long as the type, through the
       /// matching GetBytesLE extension.
       /// </summary>
       public static byte[] GetBytes(UInt64 value)
        {
            return value.GetBytesLE();
        }

        public static byte[] GetBytes(UInt32 value)
        {
            return value.GetBytesLE();
        }

        public static byte[] GetBytes(UInt16 value)
        {
            return value.GetBytesLE();
        }

        public static byte[] GetBytes(Int64 value)
        {
            return value.GetBytesLE();
        }

        public static byte[] GetBytes(Int32 value)
        {
            return value.GetBytesLE();
        }

        public static byte[] GetBytes(Int16 value)
        {
            return value.GetBytesLE();
        }

        #endregion Conversion from Primitives

        #region Endian Reverse

        /// <summary>
        /// Each mask isolates one byte and the shift moves it to the mirrored position: byte 0
        /// moves up 56 bits, byte 7 moves down 56 bits, and the ORs join all eight.
        /// </summary>
        public static UInt64 ReverseBytes(this UInt64 i) => ((i & 0x00000000000000FFUL) << 56) | ((i & 0x000000000000FF00UL) << 40) |
                            ((i & 0x0000000000FF0000UL) << 24) | ((i & 0x00000000FF000000UL) << 8) |
                            ((i & 0x000000FF00000000UL) >> 8) | ((i & 0x0000FF0000000000UL) >> 24) |
                            ((i & 0x00FF000000000000UL) >> 40) | ((i & 0xFF00000000000000UL) >> 56);

        /// <summary>
        /// Example: 0x12345678 becomes 0x78563412.
        /// </summary>
        public static UInt32 ReverseBytes(this UInt32 i) => ((i & 0x000000FFU) << 24) | ((i & 0x0000FF00U) << 8) |
                            ((i & 0x00FF0000U) >> 8) | ((i & 0xFF000000U) >> 24);

        /// <summary>
        /// The &amp; and &lt;&lt; work on int after promotion, so the cast trims the result back to
        /// 16 bits; 0xABCD becomes 0xCDAB.
        /// </summary>
        public static UInt16 ReverseBytes(this UInt16 i) => (UInt16)(((i & 0x00FF) << 8) | ((i & 0xFF00) >> 8));

        /// <summary>
        /// Signed overloads cast to the unsigned type so right shifts fill with zeros instead of
        /// copies of the sign bit, then cast back keeping the bit pattern; Int32 128 (0x00000080)
        /// becomes 0x80000000, which is int.MinValue.
        /// </summary>
        public static Int64 ReverseBytes(this Int64 i) => (Int64)ReverseBytes((UInt64)i);

        public static Int32 ReverseBytes(this Int32 i) => (Int32)ReverseBytes((UInt32)i);

        public static Int16 ReverseBytes(this Int16 i) => (Int16)ReverseBytes((UInt16)i);

        #endregion Endian Reverse

        #region To LittleEndian byte[]
        /// <summary>
        /// On a little-endian host BitConverter already puts the low byte first; otherwise the
        /// value is swapped first so the array still starts with the low byte.
        /// </summary>
        public static byte[] GetBytesLE(this UInt64 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(i);
            else
                return BitConverter.GetBytes(ReverseBytes(i));
        }

        public static byte[] GetBytesLE(this UInt32 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(i);
            else
                return BitConverter.GetBytes(ReverseBytes(i));
        }

        public static byte[] GetBytesLE(this UInt16 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(i);
            else
                return BitConverter.GetBytes(ReverseBytes(i));
        }

        public static byte[] GetBytesLE(this Int64 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(i);
            else
                return BitConverter.GetBytes(ReverseBytes(i));
        }

        public static byte[] GetBytesLE(this Int32 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(i);
            else
                return BitConverter.GetBytes(ReverseBytes(i));
        }

        public static byte[] GetBytesLE(this Int16 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(i);
            else
                return BitConverter.GetBytes(ReverseBytes(i));
        }

        #endregion

        #region To BigEndian byte[]

        /// <summary>
        /// Mirror of GetBytesLE: swaps on a little-endian host so the high byte comes first, e.g.
        /// UInt16 0x1234 gives {0x12, 0x34}.
        /// </summary>
        public static byte[] GetBytesBE(this UInt64 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(ReverseBytes(i));
            else
                return BitConverter.GetBytes(i);
        }

        public static byte[] GetBytesBE(this UInt32 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(ReverseBytes(i));
            else
                return BitConverter.GetBytes(i);
        }

        public static byte[] GetBytesBE(this UInt16 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(ReverseBytes(i));
            else
                return BitConverter.GetBytes(i);
        }

        public static byte[] GetBytesBE(this Int64 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(ReverseBytes(i));
            else
                return BitConverter.GetBytes(i);
        }

        public static byte[] GetBytesBE(this Int32 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(ReverseBytes(i));
            else
                return BitConverter.GetBytes(i);
        }

        public static byte[] GetBytesBE(this Int16 i)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.GetBytes(ReverseBytes(i));
            else
                return BitConverter.GetBytes(i);
        }

        #endregion
    }
}
