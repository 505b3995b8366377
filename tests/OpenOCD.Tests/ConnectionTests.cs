using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OpenOCD.Adapters;
using OpenOCD.NVM.Slots;
using OpenOCD.Targets;
using OpenOCD.Targets.DM;
using OpenOCD.Targets.Generic;
using Xunit;

namespace OpenOCD.Tests
{
    public class ConnectionTests
    {
        const string DMLinkProbe = @"probe USB\VID_248D&PID_0008\DML0012345";
        const string JLinkProbe = @"probe USB\VID_1366&PID_0101\000260012345";
        // Vectors at 0: sp 0x20001000, reset handler 0x141 (Thumb).
        const string Vectors = "mem 0 00 10 00 20 41 01 00 00";
        /// <summary>
        /// A flash bank at 0x08000000 with sectors of 0x800 bytes, 16 of them as the erase test
        /// relies on: sector 15, at 0x08007800, is the last, and reaching sector 16 fails.
        /// </summary>
        const string Flash = "bank 0x08000000 0x800 16";

        static Connection Open(IAdapter adapter, ITarget target, params string[] bench)
        {
            TestBench.Use(bench);
            return new Connection(adapter, target, TestBench.InstallRoot);
        }

        /// <summary>
        /// When TryConnectTarget returns false, the connection is disposed before the test fails,
        /// so its server does not keep holding the probe for later tests.
        /// </summary>
        static async Task<Connection> Attach(ITarget target, params string[] bench)
        {
            Connection con = Open(new DMLinkAdapter(), target, bench.Prepend(DMLinkProbe).ToArray());
            if (!await con.TryConnectTarget())
            {
                con.Dispose();
                Assert.Fail("TryConnectTarget failed");
            }
            return con;
        }

        /// <summary>
        /// Polls every 20 ms for up to 3 s, then asserts once more, so a condition that turns true
        /// at the last moment still passes.
        /// </summary>
        static async Task Eventually(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 3000)
            {
                await Task.Delay(20);
            }
            Assert.True(condition());
        }

        [Fact]
        public async Task StartsAndConnectsAndLogsAProbeItCannotOpen()
        {
            List<string> messages = new List<string>();
            using (Connection con = Open(new DMLinkAdapter(), new EFM32S2(), DMLinkProbe))
            {
                // DebugEvent may be raised off the test's thread, so the list is only touched
                // under its lock.
                con.DebugEvent += m => { lock (messages) messages.Add(m); };
                Assert.True(await con.TryConnectOpenOCDServer());
                Assert.True(con.IsServerConnected());
                await Eventually(() => { lock (messages) return messages.Contains($"Info : Listening on port {con.ServerPort} for tcl connections"); });
                Assert.Empty(con.GetCriticalErrorLog());
                // A second connection, slow to list the probes, finds the one probe taken and says so.
                using (Connection second = new Connection(new SlowDMLinkAdapter(), new EFM32S2(), TestBench.InstallRoot))
                {
                    Assert.Equal("No available adapter found", (await Assert.ThrowsAsync<IOException>(() => second.TryConnectOpenOCDServer())).Message);
                }
            }

            // A probe marked busy on its bench line makes the server fail to open it; each kind of
            // probe has its own error line, which must reach the critical error log.
            foreach (var busy in new[] { (adapter: (IAdapter)new DMLinkAdapter(), probe: DMLinkProbe, line: "Error: unable to find a matching CMSIS-DAP device"),
                                         (adapter: new JLinkAdapter(), probe: JLinkProbe, line: "Error: No J-Link device found.") })
            {
                using (Connection con = Open(busy.adapter, new EFM32S2(), busy.probe + " busy"))
                {
                    await Assert.ThrowsAnyAsync<Exception>(() => con.TryConnectOpenOCDServer());
                    Assert.False(con.IsServerConnected());
                    await Eventually(() => con.GetCriticalErrorLog().Contains(busy.line));
                }
            }
        }

        [Fact]
        public async Task EachFamilyAttachesToItsBoardAndRefusesTheOneBefore()
        {
            // Each family's board; each target is also probed on the board before it (the first
            // on the second), which belongs to a family it must refuse.
            var families = new (ITarget target, string[] board)[]
            {
                (new EFM32(), new[] { "cpuid 0x410FC241", "mem 0x0FE081FC 01 00 00 00" }),
                (new EFM32S2(), new[] { "cpuid 0x410FD213" }),
                (new QCX212(), new[] { "cpuid 0x412FC231", "mem 612 00 24 00 25 00 26 00 BF 02 E0 02 F0 6D FC 76 1C" }),
                (new LPC11(), new[] { "mem 0x1FFF00F0 41 68 08 47" }),
                (new LPC13(), new[] { "mem 0x1FFF000C AB 0F FF 1F" }),
                (new CortexM(), new[] { "cpuid 0x410CC200" }),
                (new NRF9160(), new[] { "cpuid 0x410FD212" }),
                (new STM32L08(), new[] { "cpuid 0x410CC601" }),
                (new STM32F1(), new[] { "cpuid 0x411FC231" }),
            };
            // Holds the previous family's connection, so the current target can be probed on it
            // before it is disposed; the finally disposes the last one even when an assertion
            // throws.
            Connection board = null;
            try
            {
                for (int i = 0; i < families.Length; i++)
                {
                    ITarget target = families[i].target;
                    // Each board gets its own probe serial (DMLFAM0, DMLFAM1 and so on), because
                    // the previous connection is still open while the next one connects.
                    TestBench.Use(families[i].board.Append(Vectors).Append($@"probe USB\VID_248D&PID_0008\DMLFAM{i}").ToArray());
                    Connection before = board;
                    board = new Connection(new DMLinkAdapter(), target, TestBench.InstallRoot);
                    using (before)
                    {
                        Assert.True(await board.TryConnectTarget(), target.TargetName);
                        Assert.False(before != null && await target.TargetProbe(before), target.TargetName);
                    }
                    // The first family has no board before it, so it is checked against the second
                    // board instead.
                    Assert.False(i == 1 && await families[0].target.TargetProbe(board));
                }
            }
            finally
            {
                board?.Dispose();
            }
        }

        [Fact]
        public async Task AutoFindsTheBoardFromItsHeader()
        {
            Auto auto = new Auto();
            // A QCX212 core with 3E 02 at 0x0FFC is found as a Remora2.
            using (Connection con = await Attach(auto, "cpuid 0x412FC231", "mem 0x0FFC 3E 02"))
            {
                Assert.IsType<Remora2>(auto.GetActualTarget());
                // A different first byte, and then the right first byte with a different second
                // one, each make Auto refuse the board.
                await con.WriteMem(0x0FFC, new byte[] { 0x01, 0x02 });
                Assert.False(await auto.TargetProbe(con));
                await con.WriteMem(0x0FFC, new byte[] { 0x3E, 0x07 });
                Assert.False(await auto.TargetProbe(con));
            }

            auto = new Auto();
            using (Connection con = await Attach(auto, "cpuid 0x410FD213", "mem 0x0FE08004 00 00 17 05", "mem 0x08001FFC 61 01", "mem 0x0200 57 03"))
            {
                Assert.IsType<Yabby3>(auto.GetActualTarget());
                // Clearing the word at 0x0FE08004 changes the answer: the same board then probes
                // as an Oyster3 instead of a Yabby3.
                await con.WriteWord(0x0FE08004, 0);
                Assert.True(await auto.TargetProbe(con));
                Assert.IsType<Oyster3>(auto.GetActualTarget());
            }

            auto = new Auto();
            using (await Attach(auto, "cpuid 0x412FC231", "mem 612 00 24 00 25 00 26 00 BF 02 E0 02 F0 6D FC 76 1C",
                "mem 0x0FFF0000 00 00 01 00", "mem 0x815FF8 42 43 36 36 30 4B 69 02"))
            {
                Assert.IsType<BarraCoreNB>(auto.GetActualTarget());
            }
        }

        [Fact]
        public async Task BoardIdentityIsReadWithoutTheHelper()
        {
            Oyster2 oyster = new Oyster2();
            using (Connection con = await Attach(oyster, "mem 0x0FE081FC 01 00 00 00", "mem 0x0FFC 4D 02", "mem 0x2000 78 56 34 12"))
            {
                Assert.True(await oyster.BootTargetProbe(con));
                Assert.Equal(new byte[] { 0x4D, 0x02 }, await oyster.GetProductHwRev(con));
                Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, await oyster.GetFirmwareVersion(con));
                // The same four bytes at 0x2000 come back raw from GetFirmwareVersion and, through
                // RoRunFirmware, as the little-endian value 0x12345678.
                Assert.Equal(0x12345678u, await new RoRunFirmware(con, oyster).GetVersion());
                // Changing either byte of the header at 0x0FFC makes BootTargetProbe refuse the
                // board.
                await con.WriteMem(0x0FFC, new byte[] { 0x4D, 0x09 });
                Assert.False(await oyster.BootTargetProbe(con));
                await con.WriteMem(0x0FFC, new byte[] { 0x4E, 0x02 });
                Assert.False(await oyster.BootTargetProbe(con));
            }
        }

        [Fact]
        public async Task MemoryAccessKeepsNeighbouringBytes()
        {
            // Bytes 0x20000000 to 0x2000000F start as 0xAA; bytes past them read 0.
            using (Connection con = await Attach(new CortexM(), "cpuid 0x410CC200", "mem 0x20000000 " + String.Concat(Enumerable.Repeat("AA", 16))))
            {
                await con.WriteWord(0x20000000, 0x11223344);
                Assert.Equal(0x11223344u, await con.ReadWord(0x20000000));
                // A word read at an address that is not a multiple of 4 is refused.
                await Assert.ThrowsAsync<ArgumentException>(() => con.ReadWord(0x20000002));

                await con.WriteMem(0x20000005, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 });
                await con.WriteMem(0x20000011, new byte[] { 0xB1, 0xB2 });
                // Traced: 44 33 22 11 from the word, AA left at offset 4, ten bytes at 5 to 14, AA
                // left at 15, 0 at 16 (never written), B1 B2 at 17 and 18, and 0 at 19.
                Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11, 0xAA, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 0xAA, 0, 0xB1, 0xB2, 0 },
                    await con.ReadMem(0x20000000, 20));
                Assert.Equal(new byte[] { 0x11, 0xAA, 1, 2, 3 }, await con.ReadMem(0x20000003, 5));
                Assert.Equal(new byte[] { 4, 5, 6, 7, 8, 9 }, await con.ReadMem(0x20000008, 6));
                Assert.Empty(await con.ReadMem(0x20000000, 0));
            }
        }

        [Fact]
        public async Task RegistersBreakpointsAndRunControl()
        {
            using (Connection con = await Attach(new CortexM(), "cpuid 0x410CC200", Vectors))
            {
                // The reset vector is 0x141; with its Thumb bit cleared the core starts at 0x140.
                Assert.Equal(0x140u, await con.GetReg("pc"));
                Assert.Equal(0x20001000u, await con.GetReg("sp"));
                await con.SetReg("r3", 0xDEADBEEF);
                Assert.Equal(0xDEADBEEFu, await con.GetReg("r3"));
                await Assert.ThrowsAsync<IOException>(() => con.GetReg("r99"));

                await con.SetBp(0x1A0);
                await con.SetBp(0x1B0);
                // Setting a breakpoint where one already exists is an error.
                await Assert.ThrowsAsync<IOException>(() => con.SetBp(0x1B0));
                await con.RemoveBp(0x1A0);
                // ListBps shows addresses as 0x and eight lower-case hex digits.
                Assert.DoesNotContain("0x000001a0", await con.ListBps());
                Assert.Contains("0x000001b0", await con.ListBps());
                // With only 0x1B0 left, the run from 0x140 stops there.
                await con.Resume();
                await con.WaitHalt();
                Assert.Equal(0x1B0u, await con.GetReg("pc"));
                await con.RemoveAllBreakpoints();
                Assert.Equal("", await con.ListBps());

                await con.RunTo(0x200);
                Assert.Equal(0x200u, await con.GetReg("pc"));
                // RunTo leaves no breakpoint behind.
                Assert.Equal("", await con.ListBps());

                await con.ResetAndRun();
                // After ResetAndRun the core is running, so Resume fails and WaitHalt gives up
                // only after its full 200 ms.
                await Assert.ThrowsAsync<IOException>(() => con.Resume());
                Stopwatch watch = Stopwatch.StartNew();
                await Assert.ThrowsAsync<IOException>(() => con.WaitHalt(200));
                Assert.True(watch.ElapsedMilliseconds >= 200);
                await con.Halt();
                await con.WaitHalt();
                await con.SetReg("pc", 0x300);
                await con.ResetAndHalt();
                // ResetAndHalt goes back to the reset vector's 0x140, whatever pc was set to.
                Assert.Equal(0x140u, await con.GetReg("pc"));
            }
        }

        [Fact]
        public async Task ImagesAreProgrammedLoadedAndVerified()
        {
            string dir = Path.Combine(Path.GetTempPath(), "images-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            byte[] code = Enumerable.Range(0, 200).Select(i => (byte)(i * 7)).ToArray();
            byte[] table = Enumerable.Range(0, 40).Select(i => (byte)(0x80 + i)).ToArray();
            // Two segments of one ELF: 200 bytes of code at 0x08000000 and the 40-byte table at
            // 0x08000400.
            string flashElf = Write(dir, "flash.axf", Elf((0x08000000, code), (0x08000400, table)));
            string ramElf = Write(dir, "ram.axf", Elf((0x20000000, table)));
            string bin = Write(dir, "blob.bin", code);
            string hex = Write(dir, "image.hex", Hex(0x08003000, table));
            // Hex addresses start at 0x0100; LoadIHexFile with base 0x20000000 places them at
            // 0x20000100, as the read below shows.
            string ramHex = Write(dir, "ram.hex", Hex(0x0100, code));
            try
            {
                using (Connection con = await Attach(new STM32F1(), "cpuid 0x411FC231", Flash))
                {
                    await con.FlashAxfFile(flashElf);
                    Assert.Equal(code, await con.ReadMem(0x08000000, 200));
                    Assert.Equal(table, await con.ReadMem(0x08000400, 40));
                    Assert.True(await con.VerifyAxfFile(flashElf));
                    Assert.True(await con.VerifyAxfFileCRCOnly(flashElf));

                    await con.FlashBinFile(0x08001000, bin);
                    Assert.True(await con.VerifyBinFileCrc(0x08001000, bin));
                    await con.WriteWord(0x08001004, 0);
                    // Clearing a word inside the 200 bytes at 0x08001000 breaks the CRC check.
                    Assert.False(await con.VerifyBinFileCrc(0x08001000, bin));
                    // 0x08000404 lies inside the table segment (0x08000400 to 0x08000427), so both
                    // the full and the CRC-only check of the ELF now fail.
                    await con.WriteWord(0x08000404, 0);
                    Assert.False(await con.VerifyAxfFile(flashElf));
                    Assert.False(await con.VerifyAxfFileCRCOnly(flashElf));

                    await con.FlashWriteBinFile(0x08002000, bin, erase: true);
                    Assert.Equal(code, await con.ReadMem(0x08002000, 200));
                    await con.FlashWriteAxfHexFile(hex);
                    Assert.Equal(table, await con.ReadMem(0x08003000, 40));

                    await con.LoadAxfFile(ramElf);
                    Assert.Equal(table, await con.ReadMem(0x20000000, 40));
                    await con.LoadIHexFile(0x20000000, ramHex);
                    Assert.Equal(code, await con.ReadMem(0x20000100, 200));

                    // 0x30000000 is outside the bench's flash bank, so both kinds of flashing must
                    // fail.
                    await Assert.ThrowsAsync<IOException>(() => con.FlashBinFile(0x30000000, bin));
                    await Assert.ThrowsAsync<IOException>(() => con.FlashWriteBinFile(0x30000000, bin));
                    await Assert.ThrowsAsync<IOException>(() => con.FlashAxfFile(Path.Combine(dir, "missing.axf")));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task FlashIsErasedBySectorAddressAndWholeChip()
        {
            using (Connection con = await Attach(new EFM32S2(), "cpuid 0x410FD213", Flash))
            {
                byte[] zeros = new byte[0x2000];
                await con.WriteMem(0x08000000, zeros);
                // Sectors 1 and 2 cover 0x08000800 to 0x08001FFF, and the address erase takes
                // 0x08001800 to 0x08001FFF; only the first 0x800 bytes keep their zeros.
                await con.EraseFlashSector(0, 1, 2);
                await con.EraseFlashFromAddress(0x08001800, 0x800);
                byte[] flash = await con.ReadMem(0x08000000, 0x2000);
                Assert.All(flash.Take(0x800), b => Assert.Equal(0, b));
                Assert.All(flash.Skip(0x800), b => Assert.Equal(0xFF, b));
                // Fails for three reasons in turn: a bank the board lacks, a range past sector 15,
                // and an address that is not on a sector boundary.
                await Assert.ThrowsAsync<IOException>(() => con.EraseFlashSector(1, 0, 0));
                await Assert.ThrowsAsync<IOException>(() => con.EraseFlashSector(0, 3, 16));
                await Assert.ThrowsAsync<IOException>(() => con.EraseFlashFromAddress(0x08000004, 0x800));

                await con.WriteMem(0x08000000, zeros);
                await con.MassErase();
                Assert.All(await con.ReadMem(0x08000000, 0x2000), b => Assert.Equal(0xFF, b));
                await con.WriteMem(0x08007800, zeros.Take(0x800).ToArray());
                await con.EFM32S2SecureErase();
                // Zeros written to the last sector, 0x08007800, are gone after EFM32S2SecureErase.
                Assert.All(await con.ReadMem(0x08007800, 0x800), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public async Task ProbeControlOnADMLinkAndAJLink()
        {
            List<string> messages = new List<string>();
            DMLinkAdapter dmlink = new DMLinkAdapter();
            using (Connection con = await Attach(new EFM32(), "mem 0x0FE081FC 01 00 00 00", Vectors))
            {
                con.DebugEvent += m => { lock (messages) messages.Add(m); };
                await con.SetAdapterSpeed(4000);
                await con.SetAdapterLed(true);
                await Eventually(() => { lock (messages) return messages.Contains("Info : probe LED 0 on"); });
                await con.Unmux();
                Assert.Equal("Returned data 9c 00\n", await con.SendDAPCommand(new ushort[] { 0x9C, 0x01 }));
                Assert.True(await dmlink.SendDAPCmd(DMLinkAdapter.DAPCmdId.SetLED, new byte[] { 1 }, con));
                Assert.True(await DMLinkAdapter.IsDMLink(con));

                // A hardware reset lets the halted core run again.
                await con.HwReset();
                // A core that runs again does not halt within 50 ms.
                await Assert.ThrowsAsync<IOException>(() => con.WaitHalt(50));
            }

            // Open rather than Attach, because Attach always puts a DMLink probe first.
            using (Connection con = Open(new JLinkAdapter(), new EFM32(), JLinkProbe, "mem 0x0FE081FC 01 00 00 00"))
            {
                Assert.True(await con.TryConnectTarget());
                await con.SetAdapterSpeed(4000);
                await con.SetAdapterLed(true);
                // On a J-Link, hardware reset and unmux are not implemented and throw.
                await Assert.ThrowsAsync<NotImplementedException>(() => con.HwReset());
                await Assert.ThrowsAsync<NotImplementedException>(() => con.Unmux());
                Assert.False(await DMLinkAdapter.IsDMLink(con));
            }
        }

        [Fact]
        public async Task DetachShutdownAndDisposeEndTheServer()
        {
            using (Connection con = await Attach(new EFM32(), "mem 0x0FE081FC 01 00 00 00"))
            {
                await con.Detach();
                // Detach leaves the server connected; only DetachAndShutdown stops the server this
                // connection started.
                Assert.True(con.IsServerConnected());
                await con.DetachAndShutdown();
                Assert.False(con.IsMyServerRunning);
            }

            Connection disposed = await Attach(new EFM32(), "mem 0x0FE081FC 01 00 00 00");
            // This value must not survive: the later connection reads 0 at the same address from
            // its new server.
            await disposed.WriteWord(0x20000000, 0x12345678);
            disposed.Dispose();
            Assert.False(disposed.IsServerConnected());
            // A disposed connection throws on use instead of reaching a server.
            await Assert.ThrowsAsync<ObjectDisposedException>(() => disposed.ReadWord(0x20000000));
            // The probe is free again, and a new server starts on a fresh board.
            using (Connection con = await Attach(new EFM32(), "mem 0x0FE081FC 01 00 00 00"))
            {
                Assert.Equal(0u, await con.ReadWord(0x20000000));
            }
        }

        /// <summary>A DMLink whose probe list takes a moment, as a slow USB enumeration does.</summary>
        class SlowDMLinkAdapter : DMLinkAdapter
        {
            public override async Task<string[]> GetAllConnectedIds()
            {
                // The 100 ms delay before listing gives the first connection time to take the only
                // probe.
                await Task.Delay(100);
                return await base.GetAllConnectedIds();
            }
        }

        static string Write(string dir, string name, byte[] content)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>A little-endian ELF32 with one PT_LOAD segment per (physical address, bytes);
        /// virtual addresses differ so only the physical ones can place them.</summary>
        static byte[] Elf(params (uint address, byte[] data)[] segments)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            // ELF identification: 32-bit, little-endian, version 1.
            w.Write(new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
            // Executable file for machine 40 (ARM), version 1, entry 0, program headers at offset
            // 52, no section header offset.
            w.Write((ushort)2);
            w.Write((ushort)40);
            w.Write(1u);
            w.Write(0u);
            w.Write(52u);
            w.Write(0u);
            w.Write(0x05000000u);
            w.Write((ushort)52);
            w.Write((ushort)32);
            w.Write((ushort)segments.Length);
            // Section header entry size 40; the zero word that follows covers both the section
            // count and the string table index, so there are no section headers.
            w.Write((ushort)40);
            w.Write(0u);
            // Data follows the 52-byte header and one 32-byte program header per segment: with two
            // segments of 200 and 40 bytes, the data sits at 116 and 316.
            uint offset = 52 + 32 * (uint)segments.Length;
            foreach (var s in segments)
            {
                // PT_LOAD, file offset, virtual address moved by 0x10000000, physical address,
                // file and memory size, flags 5 (read and execute), alignment 4.
                foreach (uint word in new[] { 1u, offset, s.address + 0x10000000, s.address, (uint)s.data.Length, (uint)s.data.Length, 5u, 4u })
                {
                    w.Write(word);
                }
                offset += (uint)s.data.Length;
            }
            foreach (var s in segments)
            {
                w.Write(s.data);
            }
            return stream.ToArray();
        }

        /// <summary>An Intel HEX file of these bytes at this address (within one 64 KiB page).</summary>
        static byte[] Hex(uint address, byte[] data)
        {
            StringBuilder text = new StringBuilder();
            Action<int, byte, byte[]> record = (at, type, bytes) =>
            {
                // Each record holds its length, a 16-bit address, its type and the data; the
                // checksum is the negated byte sum, so the end record 00 00 00 01 ends in FF.
                byte[] r = new byte[] { (byte)bytes.Length, (byte)(at >> 8), (byte)at, type }.Concat(bytes).ToArray();
                text.Append(':').Append(BitConverter.ToString(r).Replace("-", "")).AppendFormat("{0:X2}\r\n", (byte)-r.Sum(b => b));
            };
            // A type-4 record sets the upper 16 address bits: for 0x08003000 it holds 08 00.
            record(0, 4, new[] { (byte)(address >> 24), (byte)(address >> 16) });
            for (int i = 0; i < data.Length; i += 16)
            {
                // Data goes in records of up to 16 bytes: the 40-byte table at 0x08003000 goes
                // into records at 0x3000, 0x3010 and 0x3020, the last holding 8 bytes.
                record((int)(address + i) & 0xFFFF, 0, data.Skip(i).Take(16).ToArray());
            }
            record(0, 1, new byte[0]);
            return Encoding.ASCII.GetBytes(text.ToString());
        }
    }
}
