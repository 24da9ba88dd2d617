/*
 * Drives each kind of node control in a row of a HostTree on a shown form, using presses, drags,
 * clicks, double-clicks and typed keys aimed at the control's centre. Add places a control in a
 * column, paints so that it gets bounds, and returns that centre. The Host subclass records, in
 * order, every value-change state the tree reports, so each test can assert the sequence an edit
 * produced, such as Begin, Update, End or a single Once. Text and date edits go through the
 * Windows Forms editor the tree opens as its child, which the tests find and type into directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Gui.NodeViews;
using Dorvara.Gui.NodeViews.Controls;
using Xunit;
using Control = Dorvara.Gui.NodeViews.Controls.Control;

namespace Dorvara.Gui.Tests
{
	/// <summary>The node controls in a Tree column, as a host shows them, on a form that has the focus.</summary>
	public class ControlTests : IDisposable
	{
		class Host : HostTree
		{
			public readonly List<string> Changes = new List<string>();

			/// <summary>
			/// Each report is stored as its enum name, so the assertions compare plain strings.
			/// </summary>
			public override void OnControlNodeValueChange(Control node, ChangeState changeState)
			{
				Changes.Add(changeState.ToString());
			}

			/// <summary>
			/// Only the double-click handler is called, with no single clicks before it.
			/// </summary>
			public void DoubleClick(Point p) { OnMouseDoubleClick(new MouseEventArgs(MouseButtons.Left, 2, p.X, p.Y, 0)); }
		}

		readonly Form form = new Form { Width = 400, Height = 300 };
		readonly Host tree = new Host();
		readonly Tree.TreeNode row = new Tree.TreeNode("Row");

		public ControlTests()
		{
			form.Controls.Add(tree);
			form.Show();
			tree.Nodes.Add(row);
		}

		public void Dispose() { form.Dispose(); }

		/// <summary>
		/// BodyBounds is mapped from the control to its row's view and then to the tree. For
		/// example, bounds of 100, 20, 60 by 16 give the centre 130, 28. The paint's result is
		/// disposed at once.
		/// </summary>
		Point Add(Control control, int column = 0)
		{
			row.Add(control, column);
			tree.Paint().Dispose();
			var bounds = row.LocalToControl(control.LocalToView(control.BodyBounds));
			return new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
		}

		/// <summary>
		/// Single throws unless exactly one Windows Forms TextBox is open, so every use also checks
		/// that one editor, and only one, is showing.
		/// </summary>
		System.Windows.Forms.TextBox Editor { get { return tree.Controls.OfType<System.Windows.Forms.TextBox>().Single(); } }

		/// <summary>
		/// The text is set directly, then the key is sent to the box's protected KeyPress handler:
		/// '\r' for Enter, 27 for Escape.
		/// </summary>
		static void Type(System.Windows.Forms.Control box, string text, char key)
		{
			box.Text = text;
			User.Raise(box, "OnKeyPress", new KeyPressEventArgs(key));
		}

		[Fact]
		public void SpinnerDragsResetsAndTakesTypedExpressions()
		{
			var spinner = new Spinner { Value = -5f, ValueDefault = 1f, ValueMaximum = 100f };
			var center = Add(spinner);

			tree.Press(center);
			tree.Move(new Point(center.X, center.Y - 20));
			tree.Release(new Point(center.X, center.Y - 20));
			// A 20-pixel drag upward from -5 is expected to add about 0.1, reported as Begin,
			// Update and End.
			Assert.InRange((float)spinner.Value, -4.95f, -4.85f);
			Assert.Equal(new[] { "Begin", "Update", "End" }, tree.Changes);

			var before = spinner.Value;
			tree.Press(center);
			tree.Move(new Point(center.X, center.Y - 20));
			// A right press during a left drag should cancel it. The value goes back to where the
			// drag began, even after more movement.
			tree.Press(center, MouseButtons.Right);
			tree.Move(new Point(center.X, center.Y - 30));
			tree.Release(new Point(center.X, center.Y - 30), MouseButtons.Right);
			Assert.Equal(before, spinner.Value);

			// A right press on its own resets the value to ValueDefault, 1.
			tree.Press(center, MouseButtons.Right);
			Assert.Equal(1f, spinner.Value);

			spinner.Units = Spinner.UnitsType.Percent;
			spinner.Value = 50f;
			tree.DoubleClick(center);
			Assert.True(Editor.Bounds.Contains(center));
			Assert.Equal("50.0%", Editor.Text);
			// "+=2" adds to the current value, so 50 becomes 52, shown as "52.0%" in Percent
			// units.
			Type(Editor, "+=2", '\r');
			Assert.Equal(52f, spinner.Value);
			Assert.Equal("52.0%", spinner.ValueString);

			tree.DoubleClick(center);
			// "value*" is not a complete expression. The value stays at 52, but the editor still
			// closes.
			Type(Editor, "value*", '\r');
			Assert.Equal(52f, spinner.Value);
			Assert.Empty(tree.Controls.OfType<System.Windows.Forms.TextBox>());
		}

		[Fact]
		public void SpinnerStepsWholeNumbersDatesAndSpans()
		{
			var count = new Spinner { Value = 10, ValueMinimum = 0 };
			var center = Add(count);
			tree.Press(center);
			tree.Move(new Point(center.X, center.Y + 100));
			tree.Release(new Point(center.X, center.Y + 100));
			// A 100-pixel drag downward from 10 stops at ValueMinimum, 0.
			Assert.Equal(0, count.Value);

			// With no minimum, a byte is held to its own range. Six pixels up from 250 gives 255,
			// and 20 pixels down from there gives 0. The values are compared as objects, so the
			// value must still be a byte, not an int.
			count.Value = (byte)250;
			count.ValueMinimum = null;
			tree.Press(center);
			tree.Move(new Point(center.X, center.Y - 6));
			tree.Release(new Point(center.X, center.Y - 6));
			Assert.Equal((byte)255, count.Value);
			tree.Press(center);
			tree.Move(new Point(center.X, center.Y + 20));
			tree.Release(new Point(center.X, center.Y + 20));
			Assert.Equal((byte)0, count.Value);

			count.Value = new DateTime(2024, 1, 1);
			tree.Press(center);
			tree.Move(new Point(center.X, center.Y - 10));
			tree.Release(new Point(center.X, center.Y - 10));
			// A drag upward on a DateTime moves it later.
			Assert.True((DateTime)count.Value > new DateTime(2024, 1, 1));
		}

		[Fact]
		public void TextBoxEditsCommitOnEnterCancelOnEscAndReportEachStep()
		{
			var box = new Dorvara.Gui.NodeViews.Controls.TextBox { Value = "old" };
			// A second row holding its own TextBox in the same column checks that the editor opens
			// over the right cell.
			tree.Columns.Add("Name", 150);
			tree.Columns.Add("Type", 100);
			var other = new Tree.TreeNode("Second");
			tree.Nodes.Add(other);
			other.Add(new Dorvara.Gui.NodeViews.Controls.TextBox(), 1);
			var center = Add(box, 1);

			tree.Click(center);
			Assert.True(Editor.Bounds.Contains(center));
			// The editor must stay over the cell after the tree is widened and repainted.
			tree.Width += 40;
			tree.Paint().Dispose();
			Assert.True(Editor.Bounds.Contains(center));
			Type(Editor, "new", '\r');
			Assert.Equal("new", box.Value);
			// In the default mode a committed edit is reported as a single Once.
			Assert.Equal("Once", tree.Changes.Last());

			// In BeginUpdateEndCancel mode, a skin change recolours the open editor. Escape then
			// puts back "new" and reports Begin, Update and Cancel.
			box.ValueChangeBehaviour = Control.ControlValueChangeBehaviour.BeginUpdateEndCancel;
			tree.Changes.Clear();
			tree.Click(center);
			tree.Skin.BackgroundColor = Color.DarkSlateGray;
			Assert.Equal(Color.DarkSlateGray, Editor.BackColor);
			Type(Editor, "typed", (char)27);
			Assert.Equal("new", box.Value);
			Assert.Equal(new[] { "Begin", "Update", "Cancel" }, tree.Changes);
		}

		[Fact]
		public void ListBoxShowsItsItemsAndAPickReachesTheHost()
		{
			var list = new Dorvara.Gui.NodeViews.Controls.ListBox();
			bool shown = false;
			// The handler refills the items each time the popup opens. Each item is a display name
			// paired with its value.
			list.BeforePopupShown += sender => {
				sender.Items.Clear();
				sender.Items.Add(Tuple.Create("Small", (object)1));
				sender.Items.Add(Tuple.Create("Large", (object)2));
			};
			list.PopupShown += sender => shown = true;
			tree.Press(Add(list));
			Assert.True(shown);

			// Choosing by name should set the index to 1 and the value to 2, reported as Once.
			list.SelectedItemName = "Large";
			Assert.Equal(1, list.SelectedItemIndex);
			Assert.Equal(2, list.Value);
			Assert.Equal("Once", tree.Changes.Last());

			// Once the chosen item is removed, the next paint should leave the value null.
			list.Items.RemoveAt(1);
			tree.Paint().Dispose();
			Assert.Null(list.Value);
		}

		[Fact]
		public void DateTimePickerReportsChangesAndEscPutsTheDateBack()
		{
			var picker = new Dorvara.Gui.NodeViews.Controls.DateTimePicker { Value = new DateTime(2024, 5, 1) };
			tree.Columns.Add("Name", 150);
			tree.Columns.Add("Modified", 160);
			var other = new Tree.TreeNode("Second");
			tree.Nodes.Add(other);
			other.Add(new Dorvara.Gui.NodeViews.Controls.DateTimePicker(), 1);
			// As with the text box, a second row with its own picker checks that the press opens
			// the editor over the right cell.
			var center = Add(picker, 1);
			tree.Press(center);
			var editor = tree.Controls.OfType<System.Windows.Forms.DateTimePicker>().Single();
			Assert.True(editor.Bounds.Contains(center));
			tree.Width += 40;
			tree.Paint().Dispose();
			Assert.True(editor.Bounds.Contains(center));
			// A date set in the editor reaches the node control at once and is reported as Update.
			editor.Value = new DateTime(2024, 6, 1);
			Assert.Equal(new DateTime(2024, 6, 1), picker.Value);
			Assert.Equal("Update", tree.Changes.Last());

			// Escape restores the date the edit began with and closes the editor.
			User.Raise(editor, "OnKeyPress", new KeyPressEventArgs((char)27));
			Assert.Equal(new DateTime(2024, 5, 1), picker.Value);
			Assert.Empty(tree.Controls.OfType<System.Windows.Forms.DateTimePicker>());
		}

		[Fact]
		public void FilePickerTakesThePathTheHandlerChose()
		{
			var picker = new FilePicker();
			// The handler sets a fixed path and returns true. The test expects the picker to take
			// that path and report it as Once.
			picker.PickFileHandler = (string initial, string extensions, out string result) => { result = "/tmp/chosen.txt"; return true; };
			tree.Press(Add(picker));
			Assert.Equal("/tmp/chosen.txt", picker.Value);
			Assert.Equal("Once", tree.Changes.Last());
		}

		[Fact]
		public void DragSurfaceBeginsADragPastTwoPixels()
		{
			var surface = new DragSurface();
			int drags = 0;
			surface.BeginDrag += () => drags++;
			var center = Add(surface);
			tree.Press(center);
			// A move of 2 pixels starts no drag. The move to 3 pixels starts exactly one, and the
			// release adds none.
			tree.Move(new Point(center.X + 2, center.Y));
			Assert.Equal(0, drags);
			tree.Move(new Point(center.X + 3, center.Y));
			tree.Release(new Point(center.X + 3, center.Y));
			Assert.Equal(1, drags);
		}

		[Fact]
		public void TabDetectingTextBoxRaisesTabKeyDown()
		{
			var box = new TabDetectingTextBox();
			int tabs = 0;
			box.TabKeyDown += sender => tabs++;
			User.PressTab(box);
			// One Tab press should raise TabKeyDown exactly once.
			Assert.Equal(1, tabs);
		}
	}
}
