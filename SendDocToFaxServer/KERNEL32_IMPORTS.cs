using System;
using System.Runtime.InteropServices;

namespace TalriVia {
  // The kernel32 mutex calls APP_SINGLE_FILE makes
  internal static class KERNEL32_IMPORTS {
    /// <summary>
    /// SetLastError = true lets callers read the Win32 failure code with Marshal.GetLastWin32Error
    /// after a failed call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool ReleaseMutex(IntPtr hMutex);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr hObject);
  }
}
