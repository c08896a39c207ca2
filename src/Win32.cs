/*
 * Declares the user32 and kernel32 entry points this program calls through P/Invoke, with the
 * message, scroll, style and class-style constants passed to them. GetClassLongPtr and
 * SetClassLongPtr choose the 64-bit or 32-bit export at run time from the process pointer size.
 * The structs use sequential layout so their fields line up with the native layouts in declaration
 * order.
 */
using System;
using System.Runtime.InteropServices;

namespace MonoScan
{
	/// <summary>
	/// Windows API declarations (user32, kernel32) and their constants. On Linux the stand-ins
	/// libuser32.so and libkernel32.so (stubs/Win32) answer these entry points.
	/// </summary>
	public static class Win32
	{
		/// <summary>
		/// GCL_STYLE is the index passed to GetClassLongPtr or SetClassLongPtr to read or write the
		/// class style, where the CS_ bits are combined.
		/// </summary>
		public const int GCL_STYLE = -26;
		public const int CS_VREDRAW = 0x0001;
		public const int CS_HREDRAW = 0x0002;

		/// <summary>
		/// Both window-position messages carry a pointer to a WINDOWPOS in lParam.
		/// </summary>
		public const int WM_WINDOWPOSCHANGING = 0x0046;
		public const int WM_WINDOWPOSCHANGED = 0x0047;
		public const int WM_SETREDRAW = 0x000B;
		public const int WM_VSCROLL = 0x0115;
		public const int WM_POWERBROADCAST = 0x0218;

		public const uint SWP_NOSIZE = 0x0001;

		/// <summary>
		/// These scroll codes arrive in the low word of WM_VSCROLL's wParam.
		/// </summary>
		public const int SB_LINEUP = 0;
		public const int SB_LINEDOWN = 1;
		public const int SB_PAGEUP = 2;
		public const int SB_PAGEDOWN = 3;
		public const int SB_THUMBTRACK = 5;

		/// <summary>
		/// SCROLLINFO mask bits.
		/// </summary>
		public static class SIF
		{
			/// <summary>
			/// The bits are ORed into SCROLLINFO.Mask. For example, RANGE | PAGE | POS is 0x0007.
			/// </summary>
			public const uint RANGE = 0x0001;
			public const uint PAGE = 0x0002;
			public const uint POS = 0x0004;
			public const uint DISABLENOSCROLL = 0x0008;
			public const uint TRACKPOS = 0x0010;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SCROLLINFO
		{
			/// <summary>
			/// Size must be set to the struct's byte size before the call. Seven four-byte fields
			/// make 28.
			/// </summary>
			public uint Size;
			public uint Mask;
			public int Min;
			public int Max;
			public uint Page;
			public int Pos;
			public int TrackPos;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct WINDOWPOS
		{
			/// <summary>
			/// The two IntPtr fields make this struct 28 bytes in a 32-bit process and 40 bytes in
			/// a 64-bit one, after padding.
			/// </summary>
			public IntPtr hwnd;
			public IntPtr hwndInsertAfter;
			public int x;
			public int y;
			public int cx;
			public int cy;
			public uint flags;
		}

		/// <summary>
		/// GetClassLongPtrW exists only in 64-bit user32; 32-bit processes call GetClassLongW.
		/// </summary>
		public static IntPtr GetClassLongPtr(IntPtr hWnd, int index)
		{
			// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
			if (IntPtr.Size == 8)
				return GetClassLongPtr64(hWnd, index);
			return new IntPtr(GetClassLong32(hWnd, index));
		}

		public static IntPtr SetClassLongPtr(IntPtr hWnd, int index, IntPtr newLong)
		{
			if (IntPtr.Size == 8)
				return SetClassLongPtr64(hWnd, index, newLong);
			// ToInt32 narrows the value to the 32-bit export's int argument. The previous class
			// value is returned.
			return new IntPtr(SetClassLong32(hWnd, index, newLong.ToInt32()));
		}

		[DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
		private static extern IntPtr GetClassLongPtr64(IntPtr hWnd, int index);

		[DllImport("user32.dll", EntryPoint = "GetClassLongW")]
		private static extern uint GetClassLong32(IntPtr hWnd, int index);

		[DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
		private static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int index, IntPtr newLong);

		[DllImport("user32.dll", EntryPoint = "SetClassLongW")]
		private static extern uint SetClassLong32(IntPtr hWnd, int index, int newLong);

		[DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
		public static extern IntPtr FindWindow(string className, string windowName);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EndDialog(IntPtr hDlg, IntPtr result);

		/// <summary>
		/// UIntPtr and IntPtr keep wParam and lParam pointer-sized for both process sizes.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "SendMessageW")]
		public static extern IntPtr SendMessage(IntPtr hWnd, int msg, UIntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		public static extern int SetScrollInfo(IntPtr hWnd, int bar, ref SCROLLINFO scrollInfo, [MarshalAs(UnmanagedType.Bool)] bool redraw);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetScrollInfo(IntPtr hWnd, int bar, out SCROLLINFO scrollInfo);

		[DllImport("user32.dll")]
		public static extern int ScrollWindowEx(IntPtr hWnd, int dx, int dy, ref RECT scroll, ref RECT clip,
			IntPtr hrgnUpdate, out RECT update, uint flags);

		// "kernel32" without ".dll": Mono's own config maps the name "kernel32.dll" to its runtime,
		// which lacks these entry points, while "kernel32" reaches kernel32.dll on Windows and
		// libkernel32.so here.
		[DllImport("kernel32")]
		public static extern uint GetTickCount();

		/// <summary>
		/// The return value is the previous execution state, or 0 when the call fails.
		/// </summary>
		[DllImport("kernel32")]
		public static extern uint SetThreadExecutionState(uint flags);
	}

	/// <summary>
	/// Scroll bar identifiers.
	/// </summary>
	public static class SB
	{
		/// <summary>
		/// This is the bar argument for GetScrollInfo and SetScrollInfo.
		/// </summary>
		public const int VERT = 1;
	}

	/// <summary>
	/// Window styles.
	/// </summary>
	public static class WS
	{
		/// <summary>
		/// These bits are ORed into a window's style.
		/// </summary>
		public const int BORDER = 0x00800000;
		public const int VSCROLL = 0x00200000;
	}

	/// <summary>
	/// Extended window styles.
	/// </summary>
	public static class WS_EX
	{
		public const int CLIENTEDGE = 0x00000200;
	}

	/// <summary>
	/// ScrollWindowEx flags.
	/// </summary>
	public static class WSW
	{
		/// <summary>
		/// This flag tells ScrollWindowEx to invalidate the area that scrolling uncovers.
		/// </summary>
		public const uint INVALIDATE = 0x0002;
	}
}
