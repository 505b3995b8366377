// Part of the openocd stand-in (see Program.cs): the bench file named by OPENOCD_STUB_BENCH,
// which says what probe and board are "plugged in". One directive per line, '#' starts a
// comment, numbers are hex with 0x or decimal, byte lists are hex pairs (spaces allowed).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OpenOCDStub
{
    class Bench
    {
        readonly List<string[]> mLines = new List<string[]>();

        public static Bench Load()
        {
            Bench bench = new Bench();
            string path = Environment.GetEnvironmentVariable("OPENOCD_STUB_BENCH");
            if (!String.IsNullOrEmpty(path) && File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    int hash = raw.IndexOf('#');
                    string line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
                    if (line.Length > 0)
                    {
                        bench.mLines.Add(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                    }
                }
            }
            return bench;
        }

        /// <summary>Every line of this directive, each without its directive word.</summary>
        public IEnumerable<string[]> All(string directive)
        {
            return mLines.Where(l => l[0] == directive).Select(l => l.Skip(1).ToArray());
        }

        /// <summary>The first line of this directive, or null.</summary>
        public string[] First(string directive)
        {
            return All(directive).FirstOrDefault();
        }

        public bool Has(string directive)
        {
            return First(directive) != null;
        }

        public static uint Number(string text)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return UInt32.Parse(text.Substring(2), NumberStyles.HexNumber);
            }
            return UInt32.Parse(text);
        }

        public static ulong Number64(string text)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return UInt64.Parse(text.Substring(2), NumberStyles.HexNumber);
            }
            return UInt64.Parse(text);
        }

        /// <summary>Hex pairs from these words on, spaces allowed between and inside words.</summary>
        public static byte[] Bytes(IEnumerable<string> words)
        {
            string hex = String.Concat(words);
            if ((hex.Length & 1) != 0)
            {
                throw new FormatException("odd number of hex digits in bench: " + hex);
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
            }
            return bytes;
        }
    }
}
