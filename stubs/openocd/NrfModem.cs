// Part of the openocd stand-in (see Program.cs): the nRF9160 modem and its DFU loader, as
// NRFUpdateService drives them through the IPC registers and the RAM they share at 0x20000000.
// Active when the bench has `nrf91modem <device id bytes>`. The modem keeps its own flash (erased
// bytes read 0xFF). A write of 0 to 0x50005614 after a 1 releases the modem from reset; it comes
// up in DFU mode when 0x20000000 holds 0x80010000. The task at 0x4002A004 reaches it when bit 1
// is set at 0x4002A514; its answers latch the events 0x4002A100 (fault) and 0x4002A110 (done),
// each only when the application enabled it (bit 0 at 0x4002A590, bit 4 at 0x4002A5A0). Hashing
// takes the modem HashMs: its digest and done event land at the first debugger read after that.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace OpenOCDStub
{
    class NrfModem
    {
        const uint Ram = 0x20000000, Task = 0x4002A004, Reset = 0x50005614, BufferSize = 56 * 1024;
        const int Fault = 0, Done = 4, HashMs = 250;

        readonly Board mBoard;
        readonly byte[] mId;
        readonly Dictionary<uint, byte> mFlash = new Dictionary<uint, byte>();
        bool mHeld, mDfu;
        Version mLoader;
        byte[] mDigest;
        System.Diagnostics.Stopwatch mHashing;

        public NrfModem(Board board)
        {
            string[] line = board.Bench.First("nrf91modem");
            if (line != null)
            {
                mBoard = board;
                mId = Bench.Bytes(line);
                board.Written += OnWritten;
                board.Reading += OnReading;
            }
        }

        void OnWritten(uint address, int length)
        {
            if (Reset - address < length)
            {
                bool held = mBoard.ReadWord(Reset) != 0;
                if (mHeld && !held)
                {
                    Boot();
                }
                mHeld = held;
            }
            if (Task - address < length && mBoard.ReadWord(Task) != 0 && (mBoard.ReadWord(0x4002A514) & 2) != 0 && mDfu)
            {
                Raise(mLoader == null ? StartLoader() : Run(mBoard.ReadWord(Ram + 0xC)) ? Done : Fault);
            }
        }

        void Boot()
        {
            mLoader = null;
            mDfu = mBoard.ReadWord(Ram) == 0x80010000;
            if (mDfu)
            {
                mBoard.Write(Ram + 0x10, mId);
                mBoard.Info("modem DFU: bootloader ready, device id " + BitConverter.ToString(mId).Replace("-", ""));
                Raise(Done);
            }
        }

        /// <summary>The loader sits in the window that 0x20000004/8 name in the modem's view of RAM
        /// (0x21000000 is the application's 0x20000000) and starts with "ipc_dfu a.b.c\0".</summary>
        int StartLoader()
        {
            byte[] image = mBoard.Read(mBoard.ReadWord(Ram + 4) - 0x01000000, (int)Math.Min(mBoard.ReadWord(Ram + 8), 32));
            Match match = Regex.Match(Encoding.ASCII.GetString(image), @"^ipc_dfu (\d+\.\d+\.\d+)\0");
            if (!mBoard.ImageLoaded || !match.Success)
            {
                mBoard.Info("modem DFU: no loader in RAM");
                return Fault;
            }
            mLoader = new Version(match.Groups[1].Value);
            mBoard.Info("modem DFU: loader " + mLoader + " running");
            return Done;
        }

        /// <summary>Commands at 0x2000000C: 3 writes the bytes at 0x20000018, 9 (loaders after
        /// 1.1.2) those at 0x2000001C plus the buffer offset at 0x20000018 (0 or 56 KiB), both to the
        /// flash address and length at 0x20000010/14; 7 hashes the ranges listed from 0x20000014.</summary>
        bool Run(uint command)
        {
            uint address = mBoard.ReadWord(Ram + 0x10), length = mBoard.ReadWord(Ram + 0x14), offset = mBoard.ReadWord(Ram + 0x18);
            if (command == 3)
            {
                return Program(address, mBoard.Read(Ram + 0x18, (int)length));
            }
            if (command == 9 && mLoader > new Version(1, 1, 2) && offset % BufferSize == 0 && offset <= BufferSize && length <= BufferSize)
            {
                return Program(address, mBoard.Read(Ram + 0x1C + offset, (int)length));
            }
            if (command == 7)
            {
                IEnumerable<byte> data = Enumerable.Empty<byte>();
                for (uint i = 0; i < address; i++)
                {
                    uint start = mBoard.ReadWord(Ram + 0x14 + 8 * i);
                    data = data.Concat(Enumerable.Range(0, (int)mBoard.ReadWord(Ram + 0x18 + 8 * i)).Select(n => ReadFlash(start + (uint)n)));
                }
                using (SHA256 sha = SHA256.Create())
                {
                    mDigest = sha.ComputeHash(data.ToArray());
                    mHashing = System.Diagnostics.Stopwatch.StartNew();
                }
                mBoard.Info("modem DFU: digest of " + address + " ranges");
                return true;
            }
            mBoard.Info("modem DFU: refused command " + command);
            return false;
        }

        void OnReading()
        {
            if (mDigest != null && mHashing.ElapsedMilliseconds >= HashMs)
            {
                // Eight words, each holding four digest bytes most significant first.
                for (int i = 0; i < 8; i++)
                {
                    mBoard.Write(Ram + 0x10 + 4 * (uint)i, mDigest.Skip(4 * i).Take(4).Reverse().ToArray());
                }
                mDigest = null;
                Raise(Done);
            }
        }

        byte ReadFlash(uint address)
        {
            byte value;
            return mFlash.TryGetValue(address, out value) ? value : (byte)0xFF;
        }

        bool Program(uint address, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                mFlash[address + (uint)i] = data[i];
            }
            mBoard.Info($"modem DFU: wrote {data.Length} bytes at 0x{address:X8}");
            return true;
        }

        void Raise(int channel)
        {
            if (mDigest == null && (mBoard.ReadWord(0x4002A590 + 4 * (uint)channel) & (1u << channel)) != 0)
            {
                mBoard.WriteWord(0x4002A100 + 4 * (uint)channel, 1);
            }
        }
    }
}
