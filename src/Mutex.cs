/*
 * Wraps a caller's action in a system-wide named kernel mutex, using kernel32 calls. Init creates
 * the mutex unowned, and MutexFunction opens it by the same name, waits up to one second, runs the
 * action, even when the wait timed out, then releases the mutex if it took it and closes the
 * handle.
 */
using System;
using System.Windows.Threading;

namespace VelvoVo
{
    internal class Mutex {
        private const int MUTEX_ALL_ACCESS = 0x1F0001;
        private const uint WAIT_OBJECT_0 = 0x00000000;
        private const uint WAIT_ABANDONED = 0x00000080;
        /// <summary>
        /// The Global\\ prefix puts the name in the global kernel namespace, so processes in other
        /// sessions share one mutex.
        /// </summary>
        private const string MutexName = "Global\\Access_USB_Sensors";

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr OpenMutex(int dwDesiredAccess, bool bInheritHandle, string lpName);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern bool ReleaseMutex(IntPtr hMutex);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Passing false for initial owner leaves the new mutex free, so the first wait in
        /// MutexFunction can take it.
        /// </summary>
        public static IntPtr Init() => CreateMutex(IntPtr.Zero, false, MutexName);
        public static void MutexFunction(Action toDo) {
            var handle = OpenMutex(MUTEX_ALL_ACCESS, false, MutexName);
            uint wait = WaitForSingleObject(handle, 1000);  // timeout if can't enter mutex
            try {
                toDo();
            } finally {
                // Only a mutex this thread took is released; the handle is closed either way.
                if (wait == WAIT_OBJECT_0 || wait == WAIT_ABANDONED) {
                    ReleaseMutex(handle);
                }
                CloseHandle(handle);
            }
        }
    }
}
