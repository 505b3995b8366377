using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OpenOCD.Adapters;
using OpenOCD.NVM;
using OpenOCD.NVM.Partitions;
using OpenOCD.Targets;
using OpenOCD.Targets.Generic;
using Xunit;

namespace OpenOCD.Tests
{
    /// <summary>
    /// Board NVM slots on each partition kind, reached through the board classes on the stand-in.
    /// </summary>
    public class StorageTests
    {
        const string Probe = @"probe USB\VID_248D&PID_0008\DML0012345";

        [Theory]
        [InlineData(0x61, 1, true, 0x1800, 0x400000)]     // Yabby3 rev 1: Blob with a target byte
        [InlineData(0x61, 3, true, 0x1800, 0x400000)]     // Yabby3 rev 3: AlignedBlob with a target byte
        [InlineData(0x56, 1, false, 0x1800, 0x100000)]    // Yabby Edge LR: STMFlash in internal flash
        [InlineData(0x69, 1, true, 0x140000, 0xC00000)]   // Barra Core NB: QCX212Flash, whose smallest image is 1.25 MiB
        public async Task FirmwareSlotStoresAnImageAndGivesItBack(int product, int hwRev, bool format, int length, int flashSize)
        {
            IDMTarget board = Auto.GetActualTarget((byte)product);
            await OnBoard(board, (byte)hwRev, (uint)flashSize, async con =>
            {
                if (format)
                {
                    await (Task)board.GetType().GetMethod("FormatSerialFlash").Invoke(board, null);
                }
                byte[] image = Image(length, board.FirmwareVersionOffset - board.FirmwareImageOffset, 0x01020304);
                Assert.Null(await board.GetFirmware().GetVersion());
                await board.GetFirmware().Write(0x01020304, image);
                ISlot firmware = board.GetFirmware();
                Assert.Equal(0x01020304u, await firmware.GetVersion());
                Assert.Equal(image, await firmware.Read());
            });
        }

        [Fact]
        public async Task FirmwareOfAnotherTargetHasNoVersionOnNrfBlob()
        {
            // Barra Edge prefixes its image with a shared-firmware byte (0) and a target byte (0);
            // its helper waits 100 ms per erased sector, so the images stay small.
            IDMTarget board = Auto.GetActualTarget(0x6D);
            byte[] other = Image(0x1800, 0x1000, 7);
            byte[] planted = BitConverter.GetBytes(other.Length + 2).Concat(new byte[] { 0, 2 }).Concat(other).ToArray();
            await OnBoard(board, 1, 0x400000, async con =>
            {
                ISlot firmware = board.GetFirmware();
                Assert.Null(await firmware.GetVersion());
                Assert.Equal(other, await firmware.Read());
                byte[] image = Image(0x1801, 0x1000, 9);
                await firmware.Write(9, image);
                Assert.Equal(9u, await board.GetFirmware().GetVersion());
                Assert.Equal(image, await board.GetFirmware().Read());
                Assert.Equal(BitConverter.GetBytes(image.Length + 2).Concat(new byte[] { 0, 0 }), await Raw(con, 0xAE000, 6));
                // An empty blob, not even its prefix bytes, has no version.
                await (await Sprite(con)).Write(0xAE000, new byte[4], true);
                Assert.Null(await board.GetFirmware().GetVersion());
            }, Flash(0xAE000, planted));
        }

        [Fact]
        public async Task PartitionsScanAgainAfterAFailedReadAndStateRecordsKeepTheirLength()
        {
            IDMTarget board = Auto.GetActualTarget(0x6D);
            await OnBoard(board, 1, 0x400000, async con =>
            {
                await board.GetAdminParams().Write(1, Pattern(9, 3));
                JtagSprite sprite = await Sprite(con);
                // Barra Edge's admin parameters: the first read of a fresh section object fails.
                NRFSafeSection section = new NRFSafeSection(new FailingOnce(sprite), 0x5D000, 0x5E000, 0x1000);
                await Assert.ThrowsAsync<IOException>(() => section.GetLength());
                Assert.Equal(4u + 9, await section.GetLength());
                // A State record's length is one byte, whatever the block size.
                await Assert.ThrowsAsync<InvalidOperationException>(() => new State(sprite, 0x68000, 0x2000, 512).Write(new byte[300]));
            }, Flash(0x58000, FlashVersion(0)));
        }

        [Theory]
        [InlineData(0x61, 1, 0x6000u, 0xFF8)]          // Yabby3 rev 1: SafeSection
        [InlineData(0x61, 3, 0x6000u, 0xFF8)]          // Yabby3 rev 3: AlignedSafeSection
        [InlineData(0x6D, 1, 0x5E000u, 0xFF8)]         // Barra Edge: NRFSafeSection
        [InlineData(0x56, 1, 0x0808008Cu, 0x38)]       // Yabby Edge LR: STMSafeSection in EEPROM
        [InlineData(0x53, 1, 0x080800B8u, 0x74)]       // LineSag: copies of 0x80 after the serial record
        public async Task ParametersAlternateSectionsAndRefuseOversizedBlobs(int product, int hwRev, uint sectionTwo, int capacity)
        {
            IDMTarget board = Auto.GetActualTarget((byte)product);
            // Barra Edge, Yabby Edge LR and LineSag cannot format: their layout version comes from
            // the bench.
            string version = product == 0x6D ? Flash(0x58000, FlashVersion(0)) : product != 0x61 ? "mem 0x08080000 0000AA55FFFF55AA" : "";
            await OnBoard(board, (byte)hwRev, 0x400000, async con =>
            {
                if (version == "")
                {
                    await (Task)board.GetType().GetMethod("FormatSerialFlash").Invoke(board, null);
                }
                byte[] system = Pattern(20, 1);
                await board.GetSystemParams().Write(5, system);
                ISlot admin = board.GetAdminParams();
                Assert.Null(await admin.GetVersion());
                Assert.Null(await admin.Read());
                await admin.Write(1, Pattern(capacity, 2));
                Assert.Equal(1u, await board.GetAdminParams().GetVersion());
                Assert.Equal(Pattern(capacity, 2), await board.GetAdminParams().Read());
                await admin.Write(2, Pattern(9, 3));
                admin = board.GetAdminParams();
                Assert.Equal(2u, await admin.GetVersion());
                Assert.Equal(Pattern(9, 3), await admin.Read());
                await Assert.ThrowsAsync<IOException>(() => admin.Write(3, new byte[capacity + 1]));
                Assert.Equal(2u, await board.GetAdminParams().GetVersion());
                Assert.Equal(system, await board.GetSystemParams().Read());
                Assert.Equal(5u, await board.GetSystemParams().GetVersion());
                Assert.Equal(4 + 9, BitConverter.ToUInt16(await Raw(con, sectionTwo, 2), 0)); // version and blob in copy two
            }, version);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DataSlotGivesBackTheLogOldestFirstAndClears(bool wrapped)
        {
            // Barra Core NB has the smallest data area (0x39000), and the whole area is read each
            // time. Formatting would erase the log, so the layout version comes from the bench.
            IDMTarget board = Auto.GetActualTarget(0x69);
            byte[][] records = Enumerable.Range(1, 4).Select(n => Pattern(64, (byte)n)).ToArray();
            const uint start = 0xBC7000, end = 0xC00000;
            string[] log = wrapped
                ? new[] { Flash(end - 128, records[0].Concat(records[1]).ToArray()), Flash(start, records[2].Concat(records[3]).ToArray()) }
                : new[] { Flash(start, records.SelectMany(r => r).ToArray()) };
            await OnBoard(board, 1, 0xC00000, async con =>
            {
                ISlot data = board.GetDataSlot();
                Assert.Equal(records.SelectMany(r => r), await data.Read());
                await data.Write(null, null);
                Assert.Empty(await board.GetDataSlot().Read());
            }, log.Concat(new[] { Flash(0xBBC000, FlashVersion(0)) }).ToArray());
        }

        [Fact]
        public async Task DebugFlagsGiveTheDefaultsOnAFreshFlashThenWhatWasWritten()
        {
            var board = (OpenOCD.Targets.DM.Yabby3)Auto.GetActualTarget(0x61);
            await OnBoard(board, 1, 0x400000, async con =>
            {
                await board.FormatSerialFlash();
                ISlot flags = board.GetDebugFlags();
                Assert.Equal(new byte[] { 0xAA, 0xAA, 0xAA, 0xAA }, await flags.Read());
                await flags.Write(null, new byte[] { 1, 2, 3, 4 });
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, await board.GetDebugFlags().Read());
            });
        }

        [Fact]
        public async Task DebugFlagsRingMovesToTheNextSector()
        {
            // Yabby3's state ring: 0x4000 bytes at 0x11F000 in 32-byte blocks. The firmware has
            // filled all but the last block of sector 0; sector 1 still holds an older lap.
            IDMTarget board = Auto.GetActualTarget(0x61);
            byte[] lap = Enumerable.Repeat(StateBlock(1, 9, 9, 9, 9, 0, 0, 0, 0), 128).SelectMany(b => b).ToArray();
            byte[] current = Enumerable.Repeat(StateBlock(1, 5, 6, 7, 8, 0, 0, 0, 0), 127).SelectMany(b => b).ToArray();
            await OnBoard(board, 1, 0x400000, async con =>
            {
                ISlot flags = board.GetDebugFlags();
                Assert.Equal(new byte[] { 5, 6, 7, 8 }, await flags.Read());
                await flags.Write(null, new byte[] { 1, 2, 3, 4 });
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, await board.GetDebugFlags().Read());
            }, Flash(0, FlashVersion(3)), Flash(0x11F000, current), Flash(0x120000, lap));
        }

        [Fact]
        public async Task SlotGettersRefuseANewerFlashVersion()
        {
            IDMTarget board = Auto.GetActualTarget(0x61);
            await OnBoard(board, 1, 0x400000, async con =>
            {
                Assert.Equal((ushort)4, await board.GetFlashVersion());
                Assert.Throws<IOException>(() => board.GetAdminParams());
                Assert.Throws<IOException>(() => board.GetSystemParams());
                Assert.Throws<IOException>(() => board.GetDataSlot());
                Assert.Throws<IOException>(() => board.GetDebugFlags());
            }, Flash(0, FlashVersion(4)));
        }

        /// <summary>Connects to the board on a fresh bench, starts its helper, runs the body, then
        /// shuts the stand-in down so that the next test finds its Tcl port free.</summary>
        static async Task OnBoard(IDMTarget board, byte hwRev, uint flashSize, Func<Connection, Task> body, params string[] extra)
        {
            TestBench.Use(new[] { Probe, $"mem 0x{board.BootVersionOffset:X} {board.ProductId:X2}{hwRev:X2}", $"sprite 0x{board.JtagSpriteOffset:X} 0x10000 0x1000 0x{flashSize:X}" }.Concat(extra).ToArray());
            using (var con = new Connection(new DMLinkAdapter(), board, TestBench.InstallRoot))
            {
                Assert.True(await con.TryConnectOpenOCDServer());
                await board.ConnectSprite(con);
                await body(con);
                await con.Shutdown();
            }
        }

        /// <summary>Raw flash through a second helper run, to see where a slot put its bytes.</summary>
        static async Task<byte[]> Raw(Connection con, uint address, uint length)
        {
            return await (await Sprite(con)).Read(address, length);
        }

        static async Task<JtagSprite> Sprite(Connection con)
        {
            var sprite = new JtagSprite(con);
            await sprite.ConnectAndRun();
            return sprite;
        }

        /// <summary>The helper's flash, whose first read fails as a dropped probe would.</summary>
        class FailingOnce : INVM
        {
            readonly INVM mNvm;
            bool mFailed;

            public FailingOnce(INVM nvm) => mNvm = nvm;

            public uint SectorSize => mNvm.SectorSize;

            public Task<byte[]> Read(uint flashOffset, uint totalLen, IProgress<Tuple<uint, uint>> progress = null)
            {
                if (!mFailed)
                {
                    mFailed = true;
                    throw new IOException("probe gone");
                }
                return mNvm.Read(flashOffset, totalLen, progress);
            }

            public Task Write(uint flashOffset, byte[] blob, bool preErase = false, IProgress<Tuple<uint, uint>> progress = null, uint sectorSize = 0)
                => mNvm.Write(flashOffset, blob, preErase, progress, sectorSize);

            public Task Erase(uint flashOffset, uint totalLen, IProgress<Tuple<uint, uint>> progress = null, uint sectorSize = 0, int iTimeoutMs = 0)
                => mNvm.Erase(flashOffset, totalLen, progress, sectorSize, iTimeoutMs);
        }

        static string Flash(uint offset, byte[] bytes) => $"flash 0x{offset:X} {BitConverter.ToString(bytes).Replace("-", "")}";

        static byte[] Pattern(int length, byte seed) => Enumerable.Range(0, length).Select(i => (byte)(seed * 31 + i * 7)).ToArray();

        /// <summary>The generic flash layout record: marker, version, Fletcher sum of both.</summary>
        static byte[] FlashVersion(ushort version)
        {
            byte[] record = new byte[] { 0xAA, 0x55, 0xFF, 0x00 }.Concat(BitConverter.GetBytes(version)).ToArray();
            return record.Concat(Fletchers.ComputeChecksumBytes(record)).ToArray();
        }

        /// <summary>A firmware image with its version at versionOffset, its length at byte 28 and
        /// a Fletcher sum of 0xFFFF, as the STM and QCX212 partitions demand.</summary>
        static byte[] Image(int length, uint versionOffset, uint version)
        {
            byte[] image = Pattern(length, 5);
            BitConverter.GetBytes(length).CopyTo(image, 28);
            BitConverter.GetBytes(version).CopyTo(image, (int)versionOffset);
            byte[] sums = Fletchers.ComputeChecksumBytes(image, 0, length - 2);
            image[length - 2] = (byte)-(sums[0] + sums[1]);
            image[length - 1] = (byte)(0xFF - sums[0] - image[length - 2]);
            return image;
        }

        /// <summary>One 32-byte State block: length, payload, 0xFF fill, Fletcher sum.</summary>
        static byte[] StateBlock(params byte[] payload)
        {
            byte[] block = Enumerable.Repeat((byte)0xFF, 32).ToArray();
            block[0] = (byte)payload.Length;
            payload.CopyTo(block, 1);
            Fletchers.ComputeChecksumBytes(block, 0, 30).CopyTo(block, 30);
            return block;
        }
    }
}
