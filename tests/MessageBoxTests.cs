/*
 * Checks that the custom MessageBox remembers a ticked answer under its message text and returns
 * it later without showing the box again. A timer answers the dialog while Show waits, ticking
 * "No" with the checkbox set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// WinForms controls are driven from one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvara.Gui.Tests
{
	public class MessageBoxTests
	{
		[Fact]
		public void TickedAnswerIsRememberedAndReturnedWithoutShowing()
		{
			var answers = new Dictionary<string, DialogResult>();
			int shown = 0;
			// The Tick runs on the message loop that the waiting Show keeps pumping, so the
			// handler can find the open box and answer it.
			var timer = new Timer { Interval = 50 };
			timer.Tick += (sender, e) => {
				var box = Application.OpenForms.OfType<MessageBox>().FirstOrDefault();
				if (box == null)
					return;
				shown++;
				Assert.Contains(box.Controls.OfType<Label>(), label => label.Text == "Delete it?");
				box.Controls.OfType<CheckBox>().Single().Checked = true;
				box.Controls.OfType<Button>().Single(button => button.Text == "No").PerformClick();
			};
			timer.Start();

			Assert.Equal(DialogResult.No, MessageBox.Show("Delete it?", "Files", answers));
			// Same text under another title: the stored answer is returned and the box is not
			// shown, so shown stays 1.
			Assert.Equal(DialogResult.No, MessageBox.Show("Delete it?", "Other title", answers));
			timer.Dispose();

			Assert.Equal(1, shown);
			Assert.Equal(DialogResult.No, answers["Delete it?"]);
		}
	}
}
