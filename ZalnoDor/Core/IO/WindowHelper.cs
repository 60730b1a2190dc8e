/*
 * Reads a window's title and brings a process's window forward, both by mapping a handle to a
 * Windows Forms control. A handle with no control yields an empty title or false.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace ZalnoDor.Core.IO
{
    /// <summary>
    /// Window title and activation through Windows Forms: only windows of this process can be reached.
    /// </summary>
    public static class WindowHelper
    {
        public static string GetWindowTitle(IntPtr windowHandle)
        {
            return Control.FromHandle(windowHandle)?.Text ?? string.Empty;
        }

        public static bool ActivateProcessWindow(int processId, IntPtr registeredWindowHandle)
        {
            using var process = Process.GetProcessById(processId);
            // A registered handle wins, and the process's main window handle is the fallback when
            // none was given.
            var handle = registeredWindowHandle != IntPtr.Zero ? registeredWindowHandle : process.MainWindowHandle;
            var form = Control.FromHandle(handle)?.FindForm();
            if (form == null)
                return false;

            // A minimized form is put back to Normal before activation, while a maximized one
            // keeps its state.
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.Activate();
            return true;
        }
    }
}
