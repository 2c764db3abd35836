/*
 * Serializes instances of the program through one named Windows mutex. The constructor opens or
 * creates it and, when another process created it first, brings the other processes with the same
 * executable name forward and then blocks until the mutex is released to it. release, which
 * Dispose also runs, gives up the mutex and closes the handle, and acquire(true) can take it again
 * with retries.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace TalriVia {
  // Prohibit multiple copies of application running at once
  // (mutex name is shared between instances, do not change!)
  internal class APP_SINGLE_FILE : IDisposable {
    private const int ERROR_ALREADY_EXISTS = 183;
    private IntPtr loaded_mutex = IntPtr.Zero;

    public APP_SINGLE_FILE() {
      // A single attempt; whether this process got ownership is decided by the error code checked
      // next, because for an existing named mutex the initial-owner request is ignored.
      acquire(false);
      if (loaded_mutex != IntPtr.Zero) {
        if (Marshal.GetLastWin32Error() == ERROR_ALREADY_EXISTS) {
          try {
            foreach (Process proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Application.ExecutablePath))) {
              if (proc.Id != Process.GetCurrentProcess().Id) {
                Program.SetForegroundWindow(proc.MainWindowHandle);
              }
            }
          } catch { }
        }
        // uint.MaxValue is the Win32 INFINITE timeout, so this waits with no time limit until the
        // holder releases the mutex.
        KERNEL32_IMPORTS.WaitForSingleObject(loaded_mutex, uint.MaxValue);
      }
    }

    public void acquire(bool retry_to_take_ownership) {
      const int RETRIES = 5;
      for (int i = 0; i < RETRIES; i++) {
        loaded_mutex = KERNEL32_IMPORTS.CreateMutex(IntPtr.Zero, true, "DOC-VDH6VGCFQNJL6DUJ");
        if (!retry_to_take_ownership) {
          break;
        }
        // Stops only on a newly created mutex; otherwise the handle is closed and another try
        // follows half a second later, and after five misses loaded_mutex is left at zero with
        // nothing held.
        if (loaded_mutex != IntPtr.Zero && Marshal.GetLastWin32Error() != ERROR_ALREADY_EXISTS) {
          break;
        }
        release();
        Thread.Sleep(500); // 0.5 seconds
      }
    }

    public void release() {
      if (loaded_mutex != IntPtr.Zero) {
        KERNEL32_IMPORTS.ReleaseMutex(loaded_mutex);
        KERNEL32_IMPORTS.CloseHandle(loaded_mutex);
        loaded_mutex = IntPtr.Zero;
      }
    }

    public void Dispose() {
      release();
    }
  }
}
