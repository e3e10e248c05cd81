/*
 * Ends the Windows session through ExitWindowsEx with the caller's flags (2: restart), after
 * enabling the shutdown privilege in this process's token.
 */
using System;
using System.Runtime.InteropServices;

namespace VelvoVo
{
    internal static class WindowsRestart
    {
        private const int SE_PRIVILEGE_ENABLED = 0x00000002;
        private const int TOKEN_QUERY = 0x00000008;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        /// <summary>
        /// Mirrors TOKEN_PRIVILEGES holding a single LUID-and-attributes entry; Pack = 1 puts the
        /// fields at offsets 0, 4 and 12, 16 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, ref IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, ref long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref TokPriv1Luid newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(int flags, int reason);

        /// <summary>
        /// Opens this process's token, looks up the shutdown privilege's LUID, enables it, and then
        /// calls ExitWindowsEx. The privilege has to be enabled before ExitWindowsEx, which
        /// otherwise refuses to end the session.
        /// </summary>
        public static void DoExitWin(int flags)
        {
            IntPtr token = IntPtr.Zero;
            // Count = 1 tells AdjustTokenPrivileges that one entry follows; Luid is filled in by
            // the lookup below.
            TokPriv1Luid privilege = new TokPriv1Luid { Count = 1, Attr = SE_PRIVILEGE_ENABLED };

            OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref token);
            // A null system name looks the privilege up on the local machine.
            LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref privilege.Luid);
            // disableAll false changes only the given entry; a zero buffer length and null
            // pointers mean the previous state is not returned.
            AdjustTokenPrivileges(token, false, ref privilege, 0, IntPtr.Zero, IntPtr.Zero);
            // The reason code is 0.
            ExitWindowsEx(flags, 0);
        }
    }
}
