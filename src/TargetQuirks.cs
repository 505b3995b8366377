using System;

namespace OpenOCD
{
    /// <summary>
    /// Attach-time quirks that change the reset handling Connection sets up.
    /// </summary>
    [Flags]
    public enum TargetQuirks
    {
        None = 0,
        PreReset = 1,
        SwClkLow = 2,
        ConnectUnderReset = 4
    }
}
