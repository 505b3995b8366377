// Part of the openocd stand-in (see Program.cs): the board behind the probe. Target memory
// (unwritten bytes read 0), and the two events the helper and the modem stand-ins hang on.
using System;
using System.Collections.Generic;

namespace OpenOCDStub
{
    class Board
    {
        const int PageBits = 12;
        const uint PageSize = 1u << PageBits;

        readonly Dictionary<uint, byte[]> mPages = new Dictionary<uint, byte[]>();

        public readonly Bench Bench;

        /// <summary>SPI ports the helper's SPI_TRANS reaches: a Transfer script in, its reply out
        /// (throws when the device refuses).</summary>
        public readonly Dictionary<uint, Func<byte[], byte[]>> SpiPorts = new Dictionary<uint, Func<byte[], byte[]>>();

        /// <summary>Raised after the debugger writes target memory (mww, array2mem, load_image,
        /// ...), with the address and length written. Not raised by Write/WriteWord below.</summary>
        public event Action<uint, int> Written;

        /// <summary>Raised every time the core starts running (resume, reset run).</summary>
        public event Action Started;

        /// <summary>Raised every time the core halts or is reset (halt, reset halt, reset run,
        /// reaching a breakpoint).</summary>
        public event Action Halted;

        /// <summary>Set by load_image, cleared by any reset: the helper starts only when the core
        /// resumes with an image loaded.</summary>
        public bool ImageLoaded;

        public Board(Bench bench)
        {
            Bench = bench;
            foreach (string[] mem in bench.All("mem"))
            {
                Write(Bench.Number(mem[0]), Bench.Bytes(System.Linq.Enumerable.Skip(mem, 1)));
            }
        }

        public byte[] Read(uint address, int length)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                uint a = address + (uint)i;
                byte[] page;
                if (mPages.TryGetValue(a >> PageBits, out page))
                {
                    data[i] = page[a & (PageSize - 1)];
                }
            }
            return data;
        }

        public void Write(uint address, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                uint a = address + (uint)i;
                byte[] page;
                if (!mPages.TryGetValue(a >> PageBits, out page))
                {
                    page = new byte[PageSize];
                    mPages[a >> PageBits] = page;
                }
                page[a & (PageSize - 1)] = data[i];
            }
        }

        public uint ReadWord(uint address)
        {
            return BitConverter.ToUInt32(Read(address, 4), 0);
        }

        public void WriteWord(uint address, uint value)
        {
            Write(address, BitConverter.GetBytes(value));
        }

        /// <summary>A write from the debugger: stores the bytes, then raises Written.</summary>
        public void DebuggerWrite(uint address, byte[] data)
        {
            Write(address, data);
            Written?.Invoke(address, data.Length);
        }

        public void OnStarted()
        {
            Started?.Invoke();
        }

        public void OnHalted()
        {
            Halted?.Invoke();
        }

        /// <summary>Prints an "Info : " line on stdout, as OpenOCD does.</summary>
        public void Info(string message)
        {
            Console.Out.WriteLine("Info : " + message);
            Console.Out.Flush();
        }
    }
}
