// Part of the openocd stand-in (see Program.cs): stands in for the on-board flash helper
// ("sprite") that JtagSprite loads into RAM, and for what it reaches: serial flash, OTP/SID,
// modem UARTs (loopbacks), SPI ports, the SIM and the BLE module. When the core resumes with an
// image loaded and VTOR at its vector table, and the bench has a `sprite` line, it publishes the
// two shared buffers at the mailbox; it runs a buffer's command when that buffer's Result word is
// written as 0, until the core halts. Offsets at or above the serial flash size are the MCU's own
// flash/EEPROM (target memory, written as given). On a QCX212 (bench cpuid 0x412FC231) whose
// flash is not mapped (bit 16 of 0x0FFF0000 clear), the flash window reads 0 until a helper runs
// and maps it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OpenOCDStub
{
    class Sprite
    {
        const uint MagicOne = 0x7A7F2102, MagicTwo = 0x8244382C, Success = 0x55AA55FF, Failure = 0x55FFDEAD;
        const uint XipControl = 0x0FFF0000, XipStart = 0x800000, XipEnd = 0xC00000;
        static readonly uint[] DataCommands = { 2, 6, 10, 11, 18, 19 };

        readonly Board mBoard;
        readonly uint mMailbox, mBufLen, mSectorSize;
        readonly byte[] mFlash;
        // OTP at any offset the bench or a write gives; unwritten OTP reads 0xFF.
        readonly Dictionary<uint, byte> mSid = new Dictionary<uint, byte>();
        readonly bool mQcx212;
        readonly Dictionary<uint, Queue<byte>> mUarts = new Dictionary<uint, Queue<byte>>();
        readonly Queue<byte> mBleUart = new Queue<byte>();
        readonly List<byte> mBleImage = new List<byte>();
        bool mRunning, mSidLocked, mLed;

        uint Stride { get { return mBufLen + 36; } }

        public Sprite(Board board)
        {
            mBoard = board;
            string[] cpuid = board.Bench.First("cpuid");
            mQcx212 = cpuid != null && Bench.Number(cpuid[0]) == 0x412FC231;
            if (mQcx212 && !Mapped)
            {
                foreach (string[] mem in XipLines())
                {
                    board.Write(Bench.Number(mem[0]), new byte[Bench.Bytes(mem.Skip(1)).Length]);
                }
            }
            string[] sprite = board.Bench.First("sprite");
            if (sprite == null)
            {
                return;
            }
            mMailbox = Bench.Number(sprite[0]);
            mBufLen = Bench.Number(sprite[1]);
            mSectorSize = Bench.Number(sprite[2]);
            mFlash = Enumerable.Repeat((byte)0xFF, (int)Bench.Number(sprite[3])).ToArray();
            foreach (string[] line in board.Bench.All("flash"))
            {
                Bench.Bytes(line.Skip(1)).CopyTo(mFlash, Bench.Number(line[0]));
            }
            foreach (string[] line in board.Bench.All("sid"))
            {
                BurnSid(Bench.Number(line[0]), Bench.Bytes(line.Skip(1)));
            }
            mSidLocked = board.Bench.Has("sidlocked");
            board.Started += Start;
            board.Halted += () => mRunning = false;
            board.Written += OnWritten;
        }

        bool Mapped { get { return (mBoard.ReadWord(XipControl) & 0x10000) != 0; } }

        IEnumerable<string[]> XipLines()
        {
            return mBoard.Bench.All("mem").Where(m => Bench.Number(m[0]) >= XipStart && Bench.Number(m[0]) < XipEnd);
        }

        void Start()
        {
            if (!mBoard.ImageLoaded)
            {
                return;
            }
            // The helper takes interrupts: a vector table register (0xE000ED08) set to anything
            // but the table the helper started from, whose first word is its stack pointer, faults
            // it before it publishes the buffers.
            uint vtor = mBoard.ReadWord(0xE000ED08);
            if (vtor != 0 && mBoard.ReadWord(vtor) != mBoard.Registers["sp"])
            {
                mBoard.Info($"helper: fault, no vector table at VTOR 0x{vtor:X8}");
                return;
            }
            if (mQcx212 && !Mapped)
            {
                mBoard.WriteWord(XipControl, mBoard.ReadWord(XipControl) | 0x10000);
                foreach (string[] mem in XipLines())
                {
                    mBoard.Write(Bench.Number(mem[0]), Bench.Bytes(mem.Skip(1)));
                }
            }
            byte[] sizes = BitConverter.GetBytes((ulong)mSectorSize << 32 | mBufLen);
            for (uint b = mMailbox; b < mMailbox + 2 * Stride; b += Stride)
            {
                mBoard.WriteWord(b, MagicOne);
                mBoard.Write(b + 4, sizes);
                mBoard.WriteWord(b + 12, Images.Crc32(sizes));
                mBoard.WriteWord(b + 28 + mBufLen, Success);
                mBoard.WriteWord(b + 32 + mBufLen, MagicTwo);
            }
            mRunning = true;
        }

        void OnWritten(uint address, int length)
        {
            for (uint b = mMailbox; mRunning && b < mMailbox + 2 * Stride; b += Stride)
            {
                uint result = b + 28 + mBufLen;
                if (address < result + 4 && result < (long)address + length && mBoard.ReadWord(result) == 0)
                {
                    mBoard.WriteWord(result, Run(b) ? Success : Failure);
                }
            }
        }

        bool Run(uint buffer)
        {
            uint command = mBoard.ReadWord(buffer + 16), offset = mBoard.ReadWord(buffer + 20), length = mBoard.ReadWord(buffer + 24);
            bool hasData = DataCommands.Contains(command);
            if (length > mBufLen && hasData)
            {
                return false;
            }
            byte[] request = mBoard.Read(buffer + 16, 12 + (hasData ? (int)length : 0));
            if (Images.Crc32(request) != mBoard.ReadWord(buffer + 12))
            {
                return false;
            }
            byte[] reply;
            try
            {
                reply = Execute(command, offset, length, request.Skip(12).ToArray());
            }
            catch (Exception)
            {
                return false;
            }
            // The helper hands back at most one buffer of reply (a long SPI read is cut short).
            Array.Resize(ref reply, (int)Math.Min(reply.Length, mBufLen));
            byte[] answer = new[] { command, offset, (uint)reply.Length }.SelectMany(BitConverter.GetBytes).Concat(reply).ToArray();
            mBoard.WriteWord(buffer + 12, Images.Crc32(answer));
            mBoard.Write(buffer + 16, answer);
            return true;
        }

        byte[] Execute(uint command, uint offset, uint length, byte[] data)
        {
            switch (command)
            {
                case 1: return offset < mFlash.Length ? Slice(mFlash, offset, length) : mBoard.Read(offset, (int)length);
                case 2:
                    if (offset >= mFlash.Length)
                    {
                        mBoard.Write(offset, data);
                    }
                    else
                    {
                        Burn(mFlash, offset, data);
                    }
                    break;
                case 3:
                    uint start = offset / mSectorSize * mSectorSize;
                    byte[] erased = Enumerable.Repeat((byte)0xFF, (int)((offset + length + mSectorSize - 1) / mSectorSize * mSectorSize - start)).ToArray();
                    if (offset >= mFlash.Length)
                    {
                        // MCU flash pages and EEPROM words are erased as asked: the caller aligns to them.
                        mBoard.Write(offset, Enumerable.Repeat((byte)0xFF, (int)length).ToArray());
                    }
                    else
                    {
                        Check(mFlash, start, (uint)erased.Length);
                        erased.CopyTo(mFlash, start);
                    }
                    break;
                case 4:
                    for (int i = 0; i < mFlash.Length; i++)
                    {
                        mFlash[i] = 0xFF;
                    }
                    break;
                case 5: return Enumerable.Range(0, (int)length).Select(i => SidByte(offset + (uint)i)).ToArray();
                case 6:
                    if (mSidLocked)
                    {
                        throw new InvalidOperationException("OTP locked");
                    }
                    BurnSid(offset, data);
                    break;
                case 7: return new[] { (byte)(mSidLocked ? 1 : 0) };
                case 8: mSidLocked = true; break;
                case 9: return Drain(Uart(offset), length);
                case 10: data.ToList().ForEach(Uart(offset).Enqueue); break;
                case 11: return mBoard.SpiPorts[offset](data);
                case 12: return SimInfo();
                case 13:
                    mLed = !mLed;
                    mBoard.Info("sprite: LED " + (mLed ? "on" : "off"));
                    break;
                case 14: mBoard.Info("sprite: BLE mux on"); break;
                case 15:
                    mBleImage.Clear();
                    mBoard.Info("sprite: BLE mux to bootloader");
                    break;
                case 16: mBoard.Info("sprite: BLE wake set"); break;
                case 17: return Drain(mBleUart, length);
                case 18: data.ToList().ForEach(mBleUart.Enqueue); break;
                case 19:
                    mBleImage.AddRange(data);
                    mBoard.Info(String.Format("sprite: BLE firmware {0} bytes, CRC-32 0x{1:X8}", mBleImage.Count, Images.Crc32(mBleImage.ToArray())));
                    break;
                default: throw new InvalidOperationException("unknown command");
            }
            return new byte[0];
        }

        Queue<byte> Uart(uint index)
        {
            Queue<byte> uart;
            if (!mUarts.TryGetValue(index, out uart))
            {
                mUarts[index] = uart = new Queue<byte>();
            }
            return uart;
        }

        static byte[] Drain(Queue<byte> queue, uint max)
        {
            return Enumerable.Range(0, (int)Math.Min(max, queue.Count)).Select(_ => queue.Dequeue()).ToArray();
        }

        static void Check(byte[] memory, uint offset, uint length)
        {
            if ((ulong)offset + length > (ulong)memory.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
        }

        static byte[] Slice(byte[] memory, uint offset, uint length)
        {
            Check(memory, offset, length);
            byte[] slice = new byte[length];
            Array.Copy(memory, offset, slice, 0, length);
            return slice;
        }

        /// <summary>Programming only clears bits; erasing sets them again.</summary>
        static void Burn(byte[] memory, uint offset, byte[] data)
        {
            Check(memory, offset, (uint)data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                memory[offset + i] &= data[i];
            }
        }

        byte SidByte(uint offset)
        {
            byte value;
            return mSid.TryGetValue(offset, out value) ? value : (byte)0xFF;
        }

        void BurnSid(uint offset, byte[] data)
        {
            for (uint i = 0; i < data.Length; i++)
            {
                mSid[offset + i] = (byte)(SidByte(offset + i) & data[i]);
            }
        }

        /// <summary>Status (0x55AA = success), ICCID text in 20 bytes, IMEI and IMSI as 64-bit words.</summary>
        byte[] SimInfo()
        {
            string[] sim = mBoard.Bench.First("sim");
            byte[] info = new byte[38];
            BitConverter.GetBytes((ushort)Bench.Number(sim[0])).CopyTo(info, 0);
            Encoding.ASCII.GetBytes(sim[1]).Take(20).ToArray().CopyTo(info, 2);
            BitConverter.GetBytes(Bench.Number64(sim[2])).CopyTo(info, 22);
            BitConverter.GetBytes(Bench.Number64(sim[3])).CopyTo(info, 30);
            return info;
        }
    }
}
