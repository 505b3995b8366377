using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace OpenOCD
{
    /// <summary>
    /// Keeps the child processes this process starts and kills those still running when this
    /// process exits, so an openocd server never outlives its owner.
    /// </summary>
    public static class ChildProcessTracker
    {
        static readonly List<Process> mProcesses = new List<Process>();

        static ChildProcessTracker()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => KillAll();
        }

        public static void AddProcess(Process process)
        {
            lock (mProcesses)
            {
                mProcesses.Add(process);
            }
        }

        static void KillAll()
        {
            lock (mProcesses)
            {
                foreach (Process process in mProcesses)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception) { }
                }
                mProcesses.Clear();
            }
        }
    }
}
