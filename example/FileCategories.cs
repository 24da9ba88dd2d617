/*
 * Builds a category list from every file under the folder, grouped by extension, and lets the user
 * reorder categories by dragging their headers. The constructor fills the lists. A
 * CategoryMouseDown handler records the grabbed category and point. OnMouseMove switches into drop
 * mode once the mouse has moved far enough vertically, and OnMouseUp reparents the category at the
 * last drop target found. DragCategory, DropMode and CurrentCategoryListDropTarget carry the drag
 * from one step to the next.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Gui.NodeViews;

namespace Dorvara.Gui.Example
{
	/// <summary>
	/// The folder's files grouped by extension, one coloured category each, with the larger
	/// groups nested under "Large". Dragging a category header moves it to the drop strip under
	/// the mouse.
	/// </summary>
	class FileCategories : CategoryList
	{
		/// <summary>
		/// The point where the header was pressed; OnMouseMove lets a drag start only after the
		/// mouse has moved more than 4 pixels vertically from it.
		/// </summary>
		Point dragStart;

		public FileCategories(string folder)
		{
			ImageListTiny = new ImageList { ImageSize = new Size(8, 8) };
			ImageListSmall = new ImageList();
			ImageListBig = new ImageList { ImageSize = new Size(32, 32) };
			// Each of the three sizes gets the same image at index 0, which every file item below
			// refers to with ImageIndex = 0.
			foreach (var list in new[] { ImageListTiny, ImageListSmall, ImageListBig })
				list.Images.Add(FolderTree.Icons.Images[1]);

			var large = new Category("Large") { Color = Color.IndianRed };
			Nodes.Add(large);
			large.ItemDisplay = Category.ItemDisplayValue.Big;
			// Files without an extension fall into a group keyed "(none)", and groups are sorted
			// by key, so each group's colour and collapse state depend on its alphabetical
			// position.
			var groups = new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories).GroupBy(file => file.Extension == "" ? "(none)" : file.Extension).OrderBy(group => group.Key);
			int index = 0;
			foreach (var group in groups) {
				// The colour channels cycle with the group's position: index 0 gives (60, 90, 200)
				// and index 3 gives (171, 99, 113). Groups of more than 20 files go under "Large",
				// and the others go at the top level.
				var category = new Category(group.Key + " (" + group.Count() + ")") { Color = Color.FromArgb(255, 60 + index * 37 % 180, 90 + index * 53 % 150, 200 - index * 29 % 150) };
				(group.Count() > 20 ? (INodeContainer)large : this).Nodes.Add(category);
				category.Icon = FolderTree.Icons.Images[1];
				category.BeginAddingListViewNodes();
				// Only the first 40 files of a group become items, while the header still shows
				// the full count.
				foreach (var file in group.Take(40))
					category.AddListViewNode(file.Name, file).Item.ImageIndex = 0;
				category.EndAddingListViewNodes();
				// The first three groups (index 0 to 2) stay expanded, and every later one starts
				// collapsed.
				category.Collapsed = index++ > 2;
			}
			large.Collapsed = false;
			CategoryMouseDown += (sender, e) => { DragCategory = (Category)sender; dragStart = e.Location; };
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			// A drag begins only with the left button held; once DropMode is on, every move keeps
			// updating the target whatever the distance.
			if (DragCategory != null && e.Button == MouseButtons.Left && (DropMode || System.Math.Abs(e.Y - dragStart.Y) > 4)) {
				if (!DropMode) {
					DropMode = true;
					// The layout is invalidated so that it is recomputed for drop mode.
					InvalidateLayout();
				}
				CurrentCategoryListDropTarget = FindDropTarget(e.Location);
				Invalidate();
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// The target counts only if drop mode was reached, so a plain click on a header moves
			// nothing.
			var target = DropMode ? CurrentCategoryListDropTarget : null;
			var moved = DragCategory;
			DragCategory = null;
			DropMode = false;
			CurrentCategoryListDropTarget = null;
			// A target with no parent sits at the top level, so the list itself is the new
			// container, and the category takes the target's index there.
			if (target != null)
				moved.Reparent(target.Parent ?? (IEditableNodeContainer)this, target.Index);
			InvalidateLayout();
			base.OnMouseUp(e);
			Invalidate();
		}
	}
}
