/*
 * Reports the firmware version by asking the target over the connection. There is no stored image
 * to read or write, so Read and Write always throw.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using OpenOCD.Targets;

namespace OpenOCD.NVM.Slots;

public class RoRunFirmware : ISlot
{
    protected IDMTarget mTarget;
    protected Connection mConX;
    
    public RoRunFirmware(Connection conX, IDMTarget target)
    {
        mConX = conX;
        mTarget = target;
    }
    
    public async Task<uint?> GetVersion()
    {
        // The first 4 bytes of the reply are read as a little-endian version; the 4000 is passed
        // to the target as it stands.
        byte[] ret = await mTarget.GetFirmwareVersion(mConX, 4000);
        return LEBitConverter.ToUInt32(ret, 0);
    }

    public Task<byte[]?> Read(uint offset = 0, uint? count = null, IProgress<Tuple<uint, uint>>? progress = null)
    {
        throw new NotSupportedException();
    }

    public Task Write(uint? version, byte[]? blob, IProgress<Tuple<uint, uint>>? progress = null)
    {
        throw new NotSupportedException();
    }
}
