/*
 * Drives a NestedView from one HostTree to another by double-clicking a node that GetViewFromNode
 * maps to a second view. It then checks the trail of link labels, clicks the first link to go
 * back, and resizes the NestedView.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Gui.NodeViews;
using Xunit;

namespace Dorvara.Gui.Tests
{
	public class NestedViewTests
	{
		class JumpTree : HostTree
		{
			/// <summary>
			/// Reaches the protected double-click handler so no real mouse is needed.
			/// </summary>
			public void DoubleClick(Point p) { OnMouseDoubleClick(new MouseEventArgs(MouseButtons.Left, 2, p.X, p.Y, 0)); }
		}

		[Fact]
		public void DoubleClickedNodeOpensItsViewAndTheTrailLeadsBack()
		{
			var nested = new NestedView { Width = 400, Height = 300 };
			var folders = new JumpTree { Text = "Folders" };
			var folder = new Tree.TreeNode("src");
			folders.Nodes.Add(folder);
			var files = new JumpTree { Text = "src" };
			nested.GetViewFromNode += (caller, node) => node == folder ? files : null;
			nested.CurrentView = folders;
			var form = new Form { Width = 500, Height = 600, Controls = { nested } };
			form.Show();
			// Painting gives the folder node the area bounds that Center reads.
			folders.Paint().Dispose();

			folders.DoubleClick(HostTree.Center(folder, Tree.TreeNode.HeadAreaName));
			Assert.Same(files, nested.CurrentView);
			// The new view starts 20 pixels down, leaving 280 of the 300-pixel height.
			Assert.Equal(new Rectangle(0, 20, 400, 280), files.Bounds);
			var links = nested.Controls.OfType<LinkLabel>().ToArray();
			Assert.Equal(new[] { "Folders", "src" }, links.Select(link => link.Text));
			Assert.False(links[1].Enabled);

			User.Click(links[0], new Point(5, 5));
			Application.DoEvents();
			Assert.Same(folders, nested.CurrentView);
			Assert.Equal(Color.DarkGray, nested.Controls.OfType<LinkLabel>().Last().LinkColor);

			nested.Height = 500;
			// After growing to 500, the current view again loses the 20 pixels: 500 - 20 = 480.
			Assert.Equal(480, folders.Height);
			form.Dispose();
		}
	}
}
