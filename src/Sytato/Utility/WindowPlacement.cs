/*
 * Reads and writes a window's show state and normal-position rectangle through the Win32
 * GetWindowPlacement and SetWindowPlacement calls. FromWindow copies the native structure into the
 * settable properties. ApplyToWindow first reads the window's current placement, so the fields set
 * nowhere here, such as the minimized and maximized positions, keep their values. It then
 * overwrites the show state and the rectangle. Every failing native call throws a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Sytato.Utility.Windows
{
	[Flags]
	public enum WindowPlacementFlags
	{
		None = 0,
		/// <summary>
		/// Keeps the window's current size while applying the saved position.
		/// </summary>
		KeepSize = 1,
	}

	/// <summary>
	/// The show state and normal position of a window (Win32 WINDOWPLACEMENT); XML-serializable so that it
	/// can be stored in application settings.
	/// </summary>
	public class WindowPlacement
	{
		public int ShowCommand { get; set; }
		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }

		public static WindowPlacement FromWindow(IntPtr hWnd)
		{
			NativeWindowPlacement wp = GetPlacement(hWnd);
			return new WindowPlacement { ShowCommand = wp.showCmd, Left = wp.rcNormalPosition.left, Top = wp.rcNormalPosition.top,
				Right = wp.rcNormalPosition.right, Bottom = wp.rcNormalPosition.bottom };
		}

		public void ApplyToWindow(IntPtr hWnd, WindowPlacementFlags flags)
		{
			NativeWindowPlacement wp = GetPlacement(hWnd);
			int nWidth = Right - Left, nHeight = Bottom - Top;
			// With KeepSize, the saved left and top are used, but the width and height come from
			// the window's current normal rectangle. For example, saved (100,100)-(500,400) on a
			// window that is now 300 by 200 gives (100,100)-(400,300).
			if ((flags & WindowPlacementFlags.KeepSize) != 0)
			{
				nWidth = wp.rcNormalPosition.right - wp.rcNormalPosition.left;
				nHeight = wp.rcNormalPosition.bottom - wp.rcNormalPosition.top;
			}
			wp.flags = 0;
			// A window saved while minimized is restored to its normal state.
			wp.showCmd = ShowCommand == c_nShowMinimized ? c_nShowNormal : ShowCommand;
			wp.rcNormalPosition = new NativeRect { left = Left, top = Top, right = Left + nWidth, bottom = Top + nHeight };
			if (!SetWindowPlacement(hWnd, ref wp))
				throw new Win32Exception();
		}

		private static NativeWindowPlacement GetPlacement(IntPtr hWnd)
		{
			// GetWindowPlacement expects length to hold the size of the structure before it is
			// called.
			var wp = new NativeWindowPlacement { length = Marshal.SizeOf(typeof(NativeWindowPlacement)) };
			if (!GetWindowPlacement(hWnd, ref wp))
				throw new Win32Exception();
			return wp;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct NativeRect
		{
			public int left, top, right, bottom;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct NativeWindowPlacement
		{
			public int length, flags, showCmd;
			public int ptMinX, ptMinY, ptMaxX, ptMaxY;
			public NativeRect rcNormalPosition;
		}

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool GetWindowPlacement(IntPtr hWnd, ref NativeWindowPlacement lpwndpl);

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool SetWindowPlacement(IntPtr hWnd, ref NativeWindowPlacement lpwndpl);

		/// <summary>
		/// These are the Win32 show commands for a normal window and for a minimized window.
		/// </summary>
		private const int c_nShowNormal = 1;
		private const int c_nShowMinimized = 2;
	}
}
