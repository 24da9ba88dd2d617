/*
 * Drives a CategoryList on a shown form the way a user would: clicks on category headers, the list
 * views that hold each category's items, wheel and middle-button scrolling, and dragging a
 * category onto a drop strip. The HostList subclass turns the protected mouse handlers,
 * FindDropTarget and an offscreen paint into public calls. Tests paint before each check that
 * needs a fresh layout. The constructor builds two expanded categories: "Code" with three items
 * added in one batch, and "Text" with one item added alone. Dispose closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Gui.NodeViews;
using Xunit;

namespace Dorvara.Gui.Tests
{
	/// <summary>
	/// xUnit makes a new instance for each test and disposes it afterwards, so every test starts
	/// from the same two categories on a new form.
	/// </summary>
	public class CategoryListTests : IDisposable
	{
		/// <summary>A host's list: it sets the image lists and offers the drop strips to a drag.</summary>
		class HostList : CategoryList
		{
			/// <summary>
			/// All three image lists are set, each with its own icon size (16 by 16 by default, 32
			/// and 8), so the list has something to show in every item display. The 300 by 200 size
			/// is what the scroll test measures against: two categories fit in it, and seventeen do
			/// not.
			/// </summary>
			public HostList()
			{
				ImageListSmall = new ImageList();
				ImageListBig = new ImageList { ImageSize = new Size(32, 32) };
				ImageListTiny = new ImageList { ImageSize = new Size(8, 8) };
				Width = 300;
				Height = 200;
			}

			public DropTarget TargetAt(Point p) { return FindDropTarget(p); }
			public void Press(Point p, MouseButtons button = MouseButtons.Left) { OnMouseDown(new MouseEventArgs(button, 1, p.X, p.Y, 0)); }
			public void Move(Point p, MouseButtons button) { OnMouseMove(new MouseEventArgs(button, 0, p.X, p.Y, 0)); }
			public void Release(Point p, MouseButtons button = MouseButtons.Left) { OnMouseUp(new MouseEventArgs(button, 1, p.X, p.Y, 0)); }
			public void Wheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 10, 10, delta)); }
			/// <summary>
			/// DrawToBitmap makes the control paint itself into a bitmap that is thrown away at
			/// once, so painting is the only effect.
			/// </summary>
			public void Paint() { using (var bitmap = new Bitmap(Width, Height)) DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height)); }
		}

		readonly Form form = new Form { Width = 400, Height = 300 };
		readonly HostList list = new HostList();
		readonly CategoryList.Category code = new CategoryList.Category("Code") { Color = Color.SteelBlue };
		readonly CategoryList.Category text = new CategoryList.Category("Text") { Color = Color.Olive };

		public CategoryListTests()
		{
			form.Controls.Add(list);
			form.Show();
			list.Nodes.Add(code);
			list.Nodes.Add(text);
			// Both categories are opened, so their items, list views and drop strips take part in
			// layout and hit tests.
			code.Collapsed = text.Collapsed = false;
			// Code's three items go in as one batch and Text's item goes in alone, so both ways of
			// adding are used.
			code.BeginAddingListViewNodes();
			foreach (var name in new[] { "Tree.cs", "Schematic.cs", "Skin.cs" })
				code.AddListViewNode(name, name);
			code.EndAddingListViewNodes();
			text.AddListViewNode("README.md", null);
		}

		public void Dispose() { form.Dispose(); }

		/// <summary>
		/// The point is 40 pixels right of and 8 below a category's top-left corner, in control
		/// coordinates. The tests expect it to land on the header text and away from the
		/// expand/collapse button.
		/// </summary>
		static Point Header(NodeView.Node category) { return Point.Round(category.LocalToControl(new PointF(40, 8))); }

		[Fact]
		public void HeadersCollapseOnClickAndTellTheHost()
		{
			var sub = new CategoryList.Category("Tests");
			code.Nodes.Add(sub);
			sub.Collapsed = false;
			list.Paint();
			// A nested category is expected to be indented by exactly the skin's sidebar width
			// once it has been painted.
			Assert.Equal(list.Skin.CategoryList.SidebarWidth, (int)sub.Offset.X);

			var events = new List<string>();
			list.CategoryMouseDown += (sender, e) => events.Add("down " + ((NodeView.Node)sender).Name);
			list.CategoryMouseUp += (sender, e) => events.Add("up " + ((NodeView.Node)sender).Name);
			// A press and release on Text's header should collapse it and raise one down event and
			// one up event, in that order, with the category as sender.
			list.Press(Header(text));
			list.Release(Header(text));
			Assert.True(text.Collapsed);
			Assert.Equal(new[] { "down Text", "up Text" }, events);

			// With single-click expansion off, a press on the header text changes nothing. Only
			// the expand/collapse button toggles, here hit 5 pixels inside its rectangle, and a
			// second press opens the category again.
			list.ExpandOnSingleClick = false;
			list.Press(Header(code));
			Assert.False(code.Collapsed);
			Rectangle button = code.RectLocal(CategoryList.Category.Area.ExpandCollapseButton);
			list.Press(code.LocalToControl(new Point(button.X + 5, button.Y + 5)));
			Assert.True(code.Collapsed);
			list.Press(code.LocalToControl(new Point(button.X + 5, button.Y + 5)));
			Assert.False(code.Collapsed);
		}

		[Fact]
		public void ItemsShowInTheCategoryListViewInTheChosenDisplay()
		{
			list.Paint();
			// Items appear in the category's list view in the order they were added.
			Assert.Equal(new[] { "Tree.cs", "Schematic.cs", "Skin.cs" }, code.ListView.Items.Cast<ListViewItem>().Select(item => item.Text));
			Assert.True(code.ListView.Visible);
			// Code goes from 3 to 15 items. The sizes after a plain paint must match those after a
			// forced relayout, so adding items alone has to move Text down.
			for (int i = 0; i < 12; i++)
				code.AddListViewNode("More" + i + ".cs", null);
			list.Paint();
			var added = new[] { code.Height, text.LocalToControl(Point.Empty).Y };
			list.InvalidateLayout();
			list.Paint();
			Assert.Equal(new[] { code.Height, text.LocalToControl(Point.Empty).Y }, added);

			var sub = new CategoryList.Category("Tests");
			code.Nodes.Add(sub);
			sub.AddListViewNode("TreeTests.cs", null);
			int changes = 0;
			list.CategoryItemDisplayChange += (sender, category) => changes++;
			// Setting Big on Code switches its list view to large icons and is inherited by the
			// nested category through ItemDisplayAbsolute. The event is expected once, not once
			// for each category affected.
			code.ItemDisplay = CategoryList.Category.ItemDisplayValue.Big;
			Assert.Equal(View.LargeIcon, code.ListView.View);
			Assert.Equal(CategoryList.Category.ItemDisplayValue.Big, sub.ItemDisplayAbsolute);
			Assert.Equal(1, changes);

			// Code's first child is the Tree.cs item, because the nested category was added after
			// the 15 items. Removing it leaves 14.
			code.Nodes.Remove(code.Nodes[0]);
			Assert.Equal(14, code.ListView.Items.Count);
			text.Nodes.Remove(text.Nodes[0]);
			// Text loses its only item, and with it its list view.
			Assert.Null(text.ListView);
			list.Paint();
			var laidOut = new[] { code.Height, text.Height };
			list.InvalidateLayout();
			list.Paint();
			Assert.Equal(new[] { code.Height, text.Height }, laidOut);

			var subView = sub.ListView;
			// Clearing Code takes the nested category's list view off the control. The empty, open
			// category then has the height of a header, one drop strip and a footer.
			code.Nodes.Clear();
			list.Paint();
			Assert.DoesNotContain(subView, list.Controls.Cast<Control>());
			var skin = list.Skin.CategoryList;
			Assert.Equal(skin.HeaderSize + skin.DropRectangleHeight + skin.FooterSize, code.Height);
		}

		[Fact]
		public void WheelAndMiddleDragScrollALongList()
		{
			list.Paint();
			// Two short categories fit in 200 pixels, so there is no scroll bar and a wheel turn
			// leaves the offset at 0.
			Assert.False(list.VerticalScrollBar.Visible);
			list.Wheel(-120);
			Assert.Equal(0, list.Offset.Y);

			for (int i = 0; i < 15; i++)
				list.Nodes.Add(new CategoryList.Category("Extra " + i) { Color = Color.Gray });
			list.Paint();
			Assert.True(list.VerticalScrollBar.Visible);

			// The test expects one pixel of scroll per wheel unit, so a delta of -60 gives -60. A
			// middle drag 20 pixels upward then scrolls a further 20, to -80.
			list.Wheel(-60);
			Assert.Equal(-60, list.Offset.Y);
			list.Press(new Point(100, 100), MouseButtons.Middle);
			list.Move(new Point(100, 80), MouseButtons.Middle);
			list.Release(new Point(100, 80), MouseButtons.Middle);
			Assert.Equal(-80, list.Offset.Y);
		}

		[Fact]
		public void ACategoryMovesToTheDropStripWithItsItems()
		{
			var sub = new CategoryList.Category("Tests");
			text.Nodes.Add(sub);
			sub.AddListViewNode("TreeTests.cs", null);
			// Drop mode is switched on with the nested category as the dragged one. The height is
			// cut to 100 so that the list can scroll.
			list.DragCategory = sub;
			list.DropMode = true;
			list.InvalidateLayout();
			list.Height = 100;
			list.Paint();
			list.Wheel(-40);
			// The point is one pixel below Code's bottom edge after a scroll of 40. The hit should
			// be the top-level strip between Code and Text, at index 1, so the hit test has to
			// follow the scroll.
			var scrolled = list.TargetAt(code.LocalToControl(new Point(50, code.Height + 1)));
			Assert.Equal(1, scrolled.Index);
			Assert.Null(scrolled.Parent);
			list.Height = 200;
			list.Paint();

			// Three pixels from the top of the unscrolled list is the top-level strip in front of
			// Code, at index 0.
			var strip = list.TargetAt(new Point(50, 3));
			Assert.NotNull(strip);
			Assert.Null(strip.Parent);
			Assert.Equal(0, strip.Index);
			// This paint runs with a highlighted drop strip, and an exception there would fail the
			// test.
			list.CurrentCategoryListDropTarget = strip;
			list.Paint();

			var listView = sub.ListView;
			// After the move, the category is first at top level. It keeps the same list view, not
			// disposed, together with its item.
			sub.Reparent(list, strip.Index);
			list.DropMode = false;
			list.DragCategory = null;
			Assert.Same(sub, list.Nodes[0]);
			Assert.Same(listView, sub.ListView);
			Assert.False(listView.IsDisposed);
			Assert.Equal("TreeTests.cs", sub.ListView.Items[0].Text);

			code.Reparent(text, 0);
			// Text also holds its README item, so index 0 is checked only among its category
			// children.
			Assert.Same(code, text.Nodes.OfType<CategoryList.Category>().First());
		}
	}
}
