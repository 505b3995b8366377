/*
 * Describes a bare NRF9160 target that only adds the RTT lookup addresses to the base class.
 */
using System.Threading.Tasks;

namespace OpenOCD.Targets.DM
{
    public class GenericNrf9160RTTTarget : Generic.NRF9160, IRTTTarget
    {
        public override string TargetName => "Generic NRF9160 RTT Target";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000)
        {
            // Only forwards the connection and timeout to the base probe.
            return base.TargetProbe(conX, timeout);
        }

        public uint RTTLocationPointer => 0x10500;
        public uint RTTSearchStartAddr => 0x20000000;
    }
}
