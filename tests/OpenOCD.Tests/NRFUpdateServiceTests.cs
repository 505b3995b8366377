/*
 * Runs NRFUpdateService.UpdateModemAsync against a scripted bench and checks the outcome through a
 * Log that gathers progress values, service messages, connection log lines and any thrown
 * exception. Update builds a zip of an ipc_dfu loader, two Intel HEX segment files and a SHA256
 * digest file. It then configures TestBench, connects a DMLinkAdapter Connection to an Oyster3,
 * and can cancel when a given message arrives. It keeps the exception instead of rethrowing, then
 * waits for an expected bench log line before shutting the connection down. The version and device
 * id in the loader's name select the path taken, and AssertComplete checks a successful run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OpenOCD.Adapters;
using OpenOCD.Targets.DM;
using OpenOCD.Targets.Generic;
using Xunit;

namespace OpenOCD.Tests
{
    public class NRFUpdateServiceTests
    {
        // The bench's modem id 9A1B2C3D: loaders are named after its first 7 hex digits.
        const string Loader = "mfw_nrf9160_9A1B2C3.ipc_dfu.signed_";
        /// <summary>
        /// First and Second are the segments of hex files 0 and 1, with seeded data so each run
        /// builds the same bytes; in these tests a digest of Second validates while one of First
        /// fails.
        /// </summary>
        static readonly (uint Address, byte[] Data)[] First = { (0x50000, Bytes(1, 40)), (0x51000, Bytes(2, 24)) };
        static readonly (uint Address, byte[] Data)[] Second = { (0x60000, Bytes(3, 32)), (0x70000, Bytes(4, 36)), (0x80000, Bytes(5, 20)) };

        [Fact]
        public async Task UpdateRefusesAZipMissingAFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string zipPath = Path.Combine(dir, "modem.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (string name in new[] { "firmware.update.image.segments.0.hex", "firmware.update.image.segments.1.hex", "firmware.update.image.digest.txt" })
                {
                    zip.CreateEntry(name);
                }
            }
            // A connection that was never started: the refusal must come before any command.
            using (Connection con = new Connection(new JLinkAdapter(), new NRF9160(), Path.Combine(dir, "none")))
            {
                // The zip holds no loader entry and only empty files, the install root does not
                // exist, and TryConnectTarget is never called.
                NRFUpdateException ex = await Assert.ThrowsAsync<NRFUpdateException>(() => new NRFUpdateService().UpdateModemAsync(con, zipPath, CancellationToken.None));
                Assert.Contains("missing contents", ex.Message);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task ALoaderAfter112WritesDoubleBufferedChunks()
        {
            // Second is the digest source, so validation passes; the 1.1.3 path writes the second
            // file's three chunks without a separate 'Wrote second hex file' message.
            Log log = await Update(Loader + "1.1.3.ihex", Second);
            Assert.Null(log.Error);
            AssertComplete(log, "loader 1.1.3 running", "Wrote chunk 1 of 2", "Wrote chunk 2 of 2", "Wrote first hex file",
                "Wrote chunk 1 of 3", "Wrote chunk 2 of 3", "Wrote chunk 3 of 3");
        }

        [Fact]
        public async Task ALoaderOf112WritesSegmentBySegment()
        {
            // A 1.1.2 loader refuses command 9, so only the per-segment path can complete.
            Log log = await Update(Loader + "1.1.2.ihex", Second);
            Assert.Null(log.Error);
            AssertComplete(log, "loader 1.1.2 running", "Wrote chunk 1 of 2", "Wrote chunk 2 of 2", "Wrote first hex file",
                "Wrote chunk 1 of 3", "Wrote chunk 2 of 3", "Wrote chunk 3 of 3", "Wrote second hex file");
        }

        [Fact]
        public async Task ADigestFileWithoutTheModemsDigestFailsValidation()
        {
            // The digest covers First's 40 + 24 = 64 bytes, not Second's 88, so the update reaches
            // validation and fails there.
            Log log = await Update(Loader + "1.1.2.ihex", First);
            Assert.Equal("Validation failed", Assert.IsType<NRFUpdateException>(log.Error).Message);
            // Progress stops short of 100 when validation fails.
            Assert.DoesNotContain(100, log.Progress);
        }

        [Fact]
        public async Task ALoaderForAnotherDeviceIdIsRefusedBeforeAnySegment()
        {
            // The name's id 9A1B2C4 differs from the bench's 9A1B2C3 in its seventh digit; the run
            // ends early, so it waits for the 'bootloader ready' line instead of the default
            // digest line.
            Log log = await Update("mfw_nrf9160_9A1B2C4.ipc_dfu.signed_1.1.3.ihex", Second, wait: "bootloader ready");
            Assert.Contains("incompatible", Assert.IsType<NRFUpdateException>(log.Error).Message);
            // Progress got no further than 2, no service message was raised, and no segment write
            // or loader start was logged.
            Assert.Equal(2, log.Progress.Max());
            Assert.Empty(log.Messages);
            Assert.DoesNotContain(log.Lines, l => l.Contains("wrote") || l.Contains("running"));
        }

        [Fact]
        public async Task CancellingStopsTheUpdate()
        {
            // Cancellation is requested on the first chunk message, and the wait line is the
            // 24-byte write of First's second segment.
            Log log = await Update(Loader + "1.1.3.ihex", Second, "Wrote chunk 1 of 2", "wrote 24 bytes");
            Assert.IsAssignableFrom<OperationCanceledException>(log.Error);
            Assert.Equal("Wrote chunk 1 of 2", log.Messages.Last());
            // No log line mentions 0x00060000, Second's first address, so writing stopped before
            // the second file.
            Assert.DoesNotContain(log.Lines, l => l.Contains("0x00060000"));
        }

        /// <summary>
        /// Collects what a test checks about one update: the IProgress&lt;int&gt; reports, the
        /// DebugMsgEvent texts, the Connection's log lines, and the exception UpdateModemAsync
        /// threw, or null.
        /// </summary>
        class Log : IProgress<int>
        {
            public readonly List<int> Progress = new List<int>();
            public readonly List<string> Messages = new List<string>();
            /// <summary>
            /// Concurrent because it is the Connection's log callback and is polled while waiting
            /// for a line.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            public Exception Error;

            public void Report(int value) => Progress.Add(value);
        }

        /// <summary>
        /// Updates an Oyster3 with a zip of the segments above, a loader of this name and the
        /// digest of these segments; cancels after the message cancelAt. Waits for the stand-in's
        /// line wait (by default its last one) before closing.
        /// </summary>
        static async Task<Log> Update(string loaderName, (uint Address, byte[] Data)[] digestOf, string cancelAt = null, string wait = "digest of 3 ranges")
        {
            Log log = new Log();
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string zipPath = Path.Combine(dir, "modem.zip");
            // The version is the five characters before '.ihex': for a name ending
            // 'signed_1.1.3.ihex', the last 10 characters are '1.1.3.ihex' and this takes '1.1.3'.
            string version = loaderName.Substring(loaderName.Length - 10, 5);
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // The loader image is one segment at 0x2000000C holding 'ipc_dfu ', that version
                // and a zero byte; the same version later appears in the 'loader ... running' line
                // AssertComplete looks for.
                Add(zip, loaderName, Hex((0x2000000C, Encoding.ASCII.GetBytes("ipc_dfu " + version + "\0"))));
                Add(zip, "firmware.update.image.segments.0.hex", Hex(First));
                Add(zip, "firmware.update.image.segments.1.hex", Hex(Second));
                using (SHA256 sha = SHA256.Create())
                {
                    // The digest line is 'SHA256: ' plus 64 upper-case hex digits of the hash over
                    // digestOf's data, concatenated in array order.
                    Add(zip, "firmware.update.image.digest.txt", "SHA256: " + BitConverter.ToString(sha.ComputeHash(digestOf.SelectMany(s => s.Data).ToArray())).Replace("-", "") + "\n");
                }
            }
            // The bench script is set before the Connection is built; the modem id bytes give the
            // device id that loader names must match.
            TestBench.Use(@"probe USB\VID_248D&PID_0008\DML0091600", "mem 0x200 57 01", "nrf91modem 9A 1B 2C 3D");
            using (CancellationTokenSource cts = new CancellationTokenSource())
            using (Connection con = new Connection(new DMLinkAdapter(), new Oyster3(), TestBench.InstallRoot, log.Lines.Enqueue))
            {
                Assert.True(await con.TryConnectTarget(), string.Join("|", log.Lines));
                NRFUpdateService service = new NRFUpdateService();
                // Records each message and cancels the token on the one equal to cancelAt; with
                // cancelAt null, no ordinary message matches.
                service.DebugMsgEvent += m =>
                {
                    log.Messages.Add(m);
                    if (m == cancelAt)
                    {
                        cts.Cancel();
                    }
                };
                // Any exception, cancellation included, is stored in log.Error so the test can
                // assert on it and the connection is still shut down.
                try
                {
                    await service.UpdateModemAsync(con, zipPath, cts.Token, log);
                }
                catch (Exception ex)
                {
                    log.Error = ex;
                }
                // Polls for up to 300 * 10 ms, about three seconds, so a line logged after
                // UpdateModemAsync returns or throws is still found.
                for (int i = 0; i < 300 && !log.Lines.Any(l => l.Contains(wait)); i++)
                {
                    await Task.Delay(10);
                }
                Assert.Contains(log.Lines, l => l.Contains(wait));
                // Shutting down only after the wait line keeps the connection open until the bench
                // has logged it.
                await con.Shutdown();
            }
            Directory.Delete(dir, true);
            return log;
        }

        /// <summary>Checks the messages, the progress up to 100, and that the modem flash holds both
        /// first segments (the second file is what the service's own digest check covered).</summary>
        static void AssertComplete(Log log, string loaderLine, params string[] chunks)
        {
            // The messages must match exactly and in order: the loader message, the given chunk
            // messages, then the completion message.
            Assert.Equal(new[] { "Wrote modem firmware loader" }.Concat(chunks).Concat(new[] { "Validation successful, Update Complete" }), log.Messages);
            Assert.Equal(0, log.Progress[0]);
            Assert.Equal(100, log.Progress.Last());
            // Sorting must leave the sequence unchanged, so progress never goes down.
            Assert.Equal(log.Progress.OrderBy(p => p), log.Progress);
            Assert.Contains(log.Lines, l => l.Contains(loaderLine));
            // First's two segments, 40 bytes at 0x50000 and 24 bytes at 0x51000, must both have
            // been written.
            Assert.Contains(log.Lines, l => l.Contains("wrote 40 bytes at 0x00050000"));
            Assert.Contains(log.Lines, l => l.Contains("wrote 24 bytes at 0x00051000"));
        }

        static byte[] Bytes(int seed, int count)
        {
            // A fixed seed gives reproducible bytes.
            byte[] data = new byte[count];
            new Random(seed).NextBytes(data);
            return data;
        }

        static void Add(ZipArchive zip, string name, string text)
        {
            // Disposing the writer flushes the text and closes the entry stream before the next
            // entry is created, since a ZipArchive in create mode allows one open entry at a time.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }

        /// <summary>Intel HEX text: each segment after an extended linear address record.</summary>
        static string Hex(params (uint Address, byte[] Data)[] segments)
        {
            StringBuilder text = new StringBuilder();
            foreach ((uint address, byte[] data) in segments)
            {
                // Type 04 record with the address's upper 16 bits; for example 0x50000 gives bytes
                // 00 05 and ':020000040005F5'.
                text.AppendLine(Record(0, 4, new[] { (byte)(address >> 24), (byte)(address >> 16) }));
                for (int i = 0; i < data.Length; i += 16)
                {
                    // Data records of at most 16 bytes that carry only the low 16 bits of the
                    // address; for example 40 bytes at 0x50000 give records of 16, 16 and 8 bytes
                    // at 0000, 0010 and 0020.
                    text.AppendLine(Record(address + (uint)i, 0, data.Skip(i).Take(16).ToArray()));
                }
            }
            // The type 01 end-of-file record ':00000001FF' closes the text.
            return text.AppendLine(Record(0, 1, new byte[0])).ToString();
        }

        static string Record(uint address, byte type, byte[] data)
        {
            // Record bytes are the length, the address high and low bytes, the type, then the
            // data.
            byte[] record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
            // The checksum is the low byte of the negated sum of all record bytes: for the
            // end-of-file record the sum is 1 and the checksum 0xFF. Bytes are written as
            // upper-case hex with BitConverter's dashes removed.
            return ":" + BitConverter.ToString(record.Concat(new[] { (byte)-record.Sum(b => b) }).ToArray()).Replace("-", "");
        }
    }
}
