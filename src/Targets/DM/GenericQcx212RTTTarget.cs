/*
 * Describes a plain QCX212 part for RTT use. It keeps the base QCX212 probe and adds only the RTT
 * search start, 0x0000_D000, and the pointer location, 0x0082_0FFC.
 */
using System.Threading.Tasks;
using OpenOCD.Targets.Generic;


namespace OpenOCD.Targets.DM
{
    public class GenericQcx212RTTTarget : QCX212, IRTTTarget
    {
        #region ITarget

        public override string TargetName => "Generic QCX212 RTT Target";

        public override Task<bool> TargetProbe(Connection conX, int timeout = 4000) => base.TargetProbe(conX, timeout);

        #endregion ITarget


        #region IRTTTarget
        public uint RTTLocationPointer => 0x0082_0FFC;

        public uint RTTSearchStartAddr => 0x0000_D000;

        #endregion IRTTTarget
    }
}
