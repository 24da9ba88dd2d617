using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Gui.NodeViews;
using Dorvara.Gui.NodeViews.Controls;
using Xunit;

namespace Dorvara.Gui.Tests
{
	public class TreeTests
	{
		static Bitmap Paint(System.Windows.Forms.Control view)
		{
			var bitmap = new Bitmap(view.Width, view.Height);
			view.DrawToBitmap(bitmap, new Rectangle(0, 0, view.Width, view.Height));
			return bitmap;
		}

		[Fact]
		public void TreeWithNodesAndASpinnerColumnPaints()
		{
			var tree = new Tree { Width = 300, Height = 200 };
			var root = new Tree.TreeNode("Root");
			tree.Nodes.Add(root);
			root.Nodes.Add(new Tree.TreeNode("Child A"));
			root.Nodes.Add(new Tree.TreeNode("Child B"));
			root.Collapsed = false;
			root.Add(new Spinner { Value = 1.5f }, 0);

			using (var bitmap = Paint(tree)) {
				var colours = Enumerable.Range(0, bitmap.Width).SelectMany(x => Enumerable.Range(0, 60).Select(y => bitmap.GetPixel(x, y).ToArgb())).Distinct().Count();
				Assert.True(colours > 2);
			}
		}
	}
}
