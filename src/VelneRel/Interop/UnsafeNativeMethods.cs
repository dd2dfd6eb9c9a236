/*
 * Imports user32's AllowSetForegroundWindow; when it returns false, Marshal.GetLastWin32Error
 * gives the error.
 */
namespace VelneRel
{
    using System.Runtime.InteropServices;

    internal static class UnsafeNativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);
    }
}
