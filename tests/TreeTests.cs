/*
 * Tests the Tree node view through HostTree, which records renames and tooltip requests, maps node
 * areas to control points and replays mouse, drag and leave events through the protected handlers.
 * Each test starts with Root holding Gamma, Alpha and Beta, expanded, and expects the children
 * sorted by name. Tests paint first so nodes have offsets and area bounds. Tests that involve
 * timers, focus or the cursor put the tree on a shown form and run the message loop with Pump.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Gui.NodeViews;
using Dorvara.Gui.NodeViews.Controls;
using Xunit;

namespace Dorvara.Gui.Tests
{
	/// <summary>A host's Tree: it answers the hooks and drives the mouse as a user would.</summary>
	class HostTree : Tree
	{
		/// <summary>
		/// Names are recorded before the base handler runs, in call order.
		/// </summary>
		public readonly List<string> Renamed = new List<string>();
		public readonly List<object> ToolTipRequests = new List<object>();

		public HostTree() { Width = 300; Height = 200; }

		/// <summary>
		/// Gives the area centre in control pixels, with no zoom scaling; the text area is the
		/// default.
		/// </summary>
		public static Point Center(Node node, string area = Node.TextAreaName)
		{
			var bounds = node.LocalToControl(node.GetAreaBounds(area));
			return new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
		}

		static MouseEventArgs Args(Point p, MouseButtons button, int clicks = 1, int delta = 0) { return new MouseEventArgs(button, clicks, p.X, p.Y, delta); }

		public void Press(Point p, MouseButtons button = MouseButtons.Left) { OnMouseDown(Args(p, button)); }
		public void Move(Point p, MouseButtons button = MouseButtons.Left) { OnMouseMove(Args(p, button, 0)); }
		public void Release(Point p, MouseButtons button = MouseButtons.Left) { OnMouseUp(Args(p, button)); }
		/// <summary>
		/// Raises press, release and click in the order WinForms does.
		/// </summary>
		public void Click(Point p, MouseButtons button = MouseButtons.Left) { Press(p, button); Release(p, button); OnMouseClick(Args(p, button)); }
		/// <summary>
		/// The wheel position is fixed at (10, 10); only the delta matters to these tests.
		/// </summary>
		public void Wheel(int delta) { OnMouseWheel(Args(new Point(10, 10), MouseButtons.None, 0, delta)); }
		public void Leave() { OnLeave(EventArgs.Empty); }

		/// <summary>
		/// The point is converted to screen coordinates, as DragEventArgs expect. A drop raises
		/// DragDrop alone, without a DragOver before it.
		/// </summary>
		public void Drag(DragContext context, Point p, bool drop)
		{
			var screen = PointToScreen(p);
			var e = new DragEventArgs(new DataObject(context), 0, screen.X, screen.Y, DragDropEffects.All, DragDropEffects.None);
			if (drop)
				OnDragDrop(e);
			else
				OnDragOver(e);
		}

		public Bitmap Paint()
		{
			var bitmap = new Bitmap(Width, Height);
			DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
			return bitmap;
		}

		protected override void OnNodeRenamed(Node node, string newName)
		{
			Renamed.Add(newName);
			base.OnNodeRenamed(node, newName);
		}

		protected override string OnRequestToolTipText(object obj)
		{
			ToolTipRequests.Add(obj);
			return base.OnRequestToolTipText(obj);
		}

		/// <summary>
		/// Runs the message loop for the given time, sleeping 10 ms between passes so that timers
		/// get to fire.
		/// </summary>
		public static void Pump(int milliseconds)
		{
			var end = DateTime.Now.AddMilliseconds(milliseconds);
			while (DateTime.Now < end) {
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
		}
	}

	public class TreeTests
	{
		readonly HostTree tree = new HostTree();
		readonly Tree.TreeNode root = new Tree.TreeNode("Root");

		public TreeTests()
		{
			tree.Nodes.Add(root);
			// The children are added out of order so that sorting can be observed.
			foreach (var name in new[] { "Gamma", "Alpha", "Beta" })
				root.Nodes.Add(new Tree.TreeNode(name));
			root.Collapsed = false;
		}

		Tree.TreeNode Child(string name) { return (Tree.TreeNode)root.GetNode(name); }

		[Fact]
		public void ShowsSortedRowsAndLaysThemOutAgainWhenNodesComeAndGo()
		{
			tree.Paint().Dispose();
			Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, root.Nodes.Select(node => node.Name));
			// Alpha is the first child, so the visible node before it is Root.
			Assert.Same(root, tree.GetPreviousVisibleNode(Child("Alpha")));
			float gammaTop = Child("Gamma").Offset.Y;

			// "Archive" sorts before "Root" at the top level. An expanded child under Alpha must
			// push Gamma down.
			tree.Nodes.Add(new Tree.TreeNode("Archive"));
			Child("Alpha").Nodes.Add(new Tree.TreeNode("Inner"));
			Child("Alpha").Collapsed = false;
			tree.Paint().Dispose();
			Assert.Equal("Archive", tree.Nodes[0].Name);
			Assert.True(Child("Gamma").Offset.Y > gammaTop);

			// A hidden node takes no row, so after Alpha goes, Gamma moves up to Beta's Y.
			Child("Beta").Visible = false;
			root.Nodes.Remove(Child("Alpha"));
			tree.Paint().Dispose();
			Assert.Equal(Child("Beta").Offset.Y, Child("Gamma").Offset.Y);
		}

		[Fact]
		public void ExpanderCollapsesAndDynamicChildrenAreFilledOnExpand()
		{
			tree.Paint().Dispose();
			tree.Click(HostTree.Center(root, Tree.TreeNode.ExpandCollapseButtonAreaName));
			Assert.True(root.Collapsed);

			var dynamic = new Tree.TreeNode("Lazy") { HasDynamicChildren = true };
			tree.Nodes.Add(dynamic);
			// The handler fills a node only when it is expanded while empty. Setting Collapsed to
			// false raises the event, and Loaded appears.
			tree.NodeCollapsed += (view, node) => {
				if (!node.Collapsed && node.Nodes.Count == 0)
					node.Nodes.Add(new Tree.TreeNode("Loaded"));
			};
			dynamic.Collapsed = false;
			Assert.Equal("Loaded", dynamic.Nodes[0].Name);

			root.CollapseDescendants(true, true);
			Assert.True(root.Nodes.All(node => node.Collapsed));
			Child("Beta").CollapseAncestors(false, false);
			Assert.False(root.Collapsed);
		}

		[Fact]
		public void ClickSelectsDragSelectsARangeAndEmptySpaceClears()
		{
			var reported = new List<string[]>();
			tree.NodeSelectionChanged += view => reported.Add(view.Selection.Select(node => node.Name).ToArray());
			tree.Paint().Dispose();

			tree.Click(HostTree.Center(Child("Alpha")));
			Assert.Equal(new[] { "Alpha" }, reported.Last());
			var moves = new List<string>();
			root.NodeRemoved += (parent, node) => moves.Add("removed " + node.Name);
			root.NodeAdded += (parent, node) => moves.Add("added " + node.Name);
			// Reordering keeps the selection and raises neither NodeRemoved nor NodeAdded.
			Child("Alpha").BringToFront();
			Assert.Equal(new[] { "Alpha" }, tree.Selection.Select(node => node.Name));
			Assert.Empty(moves);

			tree.Press(HostTree.Center(Child("Beta")));
			tree.Move(HostTree.Center(Child("Gamma")));
			tree.Release(HostTree.Center(Child("Gamma")));
			// The range order is not fixed, so the names are sorted before comparing.
			Assert.Equal(new[] { "Beta", "Gamma" }, reported.Last().OrderBy(name => name));

			tree.Selection.Remove(Child("Gamma"));
			Assert.Equal(new[] { "Beta" }, reported.Last());

			// This point lies in empty space near the bottom of the 200-pixel-high tree; clicking
			// it must clear the selection.
			tree.Click(new Point(150, 190));
			Assert.Empty(reported.Last());
		}

		[Fact]
		public void RenameBoxCommitsOnEnterAndKeepsTheNameOnEsc()
		{
			using (var form = new Form { Width = 400, Height = 300 }) {
				form.Controls.Add(tree);
				form.Show();
				tree.Paint().Dispose();
				var alpha = Child("Alpha");

				tree.StartNodeRename((object)alpha);
				// The same TextBox is fetched once and reused for the second rename.
				var box = tree.Controls.OfType<System.Windows.Forms.TextBox>().Single();
				Assert.Equal("Alpha", box.Text);
				box.Text = "Aleph";
				Type(box, '\r');
				HostTree.Pump(100);
				tree.Click(new Point(150, 190));
				HostTree.Pump(100);
				Assert.Equal("Aleph", alpha.Name);
				Assert.Equal(new[] { "Aleph" }, tree.Renamed);

				tree.StartNodeRename((object)alpha);
				box.Text = "Other";
				// Esc keeps the old name, and OnNodeRenamed is not called again.
				Type(box, (char)27);
				HostTree.Pump(100);
				tree.Click(new Point(150, 190));
				HostTree.Pump(100);
				Assert.Equal("Aleph", alpha.Name);
				Assert.Equal(new[] { "Aleph" }, tree.Renamed);

				// A direct rename also goes through OnNodeRenamed.
				tree.NodeRename(alpha, "Alef");
				Assert.Equal("Alef", alpha.Name);
				Assert.Equal(new[] { "Aleph", "Alef" }, tree.Renamed);
			}
		}

		static void Type(System.Windows.Forms.Control box, char key)
		{
			User.Raise(box, "OnKeyPress", new KeyPressEventArgs(key));
		}

		[Fact]
		public void HoverAsksForTheToolTipAlsoAfterFocusLeft()
		{
			using (var form = new Form()) {
				form.Controls.Add(tree);
				form.Show();
				tree.Paint().Dispose();
				Child("Beta").SetToolTipText("Second letter");
				// Focus is dropped first. Then a buttonless move over Beta and a wait longer than
				// the tooltip's InitialDelay must still trigger a request.
				tree.Leave();
				tree.Move(HostTree.Center(Child("Beta")), MouseButtons.None);
				HostTree.Pump(tree.ToolTip.InitialDelay + 300);
				Assert.NotEmpty(tree.ToolTipRequests);
			}
		}

		[Fact]
		public void IconsDrawInColourOrGreyWithTheirOverlay()
		{
			var red = new Bitmap(16, 16);
			using (var g = Graphics.FromImage(red))
				g.Clear(Color.Red);
			var images = new ImageList();
			images.Images.Add(red);
			Child("Alpha").AddIcon(red);
			Child("Beta").AddIcon(images, 0);
			Child("Beta").Icons[0].DisplayGrayscale = true;
			Child("Gamma").AddIcon(red);
			Child("Gamma").SetIconOverlay(0, SystemIcons.Error.ToBitmap());

			using (var bitmap = tree.Paint()) {
				Func<Tree.TreeNode, Color> icon = node => bitmap.GetPixel(HostTree.Center(node, Tree.TreeNode.IconAreaName).X, HostTree.Center(node, Tree.TreeNode.IconAreaName).Y);
				// Alpha's centre must stay red. Beta's grey copy has close R and G, and Gamma's
				// overlay must change its centre pixel.
				Assert.True(icon(Child("Alpha")).R > 200 && icon(Child("Alpha")).G < 50);
				Assert.True(System.Math.Abs(icon(Child("Beta")).R - icon(Child("Beta")).G) < 60);
				Assert.NotEqual(icon(Child("Alpha")), icon(Child("Gamma")));
			}
		}

		[Fact]
		public void ScrollBarsWheelAndScrollToMoveTheViewAndHitsFollow()
		{
			// Forty rows overflow the 200-pixel height, so the vertical bar appears.
			for (int i = 0; i < 40; i++)
				tree.Nodes.Add(new Tree.TreeNode("Row " + i.ToString("00")));
			tree.Paint().Dispose();
			Assert.True(tree.VerticalScrollBar.Visible);

			var row = tree.Nodes.First(node => node.Name == "Row 20");
			tree.Wheel(-120);
			// One notch of -120 scrolls by 120. ScrollTo(0, 200) sets the offset to -200, and
			// HitTest must find Row 20 at its new centre.
			Assert.Equal(-120, tree.Offset.Y);
			tree.ScrollTo(new PointF(0, 200));
			Assert.Equal(-200, tree.Offset.Y);
			Assert.Same(row, tree.HitTest(HostTree.Center(row)));

			tree.Press(new Point(100, 100), MouseButtons.Middle);
			tree.Move(new Point(100, 60), MouseButtons.Middle);
			tree.Release(new Point(100, 60), MouseButtons.Middle);
			// A 40-pixel upward middle drag scrolls a further 40, to -240.
			Assert.Equal(-240, tree.Offset.Y);

			using (var form = new Form { Width = 400, Height = 300 }) {
				form.Controls.Add(tree);
				form.Show();
				HostTree.Pump(100);
				// The real cursor is moved 2 pixels above the bottom edge during a left drag from
				// a row. After 400 ms the view must have scrolled further down, and the cursor is
				// put back.
				var pointer = Cursor.Position;
				var edge = new Point(100, tree.Height - 2);
				Cursor.Position = tree.PointToScreen(edge);
				tree.Press(HostTree.Center(row));
				tree.Move(edge);
				HostTree.Pump(400);
				tree.Release(edge);
				Cursor.Position = pointer;
				Assert.True(tree.Offset.Y < -240);
			}
		}

		[Fact]
		public void DraggedNodesReachCanDropAndDropWithTheAreaUnderTheMouse()
		{
			for (int i = 0; i < 40; i++)
				tree.Nodes.Add(new Tree.TreeNode("Row " + i.ToString("00")));
			tree.AllowDrop = true;
			tree.AllowDrag = true;
			tree.AllowDropBetweenNodes = true;
			tree.Paint().Dispose();
			tree.ScrollTo(new PointF(0, 200));
			var target = (Tree.TreeNode)tree.Nodes.First(node => node.Name == "Row 20");
			var dropped = new List<string>();
			// Refuses dropping a node onto itself.
			tree.CanDrop += (e, context) => context.DraggedNodes.All(node => node != tree.CurrentDropTarget);
			tree.Drop += (e, context) => dropped.Add(context.DraggedNodes[0].Name + " " + tree.CurrentDropTargetArea + " " + tree.CurrentDropTarget.Name);
			var context = new DragContext(tree, Child("Alpha"));

			var head = target.LocalToControl(target.GetAreaBounds(Tree.TreeNode.HeadAreaName));
			// One pixel below the top of Row 20's head counts as Above; the middle of the head
			// drops as Middle.
			tree.Drag(context, new Point(head.X + 40, head.Y + 1), false);
			Assert.Same(target, tree.CurrentDropTarget);
			Assert.Equal(NodeView.DropTargetArea.Above, tree.CurrentDropTargetArea);
			tree.Drag(context, new Point(head.X + 40, head.Y + head.Height / 2), true);
			Assert.Equal(new[] { "Alpha Middle Row 20" }, dropped);

			var alpha = Child("Alpha");
			// This added handler moves Alpha to the top level on drop. After a repaint, HitTest
			// must find Alpha at its new place.
			tree.Drop += (e, c) => { root.Nodes.Remove(alpha); tree.Nodes.Add(alpha); };
			tree.Drag(context, new Point(head.X + 40, head.Y + 1), true);
			tree.Paint().Dispose();
			Assert.Same(alpha, tree.HitTest(HostTree.Center(alpha)));

			using (var form = new Form { Width = 400, Height = 300 }) {
				form.Controls.Add(tree);
				form.Show();
				HostTree.Pump(100);
				var pointer = Cursor.Position;
				// Entering a drag 2 pixels below the top edge and waiting 400 ms must scroll up,
				// raising the offset toward 0. The first enter and leave pair runs with no wait.
				var edge = tree.PointToScreen(new Point(100, 2));
				var e = new DragEventArgs(new DataObject(context), 0, edge.X, edge.Y, DragDropEffects.All, DragDropEffects.None);
				Cursor.Position = edge;
				User.Raise(tree, "OnDragEnter", e);
				User.Raise(tree, "OnDragLeave", EventArgs.Empty);
				float offset = tree.Offset.Y;
				User.Raise(tree, "OnDragEnter", e);
				HostTree.Pump(400);
				User.Raise(tree, "OnDragLeave", EventArgs.Empty);
				Cursor.Position = pointer;
				Assert.True(tree.Offset.Y > offset);
			}
		}

		[Fact]
		public void ColumnSizerResizesAndColumnControlsCanBeRemoved()
		{
			tree.Columns.Add("Name", 150);
			tree.Columns.Add("Value", 100);
			Child("Alpha").Add(new Spinner { Value = 1f }, 0);
			tree.Paint().Dispose();

			// The sizer sits just right of the first column at x 150; dragging it 30 pixels right
			// gives 180.
			tree.Press(new Point(151, 150));
			tree.Move(new Point(181, 150));
			tree.Release(new Point(181, 150));
			Assert.Equal(180, tree.Columns[0].Width);

			Child("Alpha").RemoveAllColumnControls(0);
			tree.Paint().Dispose();

			tree.Columns.Add("Size", 60);
			tree.Columns.RemoveAt(0);
			// Value (100) and Size (60) remain, so Size's sizer is near x 160. A 10-pixel drag
			// makes it 70.
			tree.Press(new Point(161, 150));
			tree.Move(new Point(171, 150));
			tree.Release(new Point(171, 150));
			Assert.Equal(new[] { 100, 70 }, tree.Columns.Select(column => column.Width));
		}

		[Fact]
		public void DraggingTheRightEdgeSizerSplitsTheRowsIntoPanes()
		{
			tree.Height = 120;
			for (int i = 0; i < 12; i++)
				tree.Nodes.Add(new Tree.TreeNode("Row " + i.ToString("00")));
			tree.Paint().Dispose();
			// The grab point is 4 pixels inside the width including the scroll bar. Dragging it
			// left to x 140 splits the rows into dynamic panes.
			int sizer = tree.WidthWithScrollBar - 4;

			tree.Press(new Point(sizer, 50));
			tree.Move(new Point(140, 50));
			tree.Release(new Point(140, 50));
			Assert.Equal(PaneLayoutType.MultipleDynamic, tree.PaneLayout);
			tree.Paint().Dispose();

			var last = tree.Nodes.Last();
			var center = HostTree.Center(last);
			// The last row lies past the first pane, and HitTest must still find it there.
			Assert.True(center.X > tree.PaneWidth);
			Assert.Same(last, tree.HitTest(center));
		}

		[Fact]
		public void TopMenuBarShowsItsControlsOnHover()
		{
			var spinner = new Spinner { Value = 3, Width = 40 };
			tree.AddTopMenuControl(spinner, true);
			tree.Paint().Dispose();
			// A buttonless move near the top edge shows the menu bar. An upward 40-pixel drag on
			// the spinner then raises its value.
			tree.Move(new Point(20, 2), MouseButtons.None);
			Assert.True(tree.ShowTopMenuBar);

			tree.Press(new Point(20, 8));
			tree.Move(new Point(20, -40));
			tree.Release(new Point(20, -40));
			Assert.True((int)spinner.Value > 3);

			var wide = new Spinner { Value = 5, Width = 300 };
			tree.AddTopMenuControl(wide, false);
			tree.Height = 120;
			for (int i = 0; i < 12; i++)
				tree.Nodes.Add(new Tree.TreeNode("Row " + i.ToString("00")));
			tree.PaneLayout = PaneLayoutType.MultipleDynamic;
			tree.PaneWidth = 140;
			tree.Paint().Dispose();
			Assert.True(tree.HorizontalScrollBar.Visible);
			// The wide spinner is found through view coordinates while panes and the horizontal
			// bar are shown; an upward drag must still raise its value.
			var bounds = wide.LocalToView(wide.BodyBounds);
			var top = new Point(bounds.X + 20, bounds.Y + 3);
			tree.Press(top);
			tree.Move(new Point(top.X, top.Y - 40));
			tree.Release(new Point(top.X, top.Y - 40));
			Assert.True((int)wide.Value > 5);
		}
	}
}
