/*
 * Updates a modem's firmware through a debug connection from an update zip: it extracts the zip,
 * loads a loader image, streams two Intel HEX files into target memory and compares a digest the
 * target computes with the zip's digest file. UpdateModemAsync runs the steps in order; each
 * command word written to 0x2000000C is followed by writing 1 to 0x4002A004 and a
 * WaitForEventFlags call, which polls three status words until the target reports progress,
 * completion or a fault, then clears them. ReadHexFileHexIO groups hex records into address
 * segments kept as HexFileWriteData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HexIO;

namespace OpenOCD
{
    /// <summary>
    /// Thrown for each failure this service detects itself: missing zip contents, a loader that
    /// does not fit the device, a fault or timeout while waiting, and a digest mismatch.
    /// </summary>
    public class NRFUpdateException : Exception
    {
        public NRFUpdateException(string s) : base(s)
        {
        }
    }

    public class NRFUpdateService
    {
        public delegate void DebugMsgDelegate(string debug);
        public event DebugMsgDelegate DebugMsgEvent;
        void OnDebugMsgEvent(string debug) => DebugMsgEvent?.Invoke(debug);

        /// <summary>
        /// A fault, timeout, missing file, device mismatch or digest mismatch throws
        /// NRFUpdateException, and cancelling ct during a wait throws OperationCanceledException.
        /// The target is reset and run only when validation passes and resetAndRun is true.
        /// </summary>
        public async Task UpdateModemAsync(OpenOCD.Connection con, string zipFilePath, CancellationToken ct, IProgress<int> progress = null, bool resetAndRun = true)
        {
            progress?.Report(0);
            var extractPath = Path.Combine(Path.GetDirectoryName(zipFilePath), Path.GetFileNameWithoutExtension(zipFilePath));
            if (!Directory.Exists(extractPath))
            {
                ZipFile.ExtractToDirectory(zipFilePath, extractPath);
            }
            string loaderPath = null, segments0Path = null, segments1Path = null, digestPath = null;
            // Only the folder's top level is searched and names are matched by substring on the
            // full path; when two files match one pattern the later one in the listing wins.
            foreach (var file in Directory.GetFiles(extractPath))
            {
                if (file.Contains("ipc_dfu.signed"))
                {
                    loaderPath = file;
                }
                else if (file.Contains("firmware.update.image.segments.0.hex"))
                {
                    segments0Path = file;
                }
                else if (file.Contains("firmware.update.image.segments.1.hex"))
                {
                    segments1Path = file;
                }
                else if (file.Contains("firmware.update.image.digest"))
                {
                    digestPath = file;
                }
            }
            if (loaderPath == null || segments0Path == null || segments1Path == null || digestPath == null)
            {
                throw new NRFUpdateException("Invalid modem firmware zip file, missing contents");
            }

            progress?.Report(2);

            // Fixed words go to fixed addresses in this order; each array holds the word low byte
            // first, so {0x02, 0x00, 0x00, 0x00} is 2 and {0x00, 0x00, 0x00, 0x21} is 0x21000000.
            await con.WriteMem(0x500038A8, new byte[] { 0x02, 0x00, 0x00, 0x00 }, 6000);
            await con.WriteMem(0x4002A514, new byte[] { 0x02, 0x00, 0x00, 0x00 }, 6000);
            await con.WriteMem(0x4002A51C, new byte[] { 0x08, 0x00, 0x00, 0x00 }, 6000);
            await con.WriteMem(0x4002A610, new byte[] { 0x00, 0x00, 0x00, 0x21 }, 6000);
            await con.WriteMem(0x4002A614, new byte[] { 0x00, 0x00, 0x00, 0x00 }, 6000);
            await con.WriteMem(0x4002A590, new byte[] { 0x01, 0x00, 0x00, 0x00 }, 6000);
            await con.WriteMem(0x4002A598, new byte[] { 0x04, 0x00, 0x00, 0x00 }, 6000);
            await con.WriteMem(0x4002A5A0, new byte[] { 0x10, 0x00, 0x00, 0x00 }, 6000);

            var firstSegments = ReadHexFileHexIO(segments0Path);
            var secondSegments = ReadHexFileHexIO(segments1Path);

            var size = new byte[] { 0x07, 0x00, 0x00, 0x00 };
            // The same word, 7, goes to 32 consecutive words from 0x50003700 to 0x5000377C.
            for (uint i = 0; i < 32; i++)
                await con.WriteMem(0x50003700 + (i * 4), size, 4000);

            // Read low byte first, this word is 0x80010000; the next two are 0x2100000C and
            // 0x0003FC00.
            await con.WriteMem(0x20000000, new byte[] { 0x00, 0x00, 0x01, 0x80 }, 6000);
            // DFU_IPC_ADDRESS_LENGTH ex
            await con.WriteMem(0x20000004, new byte[] { 0x0c, 0x00, 0x00, 0x21 }, 6000);
            await con.WriteMem(0x20000008, new byte[] { 0x00, 0xfc, 0x03, 0x00 }, 6000);
            // The word at 0x50005610 goes 0, 1, 0 while 0x50005614 is set to 1 and back to 0
            // between those writes, in this interleaved order.
            await con.WriteMem(0x50005610, new byte[] { 0x00, 0x00, 0x00, 0x00 }, 6000);
            await con.WriteMem(0x50005614, new byte[] { 0x01, 0x00, 0x00, 0x00 }, 6000);
            await con.WriteMem(0x50005610, new byte[] { 0x01, 0x00, 0x00, 0x00 }, 6000);
            await con.WriteMem(0x50005614, new byte[] { 0x00, 0x00, 0x00, 0x00 }, 6000);
            await con.WriteMem(0x50005610, new byte[] { 0x00, 0x00, 0x00, 0x00 }, 6000);
            // Wait for event flags
            await WaitForEventFlags(con, ct);
            var devID = await con.ReadMem(0x20000010, 4, 4000);
            // The four bytes read after the wait become hex in read order, and the first seven
            // characters must appear in the loader's path; bytes {0x12, 0x34, 0x56, 0x78} give
            // "1234567".
            var devIDString = new string(ToHexString(devID).Take(7).ToArray());
            if (!loaderPath.Contains(devIDString)) // Don't know if this is the right way in the future but check if the right version of the chip is being updated
            {
                throw new NRFUpdateException("Loader file is incompatible with this nrf chip");
            }
            else
            {
                progress?.Report(4);
                await con.LoadIHexFile(0, loaderPath, 10000);

                // BitConverter.GetBytes(1) is {1, 0, 0, 0} on a little-endian host, the same
                // trigger written with literal arrays elsewhere.
                await con.WriteMem(0x4002A004, BitConverter.GetBytes(1), 6000);
                await WaitForEventFlags(con, ct);
                // Write loader firmware
                OnDebugMsgEvent("Wrote modem firmware loader");
                progress?.Report(8);

                // Check if the new bootloader is available
                var pattern = @"\.ipc_dfu\.signed_(\d+)\.(\d+)\.(\d+)\.ihex";
                // The version is parsed from the path after its first seven characters; the
                // pattern needs a literal dot before ipc_dfu and three dot-separated numbers
                // before .ihex, so loader.ipc_dfu.signed_1.1.3.ihex gives {1, 1, 3}.
                var match = Regex.Match(loaderPath.Substring(7), pattern);
                if (match.Success)
                {
                    var numbers = new int[3];
                    for (int i = 0; i < 3; i++)
                    {
                        numbers[i] = int.Parse(match.Groups[i + 1].Value);
                    }
                    // Versions strictly above 1.1.2 take the buffered path: 1.1.3 and 1.2.0 do,
                    // while 1.1.2 and 0.9.9 take the per-segment path below.
                    if (numbers[0] > 1 || (numbers[0] == 1 && numbers[1] > 1) ||
                        (numbers[0] == 1 && numbers[1] == 1 && numbers[2] > 2))
                    {
                        // StartAddress is an offset from 0x2000001C that flips between 0 and 57344
                        // (56 KiB), so two buffers alternate: each next piece is copied into the
                        // other buffer after the trigger and before the wait.
                        uint startAddress = 0;
                        await con.WriteMem(0x2000001C + startAddress, firstSegments[0].Data.ToArray(), 6000);

                        for (int i = 0; i < firstSegments.Count; i++)
                        {
                            // Per piece: target address to 0x20000010, byte count to 0x20000014,
                            // buffer offset to 0x20000018, then command 9 and the trigger. Trace:
                            // piece 0 names offset 0, the offset flips to 57344 and piece 1 is
                            // copied there; piece 1 names 57344 and piece 2 goes to offset 0.
                            await con.WriteMem(0x20000010, BitConverter.GetBytes(firstSegments[i].StartAddress), 6000);
                            await con.WriteMem(0x20000014, BitConverter.GetBytes(firstSegments[i].Data.Count), 6000);
                            await con.WriteMem(0x20000018, BitConverter.GetBytes(startAddress), 4000);
                            await con.WriteMem(0x2000000C, new byte[] { 0x09, 0x00, 0x00, 0x00 }, 4000);
                            await con.WriteMem(0x4002A004, new byte[] { 0x01, 0x00, 0x00, 0x00 }, 4000);

                            startAddress = startAddress == 0 ? (uint)(1024 * 56) : 0;

                            if (i + 1 < firstSegments.Count)
                            {
                                await con.WriteMem(0x2000001C + startAddress, firstSegments[i + 1].Data.ToArray(), 6000);
                            }

                            await WaitForEventFlags(con, ct);
                            OnDebugMsgEvent($"Wrote chunk {i + 1} of {firstSegments.Count}");
                        }
                        // Reset so the second file's first piece, preloaded at offset 0 below,
                        // matches the offset sent with it; after an odd number of pieces the
                        // offset would still be 57344.
                        startAddress = 0;
                        OnDebugMsgEvent("Wrote first hex file");
                        progress?.Report(10);

                        // Builds three blocks from the second file: its first segment, all middle
                        // segments appended into one list starting at the second segment's
                        // address, and its last segment; indexing segment 1 throws if the file
                        // yields fewer than two segments.
                        var mergedSegments = new List<HexFileWriteData>();
                        mergedSegments.Add(new HexFileWriteData(secondSegments[0].StartAddress, secondSegments[0].Data));
                        mergedSegments.Add(new HexFileWriteData(secondSegments[1].StartAddress, new List<byte>()));

                        for (int i = 1; i < secondSegments.Count - 1; i++)
                        {
                            mergedSegments.Last().Data.AddRange(secondSegments[i].Data);
                        }

                        mergedSegments.Add(new HexFileWriteData(secondSegments[secondSegments.Count - 1].StartAddress, secondSegments[secondSegments.Count - 1].Data));

                        var optimalChunkSize = 1024 * 56;

                        var chunks = new List<HexFileWriteData>();

                        for (int j = 0; j < mergedSegments.Count; j++)
                        {
                            var chunkStart = mergedSegments[j].StartAddress;
                            do
                            {
                                int end;
                                // End is the smaller of chunkStart + 57344 and the block's end; a
                                // block at 0x1000 holding 120000 bytes yields pieces of 57344,
                                // 57344 and 5312 bytes at 0x1000, 0xF000 and 0x1D000.
                                if (mergedSegments[j].Data.Count + mergedSegments[j].StartAddress > chunkStart + optimalChunkSize)
                                {
                                    end = chunkStart + optimalChunkSize;
                                }
                                else
                                {
                                    end = mergedSegments[j].Data.Count + mergedSegments[j].StartAddress;
                                }

                                chunks.Add(new HexFileWriteData(chunkStart, new List<byte>()));

                                for (int i = chunkStart - mergedSegments[j].StartAddress; i < end - mergedSegments[j].StartAddress; i++)
                                {
                                    chunks.Last().Data.Add(mergedSegments[j].Data[i]);
                                }
                                chunkStart = end;
                            } while (chunkStart != mergedSegments[j].Data.Count + mergedSegments[j].StartAddress);
                        }
                        await con.WriteMem(0x2000001C + startAddress, chunks[0].Data.ToArray(), 6000);

                        for (int i = 0; i < chunks.Count; i++)
                        {
                            await con.WriteMem(0x20000010, BitConverter.GetBytes(chunks[i].StartAddress), 6000);
                            await con.WriteMem(0x20000014, BitConverter.GetBytes(chunks[i].Data.Count), 6000);
                            await con.WriteMem(0x20000018, BitConverter.GetBytes(startAddress), 4000);
                            await con.WriteMem(0x2000000C, new byte[] { 0x09, 0x00, 0x00, 0x00 }, 4000);
                            await con.WriteMem(0x4002A004, new byte[] { 0x01, 0x00, 0x00, 0x00 }, 4000);

                            startAddress = startAddress == 0 ? (uint)(1024 * 56) : 0;

                            if (i + 1 < chunks.Count)
                            {
                                await con.WriteMem(0x2000001C + startAddress, chunks[i + 1].Data.ToArray(), 6000);
                            }
                            await WaitForEventFlags(con, ct);
                            OnDebugMsgEvent($"Wrote chunk {i + 1} of {chunks.Count}");

                            // With 3 pieces each adds 29.33, reporting 39, 68 and 98 after
                            // truncation.
                            var progVal = 88d / chunks.Count;
                            // Each written chunk adds one step, so the value reaches 98 before
                            // validation reports 100.
                            progress?.Report((int)(10 + (progVal * (i + 1))));
                        }
                    }
                    else
                    {
                        // Per-segment path: each segment's bytes go straight to 0x20000018 with
                        // command 3, so no buffer offsets are used and each segment is awaited
                        // before the next is sent.
                        uint chunkNumber = 0;
                        foreach (var segment in firstSegments)
                        {
                            await con.WriteMem(0x20000010, BitConverter.GetBytes(segment.StartAddress), 6000);
                            await con.WriteMem(0x20000014, BitConverter.GetBytes(segment.Data.Count), 6000);
                            await con.WriteMem(0x20000018, segment.Data.ToArray(), 6000);
                            await con.WriteMem(0x2000000C, new byte[] { 0x03, 0x00, 0x00, 0x00 }, 6000);
                            await con.WriteMem(0x4002A004, new byte[] { 0x01, 0x00, 0x00, 0x00 }, 6000);
                            await WaitForEventFlags(con, ct);
                            OnDebugMsgEvent($"Wrote chunk {++chunkNumber} of {firstSegments.Count}");
                        }
                        OnDebugMsgEvent("Wrote first hex file");
                        progress?.Report(10);

                        chunkNumber = 0;
                        foreach (var segment in secondSegments)
                        {
                            await con.WriteMem(0x20000010, BitConverter.GetBytes(segment.StartAddress), 6000);
                            await con.WriteMem(0x20000014, BitConverter.GetBytes(segment.Data.Count), 6000);
                            await con.WriteMem(0x20000018, segment.Data.ToArray(), 6000);
                            await con.WriteMem(0x2000000C, new byte[] { 0x03, 0x00, 0x00, 0x00 }, 6000);
                            await con.WriteMem(0x4002A004, new byte[] { 0x01, 0x00, 0x00, 0x00 }, 6000);
                            await WaitForEventFlags(con, ct);
                            OnDebugMsgEvent($"Wrote chunk {++chunkNumber} of {secondSegments.Count}");

                            var progVal = 88d / secondSegments.Count;
                            progress?.Report((int)(10 + (progVal * chunkNumber)));
                        }
                        OnDebugMsgEvent("Wrote second hex file");
                    }
                }
            }
            var sbDigest = new StringBuilder();
            // Digest request: command 7, the segment count at 0x20000010, then one address and
            // length pair per second-file segment, 8 bytes apart from 0x20000014; with 3 segments
            // the pairs sit at 0x20000014, 0x2000001C and 0x20000024.
            await con.WriteMem(0x2000000C, BitConverter.GetBytes(0x07), 6000);
            await con.WriteMem(0x20000010, BitConverter.GetBytes(secondSegments.Count), 6000);
            int m = 0;

            foreach (var segment in secondSegments)
            {
                await con.WriteMem((uint)(0x20000014 + (m * 8)), BitConverter.GetBytes(segment.StartAddress), 6000);
                await con.WriteMem((uint)(0x20000018 + (m * 8)), BitConverter.GetBytes(segment.Data.Count), 6000);
                m++;
            }
            await con.WriteMem(0x4002A004, BitConverter.GetBytes(1), 6000);

            // The digest is read back only once the modem reports it done.
            await WaitForEventFlags(con, ct);

            // Eight words (32 bytes) are read back; each is printed with its bytes reversed, so
            // {0x78, 0x56, 0x34, 0x12} adds "12345678", giving 64 uppercase hex characters.
            for (uint j = 0; j < 8; j++)
            {
                var digestWord = await con.ReadMem(0x20000010 + (j * 4), 4, 4000);
                sbDigest.Append(ToHexString(digestWord, false));
            }

            // Passes if the digest file's text contains that string anywhere; string.Contains
            // compares ordinally, so the file must hold the same uppercase letters.
            if (File.ReadAllText(digestPath).Contains(sbDigest.ToString()) == false)
            {
                throw new NRFUpdateException("Validation failed");
            }
            else
            {
                OnDebugMsgEvent("Validation successful, Update Complete");
                progress?.Report(100);

                if (resetAndRun)
                    await con.ResetAndRun(4000);
            }
        }

        /// <summary>
        /// Polls every 500 ms until the word at 0x4002A108 or 0x4002A110 is nonzero, throwing
        /// NRFUpdateException when 0x4002A100 is nonzero or timeoutMs has passed, then clears all
        /// three words; a throw leaves them uncleared.
        /// </summary>
        private async Task WaitForEventFlags(OpenOCD.Connection con, CancellationToken ct, int timeoutMs = 8000)
        {
            await Task.Run(async () =>
            {
                using var internalCTS = new CancellationTokenSource();

                // The timeout is checked only at the top of each pass, so a pass that has started
                // can run past it by its reads and the 500 ms pause.
                internalCTS.CancelAfter(timeoutMs);

                while (!ct.IsCancellationRequested)
                {
                    if (internalCTS.Token.IsCancellationRequested)
                        throw new NRFUpdateException("Timeout waiting for event flags");

                    // The fault word is checked first, so a fault set together with progress or
                    // done still throws.
                    var err = await con.ReadMem(0x4002A100, 4, 4000);
                    if (BitConverter.ToInt32(err, 0) != 0)
                    {
                        throw new NRFUpdateException("Fault event");
                    }
                    var prog = await con.ReadMem(0x4002A108, 4, 4000);
                    if (BitConverter.ToInt32(prog, 0) != 0)
                    {
                        break;
                    }
                    var done = await con.ReadMem(0x4002A110, 4, 4000);
                    if (BitConverter.ToInt32(done, 0) != 0)
                    {
                        break;

                    }
                    await Task.Delay(500, ct);
                }
            });
            // If ct ended the loop, this throws OperationCanceledException before the flags are
            // cleared.
            ct.ThrowIfCancellationRequested();
            await con.WriteMem(0x4002A100, BitConverter.GetBytes(0), 4000);
            await con.WriteMem(0x4002A108, BitConverter.GetBytes(0), 4000);
            await con.WriteMem(0x4002A110, BitConverter.GetBytes(0), 4000);
        }

        /// <summary>
        /// BigEndian true keeps read order and false reverses it; {0x01, 0xAB} gives "01AB" or
        /// "AB01".
        /// </summary>
        private static string ToHexString(byte[] bytes, bool bigEndian = true)
        {
            var data = bigEndian ? bytes : bytes.Reverse().ToArray();
            var hex = new StringBuilder(data.Length * 2);
            foreach (var b in data)
            {
                hex.AppendFormat("{0:X2}", b);
            }
            return hex.ToString();
        }


        /// <summary>
        /// Groups records into segments: a record with no data or at address 0 marks that the next
        /// record opens a new segment, the first data record opens the first segment, and later
        /// records are appended to the last segment in file order without checking addresses.
        /// Trace: (0x1000, 16 bytes), (0x1010, 16 bytes), (0, none), (0x2000, 16 bytes) gives a
        /// 32-byte segment at 0x1000 and a 16-byte one at 0x2000.
        /// </summary>
        private List<HexFileWriteData> ReadHexFileHexIO(string path)
        {
            var segments = new List<HexFileWriteData>();
            using (HexIO.IntelHexReader reader = new HexIO.IntelHexReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                UInt32 address;
                IList<byte> data;
                bool endOfPage = false;

                data = new List<byte>();


                while (reader.Read(out address, out data))
                {
                    if ((data.Count == 0 || address == 0) && endOfPage == false)
                    {
                        endOfPage = true;
                        continue;
                    }
                    if (endOfPage)
                    {
                        endOfPage = false;
                        segments.Add(new HexFileWriteData((int)address, new List<byte>()));
                    }
                    if (segments.Count == 0)
                    {
                        segments.Add(new HexFileWriteData((int)address, new List<byte>()));
                    }
                    segments.Last().Data.AddRange(data);
                }
            }
            return segments;
        }

        /// <summary>
        /// Pairs a start address with a byte list; the constructor keeps the given list instead of
        /// copying it, so blocks built from a segment share that segment's list.
        /// </summary>
        private class HexFileWriteData
        {
            public List<byte> Data { get; set; }
            public int StartAddress { get; set; }

            public HexFileWriteData(int startAddress, List<byte> data)
            {
                this.Data = data;
                this.StartAddress = startAddress;
            }
        }
    }
}
