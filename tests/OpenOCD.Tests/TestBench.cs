using System;
using System.IO;
using Xunit;

// The bench variable is process-wide and each probe serves one connection at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenOCD.Tests
{
    /// <summary>
    /// Writes a bench file (what the stand-ins treat as plugged in) and points
    /// OPENOCD_STUB_BENCH at it.
    /// </summary>
    static class TestBench
    {
        /// <summary>Where the openocd stand-in sits in the test output, as Connection looks for it.</summary>
        public static readonly string InstallRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenOCD");

        public static string Use(params string[] lines)
        {
            // Helper images are found relative to the working folder ("Firmwares/...").
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string path = Path.Combine(Path.GetTempPath(), "bench-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("OPENOCD_STUB_BENCH", path);
            return path;
        }
    }
}
