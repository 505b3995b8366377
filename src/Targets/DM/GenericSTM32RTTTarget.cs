/*
 * Adds two RTT addresses, a fixed pointer location and a search start, to the inherited STM32L08
 * target, and reuses its probe unchanged.
 */
using System.Threading.Tasks;

namespace OpenOCD.Targets.DM
{
    public class GenericSTM32RTTTarget : Generic.STM32L08, IRTTTarget
    {
        public override string TargetName => "Generic STM32 RTT Target";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => base.TargetProbe(conX, timeout);

        public uint RTTLocationPointer => 0x1FFC;

        public uint RTTSearchStartAddr => 0x20000000;
    }
}
