// Part of the openocd stand-in (see Program.cs): stands in for the LR1110 radio on the helper's
// SPI port 1 (bench `lr1110 <version word>`: hw byte, type byte, 16-bit firmware). It runs each
// Transfer script (src/SPI/Transfer.cs) as the chip sees the bus: a command is written in one
// chip-select frame, its answer is read after a status byte in the next; busy is high from the
// end of a command frame until waited for. It keeps the firmware flash its bootloader erases and
// programs, and the GNSS almanac that a full update lays out. A refused command throws.
using System;
using System.Collections.Generic;

namespace OpenOCDStub
{
    class Lr1110
    {
        const int FlashSize = 245280, AlmanacSize = 2820, Records = 128;
        const uint AlmanacAddress = 0x00031000, BootloaderVersion = 0x00DF0100;

        readonly Board mBoard;
        readonly uint mVersion;
        readonly byte[] mFlash = new byte[FlashSize];
        readonly bool[] mProgrammed = new bool[FlashSize];
        readonly byte[] mAlmanac = new byte[AlmanacSize];
        readonly List<byte> mUpdate = new List<byte>();
        int mProgrammedCount, mImageEnd;
        bool mBootloader, mBusy, mFirmwareValid = true, mImagePending;
        List<byte> mMosi;
        byte[] mMiso, mResponse;
        int mMisoPos;

        public Lr1110(Board board)
        {
            string[] line = board.Bench.First("lr1110");
            if (line == null)
            {
                return;
            }
            mBoard = board;
            mVersion = Bench.Number(line[0]);
            board.SpiPorts[1] = Run;
        }

        byte[] Run(byte[] script)
        {
            lock (this)
            {
                List<byte> reply = new List<byte>();
                for (int i = 0; i < script.Length;)
                {
                    Step op = (Step)script[i++];
                    int len = op == Step.R || op == Step.W ? script[i] | script[i + 1] << 8 : 0;
                    switch (op)
                    {
                        case Step.CsLow:
                            if (mBusy)
                            {
                                throw new InvalidOperationException("LR1110 selected while busy");
                            }
                            mMosi = new List<byte>();
                            // Status: data ready (0x06) then the answer, or command done (0x04) then mode (1 = firmware).
                            mMiso = mResponse != null ? Concat(new byte[] { 0x06 }, mResponse) : new byte[] { 0x04, (byte)(mBootloader ? 0 : 1) };
                            mMisoPos = 0;
                            break;
                        case Step.CsHigh:
                            List<byte> frame = mMosi;
                            mMosi = null;
                            if (frame != null)
                            {
                                mResponse = null;
                                // Busy stays high in this stub until the script carries a
                                // WaitBusyLow step; the real LR1110 drops its BUSY line by itself
                                // once the command has been processed.
                                mBusy = frame.Count > 0;
                                if (mBusy)
                                {
                                    mResponse = Execute(frame.ToArray());
                                }
                            }
                            break;
                        case Step.R:
                        case Step.W:
                            i += 2;
                            for (int k = 0; k < len; k++)
                            {
                                byte miso = mMosi == null ? (byte)0xFF : mMisoPos < mMiso.Length ? mMiso[mMisoPos] : (byte)0;
                                mMisoPos++;
                                if (op == Step.W)
                                {
                                    mMosi?.Add(script[i++]);
                                }
                                else
                                {
                                    reply.Add(miso);
                                }
                            }
                            break;
                        case Step.WaitBusyLow:
                            mBusy = false;
                            break;
                        default:
                            throw new InvalidOperationException("unknown SPI script step " + op);
                    }
                }
                return reply.ToArray();
            }
        }

        // The steps LR1110Driver emits, by their Transfer.Cmd opcodes.
        enum Step { CsLow, CsHigh, R, W, WaitBusyLow = 5 }

        byte[] Execute(byte[] f)
        {
            int op = f.Length < 2 ? -1 : f[0] << 8 | f[1];
            switch (op | (mBootloader ? 0x10000 : 0))
            {
                case 0x0101:
                    return BigEndian(mVersion, 4);
                case 0x10101:
                    return BigEndian(mVersion & 0xFF000000 | BootloaderVersion, 4);
                case 0x0118:
                    mUpdate.Clear();
                    mBootloader = Arg(f, 3)[2] != 0;
                    return null;
                case 0x040F:
                    Arg(f, 2);
                    return Concat(BigEndian(AlmanacAddress, 4), BigEndian(AlmanacSize, 2));
                case 0x0108:
                    uint address = (uint)(Arg(f, 7)[2] << 24 | f[3] << 16 | f[4] << 8 | f[5]);
                    byte[] data = new byte[f[6]];
                    for (int k = 0; k < data.Length; k++)
                    {
                        uint a = address + (uint)k - AlmanacAddress;
                        data[k] = a < AlmanacSize ? mAlmanac[a] : (byte)0;
                    }
                    return data;
                case 0x040E:
                    AlmanacUpdate(f);
                    return null;
                case 0x18000:
                    Arg(f, 2);
                    for (int k = 0; k < FlashSize; k++)
                    {
                        mFlash[k] = 0xFF;
                        mProgrammed[k] = false;
                    }
                    mProgrammedCount = mImageEnd = 0;
                    mFirmwareValid = false;
                    return null;
                case 0x18003:
                    int offset = f.Length < 7 ? -1 : f[2] << 24 | f[3] << 16 | f[4] << 8 | f[5];
                    if (offset < 0 || f.Length - 6 > 256 || offset + f.Length - 6 > FlashSize)
                    {
                        throw new InvalidOperationException("LR1110 bootloader refuses a flash write at " + offset);
                    }
                    for (int k = 6; k < f.Length; k++, offset++)
                    {
                        // Bytes are ANDed into the erased flash exactly as sent; the real
                        // bootloader's flash write command takes an encrypted image that the chip
                        // decrypts before programming, which this stub does not do.
                        mFlash[offset] &= f[k];
                        mProgrammedCount += mProgrammed[offset] ? 0 : 1;
                        mProgrammed[offset] = true;
                    }
                    mImageEnd = Math.Max(mImageEnd, offset);
                    mImagePending = true;
                    if (mProgrammedCount == FlashSize)
                    {
                        mFirmwareValid = true;
                        LogImage();
                    }
                    return null;
                case 0x18005:
                    if (Arg(f, 3)[2] == 0)
                    {
                        LogImage();
                        mBootloader = !mFirmwareValid;
                    }
                    return null;
                default:
                    // An unknown or refused command throws here; the real chip reports a command
                    // error in its status bytes and stays usable.
                    throw new InvalidOperationException(String.Format("LR1110 {0} refuses command 0x{1:X4}", mBootloader ? "bootloader" : "firmware", op));
            }
        }

        /// <summary>The server almanac in 20-byte blocks: a header (0x80, date, CRC-32 of the
        /// records, little-endian) then 128 records (satellite id, 19 bytes). Once all are in,
        /// the CRC is checked and each record stored as id, date, 19 bytes; the CRC follows.</summary>
        void AlmanacUpdate(byte[] f)
        {
            if ((f.Length - 2) % 20 != 0 || (mUpdate.Count == 0 && f.Length > 2 && f[2] != 0x80))
            {
                mUpdate.Clear();
                throw new InvalidOperationException("LR1110 refuses an almanac block");
            }
            mUpdate.AddRange(new ArraySegment<byte>(f, 2, f.Length - 2));
            if (mUpdate.Count < 20 * (Records + 1))
            {
                return;
            }
            byte[] server = mUpdate.ToArray();
            mUpdate.Clear();
            uint crc = Images.Crc32(server, 20, 20 * Records);
            if (server.Length != 20 * (Records + 1) || crc != BitConverter.ToUInt32(server, 3))
            {
                throw new InvalidOperationException("LR1110 refuses an almanac with a bad CRC");
            }
            for (int r = 0; r < Records; r++)
            {
                mAlmanac[22 * r] = server[20 * (r + 1)];
                Array.Copy(server, 1, mAlmanac, 22 * r + 1, 2);
                Array.Copy(server, 20 * (r + 1) + 1, mAlmanac, 22 * r + 3, 19);
            }
            Array.Copy(BitConverter.GetBytes(crc), 0, mAlmanac, 22 * Records, 4);
        }

        void LogImage()
        {
            if (mImagePending)
            {
                mImagePending = false;
                mBoard.Info(String.Format("LR1110 image: {0} bytes, CRC-32 0x{1:X8}", mImageEnd, Images.Crc32(mFlash, 0, mImageEnd)));
            }
        }

        static byte[] Arg(byte[] f, int length)
        {
            if (f.Length != length)
            {
                throw new InvalidOperationException(String.Format("LR1110 command 0x{0:X2}{1:X2} of wrong length {2}", f[0], f[1], f.Length));
            }
            return f;
        }

        static byte[] BigEndian(uint value, int count)
        {
            byte[] bytes = new byte[count];
            for (int k = 0; k < count; k++)
            {
                bytes[k] = (byte)(value >> (8 * (count - 1 - k)));
            }
            return bytes;
        }

        static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            a.CopyTo(c, 0);
            b.CopyTo(c, a.Length);
            return c;
        }
    }
}
