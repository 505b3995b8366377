/*
 * Drives LR1110Driver against a scripted test bench. Connect configures TestBench, opens a
 * DMLinkAdapter Connection to the YabbyLR target with mLog as its log sink, connects the target's
 * sprite, and hands the open connection back for the test to dispose. The driver is built on the
 * port from LR1110GetSpiPort, so radio commands travel through the sprite. The tests cover version
 * decoding, the bootloader cycle of entering, erasing, programming and exiting, refused erases and
 * image sizes, almanac write and compare, and the SPI layer's reply-length check. Almanac builds
 * reproducible almanac bytes for the comparison tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenOCD.Adapters;
using OpenOCD.NVM;
using OpenOCD.SPI;
using OpenOCD.Targets.DM;
using Xunit;

namespace OpenOCD.Tests
{
    public class LR1110Tests
    {
        /// <summary>
        /// One YabbyLR per test-class instance; the tests only take its SPI port after Connect has
        /// connected its sprite.
        /// </summary>
        readonly YabbyLR mYabbyLR = new YabbyLR();
        /// <summary>
        /// Thread-safe queue fed by the Connection's log callback; tests read it to build failure
        /// messages and poll it for expected lines.
        /// </summary>
        readonly ConcurrentQueue<string> mLog = new ConcurrentQueue<string>();

        async Task<Connection> Connect()
        {
            // The bench script is applied before the Connection is created, so the connection sees
            // this setup; the last value reappears as the version GetVersionTellsATransceiver
            // expects.
            TestBench.Use(
                @"probe USB\VID_248D&PID_0008\DML0012345",
                "cpuid 0x410CC601",
                "mem 0xFFC 56 01",
                "sprite 0x20002700 65536 4096 0x100000",
                "lr1110 0x01010307");
            Connection conX = new Connection(new DMLinkAdapter(), mYabbyLR, TestBench.InstallRoot, mLog.Enqueue);
            try
            {
                // On failure the joined log becomes the assertion message, showing how the
                // connection went.
                Assert.True(await conX.TryConnectTarget(), String.Join("\n", mLog));
                await mYabbyLR.ConnectSprite(conX);
                return conX;
            }
            catch
            {
                // A failure while connecting the target or sprite disposes the connection before
                // rethrowing, since the caller never receives it to dispose.
                conX.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Progress sink that keeps every report in arrival order, so a test can compare the whole
        /// sequence of pairs.
        /// </summary>
        class Recorder : IProgress<Tuple<uint, uint>>
        {
            public readonly List<Tuple<uint, uint>> Reports = new List<Tuple<uint, uint>>();
            public void Report(Tuple<uint, uint> value) => Reports.Add(value);
        }

        /// <summary>A server almanac: 0x80 header with the CRC-32 of its 128 records at 3..6; byte flip
        /// is changed before the CRC is set again, or after it when fixCrc is false.</summary>
        static byte[] Almanac(int flip = -1, bool fixCrc = true)
        {
            // 2580 bytes: a 20-byte header area, then 128 records of 20 bytes (2560 bytes) from
            // offset 20, the range the CRC covers.
            byte[] almanac = new byte[2580];
            // A fixed seed keeps the bytes identical between calls, so Almanac() and Almanac(flip)
            // differ only at the flipped byte and the CRC.
            new Random(1110).NextBytes(almanac);
            almanac[0] = 0x80;
            // The CRC-32 of bytes 20..2579 goes into bytes 3..6 in the machine's byte order; it is
            // set before the flip so that fixCrc false leaves a CRC that no longer matches the
            // records.
            Array.Copy(BitConverter.GetBytes(Crc32.ComputeChecksum(almanac, 20, 2560)), 0, almanac, 3, 4);
            if (flip >= 0)
            {
                // Flips the low bit; for example flip 20 * 77 + 5 = 1545 is offset 5 of record 76,
                // counting from zero.
                almanac[flip] ^= 1;
            }
            if (fixCrc)
            {
                // Recomputing after the flip gives an almanac consistent with itself that differs
                // from the unflipped one in both a record and the CRC.
                Array.Copy(BitConverter.GetBytes(Crc32.ComputeChecksum(almanac, 20, 2560)), 0, almanac, 3, 4);
            }
            return almanac;
        }

        [Fact]
        public async Task GetVersionTellsATransceiver()
        {
            // The using block disposes the connection even if an assertion fails.
            using (await Connect())
            {
                LR1110Driver radio = new LR1110Driver(mYabbyLR.LR1110GetSpiPort());
                await radio.Wakeup();
                uint version = await radio.GetVersion();
                Assert.Equal(0x01010307u, version);
                Assert.True(LR1110Driver.IsTransceiver(version));
                Assert.False(LR1110Driver.IsModem(version));
                Assert.False(LR1110Driver.IsBootloader(version));
            }
        }

        [Fact]
        public async Task ProgramWritesTheImageThroughTheBootloader()
        {
            using (await Connect())
            {
                LR1110Driver radio = new LR1110Driver(mYabbyLR.LR1110GetSpiPort());
                Assert.True(LR1110Driver.IsTransceiver(await radio.GetVersion()));
                // The value EnterBootloader returns is handed straight to Erase.
                uint bootloader = await radio.EnterBootloader();
                Assert.True(LR1110Driver.IsBootloader(await radio.GetVersion()));
                await radio.Erase(bootloader);
                // 245280 bytes is the size Program accepts; 256 fewer is refused in the refusal
                // test.
                byte[] image = new byte[245280];
                new Random(7).NextBytes(image);
                Recorder progress = new Recorder();
                await radio.Program(image, progress);
                await radio.ExitBootloader();
                Assert.True(LR1110Driver.IsTransceiver(await radio.GetVersion()));
                // 958 chunks, 65536 / 269 = 243 of them to a transfer.
                Assert.Equal(Enumerable.Range(0, 4).Select(i => Tuple.Create((uint)i, 4u)), progress.Reports);
                // Four reports with a total of 4: 958 chunks at 243 per transfer take 243 * 3 =
                // 729 in three transfers and 229 in the fourth. The image's size and CRC-32, as
                // eight upper-case hex digits, must also appear in the log.
                string logged = $"LR1110 image: 245280 bytes, CRC-32 0x{Crc32.ComputeChecksum(image):X8}";
                // Polls for up to 2000 ms rather than checking once, so a line that lands in the
                // queue after Program returns still counts.
                Assert.True(SpinWait.SpinUntil(() => mLog.Any(l => l.Contains(logged)), 2000), logged);
            }
        }

        [Fact]
        public async Task EraseOutsideTheBootloaderAndAWrongSizedImageAreRefused()
        {
            using (await Connect())
            {
                LR1110Driver radio = new LR1110Driver(mYabbyLR.LR1110GetSpiPort());
                // ThrowsAsync matches the exact type, so this expects a plain Exception, unlike
                // the IOException the radio's refusal produces next.
                await Assert.ThrowsAsync<Exception>(() => radio.Erase());
                // A stale bootloader version gets past the driver; the radio refuses the command.
                await Assert.ThrowsAsync<IOException>(() => radio.Erase(0x01DF0000));
                // The size check and the null check both raise ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => radio.Program(new byte[245280 - 256]));
                await Assert.ThrowsAsync<ArgumentException>(() => radio.Program(null));
                // None of the refused calls left the radio in its bootloader.
                Assert.True(LR1110Driver.IsTransceiver(await radio.GetVersion()));
            }
        }

        [Fact]
        public async Task AWrittenAlmanacReadsBackEqual()
        {
            using (await Connect())
            {
                LR1110Driver radio = new LR1110Driver(mYabbyLR.LR1110GetSpiPort());
                byte[] almanac = Almanac();
                await radio.WriteServerAlmanac(almanac);
                byte[] device = await radio.ReadDeviceAlmanac();
                uint? crc = await radio.ReadDeviceAlmanacCRC();
                // IsAlmanacEqual compares the full bytes, while IsAlmanacCRCEqual compares the CRC
                // read from the device with the one in the almanac's header.
                Assert.True(LR1110Driver.IsAlmanacEqual(device, almanac));
                Assert.True(LR1110Driver.IsAlmanacCRCEqual(crc, almanac));
                // Byte 1545 is flipped and the CRC recomputed, so both a record and the header CRC
                // differ from what the device holds.
                byte[] changed = Almanac(20 * 77 + 5);
                Assert.False(LR1110Driver.IsAlmanacEqual(device, changed));
                Assert.False(LR1110Driver.IsAlmanacCRCEqual(crc, changed));
                // A record changed under the old CRC: only the full comparison sees it.
                byte[] stale = Almanac(20 * 77 + 5, false);
                // stale still carries the device's CRC in its header while record 76 differs.
                Assert.False(LR1110Driver.IsAlmanacEqual(device, stale));
                Assert.True(LR1110Driver.IsAlmanacCRCEqual(crc, stale));
            }
        }

        [Fact]
        public async Task DoSpiTransfersRefusesAReplyOfAnotherLength()
        {
            using (await Connect())
            {
                // Two long reads: more reply than the 65536-byte helper buffer can hand back.
                Transfer transfer = new Transfer();
                // Chip select frames both reads as one transaction of 2 * 65535 = 131070 requested
                // bytes.
                transfer.CsLow();
                transfer.Read(65535);
                transfer.Read(65535);
                transfer.CsHigh();
                IOException e = await Assert.ThrowsAsync<IOException>(() => mYabbyLR.LR1110GetSpiPort().DoTransfer(new[] { transfer }));
                // The message gives the bytes received first and the bytes requested second.
                Assert.Equal("SPI transfer produced 65536 != 131070 bytes!", e.Message);
            }
        }
    }
}
