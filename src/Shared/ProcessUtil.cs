/*
 * Finds another running copy of a program and brings its window to the front.
 * IsPreviousInstanceRunning looks in the same session for a process with the same name started
 * from the same file. IsIllustratorRunning looks in a given session for any process whose
 * executable lies under the software folder but outside its Staging subfolder. Both hand a match
 * to NotifyUserThatAppIsRunning, the second only when notifyUser is set. Both depend on
 * GetProcessFilePath, whose null for an unreadable process means no match.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Shared
{
    internal static class ProcessUtil
    {
        public static bool IsPreviousInstanceRunning(Process currentProcess)
        {
            var currentFilePath = GetProcessFilePath(currentProcess);
            // Paths are compared ignoring case, as Windows paths are. The current process itself
            // is excluded by Id, and an unreadable path gives null, which doesn't match a readable
            // current path.
            var previousInstance = Process.GetProcessesByName(currentProcess.ProcessName).
                                           FirstOrDefault(process =>
                                                          (process.Id != currentProcess.Id) &&
                                                          (process.SessionId == currentProcess.SessionId) &&
                                                          string.Equals(GetProcessFilePath(process), currentFilePath,
                                                                        StringComparison.InvariantCultureIgnoreCase));
            if (previousInstance == null)
                return false;

            NotifyUserThatAppIsRunning(previousInstance);
            return true;
        }

        public static bool IsIllustratorRunning(int sessionId, string softwareLocation, bool notifyUser)
        {
            // The Launcher in Staging is left to the bootstrapper's own checks.
            var softwareFolder = softwareLocation.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // For softwareLocation C:\Data\ZXpress, with or without a trailing separator, this
            // gives C:\Data\ZXpress\ and C:\Data\ZXpress\Staging\. The trailing separator keeps
            // C:\Data\ZXpressOld\app.exe from matching.
            var stagingFolder = Path.Combine(softwareFolder, "Staging") + Path.DirectorySeparatorChar;
            var illustratorProcess = Process.GetProcesses().
                                             FirstOrDefault(process =>
                                                            {
                                                                // The session is checked first, so module paths are
                                                                // read only for processes in the asked session.
                                                                if (process.SessionId != sessionId)
                                                                    return false;
                                                                var filePath = GetProcessFilePath(process);
                                                                return (filePath != null) &&
                                                                       filePath.StartsWith(softwareFolder, StringComparison.InvariantCultureIgnoreCase) &&
                                                                       !filePath.StartsWith(stagingFolder, StringComparison.InvariantCultureIgnoreCase);
                                                            });
            if (illustratorProcess == null)
                return false;

            if (notifyUser)
                NotifyUserThatAppIsRunning(illustratorProcess);
            return true;
        }

        public static void NotifyUserThatAppIsRunning(Process process)
        {
            var windowHandle = process.MainWindowHandle;
            // A process without a main window, such as one still starting or with its window
            // hidden, has a zero handle and is left as it is.
            if (windowHandle == IntPtr.Zero)
                return;

            if (User32.IsIconic(windowHandle))
                User32.ShowWindow(windowHandle, User32.SW_RESTORE);

            User32.AllowSetForegroundWindow(process.Id);
            var foregroundThreadId = User32.GetWindowThreadId(User32.GetForegroundWindow());
            var windowThreadId = User32.GetWindowThreadId(windowHandle);
            // Attaching the foreground window's input thread to the target window's thread is
            // meant to let SetForegroundWindow take effect. The threads are attached only when
            // they differ.
            var isAttached = (foregroundThreadId != windowThreadId) && User32.AttachThreadInput(foregroundThreadId, windowThreadId, true);
            try
            {
                User32.SetForegroundWindow(windowHandle);
                User32.BringWindowToTop(windowHandle);
            }
            finally
            {
                // Only an attachment that succeeded is undone, and finally undoes it even if
                // bringing the window forward throws.
                if (isAttached)
                    User32.AttachThreadInput(foregroundThreadId, windowThreadId, false);
            }
        }

        // Another user's or a system process can't be read; that gives null rather than a throw.
        public static string GetProcessFilePath(Process process)
        {
            try
            {
                return process.MainModule.FileName;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
