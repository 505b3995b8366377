/*
 * Checks how each adapter picks its probes' serial numbers out of one shared set of USB devices:
 * the J-Link, DMLink and ULink adapters each list only their own, an adapter given a serial lists
 * at most that probe, and a DMLink serial is told apart from a J-Link one.
 */
using System.Threading.Tasks;
using OpenOCD.Adapters;
using Xunit;

namespace OpenOCD.Tests
{
    public class AdapterFinderTests
    {
        static void UseProbes()
        {
            // The second J-Link line has another product ID, and the last ULink line has a serial
            // containing '&'; the expected lists show neither of them is reported.
            TestBench.Use(
                @"probe USB\VID_1366&PID_0101\000260012345",
                @"probe USB\VID_1366&PID_1008\000260099999",
                @"probe USB\VID_248D&PID_0008\DML0012345",
                @"probe USB\VID_C251&PID_2750\UL0054321",
                @"probe USB\VID_C251&PID_2750\V&1");
        }

        [Fact]
        public async Task EachAdapterListsExactlyItsProbes()
        {
            UseProbes();
            Assert.Equal(new[] { "000260012345" }, await new JLinkAdapter().GetAllConnectedIds());
            Assert.Equal(new[] { "DML0012345" }, await new DMLinkAdapter().GetAllConnectedIds());
            Assert.Equal(new[] { "UL0054321" }, await new ULinkAdapter().GetAllConnectedIds());
        }

        [Fact]
        public async Task AnAdapterBuiltWithASerialListsOnlyThatOne()
        {
            UseProbes();
            Assert.Equal(new[] { "UL0054321" }, await new ULinkAdapter("UL0054321").GetAllConnectedIds());
            Assert.Empty(await new JLinkAdapter("000260099999").GetAllConnectedIds());
        }

        [Fact]
        public async Task IsDMLinkTellsADMLinkSerialFromAJLink()
        {
            UseProbes();
            Assert.True(await DMLinkAdapter.IsDMLink("DML0012345"));
            Assert.False(await DMLinkAdapter.IsDMLink("000260012345"));
        }
    }
}
