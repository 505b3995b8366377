// Part of the openocd stand-in (see Program.cs): the image files load_image, verify_image,
// program and flash write_image take: ELF32 (PT_LOAD segments at their physical address),
// Intel HEX or raw binary, told apart by content unless the type is given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace OpenOCDStub
{
    static class Images
    {
        /// <summary>The sections (address, bytes) of an image, each address moved by offset.</summary>
        public static List<KeyValuePair<uint, byte[]>> Load(byte[] file, uint offset, string type)
        {
            type = type ?? (file.Length >= 4 && file[0] == 0x7F && file[1] == 'E' && file[2] == 'L' && file[3] == 'F' ? "elf"
                : file.Length > 0 && file[0] == ':' ? "ihex" : "bin");
            // Only elf, ihex and bin images are read by this stub, and untyped content that is
            // neither ELF nor starts with ':' becomes raw binary; OpenOCD also accepts s19 images,
            // detecting them by a leading S record.
            List<KeyValuePair<uint, byte[]>> sections = type == "elf" ? Elf(file) : type == "ihex" ? Hex(file) : type == "bin"
                ? new List<KeyValuePair<uint, byte[]>> { new KeyValuePair<uint, byte[]>(0, file) }
                : throw new TclError($"Error: unknown image type {type}");
            return sections.Select(s => new KeyValuePair<uint, byte[]>(s.Key + offset, s.Value)).ToList();
        }

        static List<KeyValuePair<uint, byte[]>> Elf(byte[] file)
        {
            if (file.Length < 52 || file[4] != 1 || file[5] != 1)
            {
                throw new TclError("Error: only little-endian ELF32 images are supported");
            }
            List<KeyValuePair<uint, byte[]>> sections = new List<KeyValuePair<uint, byte[]>>();
            uint phoff = BitConverter.ToUInt32(file, 28);
            int size = BitConverter.ToUInt16(file, 42);
            for (int i = 0; i < BitConverter.ToUInt16(file, 44); i++)
            {
                int ph = (int)phoff + i * size;
                uint fileSize = BitConverter.ToUInt32(file, ph + 16);
                if (BitConverter.ToUInt32(file, ph) == 1 && fileSize > 0)
                {
                    byte[] data = new byte[fileSize];
                    Array.Copy(file, BitConverter.ToUInt32(file, ph + 4), data, 0, fileSize);
                    sections.Add(new KeyValuePair<uint, byte[]>(BitConverter.ToUInt32(file, ph + 12), data));
                }
            }
            return sections;
        }

        static List<KeyValuePair<uint, byte[]>> Hex(byte[] file)
        {
            List<KeyValuePair<uint, List<byte>>> sections = new List<KeyValuePair<uint, List<byte>>>();
            uint upper = 0;
            foreach (string raw in Encoding.ASCII.GetString(file).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] != ':' || line.Length < 11 || (line.Length & 1) == 0)
                {
                    throw new TclError("Error: invalid Intel HEX record: " + line);
                }
                byte[] record = Enumerable.Range(0, line.Length / 2).Select(i => Byte.Parse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber)).ToArray();
                if (record.Length != record[0] + 5 || record.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
                {
                    throw new TclError("Error: Intel HEX record checksum or length wrong: " + line);
                }
                uint value = record.Length > 6 ? (uint)(record[4] << 8 | record[5]) : 0;
                // Record type 2 (extended segment address) falls through here, so later data keeps
                // the previous base; OpenOCD's Intel HEX loader sets the base to the segment value
                // times 16.
                switch (record[3])
                {
                    case 0:
                        uint address = upper + (uint)(record[1] << 8 | record[2]);
                        if (sections.Count == 0 || sections[sections.Count - 1].Key + sections[sections.Count - 1].Value.Count != address)
                        {
                            sections.Add(new KeyValuePair<uint, List<byte>>(address, new List<byte>()));
                        }
                        sections[sections.Count - 1].Value.AddRange(record.Skip(4).Take(record[0]));
                        break;
                    case 1:
                        return sections.Select(s => new KeyValuePair<uint, byte[]>(s.Key, s.Value.ToArray())).ToList();
                    case 4:
                        upper = value << 16;
                        break;
                }
            }
            throw new TclError("Error: Intel HEX file has no end-of-file record");
        }

        static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
            Enumerable.Range(0, 8).Aggregate((uint)i, (c, _) => (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1)).ToArray();

        /// <summary>CRC-32 (reflected, polynomial 0xEDB88320) of data[offset .. offset+count), or
        /// of the whole array.</summary>
        public static uint Crc32(byte[] data, int offset = 0, int count = -1)
        {
            uint crc = 0xFFFFFFFF;
            int end = count < 0 ? data.Length : offset + count;
            for (int i = offset; i < end; i++)
            {
                crc = (crc >> 8) ^ CrcTable[(crc ^ data[i]) & 0xFF];
            }
            return ~crc;
        }
    }
}
