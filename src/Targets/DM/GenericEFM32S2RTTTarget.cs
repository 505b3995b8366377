/*
 * Describes a plain EFM32S2 part for RTT use. It keeps the base EFM32S2 probe and adds only the
 * RTT search start, 0x2000_0000, and the pointer location, 0x0801_3FFC.
 */
using System.Threading.Tasks;

using OpenOCD.Targets.Generic;


namespace OpenOCD.Targets.DM
{
    public class GenericEFM32S2RTTTarget : EFM32S2, IRTTTarget
    {
        #region ITarget

        public override string TargetName => "Generic EFM32S2 RTT Target";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => base.TargetProbe(conX, timeout);

        #endregion ITarget


        #region IRTTTarget
        public uint RTTLocationPointer => 0x0801_3FFC;

        public uint RTTSearchStartAddr => 0x2000_0000;

        #endregion IRTTTarget
    }
}
