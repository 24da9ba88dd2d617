/*
 * Shows a folder as a lazily loaded tree with editable columns and drag-and-drop moves. Folder
 * nodes are marked as having dynamic children, and Load fills each one the first time the
 * NodeCollapsed handler sees it expanded. File nodes get a Spinner, a DateTimePicker and a TextBox
 * in columns 1 to 3. CanDrop checks a drop and Move applies it, rearranging only tree nodes and
 * never files on disk. Changes to the top-menu controls arrive in OnControlNodeValueChange, which
 * recolours the skin, selects a picked file and echoes the change in the form title.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Gui.NodeViews;
using Dorvara.Gui.NodeViews.Controls;

namespace Dorvara.Gui.Example
{
	/// <summary>
	/// A folder's files and sub-folders, each folder's children loaded when it is first expanded.
	/// File rows carry their size in a Spinner, their time in a DateTimePicker and their extension
	/// in a TextBox; the top menu bar holds a FilePicker, a ListBox and a DragSurface.
	/// </summary>
	class FolderTree : Tree
	{
		/// <summary>
		/// A shared list: index 0 is the folder image and index 1 the file image, which
		/// FileCategories also uses.
		/// </summary>
		public static readonly ImageList Icons = new ImageList();

		static FolderTree()
		{
			Icons.Images.Add(Icon(Color.Goldenrod));
			Icons.Images.Add(Icon(Color.SteelBlue));
		}

		/// <summary>
		/// Draws a 16×16 bitmap whose only painted pixels are a 12×10 rectangle at (2, 3).
		/// </summary>
		static Bitmap Icon(Color color)
		{
			var bitmap = new Bitmap(16, 16);
			using (var graphics = Graphics.FromImage(bitmap))
			using (var brush = new SolidBrush(color))
				graphics.FillRectangle(brush, 2, 3, 12, 10);
			return bitmap;
		}

		public FolderTree(string folder)
		{
			AllowDrag = true;
			AllowDrop = true;
			AllowDropBetweenNodes = true;
			Columns.Add("Name", 320);
			Columns.Add("Size (kB)", 70);
			Columns.Add("Modified", 170);
			Columns.Add("Type", 80);

			Nodes.Add(FolderNode(new DirectoryInfo(folder)));
			NodeCollapsed += (view, node) => Load(node);
			// The root is expanded only after the handler is attached.
			Nodes[0].Collapsed = false;

			AddTopMenuControl(new FilePicker { Width = 120 }, true);
			var skins = new Dorvara.Gui.NodeViews.Controls.ListBox { Width = 70 };
			// Items are (label, value) tuples; OnControlNodeValueChange casts Item2 to Color.
			skins.Items.Add(Tuple.Create("Light", (object)Color.LightGray));
			skins.Items.Add(Tuple.Create("Dark", (object)Color.FromArgb(60, 60, 64)));
			skins.SelectedItemIndex = 0;
			AddTopMenuControl(skins, false);
			var handle = new DragSurface { Width = 16 };
			// Dragging this handle starts a drag of the current selection.
			handle.BeginDrag += () => DoDragDrop(new DragContext(this, Selection.ToArray()));
			AddTopMenuControl(handle, true);

			// A drop is allowed only when there is a target and no dragged node is that target or
			// one of its ancestors, since either would make a node its own descendant.
			CanDrop += (e, context) => CurrentDropTarget != null && context.DraggedNodes.All(node => node != CurrentDropTarget && !node.IsAncestorOf(CurrentDropTarget));
			Drop += (e, context) => Move(context.DraggedNodes, CurrentDropTarget, CurrentDropTargetArea);
		}

		static Tree.TreeNode FolderNode(DirectoryInfo directory)
		{
			// HasDynamicChildren lets the node be expanded before any children exist.
			var node = new Tree.TreeNode(directory.Name, directory) { HasDynamicChildren = true };
			node.AddIcon(Icons, 0);
			node.SetToolTipText(directory.FullName);
			return node;
		}

		void Load(Node node)
		{
			var directory = node.Tag as DirectoryInfo;
			// Load skips collapsed nodes, nodes that are not folders and folders already filled,
			// so expanding a folder again does not duplicate its children.
			if (node.Collapsed || directory == null || node.Nodes.Count > 0)
				return;
			foreach (var child in directory.GetDirectories())
				node.Nodes.Add(FolderNode(child));
			foreach (var file in directory.GetFiles()) {
				var fileNode = new Tree.TreeNode(file.Name, file);
				node.Nodes.Add(fileNode);
				fileNode.AddIcon(Icons, 1);
				fileNode.SetToolTipText(file.Length + " bytes");
				// The size is in whole kilobytes, truncated: 1500 bytes shows 1, and any file
				// under 1024 bytes shows 0.
				fileNode.Add(new Spinner { Value = (int)(file.Length / 1024), ValueMinimum = 0, Width = 60 }, 1);
				fileNode.Add(new Dorvara.Gui.NodeViews.Controls.DateTimePicker { Value = file.LastWriteTime, Width = 160 }, 2);
				fileNode.Add(new Dorvara.Gui.NodeViews.Controls.TextBox { Value = file.Extension, Width = 70 }, 3);
			}
			Invalidate();
		}

		void Select(string path)
		{
			// Searches every node linearly by full path, so a file inside a folder that has not
			// been expanded yet is not found.
			var node = AllNodes.OfType<Tree.TreeNode>().FirstOrDefault(candidate => candidate.Tag is FileInfo && ((FileInfo)candidate.Tag).FullName == path);
			if (node != null) {
				Selection.Set(true, node);
				node.EnsureVisible();
			}
		}

		void Move(Node[] nodes, Node target, DropTargetArea area)
		{
			foreach (var node in nodes) {
				// A top-level node has no parent, so the tree itself is the container it is
				// removed from.
				var container = (INodeContainer)node.Parent ?? this;
				container.Nodes.Remove(node);
				// Middle drops the node into the target; any other area adds it to the target's
				// parent, appended at the end rather than beside the target.
				var into = area == DropTargetArea.Middle ? (INodeContainer)target : (INodeContainer)target.Parent ?? this;
				into.Nodes.Add(node);
			}
			InvalidateLayout();
			Invalidate();
		}

		public override void OnControlNodeValueChange(Dorvara.Gui.NodeViews.Controls.Control node, ChangeState changeState)
		{
			var list = node as Dorvara.Gui.NodeViews.Controls.ListBox;
			// Only a Once change recolours the background, using the colour in the selected
			// tuple's Item2.
			if (list != null && changeState == ChangeState.Once)
				Skin.BackgroundColor = (Color)list.Items[list.SelectedItemIndex].Item2;
			if (node is FilePicker)
				Select((string)node.Value);
			// The title shows the parent's name, the value text and the change state, for example
			// "readme.txt: 4 (Once)".
			FindForm().Text = (node.Parent != null ? node.Parent.Name + ": " : "") + node.ValueString + " (" + changeState + ")";
		}

		protected override void OnNodeRenamed(Node node, string newName)
		{
			FindForm().Text = "Renamed to " + newName;
			base.OnNodeRenamed(node, newName);
		}
	}
}
