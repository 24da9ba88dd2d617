/*
 * Tests the context menu with a search bar against a fixed list of five names. UpdateSearchItems
 * returns the names that start with the search text, ignoring case, and each pick is appended to
 * picked. Before each test the menu is shown and its search box focused. Keys and clicks are
 * raised through User.Raise on the search combo box and on the result list, which is reached as
 * the menu's second item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Dorvara.Gui.Tests
{
	public class SearchMenuTests : IDisposable
	{
		static readonly string[] Names = { "Folder", "Font", "Form", "Format", "Table" };

		readonly ContexMenuStripWithSearchBar menu = new ContexMenuStripWithSearchBar();
		readonly List<string> picked = new List<string>();

		public SearchMenuTests()
		{
			menu.UpdateSearchItems += sender => Names.Where(name => name.StartsWith(sender.SearchText, StringComparison.OrdinalIgnoreCase))
				.Select(name => new ContexMenuStripWithSearchBar.SearchItem { Text = name, Description = "The " + name + " type" }).ToArray();
			menu.SearchItemSelected += item => picked.Add(item.Text);
			menu.Show(new Point(50, 50));
			menu.FocusSearchBox();
		}

		public void Dispose() { menu.Dispose(); }

		ListBox List { get { return (ListBox)((ToolStripControlHost)menu.Items[1]).Control; } }

		void Type(string text) { menu.SearchBox.ComboBox.Text = text; }

		void Key(Keys key) { User.Raise(menu.SearchBox.ComboBox, "OnKeyDown", new KeyEventArgs(key)); }

		void Press(char key) { User.Raise(menu.SearchBox.ComboBox, "OnKeyPress", new KeyPressEventArgs(key)); }

		void Click(int row)
		{
			// The point is 2 pixels inside the row's top-left corner. Down, up and click are
			// raised in the order a real click produces them.
			var point = List.GetItemRectangle(row).Location + new Size(2, 2);
			User.Raise(List, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
			User.Raise(List, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
			User.Raise(List, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
		}

		[Fact]
		public void TypingListsTheMatchesAndKeysMoveCopyAndPick()
		{
			// "Tab" matches only Table, so the list is exactly one row high. "fo" then matches
			// four names, and the list grows to four rows, still at most 200 pixels.
			Type("Ta");
			Type("Tab");
			Assert.Equal(List.ItemHeight, List.ClientSize.Height);
			Type("fo");
			Assert.Equal(new[] { "Folder", "Font", "Form", "Format" }, List.Items.Cast<string>());
			Assert.Equal(4 * List.ItemHeight, List.ClientSize.Height);
			Assert.True(List.Height <= 200);

			// Down, Down, Up ends on the second row, Font. Right copies it into the search text,
			// and Enter picks it and clears the text.
			Key(Keys.Down);
			Key(Keys.Down);
			Key(Keys.Up);
			Key(Keys.Right);
			Assert.Equal("Font", menu.SearchText);
			Press('\r');
			Assert.Equal(new[] { "Font" }, picked);
			Assert.Equal("", menu.SearchText);
		}

		[Fact]
		public void EnterWithNoMatchPicksTheTypedTextAndEscPicksNothing()
		{
			// With no match, Enter picks the typed text itself. Esc after "Ta" picks nothing and
			// hides the menu.
			Type("Zebra");
			Assert.Empty(List.Items);
			Press('\r');
			menu.Show(new Point(50, 50));
			Type("Ta");
			Press('\u001B');
			Assert.Equal(new[] { "Zebra" }, picked);
			Assert.False(menu.Visible);
		}

		[Fact]
		public void AClickPicksAnyRowTheFirstIncluded()
		{
			Type("fo");
			// Row 0 must be pickable by a click too, and so must row 2.
			Click(0);
			menu.Show(new Point(50, 50));
			Type("fo");
			Click(2);
			Assert.Equal(new[] { "Folder", "Form" }, picked);
		}

		[Fact]
		public void SearchBoxCanBeHiddenAndTextSetWithoutSearching()
		{
			// Passing false sets the text without running the search, so the list stays empty.
			menu.SetSearchTextValue("fo", false);
			Assert.Empty(List.Items);
			menu.ShowSearchBox = false;
			menu.Items.Add("Open");
			Assert.Equal(new[] { "Open" }, menu.Items.Cast<ToolStripItem>().Select(item => item.Text));
			// Showing the box again puts it back as the first item, with an image.
			menu.ShowSearchBox = true;
			Assert.Same(menu.SearchBox, menu.Items[0]);
			Assert.NotNull(menu.Items[0].Image);
		}
	}
}
