// Stand-in for the IntelHexReader of the HexIO NuGet package, which is not served here. It holds
// only the members NRFUpdateService calls: a reader over an Intel HEX stream that hands out one
// record at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace HexIO
{
    public class IntelHexReader : IDisposable
    {
        private readonly StreamReader mReader;
        private uint mUpperAddress;

        public IntelHexReader(Stream stream)
        {
            mReader = new StreamReader(stream);
        }

        /// <summary>
        /// Reads the next record. A data record comes with its absolute address; any other record
        /// comes with its own address field and no data. The end-of-file record, or the end of the
        /// stream, returns false.
        /// </summary>
        public bool Read(out uint address, out IList<byte> data)
        {
            address = 0;
            data = new List<byte>();
            string line;
            do
            {
                line = mReader.ReadLine();
                if (line == null)
                {
                    return false;
                }
                line = line.Trim();
            } while (line.Length == 0);

            if (line[0] != ':' || line.Length < 11 || (line.Length & 1) == 0)
            {
                throw new IOException("Invalid Intel HEX record");
            }
            byte[] record = new byte[(line.Length - 1) / 2];
            byte sum = 0;
            for (int i = 0; i < record.Length; i++)
            {
                record[i] = byte.Parse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber);
                sum += record[i];
            }
            if (sum != 0 || record[0] != record.Length - 5)
            {
                throw new IOException("Invalid Intel HEX record");
            }

            uint field = (uint)(record[1] << 8 | record[2]);
            switch (record[3])
            {
                case 0x00:
                    address = mUpperAddress + field;
                    for (int i = 0; i < record[0]; i++)
                    {
                        data.Add(record[4 + i]);
                    }
                    return true;
                case 0x01:
                    return false;
                case 0x04:
                    mUpperAddress = (uint)(record[4] << 8 | record[5]) << 16;
                    break;
            }
            address = field;
            return true;
        }

        public void Dispose()
        {
            mReader.Dispose();
        }
    }
}
