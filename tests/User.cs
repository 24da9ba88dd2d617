using System;
using System.Reflection;
using System.Windows.Forms;

namespace Dorvara.Gui.Tests
{
	/// <summary>What a user's keys and clicks raise in a WinForms control, for controls the tests do not subclass.</summary>
	static class User
	{
		public static void Raise(System.Windows.Forms.Control control, string method, EventArgs e)
		{
			typeof(System.Windows.Forms.Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
		}

		public static void PressTab(System.Windows.Forms.TextBox box)
		{
			var message = Message.Create(box.Handle, 0x0100, (IntPtr)Keys.Tab, IntPtr.Zero);
			typeof(System.Windows.Forms.TextBox).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { message, Keys.Tab });
		}

		/// <summary>A left click at p: the button goes down and up through the control's window procedure.</summary>
		public static void Click(System.Windows.Forms.Control control, System.Drawing.Point p)
		{
			var wndProc = typeof(System.Windows.Forms.Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
			foreach (int msg in new[] { 0x0201, 0x0202 })
				wndProc.Invoke(control, new object[] { Message.Create(control.Handle, msg, (IntPtr)(msg == 0x0201 ? 1 : 0), (IntPtr)(p.Y << 16 | p.X)) });
		}
	}
}
