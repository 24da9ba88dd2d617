// Stand-in for the maker's Dorvara.Utilities.Runtime.PInvoke: the gdi32 declarations Dorvara.Gui names.
using System;
using System.Runtime.InteropServices;

namespace Dorvara.Utilities.Runtime.PInvoke
{
	public static class Gdi32
	{
		public enum TernaryRasterOperations : uint { SrcCopy = 0x00CC0020 }

		[DllImport("gdi32.dll")]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr gdiObject);

		[DllImport("gdi32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool BitBlt(IntPtr hdc, int x, int y, int width, int height, IntPtr hdcSource, int xSource, int ySource, TernaryRasterOperations rasterOperation);
	}
}
