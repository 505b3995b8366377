/*
 * Names an STM32F1 target DMLink and inherits everything else.
 */
namespace OpenOCD.Targets.DM
{
    public class DMLink : Generic.STM32F1
    {
        public override string TargetName => "DMLink";
    }
}
