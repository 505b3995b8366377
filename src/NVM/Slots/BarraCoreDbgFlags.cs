/*
 * Reads and writes one 4-byte flag word kept inside a file on an LFS filesystem that lives in NVM,
 * through a native library loaded by P/Invoke. The library drives the device through three
 * callbacks (read, prog, erase). Each callback posts its request to the SynchronizationContext
 * captured at construction, then blocks until that request finishes, and maps block and offset to
 * mNvm addresses starting at mLfsOffset. Because of this, the mount/open/read/write sequence must
 * run on a thread-pool thread while the context thread stays free to service the posted work. The
 * whole file is cached in mBlob, padded with defaults, and each write rewrites the entire file.
 */
#nullable enable
using System;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace OpenOCD.NVM.Slots
{
    internal class BarraCoreDbgFlags : ISlot
    {
        /// <summary>
        /// Carries one block read from the native callback thread to the context thread. The
        /// handler fills abRetBuffer and iReturnVal and then sets Done.
        /// </summary>
        private class ReadArgs
        {
            public uint iBlock;
            public uint iOffset;
            public uint iLength;
            public byte[]? abRetBuffer;
            public int iReturnVal;
            public ManualResetEvent Done = null!;
        }
        
        /// <summary>
        /// Like ReadArgs, but abWriteBuffer holds a managed copy of the native data, taken before
        /// the request is posted.
        /// </summary>
        private class ProgArgs
        {
            public uint iBlock;
            public uint iOffset;
            public uint iLength;
            public byte[]? abWriteBuffer;
            public int iReturnVal;
            public ManualResetEvent Done = null!;
        }
        
        /// <summary>
        /// Only the block index is passed; the handler always erases a whole 4096-byte block.
        /// </summary>
        private class EraseArgs
        {
            public uint iBlock;
            public int iReturnVal;
            public ManualResetEvent Done = null!;
        }

        /// <summary>
        /// Shared by the read and prog callbacks. pbBuffer is the destination for reads and the
        /// source for progs, and the returned int goes straight back to the native library, with 0
        /// meaning success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int RWDelegate(IntPtr pCfg, uint iBlock, uint iOffset, IntPtr pbBuffer, uint iSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int EraseDelegate(IntPtr pCfg, uint iBlock);

        /// <summary>
        /// Returns the handle that every other entry point here takes. Both Read and Write release
        /// it with LFS_Destroy in a finally block.
        /// </summary>
        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "LFS_Create", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr LFS_Create(RWDelegate read, RWDelegate prog, EraseDelegate erase);

        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "LFS_Format", CallingConvention = CallingConvention.Cdecl)]
        public static extern int LFS_Format(nint pLfs);

        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "LFS_Mount", CallingConvention = CallingConvention.Cdecl)]
        public static extern int LFS_Mount(nint pLfs);

        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "lfs_unmount", CallingConvention = CallingConvention.Cdecl)]
        public static extern int lfs_unmount(nint pLfs);

        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "LFS_Destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void LFS_Destroy(nint pLfs);

        /// <summary>
        /// CharSet.Ansi marshals the file name as a narrow, null-terminated string.
        /// </summary>
        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "lfs_file_open", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lfs_file_open(nint pLfs, nint pFile, string path, int flags);

        /// <summary>
        /// [Out] copies whatever the native side wrote back into the managed array after the call.
        /// </summary>
        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "lfs_file_read", CallingConvention = CallingConvention.Cdecl)]
        public static extern int lfs_file_read(nint pLfs, nint pFile, [Out] byte[] pbuffer, uint size);

        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "lfs_file_write", CallingConvention = CallingConvention.Cdecl)]
        public static extern int lfs_file_write(nint pLfs, nint pFile, byte[] pBuffer, uint size);

        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "lfs_file_close", CallingConvention = CallingConvention.Cdecl)]
        public static extern int lfs_file_close(nint pLfs, nint pFile);

        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "lfs_file_seek", CallingConvention = CallingConvention.Cdecl)]
        public static extern int lfs_file_seek(nint pLfs, nint pFile, int off, int whence);

        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "lfs_file_tell", CallingConvention = CallingConvention.Cdecl)]
        public static extern int lfs_file_tell(nint pLfs, nint pFile);

        [DllImport("Firmwares/105.liblfs.dll", EntryPoint = "lfs_remove", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lfs_remove(nint pLfs, string path);

        private INVM mNvm;
        /// <summary>
        /// NVM address of filesystem block 0; every callback address is computed from this base.
        /// </summary>
        private uint mLfsOffset;
        private string mFilename;
        /// <summary>
        /// Byte position of the 4-byte flag word within the file's content.
        /// </summary>
        private int mFileOffset;
        /// <summary>
        /// Fill bytes used when the file is absent or shorter than this array.
        /// </summary>
        private byte[] mDefaults;
        /// <summary>
        /// Cached content of the whole file, null until a load succeeds. Once set, Read no longer
        /// touches the device.
        /// </summary>
        private byte[]? mBlob;
        /// <summary>
        /// Every NVM access from the callbacks is posted here, so the thread that builds this
        /// object decides where device I/O runs.
        /// </summary>
        private SynchronizationContext mCtx;

        public BarraCoreDbgFlags(INVM nvm, uint lfsOffset, string filename, int fileOffset, byte[] defaults)
        {
            mNvm = nvm;
            mLfsOffset = lfsOffset;
            mFilename = filename;
            mFileOffset = fileOffset;
            mDefaults = defaults;
            mCtx = SynchronizationContext.Current!;
        }

        public static bool IsSupported()
        {
            // True only in a 32-bit process; Read and Write refuse to run otherwise.
            return IntPtr.Size == 4;
        }

        public Task<uint?> GetVersion()
        {
            // This slot has no version, so the call always throws.
            throw new NotSupportedException();
        }


        /// <summary>
        /// Accepts only offset 0 with count null or 4, and returns the 4 bytes at mFileOffset of
        /// the cached, default-padded file. The first call loads the file from the device.
        /// </summary>
        public async Task<byte[]?> Read(uint offset = 0, uint? count = default, IProgress<Tuple<uint, uint>>? progress = null)
        {
            if(!IsSupported())
                throw new InvalidOperationException("Barra Core NB debug flags currently only supported on 32 bit builds");
            // Sanity check - should only try an 4 byte read from file offset 0
            if(offset != 0x0 || (count != null && count != 4))
                throw new InvalidOperationException("Invalid read of debug flags");

            // If loading throws, the exception surfaces from the await below and mBlob stays null,
            // so the next call tries again.
            if(mBlob == null)
            {
                // Runs on the thread pool because each callback blocks until the context thread
                // has done the device work. Running on the context thread itself would leave no
                // thread free to do that work.
                await Task.Run(new System.Action(() =>
                {
                    RWDelegate readDelegate = new RWDelegate(ReadCallback);
                    RWDelegate progDelegate = new RWDelegate(ProgCallback);
                    EraseDelegate eraseDelegate = new EraseDelegate(EraseCallback);
                    // Unmanaged block passed to the library as the file object. It is freed in the
                    // outermost finally, after every native call that uses it.
                    nint pLfsFile = Marshal.AllocHGlobal(256);
                    try
                    {
                        // The nested try/finally blocks tear down in reverse order: close the
                        // file, unmount, destroy the handle, free the memory. A failure at any
                        // step still runs all outer steps.
                        nint pLfs = LFS_Create(readDelegate, progDelegate, eraseDelegate);
                        try
                        {
                            int result = LFS_Mount(pLfs);
                            if(result != 0)
                                throw new Exception("Couldn't mount LFS filesystem!");
                            try
                            {
                                result = lfs_file_open(pLfs, pLfsFile, mFilename, 0x100 | 0x03);
                                if(0 != result)
                                    throw new Exception("Couldn't open LFS file " + mFilename + " !");
                                try
                                {
                                    // The position returned by the first seek is taken as the file
                                    // size, and the second seek returns to position 0 before
                                    // reading. For a 16-byte file, fileSize is 16 and up to 16
                                    // bytes are read.
                                    result = lfs_file_seek(pLfs, pLfsFile, 0, 2);
                                    if(result < 0)
                                        throw new Exception("Couldn't seek in LFS file " + mFilename + " !");
                                    int fileSize = result;
                                    result = lfs_file_seek(pLfs, pLfsFile, 0, 0);
                                    if(result < 0)
                                        throw new Exception("Couldn't seek in LFS file " + mFilename + " !");
                                    // Cached only once the whole read has succeeded.
                                    byte[] fileBlob = new byte[fileSize];

                                    result = lfs_file_read(pLfs, pLfsFile, fileBlob, (uint)fileSize);
                                    // A short read is accepted. The array keeps fileSize bytes, so
                                    // any unread tail stays zero.
                                    if(result < 0 || result > fileSize)
                                        throw new Exception("Couldn't read LFS file " + mFilename + " !");
                                    mBlob = fileBlob;
                                    
                                }
                                finally
                                {
                                    // This runs even after a failed read. If close also fails, its
                                    // exception replaces the one already in flight.
                                    result = lfs_file_close(pLfs, pLfsFile);
                                    if(result < 0)
                                        throw new Exception("Couldn't read LFS file " + mFilename + " !");
                                }
                            }
                            finally
                            {
                                result = lfs_unmount(pLfs);
                                if(result < 0)
                                    throw new Exception("Error unmounting LFS filesystem!");
                            }
                        }
                        finally
                        {
                            LFS_Destroy(pLfs);
                        }
                    }
                    finally
                    {
                        // The native side holds only function pointers to these delegates, which
                        // the GC cannot see. KeepAlive keeps the delegates reachable until every
                        // native call has returned.
                        Marshal.FreeHGlobal(pLfsFile);
                        GC.KeepAlive(readDelegate);
                        GC.KeepAlive(progDelegate);
                        GC.KeepAlive(eraseDelegate);
                    }
                }));
            }

            // A missing file becomes a copy of the defaults, and a short file is filled out from
            // the defaults at the same positions. For example, a 6-byte file with 12-byte defaults
            // gives file bytes 0–5 and default bytes 6–11.
            if(mBlob == null)
                mBlob = mDefaults.ToArray();
            else if(mBlob.Length < mDefaults.Length)
                mBlob = mBlob.Concat(mDefaults.Skip(mBlob.Length)).ToArray();

            // For example, with mFileOffset 8 this returns bytes 8–11. If the padded blob ends
            // before mFileOffset+4, fewer than 4 bytes come back.
            return mBlob.Skip(mFileOffset).Take(4).ToArray();
        }

        /// <summary>
        /// Requires exactly 4 bytes. The version argument is ignored, and the whole file is
        /// rewritten with the new flag word spliced in.
        /// </summary>
        public async Task Write(uint? version, byte[] blob, IProgress<Tuple<uint, uint>>? progress = null)
        {
            if(!IsSupported())
                throw new InvalidOperationException("Barra Core NB debug flags currently only supported on 32 bit builds");
            // Sanity check - should only try to write 4 byte flags
            if(blob == null || blob.Length != 4)
                throw new InvalidOperationException("Invalid write to debug flags");

            // Loads and pads mBlob first, so the splice positions below exist in the cache.
            await Read(0, null, progress);
            // Splices the 4 new bytes in at mFileOffset; the rest of the blob is kept as it was. The
            // cache takes the new bytes only once they are stored on the device.
            byte[] newBlob = mBlob!.Take(mFileOffset).Concat(blob).Concat(mBlob!.Skip(mFileOffset + 4)).ToArray();
            // drop this on a backgournd thread because it will need the main thread
            // to process the callbacks from liblfs
            await Task.Run(new Action(() =>
            {
                RWDelegate readDelegate = new RWDelegate(ReadCallback);
                RWDelegate progDelegate = new RWDelegate(ProgCallback);
                EraseDelegate eraseDelegate = new EraseDelegate(EraseCallback);
                nint pLfsFile = Marshal.AllocHGlobal(256);
                try
                {
                    nint pLfs = LFS_Create(readDelegate, progDelegate, eraseDelegate);
                    try
                    {
                        int result = LFS_Mount(pLfs);
                        if(result != 0)
                            throw new Exception("Couldn't mount LFS filesystem!");
                        try
                        {
                            result = lfs_file_open(pLfs, pLfsFile, mFilename, 0x100 | 0x03);
                            if(0 != result)
                                throw new Exception("Couldn't open LFS file " + mFilename + " !");
                            try
                            {
                                // Writing starts at position 0, so the file's full content is
                                // replaced by newBlob.
                                result = lfs_file_seek(pLfs, pLfsFile, 0, 0);
                                if(result < 0)
                                    throw new Exception("Couldn't seek in LFS file " + mFilename + " !");

                                result = lfs_file_write(pLfs, pLfsFile, newBlob, (uint)newBlob.Length);
                                // Any count from 0 to newBlob.Length is accepted as success.
                                if(result < 0 || result > newBlob.Length)
                                    throw new Exception("Couldn't write LFS file " + mFilename + " !");
                                
                            }
                            finally
                            {
                                result = lfs_file_close(pLfs, pLfsFile);
                                if(result < 0)
                                    throw new Exception("Couldn't write LFS file " + mFilename + " !");
                            }
                        }
                        finally
                        {
                            result = lfs_unmount(pLfs);
                            if(result < 0)
                                throw new Exception("Error unmounting LFS filesystem!");
                        }
                    }
                    finally
                    {
                        LFS_Destroy(pLfs);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pLfsFile);
                    GC.KeepAlive(readDelegate);
                    GC.KeepAlive(progDelegate);
                    GC.KeepAlive(eraseDelegate);
                }
            }));
            // Reached only if the background work completed without throwing. On any failure the
            // await rethrows and the cache keeps its previous content.
            mBlob = newBlob;
        }

        /// <summary>
        /// Called by the native library on the worker thread. It posts the read and blocks until
        /// the handler signals, then copies the data into the native buffer only when the handler
        /// reported success.
        /// </summary>
        int ReadCallback(nint pCfg, uint iBlock, uint iOffset, nint pbBuffer, uint iSize)
        {
            // pass the actual read operation to teh main thread
            // since it can be finnicky about multiple asynchornous things stacking up
            ReadArgs args = new()
                {
                    iBlock = iBlock,
                    iOffset = iOffset,
                    iLength = iSize,
                    Done = new ManualResetEvent(false)
                };
            // Post returns at once, and WaitOne holds this thread until the handler's finally
            // block sets Done. The handler therefore completes before the native call returns.
            mCtx.Post(new SendOrPostCallback(ReadCallbackOnUiThread), args);
            args.Done.WaitOne();
            args.Done.Dispose();
            // data is back, copy it to the provided buffer
            if(args.iReturnVal == 0)
            {
                // Copies as many bytes as mNvm.Read returned for the requested iLength.
                Marshal.Copy(args.abRetBuffer!, 0, pbBuffer, args.abRetBuffer!.Length);
            }
            return args.iReturnVal;
        }

        /// <summary>
        /// Runs on the captured context. iReturnVal starts at -5, so any exception from the NVM
        /// read leaves that value for the native side. Done is set in finally, only after the await
        /// has finished.
        /// </summary>
        private async void ReadCallbackOnUiThread(object? arg)
        {
            var readArgs = arg as ReadArgs;
            readArgs!.iReturnVal = -5;
            try
            {
                // Block-relative address to NVM address. For example, mLfsOffset 0x10000, block 2
                // and offset 16 give 0x10000 + 8192 + 16 = 0x12010.
                readArgs.abRetBuffer = await mNvm.Read(mLfsOffset + readArgs.iBlock * 4096 + readArgs.iOffset, readArgs.iLength);
                readArgs.iReturnVal = 0;
            }
            catch(Exception)
            {
                // Do Nothing
            }
            finally
            {
                readArgs.Done.Set();
            }
        }

        /// <summary>
        /// The native bytes are copied into a managed array before posting, so the handler reads
        /// only managed memory. The native call stays blocked until Done.
        /// </summary>
        int ProgCallback(nint pCfg, uint iBlock, uint iOffset, nint pbBuffer, uint iSize)
        {
            // pass the actual write operation to teh main thread
            // since it can be finnicky about multiple asynchornous things stacking up
            ProgArgs args = new()
            {
                iBlock = iBlock,
                iOffset = iOffset,
                iLength = iSize,
                abWriteBuffer = new byte[iSize],
                Done = new ManualResetEvent(false)
            };
            Marshal.Copy(pbBuffer, args.abWriteBuffer, 0, (int)iSize);
            mCtx.Post(new SendOrPostCallback(ProgCallbackOnUiThread), args);
            args.Done.WaitOne();
            args.Done.Dispose();
            // inform liblfs that the write is done
            return args.iReturnVal;
        }

        /// <summary>
        /// Same pattern as the read handler: preset -5, set 0 only after the NVM write completes,
        /// and always signal Done.
        /// </summary>
        private async void ProgCallbackOnUiThread(object? arg)
        {
            var progArgs = arg as ProgArgs;
            progArgs!.iReturnVal = -5;
            try
            {
                await mNvm.Write(mLfsOffset + progArgs.iBlock * 4096 + progArgs.iOffset, progArgs.abWriteBuffer!, false);
                progArgs.iReturnVal = 0;
            }
            catch(Exception)
            {
                // Do Nothing
            }
            finally
            {
                progArgs.Done.Set();
            }
        }

        /// <summary>
        /// Erase requests carry no data. Only the handler's status code travels back.
        /// </summary>
        int EraseCallback(nint pCfg, uint iBlock)
        {
            // pass the actual erase operation to teh main thread
            // since it can be finnicky about multiple asynchornous things stacking up
            EraseArgs args = new()
            {
                iBlock = iBlock,
                Done = new ManualResetEvent(false)
            };
            mCtx.Post(new SendOrPostCallback(EraseCallbackOnUiThread), args);
            args.Done.WaitOne();
            args.Done.Dispose();
            // inform liblfs that the erase is done
            return args.iReturnVal;
        }

        private async void EraseCallbackOnUiThread(object? arg)
        {
            var eraseArgs = arg as EraseArgs;
            eraseArgs!.iReturnVal = -5;
            try
            {
                // Erases the full 4096-byte block that starts at the block's NVM address; the
                // remaining arguments are passed as they stand.
                await mNvm.Erase(mLfsOffset + eraseArgs.iBlock * 4096, 4096, null, 0, 0);
                eraseArgs.iReturnVal = 0;
            }
            catch(Exception)
            {
                // Do Nothing
            }
            finally
            {
                eraseArgs.Done.Set();
            }
        }
    }
}
