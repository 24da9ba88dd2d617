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
	}
}
