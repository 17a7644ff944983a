/*
 * Resolves the SID of the user who owns a process, given its id. The process is opened by id and
 * its access token is opened for query. A WindowsIdentity built on that token yields the SID
 * string. Any exception gives null, and is logged only when SSF_DEBUG is on. The token handle is
 * closed in every path that opened it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace IXVEVO.SSF.Common
{
    /// <summary>
    /// Defines the <see cref="ProcessAPI" />
    /// </summary>
    public static class ProcessAPI
    {
        private const uint TOKEN_QUERY = 0x0008;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Gets the SID of the user that owns the process
        /// </summary>
        /// <param name="pid">The process id</param>
        /// <returns>The string SID, or null when it can't be had</returns>
        public static string GetSidFromPid(int pid)
        {
            IntPtr token = IntPtr.Zero;
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    // A false return is not logged; it falls through to the null return.
                    if (OpenProcessToken(process.Handle, TOKEN_QUERY, out token))
                    {
                        using (WindowsIdentity identity = new WindowsIdentity(token))
                        {
                            return identity.User.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("GetSidFromPid failed: " + ex.Message);
                }
            }
            finally
            {
                // This also runs after the return inside the try, so the token is closed once the
                // identity has been disposed.
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }
            return null;
        }
    }
}
