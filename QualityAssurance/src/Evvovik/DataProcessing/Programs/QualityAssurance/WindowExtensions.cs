using System;
using System.Windows;
using System.Windows.Interop;

namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    /// <summary>
    /// Lets a WPF window own Windows Forms dialogs.
    /// </summary>
    public static class WindowExtensions
    {
        /// <summary>The window's handle as a Windows Forms owner.</summary>
        public static System.Windows.Forms.IWin32Window GetIWin32Window(this Window window)
        {
            return new Win32Window(new WindowInteropHelper(window).Handle);
        }

        private sealed class Win32Window : System.Windows.Forms.IWin32Window
        {
            public Win32Window(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }
    }
}
