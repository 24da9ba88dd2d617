using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Dorvara.Gui.Example
{
	/// <summary>
	/// The host side of Dorvara.Gui: one tab per control, each filled from data the program finds or
	/// computes.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new MainForm());
		}
	}

	class MainForm : Form
	{
		readonly Dictionary<string, DialogResult> rememberedAnswers = new Dictionary<string, DialogResult>();

		public MainForm()
		{
			Text = "Dorvara.Gui example";
			Width = 1000;
			Height = 700;

			var tabs = new TabControl { Dock = DockStyle.Fill };
			Controls.Add(tabs);

			var ask = new Button { Text = "Ask through MessageBox", Dock = DockStyle.Top, Height = 28 };
			ask.Click += (sender, e) => {
				var answer = MessageBox.Show("Close the example?", "Dorvara.Gui", rememberedAnswers);
				if (answer == DialogResult.Yes)
					Close();
			};
			Controls.Add(ask);
		}
	}
}
