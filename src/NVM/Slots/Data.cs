/*
 * Passes length, read and write straight to the wrapped partition without changing the layout. The
 * version is fixed and never stored.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using OpenOCD.NVM.Partitions;

namespace OpenOCD.NVM.Slots;

public class Data : ISlot
{
    protected readonly IPartition mPartition;

    public Data(IPartition partition)
    {
        mPartition = partition;
    }

    public Task<uint?> GetLength()
    {
        return mPartition.GetLength();
    }

    public Task<uint?> GetVersion()
    {
        // Always reports 0. Write ignores its version argument, so nothing can change this value.
        return Task.FromResult<uint?>(0);
    }

    public Task<byte[]?> Read(uint offset = 0, uint? count = default, IProgress<Tuple<uint, uint>>? progress = null)
    {
        return mPartition.Read(offset, count, progress);
    }

    public Task Write(uint? version, byte[] blob, IProgress<Tuple<uint, uint>>? progress = null)
    {
        return mPartition.Write(blob, progress);
    }
}
