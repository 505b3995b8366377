/*
 * These tests drive the board classes and the JtagSprite flash helper against a scripted bench.
 * Each test passes bench lines (probe, memory, helper, flash, OTP, SIM) to TestBench.Use, then
 * opens a Connection through DMLinkAdapter. It connects the target and checks what reads, writes,
 * erases and board calls give back. Open always calls TestBench.Use before it builds the
 * Connection. Session also wraps the job between ConnectSprite and DisconnectSprite and detaches
 * before it returns the job's result. Record and FlashVersion build checksummed records, while
 * Pattern and Hex make test data and the hex text the bench lines carry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OpenOCD.Adapters;
using OpenOCD.Modem;
using OpenOCD.NVM;
using OpenOCD.Targets;
using OpenOCD.Targets.DM;
using OpenOCD.Targets.Generic;
using Xunit;

namespace OpenOCD.Tests
{
    public class SpriteTests
    {
        /// <summary>
        /// Every bench begins with this probe line: Open puts it first, and the Hawk test passes it
        /// to TestBench.Use itself.
        /// </summary>
        const string Probe = @"probe USB\VID_248D&PID_0008\DML0055001";
        // A QCX212: its CPUID, the exception-handler fingerprint IsQCX212 checks, and the BC660K
        // bootloader id of a BarraCoreNB rev 1 in its flash window.
        static readonly string[] Qcx212 = { "cpuid 0x412FC231", "mem 612 00240025002600BF02E002F06DFC761C", "mem 0x815FF8 " + Hex(Encoding.ASCII.GetBytes("BC660K")) + "6901" };
        /// <summary>
        /// The QCX212 tests add this helper line after the three Qcx212 lines, so they need no
        /// other sprite line.
        /// </summary>
        const string QcxHelper = "sprite 0x402000 65536 0x1000 0";

        [Fact]
        public async Task AutoRunsTheFlashHelperOnAnUnmappedQcx212BeforeReadingItsBootloaderId()
        {
            // The bench is the three Qcx212 lines followed by the helper line.
            using (Connection conX = Open(new Auto(), Qcx212.Append(QcxHelper).ToArray()))
            {
                Assert.True(await conX.TryConnectTarget());
                Assert.IsType<BarraCoreNB>(((Auto)conX.Target).GetActualTarget());
                // Only bit 16 (mask 0x10000) of the word at 0x0FFF0000 is checked; the other bits
                // may hold anything.
                Assert.NotEqual(0u, await conX.ReadWord(0x0FFF0000) & 0x10000);
                await conX.DetachAndShutdown();
            }
        }

        [Fact]
        public async Task ConnectAndRunRefusesAnUnlistedRevisionAndAHelperThatNeverAnswers()
        {
            IDMTarget oyster3 = Auto.GetActualTarget((byte)DMProducts.OysterV3);
            // The word at 0x200 holds 57 09, revision 09 after the product byte. The test expects
            // TryConnectTarget to return false and ConnectSprite to throw IOException for it.
            using (Connection conX = Open(oyster3, "mem 0x200 5709", "sprite 0x20005000 64 256 4096"))
            {
                Assert.False(await conX.TryConnectTarget());
                await Assert.ThrowsAsync<IOException>(() => oyster3.ConnectSprite(conX));
                await conX.DetachAndShutdown();
            }
            // This bench has no sprite line at all. The target still connects, but starting the
            // helper must fail with IOException.
            using (Connection conX = Open(Auto.GetActualTarget((byte)DMProducts.OysterV2), "mem 0xFFC 4D01"))
            {
                Assert.True(await conX.TryConnectTarget());
                await Assert.ThrowsAsync<IOException>(() => new JtagSprite(conX).ConnectAndRun(300));
                await conX.DetachAndShutdown();
            }
        }

        [Fact]
        public async Task GetSerialPinKeyReadsEachRecordLayout()
        {
            byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            // The record body is 4 bytes of little-endian serial 123456, 4 ASCII pin bytes and the
            // 32-byte key, 40 bytes in all, then the checksum bytes Record appends.
            byte[] record = Record(BitConverter.GetBytes(123456u).Concat(Encoding.ASCII.GetBytes("4321")).Concat(key).ToArray());

            // Oyster3 reads the record from OTP offset 8.
            SerialPinKey otp = await Session(DMProducts.OysterV3, b => b.GetSerialPinKey(), "mem 0x200 5701", "sprite 0x20005000 64 256 4096", "sid 8 " + Hex(record));
            Assert.Equal(123456ul, otp.Serial);
            Assert.Equal("4321", otp.Pin);
            Assert.Equal(key, otp.Key);

            // Yabby3 rev 3 finds the same record at OTP 0x200, followed by six zero bytes.
            SerialPinKey aligned = await Session(DMProducts.Yabby3, b => b.GetSerialPinKey(), "mem 0x200 6103", "sprite 0x20020000 64 256 4096", "sid 0x200 " + Hex(record) + "000000000000");
            Assert.Equal("4321", aligned.Pin);

            // Barra Edge: the same record high in OTP, followed by two bytes it does not read.
            SerialPinKey high = await Session(DMProducts.BarraEdge_4G, b => b.GetSerialPinKey(), "mem 0x200 6D01", "sprite 0x20020000 64 256 4096", "sid 0xFFB008 " + Hex(record) + "0000");
            Assert.Equal(123456ul, high.Serial);
            Assert.Equal(key, high.Key);

            // Here the serial is stored big-endian on a little-endian host (bytes 70 B3 D5 70 50
            // 01 02 03), then the key and four zeros. The last two bytes 0x98 0x76 must come back
            // as pin "9876", their hex digits in order.
            byte[] stm = Record(BitConverter.GetBytes(0x70B3D57050010203ul).Reverse().Concat(key).Concat(new byte[] { 0, 0, 0, 0, 0x98, 0x76 }).ToArray());
            // The STM record is placed in memory at 0x08080008, not in OTP.
            SerialPinKey eeprom = await Session(DMProducts.YabbyLR, b => b.GetSerialPinKey(), "mem 0xFFC 5601", "sprite 0x20002700 64 256 4096", "mem 0x08080008 " + Hex(stm));
            Assert.Equal(0x70B3D57050010203ul, eeprom.Serial);
            Assert.Equal("9876", eeprom.Pin);

            // Factory calibration type 9: bank A (counter 1) is newer than the blank bank B.
            byte[] cal = new byte[] { 0, 0, 0, 0, 1, 0, 0, 0, 42, 1, 0, 0 }.Concat(new byte[256]).Concat(record).ToArray();
            // The record follows the 12-byte bank header and 256 zero bytes, and the whole block
            // sits in memory at 0xBAD000.
            SerialPinKey factory = await Session(DMProducts.BarraCoreNB, b => b.GetSerialPinKey(), Qcx212.Concat(new[] { QcxHelper, "mem 0xBAD000 " + Hex(cal) }).ToArray());
            Assert.Equal(key, factory.Key);

            // Byte 5 is the second pin byte: '3' (0x33) becomes '2' (0x32). The stored checksum
            // then no longer matches, so GetSerialPinKey must return null. The earlier sessions
            // already took their hex copies, so they are unaffected.
            record[5] ^= 1;
            Assert.Null(await Session(DMProducts.OysterV3, b => b.GetSerialPinKey(), "mem 0x200 5701", "sprite 0x20005000 64 256 4096", "sid 8 " + Hex(record)));
        }

        [Fact]
        public async Task FormatSerialFlashWritesTheFlashVersionTheGettersCheck()
        {
            await Session(DMProducts.OysterV3, async b =>
            {
                // Before formatting, GetAdminParams throws at once; it is not awaited, so the
                // check happens in the getter itself.
                Assert.Throws<IOException>(() => b.GetAdminParams());
                await ((Oyster3)b).FormatSerialFlash();
                // After FormatSerialFlash the Oyster3 layout version reads back as 2, and the
                // admin getter then succeeds.
                Assert.Equal((ushort)2, await b.GetFlashVersion());
                return b.GetAdminParams();
            }, "mem 0x200 5701", "sprite 0x20005000 64 256 4096");

            // OysterEdge rev 3 starts with eight zero bytes at flash 0; after formatting, its
            // layout version must read 1.
            ushort? aligned = await Session(DMProducts.OysterEdge, async b =>
            {
                await ((OysterEdge)b).FormatSerialFlash();
                return await b.GetFlashVersion();
            }, "mem 0x200 5C03", "sprite 0x20020000 64 256 4096", "flash 0 0000000000000000");
            Assert.Equal((ushort)1, aligned);

            // STM EEPROM record: version 1, marker, and both inverted; YabbyLR knows only version 0.
            ushort? eeprom = await Session(DMProducts.YabbyLR, async b =>
            {
                // Version 1 is newer than YabbyLR accepts, so GetSystemParams throws, yet
                // GetFlashVersion still reports the 1 it read.
                Assert.Throws<IOException>(() => b.GetSystemParams());
                return await b.GetFlashVersion();
            }, "mem 0xFFC 5602", "sprite 0x20002700 64 256 4096", "mem 0x08080000 0100AA55FEFF55AA");
            Assert.Equal((ushort)1, eeprom);
        }

        [Fact]
        public async Task JtagSpriteReadsWritesAndErasesSerialFlashAcrossBuffersAndSectors()
        {
            byte[] first = Pattern(300, 7), second = Pattern(300, 91), third = Pattern(600, 33);
            using (Connection conX = Open(Auto.GetActualTarget((byte)DMProducts.HawkSwarm), "mem 0x08001FFC 6801", "sprite 0x2000C000 64 256 4096", "flash 0x100 " + Hex(first)))
            {
                Assert.True(await conX.TryConnectTarget());
                JtagSprite sprite = new JtagSprite(conX);
                await sprite.ConnectAndRun();
                Assert.Equal(first, await sprite.Read(0x100, 300));

                // A write without pre-erase can only clear bits, so the result is first AND
                // second, byte by byte.
                await sprite.Write(0x100, second, false);
                Assert.Equal(first.Zip(second, (a, b) => (byte)(a & b)), await sprite.Read(0x100, 300));
                // With pre-erase, all 600 bytes read back as third, so the erase covers the whole
                // span, including bytes past the first 300.
                await sprite.Write(0x100, third, true);
                Assert.Equal(third, await sprite.Read(0x100, 600));

                // The read starts at 0x100, so afterErase[0x100..0x1FF] is flash 0x200..0x2FF.
                // Only that span becomes 0xFF; the bytes before and after keep third's values.
                await sprite.Erase(0x200, 0x100);
                byte[] afterErase = await sprite.Read(0x100, 600);
                Assert.Equal(third.Take(0x100), afterErase.Take(0x100));
                Assert.All(afterErase.Skip(0x100).Take(0x100), b => Assert.Equal(0xFF, b));
                Assert.Equal(third.Skip(0x200), afterErase.Skip(0x200));
                // The same length at 0x280, which is not a multiple of 0x100, is refused with
                // InvalidOperationException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => sprite.Erase(0x280, 0x100));

#pragma warning disable 618
                JtagSprite alias = new SerialFlash(conX);
#pragma warning restore 618
                await alias.ConnectAndRun();
                // After EraseChip, every byte of the earlier 600-byte span reads 0xFF.
                await alias.EraseChip();
                Assert.All(await alias.Read(0x100, 600), b => Assert.Equal(0xFF, b));
                await conX.DetachAndShutdown();
            }
        }

        [Fact]
        public async Task JtagSpriteWritesOtpUntilItIsLocked()
        {
            using (Connection conX = Open(Auto.GetActualTarget((byte)DMProducts.HawkSwarm), "mem 0x08001FFC 6801", "sprite 0x2000C000 64 256 4096", "sid 0 0102030405"))
            {
                Assert.True(await conX.TryConnectTarget());
                JtagSprite sprite = new JtagSprite(conX);
                await sprite.ConnectAndRun();
                Assert.False(await sprite.IsSIDLocked());
                byte[] blob = Pattern(100, 5);
                await sprite.WriteSID(0x40, blob);
                // The bench sets five OTP bytes; the sixth, never written, reads 0xFF.
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0xFF }, await sprite.ReadSID(0, 6));
                Assert.Equal(blob, await sprite.ReadSID(0x40, 100));
                await sprite.LockSID();
                Assert.True(await sprite.IsSIDLocked());
                // Once locked, a write throws IOException and must leave the target byte erased.
                await Assert.ThrowsAsync<IOException>(() => sprite.WriteSID(0x200, new byte[] { 0 }));
                Assert.Equal(0xFF, (await sprite.ReadSID(0x200, 1))[0]);
                await conX.DetachAndShutdown();
            }
        }

        [Fact]
        public async Task ModemUartsLoopBackWhatIsWritten()
        {
            byte[] at = Pattern(100, 11), other = Encoding.ASCII.GetBytes("AT+CGSN\r");
            await Session(DMProducts.Dart2, async b =>
            {
                IModem modem = b.GetModem();
                await modem.WriteModem(at);
                // The 100 written bytes come back over exactly two ReadModem calls, joined in
                // order.
                Assert.Equal(at, (await modem.ReadModem()).Concat(await modem.ReadModem()));
                JtagSprite sprite = (JtagSprite)modem;
                await sprite.WriteUart(2, other);
                // Bytes sent to UART 2 must not show up on the modem's read, only on ReadUart(2).
                Assert.Empty(await modem.ReadModem());
                Assert.Equal(other, await sprite.ReadUart(2));
                return modem;
            }, "mem 0xFFC 4401", "sprite 0x10001F80 64 256 4096");
        }

        [Fact]
        public async Task GetSimInfoReadsTheSimAndRaisesItsErrorStatus()
        {
            // The sim bench line gives a status word, then the ICCID, IMEI and IMSI. With 0x55AA
            // the parsed info comes back.
            SimInfo sim = await Session(DMProducts.YabbyNLR, b => ((ISIMTestable)b).GetSimInfo(),
                "mem 0x200 5501", "sprite 0x20020000 64 256 4096", "sim 0x55AA 89882280000012345678 352656100123456 901405100012345");
            Assert.Equal("89882280000012345678", sim.sIccid);
            Assert.Equal(352656100123456ul, sim.iImei);
            Assert.Equal(901405100012345ul, sim.iImsi);
            // With status 0x0102 the call throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => Session(DMProducts.YabbyNLR, b => ((ISIMTestable)b).GetSimInfo(),
                "mem 0x200 5501", "sprite 0x20020000 64 256 4096", "sim 0x0102 8988228000001234 0 0"));
        }

        [Fact]
        public async Task HawkPluginBluetoothDrivesTheBleModule()
        {
            // The log callback may add lines while Seen reads them, so both sides lock the list.
            List<string> lines = new List<string>();
            byte[] uart = Pattern(300, 3), image = Pattern(1000, 17);
            HawkPluginBluetooth hawk = new HawkPluginBluetooth();
            // The board is already formatted: its parameters are reached with no format first.
            TestBench.Use(Probe, "mem 0xFFC 6506", "sprite 0x20004900 256 4096 0x100000", "flash 0 " + Hex(FlashVersion(0)));
            // The Connection is built by hand because Open cannot pass the log callback.
            using (Connection conX = new Connection(new DMLinkAdapter(), hawk, TestBench.InstallRoot, l => { lock (lines) lines.Add(l); }))
            {
                Assert.True(await conX.TryConnectTarget());
                await hawk.ConnectSprite(conX);
                Assert.Null(await hawk.GetAdminParams().GetVersion());
                Assert.NotNull(hawk.GetDebugFlags());
                await hawk.ToggleLED();
                await hawk.BleMuxOn();
                await hawk.BleMuxBL();
                await hawk.BleSetWake();
                await hawk.BleWrite(uart);
                // The 300 bytes written come back over exactly two BleRead calls.
                Assert.Equal(uart, (await hawk.BleRead()).Concat(await hawk.BleRead()));
                Tuple<uint, uint> last = null;
                // SyncProgress sets last inline, so after the await, last holds the final report
                // (1000 of 1000).
                await hawk.BleSendFw(image, new SyncProgress(p => last = p));
                Assert.Equal(Tuple.Create(1000u, 1000u), last);
                await hawk.DisconnectSprite(conX);
                await conX.DetachAndShutdown();
                foreach (string expected in new[] { "LED on", "BLE mux on", "BLE mux to bootloader", "BLE wake set", $"BLE firmware 1000 bytes, CRC-32 0x{Crc32.ComputeChecksum(image):X8}" })
                {
                    // Each expected log line gets up to 200 polls 10 ms apart, about 2 s, because
                    // it may arrive after the call that caused it has returned.
                    for (int i = 0; i < 200 && !Seen(lines, expected); i++)
                    {
                        await Task.Delay(10);
                    }
                    Assert.True(Seen(lines, expected), expected);
                }
            }
        }

        [Fact]
        public async Task DoProductionInitKeepsTheCalibrationAndLaysOutTheFlash()
        {
            byte[] cal = Pattern(64, 29), bootloader = Pattern(100, 41), fw = Pattern(300, 53);
            using (Connection conX = Open(Auto.GetActualTarget((byte)DMProducts.BarraCoreNB), Qcx212.Concat(new[] { QcxHelper, "mem 0x816000 " + Hex(cal) }).ToArray()))
            {
                Assert.True(await conX.TryConnectTarget());
                // The factory's folder holds only the generic helper that production init names.
                string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(root);
                File.Copy(Path.Combine("Firmwares", "qcx212.sf.axf"), Path.Combine(root, "qcx212.sf.axf"));
                byte[] kept = await BarraCoreNB.DoProductionInit(conX, bootloader, fw, root);
                Directory.Delete(root, true);
                // The 0xA000 bytes returned start with the 64 calibration bytes the bench placed
                // at 0x816000.
                Assert.Equal(0xA000, kept.Length);
                Assert.Equal(cal, kept.Take(64));
                Assert.Equal("HMIT", Encoding.ASCII.GetString(await conX.ReadMem(0x800004, 4)));
                Assert.Equal(bootloader, await conX.ReadMem(0x804000, 100));
                // The two bytes after the 300-byte firmware must still read 0xFF.
                Assert.Equal(fw.Concat(new byte[] { 0xFF, 0xFF }), await conX.ReadMem(0x820000, 302));
                Assert.Equal(FlashVersion(0), await conX.ReadMem(0xBBC000, 8));
                await conX.DetachAndShutdown();
            }
        }

        [Fact]
        public async Task BarraCoreNBDebugFlagsNeedA32BitProcess()
        {
            await Session(DMProducts.BarraCoreNB, async b =>
            {
                ISlot flags = b.GetDebugFlags();
                // The debug-flags getter succeeds; only Read throws InvalidOperationException in
                // the process running the tests.
                await Assert.ThrowsAsync<InvalidOperationException>(() => flags.Read());
                return flags;
            }, Qcx212.Concat(new[] { QcxHelper, "mem 0xBBC000 " + Hex(FlashVersion(0)) }).ToArray());
        }

        /// <summary>
        /// Prepends Probe to the bench lines. The caller owns the returned Connection and must
        /// dispose it.
        /// </summary>
        static Connection Open(ITarget target, params string[] bench)
        {
            TestBench.Use(new[] { Probe }.Concat(bench).ToArray());
            return new Connection(new DMLinkAdapter(), target, TestBench.InstallRoot);
        }

        /// <summary>Connects the board Auto hands out for this product, runs the job between ConnectSprite and DisconnectSprite.</summary>
        static async Task<T> Session<T>(DMProducts product, Func<IDMTarget, Task<T>> job, params string[] bench)
        {
            // Auto maps the product byte to its board class, the same path the connect tests take.
            IDMTarget board = Auto.GetActualTarget((byte)product);
            using (Connection conX = Open(board, bench))
            {
                Assert.True(await conX.TryConnectTarget());
                await board.ConnectSprite(conX);
                // The result is kept through disconnect and shutdown and returned after them.
                T result = await job(board);
                await board.DisconnectSprite(conX);
                await conX.DetachAndShutdown();
                return result;
            }
        }

        /// <summary>
        /// Matches substrings, so a log line needs only to contain the text.
        /// </summary>
        static bool Seen(List<string> lines, string text)
        {
            lock (lines)
            {
                return lines.Any(l => l.Contains(text));
            }
        }

        /// <summary>The record followed by its Fletcher checksum.</summary>
        static byte[] Record(byte[] body)
        {
            // BitConverter writes the checksum in host byte order, little-endian on common hosts.
            return body.Concat(BitConverter.GetBytes(Fletchers.ComputeChecksum(body))).ToArray();
        }

        static byte[] FlashVersion(ushort version)
        {
            // On a little-endian host the marker 0x00FF55AA becomes bytes AA 55 FF 00, then two
            // version bytes, then the checksum. For version 0 that gives AA 55 FF 00 00 00
            // followed by the sum.
            return Record(BitConverter.GetBytes(0x00FF55AAu).Concat(BitConverter.GetBytes(version)).ToArray());
        }

        static byte[] Pattern(int length, int seed)
        {
            // Byte i is (i+1)*seed mod 256. With seed 7 that gives 7, 14, 21, and at i = 36, 259
            // wraps to 3.
            return Enumerable.Range(0, length).Select(i => (byte)(i * seed + seed)).ToArray();
        }

        static string Hex(byte[] bytes)
        {
            // BitConverter gives "0A-FF"; removing the dashes leaves "0AFF", in uppercase as the
            // bench lines use.
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts each report through a synchronization context or
        /// the thread pool, this calls the handler on the reporting thread before Report returns.
        /// </summary>
        class SyncProgress : IProgress<Tuple<uint, uint>>
        {
            readonly Action<Tuple<uint, uint>> mReport;
            public SyncProgress(Action<Tuple<uint, uint>> report) { mReport = report; }
            public void Report(Tuple<uint, uint> value) { mReport(value); }
        }
    }
}
