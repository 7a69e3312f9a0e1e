/*
 * Declares bindings for three Windows calls that set the process's DPI awareness, with the enum
 * values they take.
 */
using System;
using System.Runtime.InteropServices;

namespace ASCOM.FLI
{
    public static class Win32
    {
        public enum PROCESS_DPI_AWARENESS
        {
            PROCESS_DPI_UNINITIALIZED = -1,
            PROCESS_DPI_UNAWARE = 0,
            PROCESS_SYSTEM_DPI_AWARE = 1,
            PROCESS_PER_MONITOR_DPI_AWARE = 2
        }

        /// <summary>
        /// The negative members match the pseudo-handle values Windows defines for these contexts,
        /// so the sign must survive the widening.
        /// </summary>
        public enum DPI_AWARENESS_CONTEXT
        {
            DPI_AWARENESS_CONTEXT_DEFAULT = 0,
            DPI_AWARENESS_CONTEXT_UNAWARE = -1,
            DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = -2,
            DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE = -3
        }

        /// <summary>
        /// SetLastError lets a caller read the failure code through Marshal.GetLastWin32Error after
        /// a false return.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetProcessDPIAware();

        /// <summary>
        /// Returns an HRESULT, where zero means success.
        /// </summary>
        [DllImport("shcore.dll", SetLastError = true)]
        public static extern int SetProcessDpiAwareness(PROCESS_DPI_AWARENESS awareness);

        /// <summary>
        /// The context is a handle, pointer-sized in a 64-bit process: pass (IntPtr)(int) of a
        /// DPI_AWARENESS_CONTEXT value.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);    
    }
}
