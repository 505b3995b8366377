using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using OpenOCD.Adapters;
using OpenOCD.Targets.Generic;
using Xunit;

namespace OpenOCD.Tests
{
    public class NRFUpdateServiceTests
    {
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
                NRFUpdateException ex = await Assert.ThrowsAsync<NRFUpdateException>(() => new NRFUpdateService().UpdateModemAsync(con, zipPath, CancellationToken.None));
                Assert.Contains("missing contents", ex.Message);
            }
            Directory.Delete(dir, true);
        }
    }
}
