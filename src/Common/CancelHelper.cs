/*
 * Coordinates copies of the same executable through empty marker files named after a process id in
 * the current directory. CheckProcess creates one for every other running process with the same
 * name, and each process's IsCancelled getter looks for the file carrying its own id, so the
 * signal only reaches copies sharing that directory. CheckProcess also starts the debug log,
 * adding the process id to its name when another copy is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.SSF.Common;

namespace SolutionFinder
{
    class CancelHelper
    {
        private static bool _isCancelled;

        internal static bool CheckProcess()
        {
            Process curr = Process.GetCurrentProcess();
            bool isOnlyOne = true;
            foreach (Process p in Process.GetProcessesByName(curr.ProcessName))
            {
                if (p.Id != curr.Id)
                {
                    isOnlyOne = false;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Save cancel flag to the SolutionFinder process." + p.Id);
                    }
                    string filePath = Path.Combine(Environment.CurrentDirectory, p.Id.ToString());
                    if (!File.Exists(filePath))
                    {
                        File.Create(filePath).Close();
                    }
                }
            }
            if (isOnlyOne)
            {
                DebugLog.Init("SolutionFinder");
            }
            else
            {
                DebugLog.Init("SolutionFinder" + curr.Id);
            }
            return isOnlyOne;
        }

        internal static bool IsCancelled
        {
            get
            {
                // Once true the flag stays latched; while it is false, each read checks again for
                // this process's marker file.
                if (!_isCancelled)
                {
                    _isCancelled = File.Exists(Path.Combine(Environment.CurrentDirectory, Process.GetCurrentProcess().Id.ToString()));
                }
                return _isCancelled;
            }
            set
            {
                _isCancelled = value;
                // Clearing the flag deletes this process's marker file, and delete errors are
                // ignored; setting it true writes no file.
                if (!_isCancelled)
                {
                    try
                    {
                        File.Delete(Path.Combine(Environment.CurrentDirectory, Process.GetCurrentProcess().Id.ToString()));
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
