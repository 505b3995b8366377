/*
 * Drives a private OpenOCD server process and talks to it over its Tcl port to control a debug
 * target. RunServerTask builds one -c command script from the adapter's and the target's commands.
 * It claims a free probe and a free Tcl port through named system-wide mutexes, starts openocd
 * with noinit, and drains its output into DebugEvent until it exits. TryConnectServer starts that
 * task, waits for the port, opens a TcpClient and sends init. The reset, register, memory and
 * flash helpers then go through SendCmd, which serializes commands on the shared stream and checks
 * the text reply. Dispose kills the process and releases the mutexes and socket, after which
 * SendCmd throws ObjectDisposedException.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using OpenOCD.Adapters;

namespace OpenOCD
{
    /// <summary>
    /// One instance holds at most one server process, one probe claim, one port claim and one TCP
    /// connection at a time, all kept in the fields below.
    /// </summary>
    public class Connection : IDisposable
    {
        /// <summary>
        /// Win32 call used by TryGetShortPathName; it returns the short path length on success, the
        /// needed buffer size when shortPath is too small, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)] string path,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
            int shortPathLength);

        /// <summary>
        /// Set by Dispose(bool) only after its cleanup has run; it is checked again after each
        /// await because Dispose can run while a command or a server run is still in flight.
        /// </summary>
        protected bool mDisposed;

        /// <summary>
        /// Supplies the openocd adapter commands, the id-select command and the list of connected
        /// probe ids used when claiming a probe.
        /// </summary>
        public readonly IAdapter Adapter;
        /// <summary>
        /// Supplies the attach and detach commands, the chip name and the quirks that shape the
        /// server script and the reset handling.
        /// </summary>
        public readonly ITarget Target;
        /// <summary>
        /// Folder that must contain bin\openocd.exe; a relative value resolves against the current
        /// directory, both for the existence check and for starting the process.
        /// </summary>
        public readonly string InstallRoot;

        /// <summary>
        /// Id of the probe claimed by the current run; null before a run and when no probe was
        /// free.
        /// </summary>
        public string AdapterSerial { get; private set; }
        /// <summary>
        /// Tcl port claimed for the current run; TryConnectServer polls it to learn when a port has
        /// been taken, so it is reset to null before each run.
        /// </summary>
        public int? ServerPort {  get; private set; }
        /// <summary>
        /// True from process start until CleanUpServerTask runs after the process exits; Shutdown
        /// and IsServerConnected both rely on it.
        /// </summary>
        public bool IsMyServerRunning { get; private set; }

        /// <summary>
        /// The current RunServerTask; TryConnectServer awaits it after killing a server that has no
        /// TCP connection, so the old run's mutexes are freed before a new run starts.
        /// </summary>
        protected Task ServerTask;
        protected Process ServerProcess;
        protected TcpClient ServerClient;
        protected NetworkStream ServerStream;

        /// <summary>
        /// Named mutexes held for the whole life of a run so other instances skip this probe id and
        /// this port; both are released in CleanUpServerTask.
        /// </summary>
        protected Mutex AdapterMutex;
        protected Mutex PortMutex;

        /// <summary>
        /// Allows one SendCmd at a time, so commands and replies on the single Tcl stream never
        /// interleave.
        /// </summary>
        protected SemaphoreSlim CommandLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Holds lines judged critical by IsOpenOCDErrorCritical; the list object itself is also
        /// the lock that guards it.
        /// </summary>
        List<string> mCriticalErrorLog;

        public delegate void DebugMsg(string msg);
        /// <summary>
        /// Raised for every server output line and for status messages, until disposal clears it.
        /// </summary>
        public event DebugMsg DebugEvent;

        /// <summary>
        /// Only stores its arguments; no process, mutex or socket exists until TryConnectServer or
        /// TryConnectTarget is called.
        /// </summary>
        public Connection(IAdapter adapter, ITarget target, string installRoot = "OpenOCD", DebugMsg debugEventHandler = null)
        {
            if (debugEventHandler != null)
            {
                DebugEvent += debugEventHandler;
            }
            Adapter = adapter;
            Target = target;
            InstallRoot = installRoot;
            mCriticalErrorLog = new List<string>();
        }

        /// <summary>
        /// Drain threads can still deliver lines during or after Dispose, and those lines are
        /// dropped here; lines flagged as errors are also offered to the critical log.
        /// </summary>
        protected void OnDebugEvent(string msg, bool isError = false)
        {
            if (mDisposed)
            {
                return; // don't forward
            }

            DebugEvent?.Invoke(msg);
            if (isError)
            {
                AddCriticalErrorsToLog(msg);
            }
        }

        protected void AddCriticalErrorsToLog(string errMsg)
        {
            if (IsOpenOCDErrorCritical(errMsg))
            {
                // Both output pipes are drained on their own threads.
                lock (mCriticalErrorLog)
                {
                    mCriticalErrorLog.Add(errMsg);
                }
            }
        }

        /// <summary>
        /// Both checks are case-insensitive substring matches on the lowered text; any other
        /// message, including other errors, returns false.
        /// </summary>
        protected bool IsOpenOCDErrorCritical(string errMsg)
        {
            bool isCrit = false;

            if (errMsg.ToLower().Contains("unable to find a matching"))
            {
                isCrit = true;
            }
            else if (errMsg.ToLower().Contains("no j-link device found."))
            {
                isCrit = true;
            }

            return isCrit;
        }


        /// <summary>
        /// Runs one openocd server from building its arguments to the process exit. The finally
        /// always releases any claimed mutexes, so a failure at any step (missing exe, no probe, no
        /// port) frees whatever was taken and surfaces as a faulted task.
        /// </summary>
        protected async Task RunServerTask()
        {
            if (mDisposed)
            {
                return;
            }

            try
            {
                if (!File.Exists(InstallRoot + "\\bin\\openocd.exe"))
                {
                    throw new FileNotFoundException("OpenOCD exe not found!");
                }

                // All commands go into one -c argument, each ended by "; ", in this order: adapter
                // setup, target attach, reset hooks, probe selection, then ports and noinit.
                StringBuilder args = new StringBuilder();

                args.Append("-c \"");
                foreach (string cmd in Adapter.AdapterCommands)
                {
                    args.Append(cmd);
                    args.Append("; ");
                }
                foreach (string cmd in Target.AttachCommands)
                {
                    args.Append(cmd);
                    args.Append("; ");
                }

                // PreReset installs a reset-start event handler on the target cpu; SwClkLow has a
                // handler only for ULinkAdapter, and any other adapter with that quirk throws
                // NotImplementedException, ending the run faulted.
                if (Target.Quirks.HasFlag(TargetQuirks.PreReset))
                {
                    if (Adapter is ULinkAdapter)
                    {
                        if (Target.Quirks.HasFlag(TargetQuirks.SwClkLow))
                        {
                            args.Append(Target.ChipName + ".cpu configure -event reset-start { cmsis-dap cmd 0x10 0x00 0xA1 0 0 0 0; sleep [lindex [eval adapter srst pulse_width] 3]; cmsis-dap cmd 0x10 0xA0 0xA0 0 0 0 0; sleep [lindex [eval adapter srst delay] 3] }; ");
                        }
                        else
                        {
                            args.Append(Target.ChipName + ".cpu configure -event reset-start { reset_config srst_only; " + Target.ChipName + ".cpu arp_reset assert 0; "+ Target.ChipName +".cpu arp_reset deassert 0; reset_config none }; ");
                        }
                    }
                    else
                    {
                        if (Target.Quirks.HasFlag(TargetQuirks.SwClkLow))
                        {
                            throw new NotImplementedException();
                        }

                        args.Append(Target.ChipName + ".cpu configure -event reset-start { reset_config srst_only; " + Target.ChipName + ".cpu arp_reset assert 0; "+ Target.ChipName +".cpu arp_reset deassert 0; reset_config none }; ");

                    }
                }
                else if (Target.Quirks.HasFlag(TargetQuirks.ConnectUnderReset))
                {
                    // Needed for SiD, but other targets fail to attach
                    args.Append("reset_config connect_assert_srst; ");
                }

                // Runs before any mutex is taken; if Dispose happened during the await, the run
                // returns without starting a process.
                IEnumerable<string> ids = await Adapter.GetAllConnectedIds();
                if (mDisposed)
                {
                    return;
                }

                // Cleared so that a serial from an earlier run is not mistaken for a claim made in
                // this one.
                AdapterSerial = null;

                bool lockAquired;
                // A null id list is handled like an empty one and leads to the "No available
                // adapter" failure below.
                if (ids != null)
                {
                    foreach (string id in ids)
                    {
                        // A named, system-wide mutex per probe id makes each process take a
                        // different probe; the first id whose mutex this run creates wins, and the
                        // mutex is held until CleanUpServerTask.
                        AdapterMutex = new System.Threading.Mutex(false, string.Format("DMOpenOCDAdapter_{0}", id), out lockAquired);
                        if (!lockAquired)
                        {
                            AdapterMutex.Dispose();
                            AdapterMutex = null;
                            continue;
                        }
                        AdapterSerial = id;
                        break;
                    }
                }

                // Reached when the list was null or empty, or when every id's mutex already
                // existed elsewhere.
                if (AdapterSerial == null)
                {
                    OnDebugEvent("No available adapter found! Server not started.", true);
                    throw new IOException("No available adapter found");
                }

                // The claimed serial follows the adapter's select command after a space and is
                // closed with ";".
                args.Append(Adapter.SpecifyIDCommand + " " + AdapterSerial + ";");

                // Tries ports 6666 through 6705, 40 in all, and takes the first whose named mutex
                // this call creates; ServerPort stays null until then, so TryConnectServer keeps
                // waiting.
                ServerPort = null;
                for (int port = 6666; port < 6706; port++)
                {
                    PortMutex = new System.Threading.Mutex(false, string.Format("DMOpenOCDPort_{0}", port), out lockAquired);
                    if (!lockAquired)
                    {
                        PortMutex.Dispose();
                        PortMutex = null;
                        continue;
                    }
                    ServerPort = port;
                    break;
                }

                // After the loop PortMutex is non-null only when a port was claimed, because every
                // refused mutex is disposed and nulled.
                if (PortMutex == null)
                {
                    OnDebugEvent("No available openocd ports found! Server not started.", true);
                    throw new IOException("No available openocd ports found");
                }
                
                // Only the Tcl port is opened. noinit leaves init to TryConnectServer, which sends
                // it once the socket is up, and the closing quote ends the -c argument opened at
                // the start.
                args.AppendFormat("gdb_port disabled; telnet_port disabled; tcl_port {0}; noinit\"", ServerPort.Value);

                using (ServerProcess = new Process()
                {
                    StartInfo = new ProcessStartInfo(InstallRoot + "\\bin\\openocd.exe")
                    {
                        Arguments = args.ToString(),
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardInput = true,
                        RedirectStandardError = true
                    }
                })
                {
                    // Until Process.WaitForExitAsync() comes out, we do this
                    ServerProcess.Start();
                    // Set after Start so TryConnectServer and IsServerConnected see a live
                    // process; CleanUpServerTask clears it.
                    IsMyServerRunning = true;

                    ChildProcessTracker.AddProcess(ServerProcess);

                    // Completes as soon as either pipe ends, while both drains go on feeding
                    // OnDebugEvent until then.
                    await Task.WhenAny(DrainStreamByLine(ServerProcess.StandardOutput), DrainStreamByLine(ServerProcess.StandardError));

                    // Blocks the task's thread until openocd exits, so the finally, and with it
                    // IsMyServerRunning = false, follows the real exit.
                    ServerProcess.WaitForExit();
                }
            }
            finally
            {
                CleanUpServerTask();
            }
        }

        /// <summary>
        /// Does nothing after disposal, which is why Dispose(bool) calls it before setting
        /// mDisposed.
        /// </summary>
        protected void CleanUpServerTask()
        {
            if (mDisposed)
            {
                return;
            }

            if (AdapterMutex != null)
            {
                AdapterMutex.Dispose();
                AdapterMutex = null;
            }
            if (PortMutex != null)
            {
                PortMutex.Dispose();
                PortMutex = null;
            }

            IsMyServerRunning = false;
        }

        /// <summary>
        /// Reads lines until the end of the stream or any read error. A line containing "Error"
        /// (case-sensitive) is passed as an error so it can reach the critical log.
        /// </summary>
        protected async Task DrainStreamByLine(StreamReader stream)
        {
            while (true)
            {
                try
                {
                    string line = await stream.ReadLineAsync();
                    if (line == null)
                    {
                        break;
                    }

                    OnDebugEvent(line, line.Contains("Error"));
                }
                catch (Exception) { break; }
            }
        }

        /// <summary>
        /// Both fields end null, which IsServerConnected and TryConnectServer read as no
        /// connection.
        /// </summary>
        protected void CleanUpTcp()
        {
            if (ServerClient != null)
            {
                ServerClient.Dispose();
                ServerClient = null;
            }
            if (ServerStream != null)
            {
                ServerStream.Dispose();
                ServerStream = null;
            }
        }

        /// <summary>
        /// The same test TryConnectServer uses to reuse an existing connection, plus the disposal
        /// check.
        /// </summary>
        public bool IsServerConnected()
        {
            return !mDisposed && IsMyServerRunning && ServerClient != null && ServerClient.Connected && ServerStream != null;
        }

        /// <summary>
        /// Public entry point; exceptions from starting the server or from sending init reach the
        /// caller.
        /// </summary>
        public Task<bool> TryConnectOpenOCDServer()
        {
            return TryConnectServer();
        }

        /// <summary>
        /// Reuses a live connection; otherwise it kills an unconnected server, starts
        /// RunServerTask, waits for its port, connects, then sends init and poll off. It returns
        /// false on disposal, and other failures throw.
        /// </summary>
        protected async Task<bool> TryConnectServer()
        {
            if (mDisposed)
            {
                return false; // failure
            }

            // Need to make sure old one has closed
            if (IsMyServerRunning && ServerClient != null && ServerClient.Connected && ServerStream != null)
            {
                return true; // Success, already existed!
            }
            else if (IsMyServerRunning)
            {
                // In this case the server is running but we don't have a TCP connection.
                // So let's kill it and start a new server task
                try
                {
                    // Kill can throw when the process has already exited; the task is awaited
                    // either way so its mutexes are released before the new run claims them.
                    ServerProcess.Kill();
                }
                catch (Exception) { }
                await ServerTask;
                if (mDisposed)
                {
                    return false;
                }
            }

            // By this point we know ServerClient is not available, so let's clean it up
            CleanUpTcp();
            // A port from an earlier run may belong to another instance's server by now.
            ServerPort = null;

            // A run that fails before it has claimed a probe and a port (e.g. a missing exe, or no
            // free probe) has ended by the time ServerPort is set or never sets it; awaiting the
            // faulted task rethrows its failure to the caller.
            ServerTask = RunServerTask();
            // Polls every 10 ms. ServerPort is set before the process starts, so the connect loop
            // below must keep retrying until openocd actually listens.
            while (ServerPort == null && !ServerTask.IsCompleted)
            {
                await Task.Delay(10);
            }

            if (ServerTask.IsFaulted)
            {
                await ServerTask;
                // If it fails all things get cleaned up gracefully
                // and we will Dispose
                // And await the task to throw the exception
                if (mDisposed)
                {
                    return false;
                }
            }

            // Makes up to 50 connect attempts 10 ms apart while openocd opens its port; connect
            // errors are ignored during these attempts.
            ServerClient = new TcpClient();
            for (int retries = 0; retries < 50; retries++)
            {
                try
                {
                    await ServerClient.ConnectAsync("localhost", ServerPort.Value);
                    if (mDisposed)
                    {
                        return false;
                    }
                }
                catch (Exception) { }
                if (ServerClient.Connected)
                {
                    break;
                }
                await Task.Delay(10);

                if (mDisposed)
                {
                    return false; // failure
                }
            }

            try
            {
                // If no attempt connected, GetStream throws InvalidOperationException, and the
                // catch below clears the TCP fields before rethrowing.
                ServerStream = ServerClient.GetStream();

                // init performs the setup deferred by noinit, and poll off turns off openocd's
                // background target polling.
                await SendCmd("init", 4000);
                await SendCmd("poll off", 4000);
            }
            catch
            {
                // this just makes sure TCP objects are null on exit of this function
                CleanUpTcp();
                throw;
            }
            return true; // return success
        }

        /// <summary>
        /// Returns the live list, not a copy; AddCriticalErrorsToLog locks on this same object when
        /// it adds entries.
        /// </summary>
        public List<string> GetCriticalErrorLog()
        {
            return mCriticalErrorLog;
        }

        /// <summary>
        /// Each word is written as "0x" plus at least two uppercase hex digits, so {0x01, 0x00}
        /// gives capture "cmsis-dap cmd 0x01 0x00 ", and the command's printed output comes back as
        /// the reply text.
        /// </summary>
        public async Task<string> SendDAPCommand(UInt16[] command, int timeout = 4000)
        {
            string cmdStr = "";
            foreach (UInt16 word in command)
            {
                cmdStr += "0x" + word.ToString("X2") + " ";
            }
            return await SendCmd("capture \"cmsis-dap cmd " + cmdStr + "\"", timeout);
        }

        /// <summary>
        /// Sends one Tcl script ended by 0x1A and reads until the reply ends in 0x1A, then returns
        /// the text without that byte. Any exception, including a stream closed by the timeout,
        /// clears the TCP fields, so the next TryConnectServer reconnects.
        /// </summary>
        protected async Task<string> SendCmd(string command, int timeout = 4000)
        {
            if (mDisposed)
            {
                throw new ObjectDisposedException("JTAG");
            }

            // The wait comes before a second disposal check, because Dispose may have run while
            // this call was queued.
            await CommandLock.WaitAsync();

            try
            {
                if (mDisposed)
                {
                    throw new ObjectDisposedException("JTAG");
                }

                using (var cts = new DebugDelayedCancellationTokenSource(timeout))
                {
                    // On cancellation the callback closes whichever stream is current, which makes
                    // the pending write or read throw; true asks for it to run on the captured
                    // synchronization context.
                    using (var registration = cts.Token.Register(() => { ServerStream?.Close(); }, true))
                    {
                        byte[] cmdBytes = Encoding.UTF8.GetBytes(command + "\x1A");
                        await ServerStream.WriteAsync(cmdBytes, 0, cmdBytes.Length);

                        if (mDisposed)
                        {
                            throw new ObjectDisposedException("JTAG");
                        }

                        // The buffer starts at 1024 bytes and doubles each time it fills, so a
                        // 3000-byte reply grows it to 2048 and then to 4096.
                        byte[] response = new byte[1024];
                        int total = 0;
                        while (true)
                        {
                            int remaining = response.Length - total;
                            int read = await ServerStream.ReadAsync(response, total, remaining);

                            if (mDisposed)
                            {
                                throw new ObjectDisposedException("JTAG");
                            }

                            // A zero-byte read means the server closed the socket before sending
                            // the terminator.
                            if (read == 0)
                            {
                                // The server closed the socket before the reply's terminator.
                                throw new IOException("Connection closed before the reply ended");
                            }

                            total += read;
                            // Only the last byte received so far is checked, so a 0x1A earlier in
                            // a chunk does not end the read.
                            if (total != 0 && response[total - 1] == 0x1A)
                            {
                                break;
                            }
                            else if (total == response.Length)
                            {
                                Array.Resize<byte>(ref response, response.Length * 2);
                            }
                        }

                        // total is at least 1 here and its final byte is the terminator, which is
                        // dropped.
                        return Encoding.UTF8.GetString(response, 0, total - 1);
                    }
                }
            }
            catch (Exception)
            {
                // on exception, need to check the streams
                CleanUpTcp();
                throw;
            }
            finally
            {
                CommandLock.Release();
            }
        }

        /// <summary>
        /// Returns false instead of throwing. With alwaysReset false it first probes the target as
        /// it is and returns true if that probe succeeds; otherwise, or on error, it resets, halts
        /// and probes again.
        /// </summary>
        public async Task<bool> TryConnectTarget(bool alwaysReset = true, int timeout = 4000)
        {
            try
            {
                await TryConnectServer();
            }
            catch (Exception)
            {
                return false;
            }

            if (!alwaysReset)
            {
                try
                {
                    if (await Target.TargetProbe(this, timeout))
                    {
                        return true;
                    }
                }
                catch (Exception)
                { }
            }

            try
            {
                await ResetAndHalt(timeout);
                return await Target.TargetProbe(this, timeout);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Task RunSprite(string pathToAxf, int timeout = 4000)
        {
            return Target.RunSprite(this, pathToAxf, timeout);
        }

        /// <summary>
        /// Sends a pin sequence through cmsis-dap with sleeps taken from the adapter's srst
        /// pulse_width and delay settings. The SwClkLow quirk switches the third byte between 0xA1
        /// and 0xA0, and any reply text counts as failure.
        /// </summary>
        public async Task HwReset(int timeout = 4000)
        {
            if (Adapter is ULinkAdapter)
            {
                var swClk = Target.Quirks.HasFlag(TargetQuirks.SwClkLow) ? 1 : 0;
                if (await SendCmd($"cmsis-dap cmd 0x10 0x00 0xA{swClk} 0 0 0 0; " +
                                   "sleep [lindex [eval adapter srst pulse_width] 3]; cmsis-dap cmd 0x10 0xA0 0xA0 0 0 0 0; sleep [lindex [eval adapter srst delay] 3]", timeout) != "")
                {
                    throw new IOException("HwReset failed");
                }
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The reply is ignored, so only SendCmd errors surface.
        /// </summary>
        public async Task MassErase(int timeout = 4000)
        {
            await SendCmd("mass_erase", timeout);
        }

        public async Task EFM32S2SecureErase(int timeout = 4000)
        {
            await SendCmd("efm32s2_dci_device_erase", timeout);
        }

        /// <summary>
        /// Success requires the reply to contain "erased sectors".
        /// </summary>
        public async Task EraseFlashSector(int sector, int start, int end, int timeout = 4000)
        {
            if (!(await SendCmd($"flash erase_sector {sector} {start} {end}", timeout)).Contains("erased sectors"))
            {
                throw new IOException("flash erase_sector failed!");
            }
        }

        /// <summary>
        /// Success requires the reply to contain "erased".
        /// </summary>
        public async Task EraseFlashFromAddress(int startAddress, int length, int timeout = 4000)
        {
            if (!(await SendCmd($"flash erase_address {startAddress} {length}", timeout)).Contains("erased"))
            {
                throw new IOException("flash erase_address failed!");
            }
        }

        /// <summary>
        /// Does nothing for adapters other than ULinkAdapter; for ULinkAdapter the mask is 3 for on
        /// and 0 for off, and the captured reply must contain "Returned data".
        /// </summary>
        public async Task SetAdapterLed(bool on, int timeout = 4000)
        {
            if (Adapter is ULinkAdapter)
            {
                var ledMask = on ? 3 : 0;
                if (!(await SendCmd("capture \"cmsis-dap cmd 0x01 0x00 0x0" + ledMask + "\"", 4000)).Contains("Returned data"))
                {
                    throw new IOException("SetAdapterLed failed");
                }
            }
        }

        /// <summary>
        /// Requires the exact echo, so kHz 1000 must return "adapter speed: 1000 kHz\n".
        /// </summary>
        public async Task SetAdapterSpeed(int kHz, int timeout = 4000)
        {
            if (await SendCmd($"adapter speed {kHz}", timeout) != $"adapter speed: {kHz} kHz\n")
            {
                throw new IOException("SetAdapterSpeed failed");
            }
        }

        /// <summary>
        /// Sends the target's detach commands in order and stops at the first one that throws; the
        /// replies are not checked.
        /// </summary>
        public async Task Detach(int timeout = 4000)
        {
            foreach(string s in Target.DetachCommands)
            {
                await SendCmd(s, timeout);
            }
        }

        public async Task Unmux(int timeout = 4000)
        {
            if (Adapter is ULinkAdapter)
            {
                if (await SendCmd("cmsis-dap cmd 0x03", 4000) != "")
                {
                    throw new IOException("Unmux failed");
                }
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// After the server accepts shutdown, waits up to timeout ms for RunServerTask to see the
        /// exit and clear IsMyServerRunning. The unsigned subtraction keeps the elapsed time
        /// correct across a TickCount wrap.
        /// </summary>
        public async Task Shutdown(int timeout = 4000)
        {
            if (await SendCmd("shutdown", timeout) != "")
            {
                throw new IOException("Shutdown failed");
            }

            int start = Environment.TickCount;
            while(IsMyServerRunning && unchecked((uint)(Environment.TickCount - start)) <= timeout)
            {
                await Task.Delay(1);
            }
            if (IsMyServerRunning)
            {
                throw new IOException("Shutdown failed");
            }
        }

        public async Task DetachAndShutdown(int timeout = 4000)
        {
            await Detach(timeout);
            await Shutdown(timeout);
        }

        /// <summary>
        /// This helper and the resume, halt, breakpoint-removal and word-write helpers treat any
        /// non-empty reply as failure.
        /// </summary>
        public async Task ResetAndHalt(int timeout = 4000)
        {
            if (await SendCmd("reset halt", timeout) != "")
            {
                throw new IOException("ResetAndHalt failed");
            }
        }

        public async Task ResetAndRun(int timeout = 4000)
        {
            if (await SendCmd("reset run", timeout) != "")
            {
                throw new IOException("ResetAndRun failed");
            }
        }

        public async Task Resume(int timeout = 4000)
        {
            if (await SendCmd("resume", timeout) != "")
            {
                throw new IOException("Resume failed");
            }
        }

        public async Task Halt(int timeout = 4000)
        {
            if (await SendCmd("halt", timeout) != "")
            {
                throw new IOException("Halt failed");
            }
        }

        /// <summary>
        /// Parses a reply such as "pc (/32): 0x00001234\n"; the name goes into the pattern as
        /// given, and a reply in any other form throws.
        /// </summary>
        public async Task<uint> GetReg(string name, int timeout = 4000)
        {
            string rsp = await SendCmd($"reg {name}", timeout);
            Regex regex = new Regex($"^{name} \\(/32\\): 0x([0-9A-Fa-f]+)\n$");
            Match match = regex.Match(rsp);
            if (!match.Success)
            {
                throw new IOException("GetReg failed");
            }
            return UInt32.Parse(match.Groups[1].Value, NumberStyles.HexNumber);
        }

        public async Task SetReg(string name, uint value, int timeout = 4000)
        {
            string rsp = await SendCmd($"reg {name} 0x{value:X}", timeout);
            Regex regex = new Regex($"^{name} \\(/32\\): 0x[0-9A-Fa-f]+\n$");
            if (!regex.Match(rsp).Success)
            {
                throw new IOException("SetReg failed");
            }
        }

        /// <summary>
        /// Sets a 2-byte hardware breakpoint, and the reply must match exactly with the address in
        /// lowercase hex: offset 0x1A0 sends "bp 0x1A0 2 hw" and expects "breakpoint set at
        /// 0x1a0\n".
        /// </summary>
        public async Task SetBp(uint offset, int timeout = 4000)
        {
            string rsp = await SendCmd($"bp 0x{offset:X} 2 hw", timeout);
            string correct = $"breakpoint set at 0x{offset:x}\n";
            if (rsp != correct)
            {
                throw new IOException("SetBp failed");
            }
        }

        public async Task<string> ListBps(int timeout = 4000)
        {
            return await SendCmd("bp", timeout);
        }

        public async Task RemoveBp(uint offset, int timeout = 4000)
        {
            if (await SendCmd($"rbp 0x{offset:X}", timeout) != "")
            {
                throw new IOException("RemoveBp failed");
            }
        }

        public async Task RemoveAllBreakpoints(int timeout = 4000)
        {
            if (await SendCmd("rbp all", timeout) != "")
            {
                throw new IOException("RemoveBp failed");
            }
        }

        /// <summary>
        /// The command deadline is maxWait + timeout, for example 2000 + 4000 = 6000 ms, so it
        /// outlasts openocd's own wait.
        /// </summary>
        public async Task WaitHalt(int maxWait = 2000, int timeout = 4000)
        {
            if (await SendCmd($"wait_halt {maxWait}", maxWait + timeout) != "")
            {
                throw new IOException("WaitHalt failed");
            }
        }

        /// <summary>
        /// Sets a breakpoint, resumes, waits for the halt and removes the breakpoint. On any
        /// failure it tries to remove the breakpoint, ignores a second error and rethrows the
        /// first; on success it checks that pc equals offset.
        /// </summary>
        public async Task RunTo(uint offset, int maxWait = 2000, int timeout = 4000)
        {
            try
            {
                await SetBp(offset, timeout);
                await Resume(timeout);
                await WaitHalt(maxWait, timeout);
                await RemoveBp(offset, timeout);
            }
            catch (Exception)
            {
                try
                {
                    await RemoveBp(offset, timeout);
                }
                catch (Exception)
                {
                }
                throw;
            }

            // Out of abundance of caution, we double-check to see if it worked
            if (await GetReg("pc") != offset)
            {
                throw new IOException("RunTo failed!");
            }
        }

        /// <summary>
        /// Expects exactly "0x", 8 hex address digits, ": ", 8 hex value digits, then " \n", 22
        /// characters in all. For example "0x20000000: 0000002a \n" gives 42, and the echoed
        /// address must equal offset.
        /// </summary>
        public async Task<uint> ReadWord(uint offset, int timeout = 4000)
        {
            if ((offset & 3) != 0)
            {
                throw new ArgumentException("ReadWord must be word aligned");
            }

            string rsp = await SendCmd($"mdw 0x{offset:X}", timeout);
            if (rsp.Length != 22 || rsp[0] != '0' || rsp[1] != 'x' || rsp[10] != ':' || rsp[11] != ' ' || rsp[20] != ' ' || rsp[21] != '\n')
            {
                throw new IOException("ReadWord failed");
            }
            uint rspOffset;
            if (!UInt32.TryParse(rsp.Substring(2, 8), NumberStyles.HexNumber, null, out rspOffset))
            {
                throw new IOException("ReadWord failed");
            }
            if (rspOffset != offset)
            {
                throw new IOException("ReadWord failed");
            }
            uint value;
            if (!UInt32.TryParse(rsp.Substring(12, 8), NumberStyles.HexNumber, null, out value))
            {
                throw new IOException("ReadWord failed");
            }
            return value;
        }

        /// <summary>
        /// Rounds the range out to whole words and reads them with mem2array into a Tcl array,
        /// whose contents come back as "index value" pairs in decimal.
        /// </summary>
        public async Task<byte[]> ReadMem(uint offset, uint length, int timeout = 4000)
        {
            if (length == 0)
            {
                return new byte[0];
            }

            // OpenOCD refuses to read memory at unaligned addresses or for non-word multiple lengths
            // In those cases, we need to read at the next word less than our offset and for a non-word
            // multiple

            uint effectiveOffset = offset & ~3U;
            // Example: offset 0x1002 and length 5 give effectiveOffset 0x1000 and effectiveLength
            // (5 + 2 + 3) & ~3 = 8, which is two words; the last branch then copies 5 bytes
            // starting at buffer index 2.
            uint effectiveLength = (length + (offset - effectiveOffset) + 3) & ~3U;

            // The array is unset first so stale entries from an earlier call cannot appear in the
            // reply.
            string cmd = $"if {{ [info exists ReadMemArray] }} {{ unset ReadMemArray }}; mem2array ReadMemArray 32 0x{effectiveOffset:X} {effectiveLength / 4}; return $ReadMemArray";
            string rsp = await SendCmd(cmd, timeout);
            byte[] rspBytes = Encoding.UTF8.GetBytes(rsp);

            byte[] buffer = new byte[effectiveLength];
            byte[] copied = new byte[effectiveLength / 4];
            try
            {
                uint bufferOffset = 0;

                long rspOffset = 0;
                // Tcl array pairs may come in any order, so each pair's index picks its place in
                // buffer; copied marks filled slots, so an out-of-range or repeated index throws.
                for (uint count = 0; count < effectiveLength / 4; count++)
                {
                    while (rspBytes[rspOffset] == ' ')
                    {
                        ++rspOffset;
                    }

                    // Decode the address
                    if (rspBytes[rspOffset] < '0' || rspBytes[rspOffset] > '9')
                    {
                        throw new IOException("ReadMem failed");
                    }
                    // The index is read digit by digit up to the next space; running past the end
                    // of the reply throws IndexOutOfRangeException, which the catch below turns
                    // into IOException.
                    uint address = rspBytes[rspOffset++] - (uint)'0';
                    while (rspBytes[rspOffset] != ' ')
                    {
                        address = address * 10 + rspBytes[rspOffset++] - (uint)'0';
                    }
                    if (rspBytes[rspOffset++] != ' ')
                    {
                        throw new IOException("ReadMem failed");
                    }

                    if (address >= effectiveLength / 4)
                    {
                        throw new IOException("ReadMem failed");
                    }

                    if (copied[address] != 0)
                    {
                        throw new IOException("ReadMem failed");
                    }
                    copied[address] = 0xFF;

                    bufferOffset = 4 * address;

                    // Read the value
                    if (rspBytes[rspOffset] < '0' || rspBytes[rspOffset] > '9')
                    {
                        throw new IOException("ReadMem failed");
                    }
                    uint value = rspBytes[rspOffset++] - (uint)'0';
                    // Value digits end at a non-digit or at the end of the reply; the value is
                    // then stored little-endian, lowest byte first.
                    while(rspOffset < rspBytes.Length && rspBytes[rspOffset] >= '0' && rspBytes[rspOffset] <= '9')
                    {
                        value = value * 10 + rspBytes[rspOffset++] - (uint)'0';
                    }

                    buffer[bufferOffset + 0] = (byte)value;
                    buffer[bufferOffset + 1] = (byte)(value >> 8);
                    buffer[bufferOffset + 2] = (byte)(value >> 16);
                    buffer[bufferOffset + 3] = (byte)(value >> 24);
                }
            }
            catch (IOException)
            {
                throw;
            }
            catch (Exception)
            {
                throw new IOException("ReadMem failed");
            }

            if (effectiveLength == length)
            {
                return buffer;
            }

            // The start is aligned but the length is padded, so truncating the buffer drops the
            // extra tail bytes.
            if(effectiveOffset == offset)
            {
                Array.Resize<byte>(ref buffer, (int)length);
                return buffer;
            }

            byte[] requested = new byte[length];
            Array.Copy(buffer, offset - effectiveOffset, requested, 0, length);
            return requested;
        }

        public async Task WriteWord(uint offset, uint word, int timeout = 4000)
        {
            if ((offset & 3) != 0)
            {
                throw new ArgumentException("WriteWord must be word aligned");
            }

            if (await SendCmd($"mww 0x{offset:X} 0x{word:X}", timeout) != "")
            {
                throw new IOException("WriteWord failed");
            }
        }

        /// <summary>
        /// Writes an unaligned head and a short tail by read-modify-write of the word that contains
        /// them, and the aligned middle with one array2mem call.
        /// </summary>
        public async Task WriteMem(uint offset, byte[] data, int timeout = 4000)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            // OpenOCD refuses to write to unaligned addresses or for non-word multiple lengths
            // In those cases, we writeword-ReadWord-write to ensure that we're prepared for an
            // unaligned write

            uint bytesWritten = 0;

            // Example: offset 0x1003 with 7 bytes reads the word at 0x1000, replaces its byte 3
            // with data[0] and writes it back, so bytesWritten is 1. BitConverter uses host byte
            // order for both the read-back and the write.
            uint misalignedOffset = offset & 3;
            if (misalignedOffset != 0)
            {
                byte[] word = BitConverter.GetBytes(await ReadWord(offset - misalignedOffset, timeout));
                uint written = Math.Min((uint)data.Length, 4 - misalignedOffset);
                Array.Copy(data, 0, word, misalignedOffset, (int)written);
                await WriteWord(offset - misalignedOffset, BitConverter.ToUInt32(word, 0), timeout);

                bytesWritten = written;
            }

            // Here bytesWritten is either 0 or a word-aligned value less than data.Length
            // offset + bytesWritten is always word aligned

            // Write as many whole words as we can
            uint alignedLength = (uint)data.Length - bytesWritten & ~3U;
            if (alignedLength != 0)
            {
                StringBuilder cmd = new StringBuilder();
                cmd.Append("if { [info exists WriteMemArray] } { unset WriteMemArray }; ");
                cmd.Append("array set WriteMemArray {");
                for (uint i = bytesWritten; i < bytesWritten + alignedLength; i += 4)
                {
                    // Array indexes start at 0 for the first aligned word, and the values are
                    // written in decimal.
                    cmd.AppendFormat($" {(i - bytesWritten) / 4} {BitConverter.ToUInt32(data, (int)i)}");
                }
                cmd.Append(" }; ");
                cmd.AppendFormat($"array2mem WriteMemArray 32 0x{offset + bytesWritten:X} {alignedLength / 4}");

                if (await SendCmd(cmd.ToString(), timeout) != "")
                {
                    throw new IOException("WriteMem failed");
                }

                bytesWritten += alignedLength;
            }

            // Remaining data is less than 4 bytes, and we again need to do
            // read-word-write
            uint trailingLength = (uint)data.Length - bytesWritten;
            // In the example 7 - 5 = 2 bytes remain, and they are merged into the word read at
            // 0x1008.
            if (trailingLength != 0)
            {
                byte[] word = BitConverter.GetBytes(await ReadWord(offset + bytesWritten, timeout));
                Array.Copy(data, bytesWritten, word, 0, trailingLength);
                await WriteWord(offset + bytesWritten, BitConverter.ToUInt32(word, 0), timeout);
            }
        }

        /// <summary>
        /// Like the other file helpers below, it makes the path absolute, shortens it, switches to
        /// forward slashes and Tcl-escapes it before quoting it into the command. halt runs first
        /// in the same script, and the result is true only if the reply starts with "verified".
        /// </summary>
        public async Task<bool> VerifyBinFileCrc(uint offset, string path, int timeout = 60000)
        {
            string fullPath = TryGetShortPathName(Path.GetFullPath(path)).Replace("\\", "/");
            if (!File.Exists(fullPath))
            {
                throw new IOException("VerifyBinFile failed - file not found");
            }
            string rsp = await SendCmd($"halt; verify_image_checksum \"{EscapeTclString(fullPath)}\" 0x{offset:X}", timeout);
            return rsp.StartsWith("verified");
        }

        /// <summary>
        /// Runs program with verify at the given offset, and any reply text counts as failure.
        /// </summary>
        public async Task FlashBinFile(uint offset, string path, int timeout = 60000)
        {
            string fullPath = TryGetShortPathName(Path.GetFullPath(path)).Replace("\\", "/");
            if (!File.Exists(fullPath))
            {
                throw new IOException("FlashBinFile failed - file not found");
            }
            if ((await SendCmd($"program \"{EscapeTclString(fullPath)}\" verify 0x{offset:X}", timeout)) != "")
            {
                throw new IOException("FlashBinFile failed");
            }
        }

        public async Task<bool> VerifyAxfFile(string path, int timeout = 60000)
        {
            string fullPath = TryGetShortPathName(Path.GetFullPath(path)).Replace("\\", "/");
            if (!File.Exists(fullPath))
            {
                throw new IOException("VerifyAxfFile failed - file not found");
            }
            string rsp = await SendCmd("verify_image \"" + EscapeTclString(fullPath) + "\" 0", timeout);

            return (rsp == "0") || rsp.Contains("verified"); // 0 previously but has changed to the text verified but both have been left to prevent breakage
        }

        public async Task<bool> VerifyAxfFileCRCOnly(string path, int timeout = 60000)    //This method only compares the PC side and Chip side CRCs of the file it doesnt compare the file itself.
        {
            string fullPath = TryGetShortPathName(Path.GetFullPath(path)).Replace("\\", "/");
            if (!File.Exists(fullPath))
            {
                throw new IOException("VerifyAxfFile failed - file not found");
            }
            string rsp = await SendCmd("verify_image_checksum \"" + EscapeTclString(fullPath) + "\" 0", timeout);

            return (rsp == "0") || rsp.Contains("verified"); // 0 previously but has changed to the text verified but both have been left to prevent breakage
        }

        /// <summary>
        /// Same as FlashBinFile but without an offset, so the image's own addresses are used.
        /// </summary>
        public async Task FlashAxfFile(string path, int timeout = 60000)
        {
            string fullPath = TryGetShortPathName(Path.GetFullPath(path)).Replace("\\", "/");
            if (!File.Exists(fullPath))
            {
                throw new IOException("FlashAxfFile failed - file not found: " + fullPath);
            }
            if ((await SendCmd($"program \"{EscapeTclString(fullPath)}\" verify", timeout)) != "")
            {
                throw new IOException("FlashAxfFile failed");
            }
        }

        /// <summary>
        /// Success is judged only by the reply containing "wrote"; erase adds the erase option
        /// before the file name.
        /// </summary>
        public async Task FlashWriteAxfHexFile(string path, int timeout = 15000, bool erase = false)
        {
            string fullPath = TryGetShortPathName(Path.GetFullPath(path)).Replace("\\", "/");
            if (!File.Exists(fullPath))
            {
                throw new IOException("Flash Write failed - file not found");
            }
            if ((await SendCmd("flash write_image " + (erase ? "erase " : "") + "\"" + EscapeTclString(fullPath) + "\"", timeout)).Contains("wrote") == false)
            {
                throw new IOException("Failed to flash write");
            }
        }

        public async Task FlashWriteBinFile(uint offset, string path, int timeout = 15000, bool erase = false)
        {
            string fullPath = TryGetShortPathName(Path.GetFullPath(path)).Replace("\\", "/");
            if (!File.Exists(fullPath))
            {
                throw new IOException("Flash Write failed - file not found");
            }
            if ((await SendCmd($"flash write_image {(erase ? "erase " : "")}\"{EscapeTclString(fullPath)}\" 0x{offset:X} bin", timeout)).Contains("wrote") == false)
            {
                throw new IOException("Failed to flash write");
            }
        }

        /// <summary>
        /// Loads the image, then verifies it in one script with work-area backup switched on for
        /// the verify and off afterwards; the combined reply must be exactly "0".
        /// </summary>
        public async Task LoadAxfFile(string path, int timeout = 4000)
        {
            string fullPath = TryGetShortPathName(Path.GetFullPath(path)).Replace("\\", "/");
            if (!File.Exists(fullPath))
            {
                throw new IOException("LoadAxfFile failed - file not found");
            }
            if ((await SendCmd("load_image \"" + EscapeTclString(fullPath) + "\" 0", timeout)).Contains("bytes written at address") == false)
            {
                throw new IOException("LoadAxfFile failed");
            }
            if (await SendCmd(Target.ChipName + ".cpu configure -work-area-backup 1; verify_image \"" + EscapeTclString(fullPath) + "\" 0; " + Target.ChipName + ".cpu configure -work-area-backup 0", timeout) != "0")
            {
                throw new IOException("LoadAxfFile failed");
            }
        }

        /// <summary>
        /// Loads the file as Intel hex at the given offset; success requires "bytes written at
        /// address" in the reply.
        /// </summary>
        public async Task LoadIHexFile(uint offset, string path, int timeout = 10000)
        {
            string fullPath = TryGetShortPathName(Path.GetFullPath(path)).Replace("\\", "/");
            if (!File.Exists(fullPath))
            {
                throw new IOException("LoadAxfFile failed - file not found");
            }
            if ((await SendCmd($"load_image \"{EscapeTclString(fullPath)}\" 0x{offset:X} ihex", timeout)).Contains("bytes written at address") == false)
            {
                throw new IOException("LoadIHexFile failed");
            }
        }

        /// <summary>
        /// Puts a backslash before [, ], $, " and \ so the path stays literal inside a Tcl
        /// double-quoted word; for example C:/a[1]/f.axf becomes C:/a\[1\]/f.axf.
        /// </summary>
        protected static string EscapeTclString(string value)
        {
            return Regex.Replace(value, @"[\[\]$""\\]", @"\$0");
        }

        /// <summary>
        /// Kills and disposes the server process, which ends RunServerTask, then clears the TCP and
        /// mutex state. mDisposed is set last because CleanUpServerTask returns early once it is
        /// true, and errors from Kill and Dispose are ignored since the process may have exited or
        /// never started.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!mDisposed)
            {
                if (disposing)
                {
                    // Cleared first so output from the dying process does not reach subscribers.
                    DebugEvent = null;

                    try
                    {
                        ServerProcess?.Kill();
                    }
                    catch (Exception) { }
                    try
                    {
                        ServerProcess?.Dispose();
                    }
                    catch (Exception) { }

                    CleanUpTcp();
                    CleanUpServerTask();
                }

                mDisposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }

        /// <summary>
        /// An exception that carries only a message, which defaults to empty.
        /// </summary>
        public class SpecificAdapterNotFoundException : Exception
        {
            public SpecificAdapterNotFoundException(string msg = "")
                : base(msg)
            {

            }
        }

        //Workaround code for 260 Character limit of AddToPath in KEIL
        public static string TryGetShortPathName(string path)
        {
            // 1. Make the buffer big enough for a decent sized file path
            StringBuilder shortPath = new StringBuilder(512);

            // 2. Pass the buffer size into the native method so it doesn't overflow when it copies the short path to your buffer
            int result = GetShortPathName(path, shortPath, shortPath.Capacity);

            // 3. Check the result to see if it failed.
            //    If it failed, return the original path 
            //    If it succeeded
            //    - result == size of the buffer string, return the original path
            //    - result != size of the buffer string, return the short path.
            string shortPathName = shortPath.ToString();
            // If the 512-character buffer is too small, result is the needed size and differs from
            // the empty string's length, so the original path is kept; a result of 0 on failure
            // does the same.
            if (result == 0 || result != shortPathName.Length)
                return path;

            return shortPathName;
        }
    }

}
