using System;
using System.Windows.Forms;

namespace Dorvara.Gui.NodeViews.Controls
{
	public class TabDetectingTextBox : System.Windows.Forms.TextBox
	{
		public TabDetectingTextBox()
		{
		}
		
		#region TabKeyDown event
		public event Action<TabDetectingTextBox> TabKeyDown;
		
		/// <summary>
		/// 0x0100 is WM_KEYDOWN; the event is raised before normal processing, so Tab still moves
		/// focus afterwards.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if(msg.Msg == 0x0100 && msg.WParam == (IntPtr)Keys.Tab)
			{
				if(TabKeyDown != null)
					TabKeyDown(this);
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
		
		/// <summary>
		/// Utility method to simulate a textbox being typed into from elsewhere, e.g. max script code
		/// </summary>
		public void InvokeKeyPress(KeyPressEventArgs e)
		{
			this.OnKeyPress(e);
		}
		#endregion
		
	}
}
