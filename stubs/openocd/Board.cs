// Part of the openocd stand-in (see Program.cs): the board behind the probe. Target memory
// (unwritten bytes read 0, internal flash banks start erased), core registers, and the events
// the helper and the modem stand-ins hang on.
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

        /// <summary>Raised before the debugger reads target memory (mdw, mem2array), so work that
        /// takes time on the board can land what it has finished.</summary>
        public event Action Reading;

        /// <summary>Raised every time the core starts running (resume, reset run).</summary>
        public event Action Started;

        /// <summary>Raised every time the core halts or is reset (halt, reset halt, reset run,
        /// reaching a breakpoint).</summary>
        public event Action Halted;

        /// <summary>Set by load_image, cleared by any reset: the helper starts only when the core
        /// resumes with an image loaded.</summary>
        public bool ImageLoaded;

        /// <summary>Internal flash banks from the bench: base, sector size, sector count.</summary>
        public readonly List<uint[]> Banks = new List<uint[]>();

        public readonly Dictionary<string, uint> Registers = new Dictionary<string, uint>();

        public Board(Bench bench)
        {
            Bench = bench;
            for (int r = 0; r <= 12; r++)
            {
                Registers["r" + r] = 0;
            }
            foreach (string name in new[] { "sp", "lr", "pc", "xpsr", "msp", "psp" })
            {
                Registers[name] = 0;
            }
            foreach (string[] bank in bench.All("bank"))
            {
                Banks.Add(new[] { Bench.Number(bank[0]), Bench.Number(bank[1]), Bench.Number(bank[2]) });
                Erase(Banks[Banks.Count - 1][0], Banks[Banks.Count - 1][1] * Banks[Banks.Count - 1][2]);
            }
            string[] cpuid = bench.First("cpuid");
            if (cpuid != null)
            {
                WriteWord(0xE000ED00, Bench.Number(cpuid[0]));
            }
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

        /// <summary>The bank holding this whole range, or null.</summary>
        public uint[] BankOf(uint address, uint length)
        {
            return Banks.Find(b => address >= b[0] && (ulong)address + length <= b[0] + (ulong)b[1] * b[2]);
        }

        /// <summary>Sets this range to 0xFF, as erased flash reads.</summary>
        public void Erase(uint address, uint length)
        {
            byte[] ff = new byte[length];
            for (int i = 0; i < ff.Length; i++)
            {
                ff[i] = 0xFF;
            }
            Write(address, ff);
        }

        public uint ReadWord(uint address)
        {
            return BitConverter.ToUInt32(Read(address, 4), 0);
        }

        public void WriteWord(uint address, uint value)
        {
            Write(address, BitConverter.GetBytes(value));
        }

        /// <summary>A read from the debugger: raises Reading, then reads the bytes.</summary>
        public byte[] DebuggerRead(uint address, int length)
        {
            Reading?.Invoke();
            return Read(address, length);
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
