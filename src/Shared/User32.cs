/*
 * Declares window functions from user32.dll through P/Invoke, plus small helpers that fill a
 * buffer or struct and return a plain value. Every import sets SetLastError, so after a failed
 * call the Win32 error can be read with Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Shared
{
    internal static class User32
    {
        /// <summary>
        /// Value for ShowWindow that restores a minimized or maximized window to its normal size
        /// and position.
        /// </summary>
        public const int SW_RESTORE = 9;

        #region API

        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow", SetLastError = true)]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll", EntryPoint = "AttachThreadInput", SetLastError = true)]
        public static extern bool AttachThreadInput(int idAttach, int idAttachTo, bool fAttach);

        [DllImport("user32.dll", EntryPoint = "BringWindowToTop", SetLastError = true)]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow", SetLastError = true)]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll", EntryPoint = "GetWindowText", SetLastError = true)]
        public static extern bool GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// Returns the thread id and writes the owning process id to lpdwProcessId.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", SetLastError = true)]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll", EntryPoint = "IsIconic", SetLastError = true)]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow", SetLastError = true)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowWindow", SetLastError = true)]
        public static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "GetParent", SetLastError = true)]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible", SetLastError = true)]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// GetWindow index that returns the owner window.
        /// </summary>
        public const int GW_OWNER = 4;
        [DllImport("user32.dll", EntryPoint = "GetWindow", SetLastError = true)]
        public static extern IntPtr GetWindow(IntPtr hWnd, int nIndex);

        #region GetClassName

        /// <summary>
        /// Kept private; callers use GetWindowClassName.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetClassName", SetLastError = true)]
        private static extern Boolean GetClassName(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        #endregion // GetClassName

        #region RECT

        /// <summary>
        /// Field order follows the Win32 RECT layout that GetWindowRect fills in.
        /// </summary>
        public struct RECT
        {
            internal int left;
            internal int top;
            internal int right;
            internal int bottom;
        }

        #endregion // RECT

        #endregion // API

        #region GetWindowThreadId

        /// <summary>
        /// Discards the process id and returns only the creating thread's id, which is 0 for an
        /// invalid window.
        /// </summary>
        public static int GetWindowThreadId(IntPtr hWnd)
        {
            return GetWindowThreadProcessId(hWnd, out _);
        }

        #endregion // GetWindowThreadId

        #region GetWindowClassName

        /// <summary>
        /// Uses a 256-character buffer, so longer names are cut to fit. The return value is
        /// ignored, so a failed call yields an empty string.
        /// </summary>
        public static String GetWindowClassName(IntPtr hWnd)
        {
            var className = new StringBuilder(256);
            GetClassName(hWnd, className, className.Capacity);
            return className.ToString();
        }

        #endregion // GetWindowClassName

        #region GetWindowWidth

        /// <summary>
        /// Width is right minus left in screen coordinates. For example, left 100 and right 740
        /// give 640.
        /// </summary>
        public static int GetWindowWidth(IntPtr hWnd)
        {
            RECT rect;
            GetWindowRect(hWnd, out rect);
            return rect.right - rect.left;
        }

        #endregion // GetWindowWidth

        #region GetWindowText

        /// <summary>
        /// Uses the same 256-character buffer, so longer titles are truncated. A failed call leaves
        /// the buffer empty and returns an empty string.
        /// </summary>
        public static String GetWindowText(IntPtr hWnd)
        {
            var text = new StringBuilder(256);
            GetWindowText(hWnd, text, text.Capacity);
            return text.ToString();
        }

        #endregion // GetWindowText
    }
}
