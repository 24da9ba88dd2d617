/*
 * Provides an abstract WinForms control that hosts a tree of nodes and handles selection, in-place
 * renaming, hit testing, tooltips, drag and drop, edge auto-panning, scroll bars and a top menu
 * bar of docked control nodes. Root nodes live in a NodeCollection whose Add, Insert, Remove and
 * Clear call back into the view's OnNodeAdded, OnNodeRemoved and OnNodesCleared. Each Node holds
 * its own nested collection that calls back into that node in the same way. Four System.Threading
 * timers (tooltip, rename, auto-expand, panning) fire on pool threads and marshal back to the UI
 * thread with Invoke before touching controls. Layout is lazy: invalidation calls set NeedLayout
 * and orderValid flags, and LayoutNodes clears them, sorting children when UseNodeSorting is on.
 */
using Dorvara.Gui.NodeViews.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using Dorvara.Utilities.Collections;
using static Dorvara.Gui.NodeViews.Schematic;
using System.Linq;
using Control = Dorvara.Gui.NodeViews.Controls.Control;
using Timer = System.Threading.Timer;

namespace Dorvara.Gui.NodeViews
{
	/// <summary>
	/// Abstract base for node views. It paints no nodes itself, because OnDraw is empty here, and
	/// subclasses can override IsVisible, InvalidateNode, UpdateDropArea and the scroll-bar
	/// initializers to adapt hit testing, drag handling and scrolling.
	/// </summary>
	public abstract class NodeView : System.Windows.Forms.Control, IEditableNodeContainer, IControlNodeUser
	{
		public NodeView() {
			// User painting with double buffering is needed because OnPaint redraws the whole
			// surface, nodes and top menu bar, on every Invalidate.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);

			ShowToolTips = true;
			// Setting AutomaticDelay recalculates the other three delays, so it must come first
			// and the explicit values that follow win. ProcessToolTip reuses InitialDelay (500 ms)
			// for its own show timer.
			ToolTip = new ToolTip();
			ToolTip.AutomaticDelay = 2000;
			ToolTip.AutoPopDelay = 3000;
			ToolTip.InitialDelay = 500;
			ToolTip.ReshowDelay = 50;
			ToolTip.ShowAlways = true;

			// Hooks the default skin created with the field and applies its colours now; the
			// scroll bars do not exist yet, so the width updates inside OnSkinChanged do nothing.
			skin.ColorChanged += OnSkinChanged;
			OnSkinChanged();
			IsMouseDown = false;
			Selection = new SelectionCollection(this);
			NeedLayout = true;
			Offset = new PointF(0f, 0f);
			Zoom = 1f;
			Nodes = new List<Node>();
			OrderedNodes = new List<Node>();
			AutoExpandNodes = true;
			AllowDrag = false;
			RenameOnDoubleClick = false;
			MouseDownButton = MouseButtons.None;
			MouseDownPosition = new Point();
			ShowTopMenuBar = false;
			IsTopMenuBarPinned = false;

			// This NodeCollection replaces the plain list assigned above and is the value that
			// remains. LayoutNodes casts Nodes to NodeCollection, and only this type routes adds
			// and removes through OnNodeAdded and OnNodeRemoved.
			Nodes = new NodeCollection(this);
			UseSkinBoilerPlate = true;
			MinimumZoom = 0.1f;
			MaximumZoom = 3f;

			DefaultCursor = Cursors.Default;
		}
		/// <summary>
		/// Stops every callback source that could reach the control after disposal: the tooltip
		/// timer, the auto-expand timer and the panning timer. It also unhooks the scroll handlers.
		/// Clearing ShowToolTips makes a tooltip callback that is already queued return early.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (ToolTip != null)
				ToolTip.Dispose();

			if (toolTipTimer != null) {
				toolTipTimer.Dispose();
				toolTipTimer = null;
			}
			ShowToolTips = false;
			ResetExpansionTimer();
			if (VerticalScrollBar != null)
				VerticalScrollBar.Scroll -= OnVerticalScroll;
			if (HorizontalScrollBar != null)
				HorizontalScrollBar.Scroll -= OnHorizontalScroll;
			EndAutomaticViewPanning();

			base.Dispose(disposing);
		}

		protected Cursor DefaultCursor { get; set; }

		public virtual ScrollBar VerticalScrollBar { get; protected set; }
		public virtual ScrollBar HorizontalScrollBar { get; protected set; }
		/// <summary>
		/// When true, ScrollTo clamps positions to the scroll bars' ranges through their Value;
		/// when false, the offset is set freely from any position.
		/// </summary>
		public virtual bool HasLimitedScrollRange { get { return true; } }

		/// <summary>
		/// Creates a bar docked on the right whose Scroll event drives Offset.Y. Its width comes
		/// from the skin at once, and OnSkinChanged keeps it in step afterwards.
		/// </summary>
		protected virtual void InitializeVerticalScrollBar()
		{
			VerticalScrollBar = new Dorvara.Gui.NodeViews.ScrollBar() { Orientation = ScrollBar.ScrollBarOrientation.Vertical };
			VerticalScrollBar.Dock = System.Windows.Forms.DockStyle.Right;
			VerticalScrollBar.Scroll += OnVerticalScroll;
			this.Controls.Add(VerticalScrollBar);
			UpdateVerticalScrollBarFromSkin();
		}

		protected virtual void InitializeHorizontalScrollBar()
		{
			HorizontalScrollBar = new ScrollBar() { Orientation = ScrollBar.ScrollBarOrientation.Horizontal };
			HorizontalScrollBar.Dock = System.Windows.Forms.DockStyle.Bottom;
			HorizontalScrollBar.Scroll += OnHorizontalScroll;
			this.Controls.Add(HorizontalScrollBar);
			UpdateHorizontalScrollBarFromSkin();	
		}

		/// <summary>
		/// Does nothing until the bar exists. The skin's ScrollBar.Width serves both as this bar's
		/// width and as the horizontal bar's height.
		/// </summary>
		private void UpdateVerticalScrollBarFromSkin()
		{
			if (VerticalScrollBar != null)
				if (VerticalScrollBar.Width != Skin.ScrollBar.Width)
					VerticalScrollBar.Width = Skin.ScrollBar.Width;
		}

		private void UpdateHorizontalScrollBarFromSkin()
		{
			if (HorizontalScrollBar != null)
				if (HorizontalScrollBar.Height != Skin.ScrollBar.Width)
					HorizontalScrollBar.Height = Skin.ScrollBar.Width;
		}

		/// <summary>
		/// Offset is the negated scroll value: scrolling down to 120 gives Offset.Y = -120, which
		/// moves the content up. ScrollTo and AutomaticPanView follow the same sign rule.
		/// </summary>
		protected virtual void OnVerticalScroll(object sender, ScrollEventArgs e)
		{
			Offset = new PointF(Offset.X, -e.NewValue);
			Invalidate();
		}

		protected virtual void OnHorizontalScroll(object sender, ScrollEventArgs e)
		{
			Offset = new PointF(-e.NewValue, Offset.Y);
			Invalidate();
		}

		/// <summary>
		/// position is a positive scroll amount in view units. With a limited range each axis is
		/// clamped to [0, Maximum] through the bar's Value, and the clamped value becomes the
		/// negated offset; an axis without a bar keeps its current offset. Example: position (50,
		/// 900) with vertical Maximum 600 gives Value 600 and Offset.Y -600. Without a limited
		/// range the offset is simply (-X, -Y).
		/// </summary>
		public virtual void ScrollTo(PointF position)
		{
			var currentOffset = Offset;
			if (HasLimitedScrollRange) {
				if (VerticalScrollBar != null) {
					VerticalScrollBar.Value = Math.Max(Math.Min((int)position.Y, VerticalScrollBar.Maximum), 0);
					currentOffset.Y = -VerticalScrollBar.Value;
				}
				if (HorizontalScrollBar != null) {
					HorizontalScrollBar.Value = Math.Max(Math.Min((int)position.X, HorizontalScrollBar.Maximum), 0);
					currentOffset.X = -HorizontalScrollBar.Value;
				}
			} else
				currentOffset = new PointF(-position.X, -position.Y);
			Offset = currentOffset;
			Invalidate();
		}


		/// <summary>
		/// Consulted through OnNodeToolTipText by Node.GetToolTipText, only when the node has no
		/// text for the area and no node-wide text.
		/// </summary>
		public event Func<NodeView, Node, string, string> NodeToolTipText;
		/// <summary>
		/// When subscribed, this handler supplies the text for every tooltip object and takes
		/// precedence over the node's own texts.
		/// </summary>
		public event Func<NodeView, object, string> RequestToolTipText;
		public event Action<NodeView, Node> NodeCollapsed;
		public event Action<NodeView> NodeSelectionChanged;

		protected virtual void OnNodeSelectionChanged()
		{
			if (NodeSelectionChanged != null)
				NodeSelectionChanged(this);
		}

		/// <summary>
		/// Selection.Clear() without arguments is routed here so that an override can change what
		/// clearing means; the base clears and notifies.
		/// </summary>
		protected virtual void OnClearSelection()
		{
			Selection.Clear(true);
		}

		public SelectionCollection Selection { get; private set; }

		/// <summary>
		/// Ordered selection kept in a list, for order and indexing, and in a hash set, for fast
		/// Contains; both must always hold the same nodes. Insert and RemoveAt throw
		/// NotSupportedException. Changes notify the owner's OnNodeSelectionChanged unless the
		/// caller passes false.
		/// </summary>
		[Serializable]
		public class SelectionCollection : MarshalByRefObject, IList<Node>
		{
			private delegate void SelectHandler(bool clear, Node[] nodes);
			
			private NodeView owner;
			private List<Node> nodes;
			private HashSet<Node> nodeSet;

			public SelectionCollection(NodeView owner)
			{
				this.owner = owner;
				nodes = new List<Node>();
				nodeSet = new HashSet<Node>();
			}

			#region IList<Node> Members

			public int IndexOf(Node item)
			{
				return nodes.IndexOf(item);
			}

			public void Insert(int index, Node item)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public Node this[int index] {
				get { return nodes[index]; }
				// Swaps the node in both the list and the set without notifying the owner.
				set { nodeSet.Remove(nodes[index]); nodes[index] = value; nodeSet.Add(value); }
			}

			#endregion

			#region ICollection<Node> Members

			public void Add(Node item)
			{
				Add(item, true);
			}

			/// <summary>
			/// An already selected node is ignored without any notification, which keeps the list
			/// and the set in step.
			/// </summary>
			public void Add(Node item, bool sendNotifications)
			{
				if (Contains(item))
					return;
				nodeSet.Add(item);
				nodes.Add(item);
				if (sendNotifications)
					owner.OnNodeSelectionChanged();
			}

			/// <summary>
			/// Goes through the owner so that an override of OnClearSelection applies; the base
			/// implementation calls back into Clear(true).
			/// </summary>
			public void Clear()
			{
				owner.OnClearSelection();
			}

			public void Clear(bool sendNotifications)
			{
				nodeSet.Clear();
				nodes.Clear();
				if (sendNotifications)
					owner.OnNodeSelectionChanged();
			}

			public bool Contains(Node item)
			{
				return nodeSet.Contains(item);
			}
			
			public void CopyTo(Node[] array, int arrayIndex)
			{
				nodes.CopyTo(array, arrayIndex);
			}

			public int Count { get { return nodes.Count; } }
			public bool IsReadOnly { get { return false; } }

			public bool Remove(Node item)
			{
				return Remove(item, true);
			}

			/// <summary>
			/// Notifies whenever sendNotifications is true, even if the node was not selected. The
			/// returned flag comes from the list.
			/// </summary>
			public bool Remove(Node item, bool sendNotifications)
			{
				nodeSet.Remove(item);
				bool removed = nodes.Remove(item);
				if (sendNotifications)
					owner.OnNodeSelectionChanged();
				return removed;
			}

			#endregion

			/// <summary>
			/// Callable from any thread: off the UI thread SetUnsafe runs through a blocking
			/// Invoke. With clear the selection is replaced, otherwise the nodes are added to it.
			/// Exactly one change notification is raised at the end, however many nodes are passed,
			/// including none.
			/// </summary>
			public void Set(bool clear, params Node[] nodes)
			{
				if (owner.InvokeRequired)
					owner.Invoke(new SelectHandler(SetUnsafe), clear, nodes);
				else
					SetUnsafe(clear, nodes);
			}

			private void SetUnsafe(bool clear, params Node[] nodes)
			{
				if (clear)
					Clear(false);
				// A null array, as in Set(true, null), only clears.
				if (nodes != null)
					foreach (var node in nodes) {
						Add(node, false);
					}
				owner.OnNodeSelectionChanged();
			}

			#region IEnumerable<Node> Members

			public IEnumerator<Node> GetEnumerator()
			{
				return nodes.GetEnumerator();
			}

			#endregion

			#region IEnumerable Members

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return nodes.GetEnumerator();
			}

			#endregion
		}

		/// <summary>
		/// OnPaint passes the negation of this flag as drawNodeBounds, so turning it off requests
		/// the node-bounds drawing mode from OnDraw.
		/// </summary>
		public bool UseSkinBoilerPlate { get; set; }

		public virtual void OnDraw(GraphicsContext graphicsContext, bool drawNodeBounds = false)
		{
		}

		/// <summary>
		/// Nodes are drawn first and the top menu bar on top of them; base.OnPaint then raises the
		/// Paint event.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			OnDraw(new GraphicsContext(e.Graphics), !UseSkinBoilerPlate);
			DrawTopMenuBar(e.Graphics);
			base.OnPaint(e);
		}

		public bool UseNodeSorting { get; set; }
		private bool orderValid = false;

		/// <summary>
		/// Default comparer used for both root and child sorting. string.Compare is
		/// culture-sensitive and places a null name before any other name.
		/// </summary>
		protected virtual int OnSortNodes(Node node1, Node node2)
		{
			return string.Compare(node1.Name, node2.Name);
		}

		/// <summary>
		/// Forces the next LayoutNodes to sort the roots again when UseNodeSorting is on.
		/// </summary>
		public void InvalidateOrder()
		{
			orderValid = false;
			InvalidateLayout();
		}

		/// <summary>
		/// Sorts only the root list; each Node sorts its own children in its own LayoutNodes, which
		/// runs lazily when the node is drawn or measured. A sort moves nodes to new positions, so
		/// needEnumerateNodes forces ParentIndex to renumber. OrderedNodes, which sets the hit-test
		/// order, is not reordered by the sort.
		/// </summary>
		public virtual void LayoutNodes()
		{
			if (!NeedLayout)
				return;

			if (UseNodeSorting && !orderValid) {
				if (Nodes != null) {
					((NodeCollection)Nodes).Nodes.Sort(OnSortNodes);
					needEnumerateNodes = true;
				}
				orderValid = true;
			}

			NeedLayout = false;
		}

		public virtual void InvalidateLayout()
		{
			NeedLayout = true;
		}
		/// <summary>
		/// Marks every root for layout; Node.InvalidateLayout passes the mark on to the children.
		/// </summary>
		public virtual void InvalidateNodesLayout()
		{
			foreach (var node in Nodes) {
				node.InvalidateLayout();
			}
		}

		protected bool NeedLayout { get; set; }

		/// <summary>
		/// Translation added to every root node's offset, in unzoomed units. A client point p lies
		/// over the view point p / Zoom - Offset, as in ClientToView.
		/// </summary>
		public virtual PointF Offset { get; set; }
		public virtual float Zoom { get; set; }

		public float MinimumZoom { get; set; }
		public float MaximumZoom { get; set; }


		/// <summary>
		/// State for the slow second-click rename: the first click on the selected node's text
		/// stores the node here, and a later click on the same node starts renameTimer, which
		/// begins renaming 400 ms later on a pool thread.
		/// </summary>
		private Node nodeWaitingForSecondRenameClick = null;
		private Timer renameTimer = null;

		protected void ResetRenaming()
		{
			nodeWaitingForSecondRenameClick = null;
			if (renameTimer != null) {
				renameTimer.Dispose();
				renameTimer = null;
			}
		}

		/// <summary>
		/// Has the object parameter that the rename timer callback needs; it marshals to the UI
		/// thread and to the typed overload, and does nothing once the control is disposed.
		/// </summary>
		public void StartNodeRename(object node)
		{
			if (!IsDisposed) {
				if (InvokeRequired)
					Invoke(new Action<Node>(StartNodeRename), node as Node);
				else
					StartNodeRename(node as Node);
			}
		}
		
		/// <summary>
		/// LocalToControl already adds the ancestor offsets and the view Offset, and the whole
		/// rectangle, position and size, is then scaled by Zoom into control pixels. Example: a
		/// text area at (10, 20) sized 100x16 at zoom 2 gives (20, 40, 200, 32).
		/// </summary>
		protected virtual RectangleF GetNodeRenameBoxBounds(Node node)
		{
			RectangleF rect = node.LocalToControl(node.GetAreaBounds(Node.TextAreaName));
			rect.X *= Zoom;
			rect.Y *= Zoom;
			rect.Width *= Zoom;
			rect.Height *= Zoom;
			return rect;
		}

		/// <summary>
		/// Created once on the first rename and then reused, shown and hidden for each later
		/// rename.
		/// </summary>
		private System.Windows.Forms.TextBox renameTextBox;
		protected void StartNodeRename(Node node)
		{
			// Cancels a pending slow-click rename and disposes the rename timer, including the
			// timer whose callback may have led here.
			ResetRenaming();

			if (renameTextBox == null) {
				renameTextBox = new System.Windows.Forms.TextBox() {
					Parent = this,
					BorderStyle = BorderStyle.None,
				};
				renameTextBox.LostFocus += TextBoxRename_LostFocus;
				renameTextBox.KeyPress += TextBoxRename_KeyPress;
			}

			// Lays out the node first so that its text area bounds are current before the box is
			// placed.
			node.LayoutNodes();
			
			var bounds = GetNodeRenameBoxBounds(node);

			var previousFont = renameTextBox.Font;
			// The font height in pixels equals the box height, so the typed text grows and shrinks
			// with zoom.
			renameTextBox.Font = new Font("Myriad", bounds.Height, GraphicsUnit.Pixel);
			// The box's first font is the view's own, which stays; later ones were made here.
			if (previousFont != Font)
				previousFont.Dispose();
			// The bounds are truncated to whole pixels.
			renameTextBox.SetBounds((int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height);
			
			// RenameType chooses whether the box edits the type name or the display name.
			renameTextBox.Text = node.RenameType ? node.TypeName : node.Name;
			renameTextBox.Show();
			renameTextBox.Focus();
			// Tag records the node being edited; the LostFocus and KeyPress handlers read it back
			// to commit.
			renameTextBox.Tag = node;

			OnNodeBeginRename(node);
		}

		/// <summary>
		/// Makes an EndNodeRename that is reached while another one is still committing return
		/// without assigning again.
		/// </summary>
		private bool renamingNode = false;
		
		private bool hidingRenameTextBox = false;
		/// <summary>
		/// Losing focus, for example by clicking elsewhere, commits the typed text just as Enter
		/// does.
		/// </summary>
		private void TextBoxRename_LostFocus(object sender, EventArgs e)
		{
			if (!hidingRenameTextBox && renameTextBox.Visible)
				EndNodeRename(renameTextBox.Tag as Node, renameTextBox.Text);
		}

		/// <summary>
		/// Handled stops the TextBox from processing the key itself.
		/// </summary>
		private void TextBoxRename_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch (e.KeyChar) {
				case '\r':
					EndNodeRename(renameTextBox.Tag as Node, renameTextBox.Text);
					e.Handled = true;
					break;
				case (char)Keys.Escape:
					// The flag makes the LostFocus caused by Hide skip EndNodeRename, so Escape
					// throws away the typed text. A hidden box may keep the focus (Mono) and lose
					// it later; LostFocus commits only while the box is shown.
					hidingRenameTextBox = true;
					renameTextBox.Hide();
					hidingRenameTextBox = false;
					e.Handled = true;
					break;
			}
		}

		/// <summary>
		/// Checked before both the slow-click rename and the double-click rename; every node is
		/// renamable in the base.
		/// </summary>
		protected virtual bool CanRename(Node node)
		{
			return true;
		}

		protected virtual void OnNodeBeginRename(Node node)
		{
		}

		/// <summary>
		/// Assigns through the property setter, so the owner's OnNodeRenamed or
		/// OnNodeTypeNameChanged runs and repaints. An empty string is assigned as it is.
		/// </summary>
		protected void EndNodeRename(Node node, string name)
		{
			if (renamingNode)
				return;
			renamingNode = true;

			if (node.RenameType)
				node.TypeName = name;
			else
				node.Name = name;

			if (renameTextBox != null && renameTextBox.Visible)
				renameTextBox.Hide();
			renamingNode = false;
		}

		/// <summary>
		/// Called by the Node.Name setter after the name is stored.
		/// </summary>
		protected virtual void OnNodeRenamed(Node node, string newName)
		{
			Invalidate();
		}

		protected virtual void OnNodeTypeNameChanged(Node node)
		{
			Invalidate();
		}

		#region INodeContainer Members

		/// <summary>
		/// The view is the root container, so the upward walks in GetHierarchyIndex and
		/// GetDescendantIndex stop when they reach it.
		/// </summary>
		INodeContainer INodeContainer.Parent {
			get { return null; }
		}

		object INodeContainer.Tag {
			get { return Tag; }
			set { Tag = value; }
		}

		// We'll need container to read the index and if some nodes are added or
		// removed we'll need to update the indeces for subsequent nodes. The
		// index will only be recalculated when somebody requests it.
		private bool needEnumerateNodes = true;

		/// <summary>
		/// Numbers the root nodes 0, 1, 2 and so on, in Nodes order, into InternalParentIndex. It
		/// is called lazily from ParentIndex of a root node and does real work only after an add,
		/// remove or sort has set needEnumerateNodes.
		/// </summary>
		private void EnumerateNodes()
		{
			if (needEnumerateNodes) {
				// Do the enumeration
				int index = 0;
				foreach (Node child in Nodes) {
					child.InternalParentIndex = index++;
				}
			}
			needEnumerateNodes = false;
		}

		#endregion

		#region Node hieararchy and finding
		/// <summary>
		/// Searches the whole tree depth-first, including the children of collapsed nodes.
		/// </summary>
		public bool HasNode(Node child)
		{
			return HasNode(null, child);
		}

		/// <summary>
		/// With a parent given, a node counts as containing itself. The cost grows with the size of
		/// the searched subtree.
		/// </summary>
		public bool HasNode(Node parent, Node child)
		{
			if (parent == null) {
				foreach (Node node in Nodes)
					if (node == child || HasNode(node, child))
						return true;
				return false;
			} else {
				if (parent == child)
					return true;

				if (parent.Nodes != null)
					foreach (Node node in parent.Nodes)
						if (node == child || HasNode(node, child))
							return true;
				return false;
			}
		}

		/// <summary>
		/// Reached from the Node.Collapsed setter only when the value actually changes.
		/// </summary>
		protected virtual void OnNodeCollapsed(Node node)
		{
			if (NodeCollapsed != null)
				NodeCollapsed(this, node);
			InvalidateLayout();
		}

		/// <summary>
		/// Follows last children downwards until it reaches a leaf or a collapsed node, which is
		/// the node shown last under the given one in outline order. Only Collapsed is checked, not
		/// Visible.
		/// </summary>
		Node GetLastVisibleDescendant(Node node)
		{
			if (node.Nodes.Count == 0 || node.Collapsed)
				return node;
			else
				return GetLastVisibleDescendant(node.Nodes[node.Nodes.Count - 1]);
		}

		/// <summary>
		/// Outline predecessor: the parent for a first child, otherwise the deepest expanded last
		/// descendant of the previous sibling. The first root returns null. Example: with expanded
		/// root A holding A1 and an expanded A2 that holds A2a, the predecessor of root B is A2a.
		/// </summary>
		public Node GetPreviousVisibleNode(Node node)
		{
			if (node.Parent != null && node.ParentIndex == 0)
				return node.Parent;
			else if (node.Parent != null && node.ParentIndex > 0)
				return GetLastVisibleDescendant(node.Parent.Nodes[node.ParentIndex - 1]);
			else if (node.Parent == null && node.ParentIndex > 0)
				return GetLastVisibleDescendant(Nodes[node.ParentIndex - 1]);
			else
				return null;
		}

		/// <summary>
		/// Finds the node that follows a last child in outline order: the parent's next sibling,
		/// climbing further while the parent is itself a last child. It returns null when the climb
		/// passes the last root.
		/// </summary>
		private Node GetNextAncestor(Node node)
		{
			if (node.Parent == null)
				return null;

			// For non-root-child nodes
			if (node.Parent.Parent != null) {
				if (node.Parent.ParentIndex == node.Parent.Parent.Nodes.Count - 1)
					return GetNextAncestor(node.Parent);
				else
					return node.Parent.Parent.Nodes[node.Parent.ParentIndex + 1];
			} else {
				if (node.Parent.ParentIndex == Nodes.Count - 1)
					return null;
				else
					return Nodes[node.Parent.ParentIndex + 1];
			}
		}

		/// <summary>
		/// Steps with GetNextNode, which skips the children of collapsed nodes, until a node passes
		/// both Visible and IsVisible; it returns null at the end of the tree. The walk still
		/// enters hidden nodes that are expanded, so their children can be returned.
		/// </summary>
		public Node GetNextVisibleNode(Node node)
		{
			Node next = node;
			while (true) {
				next = GetNextNode(next);
				if (next == null)
					break;
				if (next.Visible && IsVisible(next))
					break;
			}
			return next;
		}

		/// <summary>
		/// Pre-order successor: the first child (unless the node is collapsed and ignoreCollapsed
		/// holds), otherwise the next sibling, otherwise the next sibling of an ancestor. With
		/// ignoreCollapsed false, collapsed subtrees are entered too. A root with no later sibling
		/// and no entered children gives null.
		/// </summary>
		public Node GetNextNode(Node node, bool ignoreCollapsed = true)
		{
			// Go down first
			if (node.Nodes.Count > 0 && (!ignoreCollapsed || !node.Collapsed))
				return node.Nodes[0];
			// Next try sibling
			else if (node.Parent != null && node.ParentIndex < node.Parent.Nodes.Count - 1)
				return node.Parent.Nodes[node.ParentIndex + 1];
			else if (node.Parent == null && node.ParentIndex < Nodes.Count - 1)
				return Nodes[node.ParentIndex + 1];
			// Find next outside
			else if (node.Parent != null && node.InternalParentIndex == node.Parent.Nodes.Count - 1)
				return GetNextAncestor(node);
			// No more children
			else
				return null;
		}

		/// <summary>
		/// Lazy enumerable over the tree; each GetEnumerator call starts a fresh walk from the
		/// first root.
		/// </summary>
		private class NodeIterator : IEnumerable<Node>
		{
			private NodeView view;

			public NodeIterator(NodeView view)
			{
				this.view = view;
			}

			public IEnumerator<Node> GetEnumerator()
			{
				return new Enumerator(view);
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			private class Enumerator : IEnumerator<Node>
			{
				public Enumerator(NodeView view)
				{
					this.view = view;
				}

				#region IEnumerator<Node> Members

				public Node Current { get; private set; }

				#endregion

				#region IDisposable Members

				public void Dispose()
				{
				}

				#endregion

				#region IEnumerator Members

				object System.Collections.IEnumerator.Current {
					get { return Current; }
				}

				private NodeView view;
				private bool initialized = false;

				/// <summary>
				/// The first call yields the first root, or ends at once for an empty view; later
				/// calls step to the outline successor.
				/// </summary>
				public bool MoveNext()
				{
					if (!initialized)
					{
						Current = view.Nodes.Count > 0 ? view.Nodes[0] : null;
						initialized = true;
					}
					else
						Current = view.GetNextNode(Current);
					return Current != null;
				}

				/// <summary>
				/// The next MoveNext starts again from the first root.
				/// </summary>
				public void Reset()
				{
					initialized = false;
				}

				#endregion
			}
		}

		/// <summary>
		/// Walks in outline order with GetNextNode's default, so the children of collapsed nodes
		/// are not visited, while invisible nodes are.
		/// </summary>
		public IEnumerable<Node> AllNodes { get { return new NodeIterator(this); } }

		/// <summary>
		/// Programmatic rename without the text box, callable from any thread. OnNodeBeginRename
		/// runs before the name changes, as it does for an interactive rename.
		/// </summary>
		public void NodeRename(Node node, string newName)
		{
			if (InvokeRequired)
				Invoke(new Action<Node, string>(NodeRenameUnsafe), node, newName);
			else 
				NodeRenameUnsafe(node, newName);
		}

		private void NodeRenameUnsafe(Node node, string newName)
		{
			OnNodeBeginRename(node);
			// The Name setter raises OnNodeRenamed.
			node.Name = newName;
		}
		#endregion

		public IList<Node> Nodes { get; private set; }

		#region Container events
		/// <summary>
		/// Runs after the node has been stored in Nodes. It makes the node a root owned by this
		/// view and appends it to OrderedNodes, which puts it on top for hit testing. It also
		/// queues renumbering and re-sorting.
		/// </summary>
		protected virtual void OnNodeAdded(Node node)
		{
			node.Parent = null;
			node.Owner = this;
			needEnumerateNodes = true;
			OrderedNodes.Add(node);
			InvalidateOrder();
		}

		/// <summary>
		/// Also called when the node was not in the collection. The selection is touched only if
		/// the node was selected, so a notification comes only in that case.
		/// </summary>
		protected virtual void OnNodeRemoved(Node node)
		{
			OrderedNodes.Remove(node);
			needEnumerateNodes = true;
			NeedLayout = true;
			if (Selection.Contains(node))
				Selection.Remove(node);
		}

		/// <summary>
		/// Selection.Clear() goes through OnClearSelection and raises one change notification.
		/// </summary>
		protected virtual void OnNodesCleared()
		{
			Selection.Clear();
			OrderedNodes.Clear();
		}
		#endregion

		/// <summary>
		/// Root nodes in z-order, with the last one on top: HitTest scans this list from the end,
		/// and Node.BringToFront moves a root to its end. Its order is independent of Nodes, which
		/// sorting may change.
		/// </summary>
		protected List<Node> OrderedNodes { get; private set; }

		#region ... IList<Node> Members

		/// <summary>
		/// Returns the first root with that name, or null.
		/// </summary>
		public Node GetNode(string name)
		{
			return Nodes.
				Where(child => child.Name == name).
				FirstOrDefault();
		}

		/// <summary>
		/// Tags are compared with object ==, that is by reference, so two separately boxed equal
		/// values do not match.
		/// </summary>
		public Node GetNode(object tag)
		{
			return Nodes.
				Where(child => child.Tag == tag).
				FirstOrDefault();
		}

		/// <summary>
		/// At the root level the path segment is the position as a decimal string, and "-1" if the
		/// node is not a root. Deeper levels use the type name or the name, as in
		/// Node.GetChildIndex.
		/// </summary>
		public string GetChildIndex(Node child)
		{
			return Nodes.IndexOf(child).ToString();
		}

		/// <summary>
		/// A non-numeric string makes Convert.ToInt32 throw, and an out-of-range number makes the
		/// list indexer throw; neither gives null.
		/// </summary>
		public Node GetChildByIndex(string index)
		{
			return Nodes[Convert.ToInt32(index)];
		}
		#endregion

		#region HierarchyIndex

		/// <summary>
		/// True if any visible child, at any depth, is selected. The search stops at nodes for
		/// which IsVisible is false and ignores Collapsed. The node itself is not tested.
		/// </summary>
		protected virtual bool HasSelectedDescendants(Node node)
		{
			return node.Nodes != null && IsVisible(node) && node.Nodes.Any(child => child.Visible && (Selection.Contains(child) || HasSelectedDescendants(child)));
		}
		
		/// <summary>
		/// Climbs from descendant to the view, recording at each step the child's position in its
		/// parent, then reverses the list. Example: child 0 of root 2 gives [2, 0].
		/// </summary>
		public List<int> GetHierarchyIndex(Node descendant)
		{
			var index = new List<int>();
			GetHierarchyIndex(this, descendant, index);
			index.Reverse();
			return index;
		}
		
		/// <summary>
		/// For a root node, INodeContainer.Parent is the owning view, so the climb stops there. If
		/// it reaches a container with no parent before meeting ancestor, ArgumentException is
		/// thrown.
		/// </summary>
		private static void GetHierarchyIndex(INodeContainer ancestor, INodeContainer child, List<int> index)
		{
			if (child == ancestor)
				return;

			if (child.Parent == null)
				throw new ArgumentException("This view is not a descendant of specified node");
				
			index.Add(child.Parent.Nodes.IndexOf(child as Node));
			GetHierarchyIndex(ancestor, child.Parent, index);
		}

		/// <summary>
		/// Builds a string path from the view: the root level is a decimal position and lower
		/// levels are type names or names. Example: ["3", "Inputs", "Gain"].
		/// </summary>
		public List<string> GetDescendantIndex(Node descendant)
		{
			var index = new List<string>();
			GetDescendantIndex(this, descendant, index);
			index.Reverse();
			return index;
		}

		private static void GetDescendantIndex(INodeContainer ancestor, INodeContainer child, List<string> index)
		{
			if (child == ancestor)
				return;

			if (child.Parent == null)
				throw new ArgumentException("This view is not a descendant of specified node");

			index.Add(child.Parent.GetChildIndex(child as Node));
			GetDescendantIndex(ancestor, child.Parent, index);
		}

		/// <summary>
		/// Inverse of GetHierarchyIndex. Any out-of-range step returns null instead of throwing,
		/// and an empty list returns null because the view itself is not a Node.
		/// </summary>
		public Node GetDescendant(List<int> hierarchyIndex)
		{
			INodeContainer child = this;
			foreach (int index in hierarchyIndex)
				if (child.Nodes != null && index >= 0 && index < child.Nodes.Count)
					child = child.Nodes[index];
				else
					return null;
			return child as Node;
		}

		/// <summary>
		/// Inverse of GetDescendantIndex. At the root level GetChildByIndex throws on a bad string
		/// rather than returning null; at lower levels an unknown name gives null. An empty list
		/// returns null.
		/// </summary>
		public Node GetDescendant(List<string> hierarchyIndex)
		{
			INodeContainer child = this;
			foreach (string index in hierarchyIndex) {
				child = child.GetChildByIndex(index);
				if (child == null)
					return null;
			}
			return child as Node;
		}
		#endregion

		#region Total child count
		/// <summary>
		/// Counts nodes at every depth, collapsed or not. Example: two roots, one of them with
		/// three children, give 5.
		/// </summary>
		public int TotalNodeCount {
			get {
				int count = Nodes.Count;
				foreach (Node node in Nodes)
					count += node.DescendantCount;
				return count;
			}
		}
		#endregion

		#region Node Expansion Timer
		/// <summary>
		/// Used while dragging over a collapsed node: after 1000 ms over the same expandable node,
		/// ExpandNode opens it. Hovering over the node already being timed keeps the running count
		/// instead of restarting it on every DragOver; a different node starts a new count.
		/// </summary>
		protected void BeginExpansionTimer(Node node)
		{
			if (AutoExpandNodes)
				if (node.Expandable && (expansionTimerNode != node || expansionTimerNode == null)) {
					ResetExpansionTimer();
					// One-shot timer: first due after 1000 ms, with Timeout.Infinite as the
					// period.
					expansionTimer = new Timer(ExpandNode, node, 1000, Timeout.Infinite);
					expansionTimerNode = node;
				}
		}

		/// <summary>
		/// Disposes the timer and forgets the node, so that the next BeginExpansionTimer for any
		/// node starts a new count.
		/// </summary>
		protected void ResetExpansionTimer()
		{
			if (expansionTimer != null) {
				expansionTimer.Dispose();
				expansionTimerNode = null;
			}
		}

		/// <summary>
		/// Runs on a pool thread; Invoke blocks until the UI thread has run ExpandNodeUnsafe.
		/// </summary>
		private void ExpandNode(object state)
		{
			Invoke(new TimerCallback(ExpandNodeUnsafe), state);
		}

		Timer expansionTimer;
		Node expansionTimerNode;

		/// <summary>
		/// The node may have been disposed during the delay. Exceptions are shown in a message box
		/// so that they do not escape on the UI thread.
		/// </summary>
		private void ExpandNodeUnsafe(object state)
		{
			try {
				var node = (Node)state;
				if (node.IsDisposed)
					return;
				node.Collapsed = false;
				if (node is SchematicNode)
					((SchematicNode)node).IsImageCollapsed = false;
				InvalidateLayout();
				Invalidate();
			} catch (Exception e) {
				System.Windows.Forms.MessageBox.Show(e.ToString(), "Node Expand Exception");
			}
		}
		public bool AutoExpandNodes { get; set; }

		#endregion

		#region String Format and static offset rectangle
		/// <summary>
		/// Created on first use and shared by every view, so callers must neither dispose nor
		/// change it.
		/// </summary>
		public static StringFormat GlobalStringFormat {
			get {
				if (globalStringFormat == null) {
					globalStringFormat = new StringFormat();
					globalStringFormat.Trimming = StringTrimming.EllipsisCharacter;
				}
				return globalStringFormat;
			}
		}
		static StringFormat globalStringFormat;

		public static StringFormat GlobalStringFormatAlignFar {
			get {
				if (globalStringFormatAlignFar == null) {
					globalStringFormatAlignFar = new StringFormat();
					globalStringFormatAlignFar.Trimming = StringTrimming.EllipsisCharacter;
					globalStringFormatAlignFar.Alignment = StringAlignment.Far;
				}
				return globalStringFormatAlignFar;
			}
		}
		static StringFormat globalStringFormatAlignFar;

		/// <summary>
		/// EllipsisPath trims text in the middle rather than at the end.
		/// </summary>
		public static StringFormat GlobalStringFormatTrimMiddle {
			get {
				if (globalStringFormatTrimMiddle == null) {
					globalStringFormatTrimMiddle = new StringFormat();
					globalStringFormatTrimMiddle.Trimming = StringTrimming.EllipsisPath;
				}
				return globalStringFormatTrimMiddle;
			}
		}
		static StringFormat globalStringFormatTrimMiddle;

		/// <summary>
		/// RectangleF is a struct, so the offset is applied to a copy and the caller's rectangle
		/// stays unchanged.
		/// </summary>
		public static RectangleF OffsetRect(RectangleF rect, PointF offset)
		{
			rect.Offset(offset);
			return rect;
		}
		public static float Distance(PointF a, PointF b)
		{
			float x = b.X - a.X;
			float y = b.Y - a.Y;
			return (float)Math.Sqrt(x * x + y * y);
		}

		public static PointF Add(PointF a, PointF b)
		{
			return new PointF(a.X + b.X, a.Y + b.Y);
		}

		/// <summary>
		/// Truncates a's components toward zero before adding. Example: (2.7, -1.5) + (1, 1) gives
		/// (3, 0).
		/// </summary>
		public static Point Add(PointF a, Point b)
		{
			return new Point((int)a.X + b.X, (int)a.Y + b.Y);
		}

		public static PointF Add(Point a, PointF b)
		{
			return new PointF(a.X + b.X, a.Y + b.Y);
		}

		/// <summary>
		/// With f equal to 0, float division gives infinities or NaN rather than throwing.
		/// </summary>
		public static PointF Divide(PointF a, float f)
		{
			return new PointF(a.X / f, a.Y / f);
		}

		public static PointF Multiply(PointF a, float f)
		{
			return new PointF(a.X * f, a.Y * f);
		}

		public static PointF Subtract(PointF a, PointF b)
		{
			return new PointF(a.X - b.X, a.Y - b.Y);
		}

		/// <summary>
		/// Uses integer halves, so an odd height loses its last row: height 11 gives two rectangles
		/// of 5 pixels, covering 10.
		/// </summary>
		public static Rectangle[] SplitVertical(Rectangle rect)
		{
			int halfHeight = rect.Height / 2;
			Rectangle[] rects = new Rectangle[2];
			rects[0] = new Rectangle(rect.X, rect.Y, rect.Width, halfHeight);
			rects[1] = new Rectangle(rect.X, rect.Y + halfHeight, rect.Width, halfHeight);
			return rects;
		}

		/// <summary>
		/// Same mapping that HitTest uses. Example: zoom 2, Offset (-100, 0) and client point (50,
		/// 30) give view point (125, 15).
		/// </summary>
		public PointF ClientToView(PointF location)
		{
			return new PointF(
				location.X / Zoom - Offset.X,
				location.Y / Zoom - Offset.Y);
		}

		#endregion

		#region Tooltip
		public ToolTip ToolTip { get; private set; }

		/// <summary>
		/// The object under the mouse, and the one-shot timer that shows its text after
		/// ToolTip.InitialDelay.
		/// </summary>
		Timer toolTipTimer;
		object toolTipObject;

		/// <summary>
		/// Timer callback on a pool thread. Invoke runs under lock (this), so concurrent callbacks
		/// marshal one at a time.
		/// </summary>
		private void ShowTooltip(object state)
		{
			try {
				if (!IsDisposed) {
					if (InvokeRequired)
						lock (this)
							Invoke(new Action<object>(ShowTooltipUnsafe), state);
					else
						ShowTooltipUnsafe(state);
				}
			} catch (Exception e) {		// I am sick of those, make sure that they never crash
				System.Windows.Forms.MessageBox.Show(e.ToString(), "ToolTip Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Shows the text 2 px right of and 20 px below the cursor for 3000 ms, then disposes the
		/// timer, so that the next change of object creates a new one.
		/// </summary>
		private void ShowTooltipUnsafe(object state)
		{
			if (!ShowToolTips)
				return;

			if (toolTipObject != null) {
				Point mouse = PointToClient(Cursor.Position);
				try {
					string text = toolTipObject != null ? OnRequestToolTipText(toolTipObject) : string.Empty;
					ToolTip.Show(text, this, mouse.X + 2, mouse.Y + 20, 3000);
				} catch(Exception e) {		// This hopefully helps with multi-threaded exceptions
					System.Windows.Forms.MessageBox.Show(e.ToString(), "ToolTip Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}

			if (toolTipTimer != null) {
				toolTipTimer.Dispose();
				toolTipTimer = null;
			}
		}

		/// <summary>
		/// Pairs a node with an area name, so that moving between areas of one node counts as a new
		/// tooltip object.
		/// </summary>
		private class NodeAndArea
		{
			public NodeAndArea(Node node, string areaName)
			{
				Node = node;
				AreaName = areaName;
			}
			public Node Node { get; private set; }
			public string AreaName { get; private set; }
		}

		/// <summary>
		/// Strings are compared by value and NodeAndArea by node reference and area name, because
		/// every mouse move creates a new instance. Anything else is compared by reference, and
		/// null equals null.
		/// </summary>
		private bool ToolTipObjectIsSame(object obj)
		{
			if (obj != null && toolTipObject != null)
				if (obj is string && toolTipObject is string)
					return (string)obj == (string)toolTipObject;
				else if (obj is NodeAndArea && toolTipObject is NodeAndArea) {
					var nodeAndArea = (NodeAndArea)obj;
					var currentNodeAndArea = (NodeAndArea)toolTipObject;
					return currentNodeAndArea.Node == nodeAndArea.Node && currentNodeAndArea.AreaName == nodeAndArea.AreaName;
				} else
					return obj == toolTipObject;
			else
				return obj == toolTipObject;
		}

		protected void ProcessToolTip(Node node, string areaName = null)
		{
			ProcessToolTip(new NodeAndArea(node, areaName));
		}

		/// <summary>
		/// Called on mouse moves. When the hovered object changes, the visible tip is hidden and
		/// the timer is armed again for InitialDelay, so a tip appears only after the mouse rests
		/// on one object; moves within the same object leave the timer running. The object is
		/// stored in either case.
		/// </summary>
		protected void ProcessToolTip(object obj)
		{
			if (obj == null)
				throw new ArgumentNullException("nodeOrString cannot be null, call ResetToolTip() instead");
			if (ToolTip != null && !ToolTipObjectIsSame(obj)) {
				ToolTip.Hide(this);
				if (toolTipTimer != null) {
					toolTipTimer.Change(ToolTip.InitialDelay, Timeout.Infinite);
				} else
					toolTipTimer = new Timer(ShowTooltip, null, ToolTip.InitialDelay, Timeout.Infinite);
			}
			toolTipObject = obj;
		}

		/// <summary>
		/// Hides the tip, stops the pending timer and forgets the object, so that the next
		/// ProcessToolTip counts as a change.
		/// </summary>
		protected void ResetToolTip()
		{
			if (ToolTip != null)
				ToolTip.Hide(this);
			if (toolTipTimer != null) {
				toolTipTimer.Dispose();
				toolTipTimer = null;
			}
			toolTipObject = null;
		}

		/// <summary>
		/// Checked by OnMouseMove before node tooltips and again when the timer fires.
		/// </summary>
		public bool ShowToolTips { get; set; }

		/// <summary>
		/// Order of precedence: a RequestToolTipText subscriber for any object; otherwise, for a
		/// node area, Node.GetToolTipText, which can fall back to NodeToolTipText; otherwise
		/// ToString of the object.
		/// </summary>
		protected virtual string OnRequestToolTipText(object obj)
		{
			if (RequestToolTipText != null)
				return RequestToolTipText(this, obj);
			else if (obj is NodeAndArea) {
				var nodeAndArea = (NodeAndArea)obj;
				return nodeAndArea.Node != null ? nodeAndArea.Node.GetToolTipText(nodeAndArea.AreaName) : null;
			} else if (obj != null)
				return obj.ToString();
			else
				return string.Empty;
		}

		protected virtual string OnNodeToolTipText(Node node, string areaName)
		{
			if (NodeToolTipText != null)
				return NodeToolTipText(this, node, areaName);
			return null;
		}

		#endregion

		#region Skins
		public Skin Skin {
			get { return skin; }
			// Null is rejected. The colour-change handler moves from the old skin to the new one,
			// and the view takes the new skin's colours and scroll bar widths at once.
			set {
				if (value == null) {
					throw new NullReferenceException("Cannot assign null skins");
				}
				if (skin != null)
					skin.ColorChanged -= OnSkinChanged;
				skin = value;
				if (skin != null)
					skin.ColorChanged += OnSkinChanged;
				OnSkinChanged();
			}
		}
		/// <summary>
		/// Each view starts with its own new Skin; the constructor hooks its colour changes.
		/// </summary>
		Skin skin = new Skin();

		/// <summary>
		/// Applies the skin's colours to the control and its scroll-bar sizes to any bars that
		/// exist.
		/// </summary>
		protected virtual void OnSkinChanged()
		{
			BackColor = Skin.BackgroundColor;
			ForeColor = Skin.ForegroundColor;
			UpdateVerticalScrollBarFromSkin();
			UpdateHorizontalScrollBarFromSkin();
		}
		#endregion

		#region Controls
		public virtual void BeginKeyboardEditForNextNode(Node currentNode)
		{
		}

		/// <summary>
		/// Control nodes report value changes here; the call is passed on to the overridable
		/// OnControlNodeValueChange, which does nothing in the base.
		/// </summary>
		void IControlNodeUser.ControlNodeValueChanged(Control node, ChangeState changeState)
		{
			OnControlNodeValueChange(node, changeState);
		}

		public virtual void OnControlNodeValueChange(Control node, ChangeState changeState)
		{
		}
		#endregion

		#region Drag and Drop

		/// <summary>
		/// Publishes the context in the static DraggedContext before the blocking base drag starts,
		/// so any view can read it during the drag. The same object is the data that OnDragOver and
		/// OnDragDrop pull back with GetData(typeof(DragContext)).
		/// </summary>
		protected void DoDragDrop(DragContext context, DragDropEffects allowedEffects = DragDropEffects.All)
		{
			DraggedContext = context;
			base.DoDragDrop(DraggedContext, allowedEffects);
		}
		public static DragContext DraggedContext { get; protected set; }

		/// <summary>
		/// When false, HitTest descends into the children of invisible or transparent parents; when
		/// true, a parent must be visible and opaque for its children to be tested.
		/// </summary>
		protected virtual bool InheritVisibility { get { return false; } }

		/// <summary>
		/// Hook used by hit testing, drawing, navigation and selection searches; the base treats
		/// every node as visible.
		/// </summary>
		protected virtual bool IsVisible(Node node)
		{
			return true;
		}

		/// <summary>
		/// position and offset are in unzoomed view units, and offset is the parent's accumulated
		/// origin. Nothing outside the parent's BodyBounds can be hit, because the first test
		/// rejects the whole subtree. Inside it the order is: control nodes of a visible, opaque
		/// container; children from last to first unless collapsed; secondary nodes from last to
		/// first; named areas in index order; and finally the body, with areaName Body.
		/// </summary>
		protected bool HitTest(Node parent, PointF position, out Node node, out string areaName, PointF offset)
		{
			if (OffsetRect(parent.BodyBounds, offset).Contains(position)) {
				if (parent.Opacity > 0 && parent.Visible && IsVisible(parent) && parent is IControlNodeContainer) {
					var containerNode = (IControlNodeContainer)parent;
					if (containerNode.Controls != null)
						foreach (Control subNode in containerNode.Controls)
							if (HitTest(subNode, position, out node, out areaName, Add(offset, subNode.Offset))) {
								return true;
							}
				}

				if ((parent.Opacity > 0 && parent.Visible || !InheritVisibility) && IsVisible(parent) && parent.Nodes != null && !parent.Collapsed)
					for (int childIndex = parent.Nodes.Count - 1; childIndex >= 0; childIndex--) {
						var child = parent.Nodes[childIndex];
						if (HitTest(child, position, out node, out areaName, Add(offset, child.Offset))) {
							return true;
						}
					}

				if (parent.Visible && IsVisible(parent)) {
					if (parent.SecondaryNodes != null)
						for (int childIndex = parent.SecondaryNodes.Count - 1; childIndex >= 0; childIndex--) {
							var child = parent.SecondaryNodes[childIndex];
							if (HitTest(child, position, out node, out areaName, Add(offset, child.Offset))) {
								return true;
							}
						}
					if (parent.Opacity > 0 && parent.Areas != null)
						for (int i = 0; i < parent.AreaCount; i++) {
							RectangleF rect = OffsetRect(parent.GetAreaBounds(i), offset);
							if (rect.Contains(position)) {
								node = parent;
								areaName = parent.GetAreaName(i);
								return true;
							}
						}
					node = parent;
					areaName = Node.BodyAreaName;
					return true;
				} else {
					node = null;
					areaName = null;
					return false;
				}
			} else {
				node = null;
				areaName = null;
				return false;
			}
		}

		/// <summary>Determines node located under position</summary>
		/// <returns>Returns node located under position, or null if position is over empty space.
		/// </returns>
		public virtual Node HitTest(PointF position)
		{
			Node node;
			string areaName;
			return HitTest(position, out node, out areaName) ? node : null;
		}

		/// <summary>Determines node located under position</summary>
		/// <param name="position">Mouse cursor position in control</param>
		/// <param name="node">If the target location is non-null, this will be set to the container at the selected location.</param>
		/// <param name="areaName">If the target location is non-null, this will be set to the area name at the selected location.</param>
		/// <returns>True if something was hit, false if mouse was over an empty part of the view.</returns>
		virtual protected bool HitTest(PointF position, out Node node, out string areaName)
		{
			position = Divide(position, Zoom);
			for (int i = OrderedNodes.Count - 1; i >= 0; i--)
				if ((OrderedNodes[i].Visible || !InheritVisibility) && IsVisible(OrderedNodes[i]) && HitTest(OrderedNodes[i], position, out node, out areaName, Add(Offset, OrderedNodes[i].Offset)))
					return true;

			node = null;
			areaName = null;
			return false;
		}

		public bool AllowDrag { get; set; }
		/// <summary>
		/// When set, Node.OnDraw paints a green insert bar above or below the current drop target,
		/// depending on CurrentDropTargetArea.
		/// </summary>
		public bool AllowDropBetweenNodes { get; set; }
		public Node CurrentDropTarget { get; set; }
		/// <summary>
		/// Only this class and its subclasses can set it; Node.OnDraw reads it to place the insert
		/// bar.
		/// </summary>
		public DropTargetArea CurrentDropTargetArea { get; protected set; }

		public event Func<DragEventArgs, DragContext, bool> CanDrop;
		/// <summary>
		/// With no subscriber, every drop is refused.
		/// </summary>
		protected virtual bool OnCanDrop(DragEventArgs drgevent, DragContext context)
		{
			if (CanDrop != null)
				return CanDrop(drgevent, context);
			else
				return false;
		}

		public event Action<DragEventArgs, DragContext> Drop;
		protected virtual void OnDrop(DragEventArgs drgevent, DragContext context)
		{
			if (Drop != null)
				Drop(drgevent, context);
		}

		/// <summary>
		/// Called with the mouse in client pixels whenever a target node was hit during DragOver or
		/// DragDrop.
		/// </summary>
		protected virtual void UpdateDropArea(Point position)
		{
		}

		/// <summary>
		/// Ignores data that carries no DragContext. Each call hit-tests the client point, arms the
		/// auto-expand timer over a collapsed node (anywhere else cancels it), records the target
		/// and asks OnCanDrop. A refused drop clears the target and the tooltip and shows the
		/// no-drop effect; an accepted one shows Move.
		/// </summary>
		protected override void OnDragOver(DragEventArgs drgevent)
		{
			DragContext context = (DragContext)drgevent.Data.GetData(typeof(DragContext));
			if (context != null) {
				Node targetNode;
				string areaName;
				var mouse = PointToClient(new Point(drgevent.X, drgevent.Y));
				// When the hit test fails, targetNode is null and the short circuit keeps
				// Collapsed from being read.
				if (HitTest(mouse, out targetNode, out areaName) && targetNode.Collapsed)
					BeginExpansionTimer(targetNode);
				else
					ResetExpansionTimer();
				CurrentDropTarget = targetNode;
				if (CurrentDropTarget != null)
					UpdateDropArea(mouse);
				if (OnCanDrop(drgevent, context))
					drgevent.Effect = DragDropEffects.Move;
				else {
					drgevent.Effect = DragDropEffects.None;
					CurrentDropTarget = null;
					ResetToolTip();
				}
				Invalidate();
			}

			base.OnDragOver(drgevent);
		}

		/// <summary>
		/// Assigning the static property stops panning on any other view and starts this view's
		/// timer.
		/// </summary>
		protected override void OnDragEnter(DragEventArgs drgevent)
		{
			CurrentlyAutoPannedNodeView = this;

			base.OnDragEnter(drgevent);
		}

		/// <summary>
		/// Resetting the recorded button keeps OnMouseMove from starting panning again after the
		/// drag has left.
		/// </summary>
		protected override void OnDragLeave(EventArgs e)
		{
			MouseDownButton = MouseButtons.None;
			CurrentDropTarget = null;
			Invalidate();
			EndAutomaticViewPanning();
			// Cleared too, so that entering again starts panning again.
			if (CurrentlyAutoPannedNodeView == this)
				CurrentlyAutoPannedNodeView = null;

			base.OnDragLeave(e);
		}

		/// <summary>
		/// Hit-tests again at the release point, so that OnDrop sees the target and drop area
		/// exactly where the mouse was released. Afterwards panning stops and the target and button
		/// state are cleared.
		/// </summary>
		protected override void OnDragDrop(DragEventArgs drgevent)
		{
			DragContext context = (DragContext)drgevent.Data.GetData(typeof(DragContext));
			if (context != null) {
				Node targetNode;
				string areaName;
				var mouse = PointToClient(new Point(drgevent.X, drgevent.Y));
				HitTest(mouse, out targetNode, out areaName);
				CurrentDropTarget = targetNode;
				if (targetNode != null)
					UpdateDropArea(mouse);
				OnDrop(drgevent, context);
			}
			CurrentlyAutoPannedNodeView = null;
			CurrentDropTarget = null;
			MouseDownButton = MouseButtons.None;
			Invalidate();

			base.OnDragDrop(drgevent);
		}
		#endregion

		#region Mouse Events

		protected bool RenameOnDoubleClick { get; set; }

		/// <summary>
		/// A control node that receives every mouse event while it is set, bypassing hit testing;
		/// the control keeps capture by leaving args.Capture true.
		/// </summary>
		protected Control NodeMouseCapture { get; set; }

		protected Point MouseDownPosition { get; set; }

		protected MouseButtons MouseDownButton { get; set; }

		/// <summary>
		/// A captured control gets the event first; clearing Capture ends the capture, and
		/// Invalidate repaints. Otherwise, on the top menu bar the pin button toggles pinning, and
		/// another control there gets the event and ends its handling. Everything else sets
		/// IsMouseDown and raises the base MouseDown.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (NodeMouseCapture != null) {
				Control.ControlArguments args = new Control.ControlArguments();
				args.Capture = true;
				args.Invalidate = false;
				NodeMouseCapture.OnMouseDown(e, args);
				if (!args.Capture)
					NodeMouseCapture = null;
				if (args.Invalidate) {
					InvalidateNode(NodeMouseCapture);
					Invalidate();
				}
			} else {
				if (HitTestTopMenuBar(e.Location)) {
					if (TopMenuBarPinButtonRectangle.Contains(e.Location)) {
						IsTopMenuBarPinned = !IsTopMenuBarPinned;
						InvalidateLayout();
						Invalidate();
					} else {
						var topMenuControl = HitTestTopMenuBarControl(e.Location);
						if (topMenuControl != null) {
							Control.ControlArguments args = new Control.ControlArguments();
							// In this branch NodeMouseCapture is null, so the control starts with
							// Capture false and must set it to take capture.
							args.Capture = NodeMouseCapture != null;
							args.Invalidate = false;
							topMenuControl.OnMouseDown(e, args);
							if (args.Capture)
								NodeMouseCapture = topMenuControl;
							if (args.Invalidate)
								Invalidate();
							return;
						}
					}
				}

				IsMouseDown = true;
				base.OnMouseDown(e);
			}
		}

		/// <summary>
		/// Hook that repaints one node after a captured control asks for it; the base does nothing.
		/// </summary>
		protected virtual void InvalidateNode(Node node)
		{
		}

		/// <summary>
		/// A captured control gets the release. Otherwise setting the static panning view to null
		/// stops this view's auto-panning timer before the base MouseUp is raised.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (NodeMouseCapture != null) {
				Control.ControlArguments args = new Control.ControlArguments();
				args.Capture = true;
				args.Invalidate = false;
				NodeMouseCapture.OnMouseUp(e, args);
				if (args.Invalidate) {
					InvalidateNode(NodeMouseCapture);
					Invalidate();
				}
				if (!args.Capture)
					NodeMouseCapture = null;
			} else {
				CurrentlyAutoPannedNodeView = null;

				base.OnMouseUp(e);
			}
		}

		/// <summary>
		/// With the left button recorded as pressed and CanPanView true, coming within 5 px of an
		/// edge makes this the auto-panned view.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			switch (MouseDownButton) {
				case MouseButtons.Left:
					if (NeedAutomaticPanning()) {
						CurrentlyAutoPannedNodeView = this;
					}
					break;
			}

			if (NodeMouseCapture != null) {
				Control.ControlArguments args = new Control.ControlArguments();
				args.Capture = true;
				args.Invalidate = false;
				NodeMouseCapture.OnMouseMove(e, args);

				if (!args.Capture)
					NodeMouseCapture = null;
				if (args.Invalidate) {
					InvalidateNode(NodeMouseCapture);
					Invalidate();
				}

				// wrapped cursor
				if (Cursor.Position.Y > Screen.PrimaryScreen.Bounds.Height - 5) {
					Cursor.Position = new Point(Cursor.Position.X, 5);
					if (NodeMouseCapture is Spinner)	// this is a nasty hack, I know!
						((Spinner)NodeMouseCapture).WrapPixels -= Screen.PrimaryScreen.Bounds.Height;
				} else if (Cursor.Position.Y < 5) {
					Cursor.Position = new Point(Cursor.Position.X, Screen.PrimaryScreen.Bounds.Height - 5);
					if (NodeMouseCapture is Spinner)
						((Spinner)NodeMouseCapture).WrapPixels += Screen.PrimaryScreen.Bounds.Height;
				}
			} else {
				base.OnMouseMove(e);

				// Entering the bar's strip expands the bar; once it is shown, tooltips follow the
				// control under the mouse. Elsewhere, tooltips follow the node area under the
				// mouse, but only while no button is pressed. Leaving the strip collapses the bar
				// unless it is pinned.
				bool overTopMenuBar = HitTestTopMenuBar(e.Location);
				if (overTopMenuBar)
					if (ShowTopMenuBar) {
						var controlHit = HitTestTopMenuBarControl(e.Location);
						if (controlHit != null)
							ProcessToolTip(controlHit);
						else
							ResetToolTip();
					} else {
						ShowTopMenuBar = true;
						Invalidate();
					}
				else
				if (ShowToolTips) {
					Node nodeHit;
					string areaHit;
					if (HitTest(e.Location, out nodeHit, out areaHit) && e.Button == MouseButtons.None)
						ProcessToolTip(nodeHit, areaHit);
					else
						ResetToolTip();
				}

				if (!overTopMenuBar && !IsTopMenuBarPinned) {
					ShowTopMenuBar = false;
					Invalidate();
				}
			}
		}

		protected override void OnMouseClick(MouseEventArgs e)
		{
			// A click on a control node leaves the focus to the editor the control may have opened.
			if (!(HitTest(e.Location) is Control))
				Focus();

			base.OnMouseClick(e);

			// Without double-click renaming, renaming is started by a slow second click. The first
			// left click on the text area of a renamable node, while exactly one node is selected,
			// arms that node, and a later click on the same node starts renaming 400 ms
			// afterwards. A click on a different node arms that node instead.
			if (!RenameOnDoubleClick) {
				if (e.Button == MouseButtons.Left) {
					Node nodeHit;
					string areaHit;
					if (HitTest(e.Location, out nodeHit, out areaHit) && CanRename(nodeHit) && areaHit == Node.TextAreaName && Selection.Count == 1) {
						if (nodeWaitingForSecondRenameClick != null && nodeWaitingForSecondRenameClick == nodeHit) {
							// One-shot timer whose callback is StartNodeRename(object), run on a
							// pool thread.
							renameTimer = new Timer(StartNodeRename, nodeHit, 400, Timeout.Infinite);
						} else {
							ResetRenaming();
							nodeWaitingForSecondRenameClick = nodeHit;
						}
					}
				}
			}
		}

		/// <summary>
		/// Only a hit gets the node-level handler; the base double-click event is raised either
		/// way.
		/// </summary>
		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			Node node;
			string areaName;
			if (HitTest(e.Location, out node, out areaName)) {
				OnNodeMouseDoubleClick(node, areaName, e);
			}

			base.OnMouseDoubleClick(e);
		}

		/// <summary>
		/// On the text area, either renames at once or cancels the armed slow-click rename left by
		/// the first click of this double click. Any other area raises NodeJump.
		/// </summary>
		protected virtual void OnNodeMouseDoubleClick(Node node, string areaName, MouseEventArgs e)
		{
			if (areaName == Node.TextAreaName) {
				if (RenameOnDoubleClick && CanRename(node)) {
					StartNodeRename(node);
				} else {
					ResetRenaming();
					Invalidate();
				}
			} else
				OnNodeJump(node);
		}

		protected override void OnEnter(EventArgs e)
		{
			base.OnEnter(e);
			if (ToolTip == null)
				ToolTip = new ToolTip();
		}

		/// <summary>
		/// The tooltip is hidden when focus leaves; it shows again on the next hover.
		/// </summary>
		protected override void OnLeave(EventArgs e)
		{
			ResetToolTip();

			base.OnLeave(e);
		}

		/// <summary>
		/// Raised by a double click outside a node's text area.
		/// </summary>
		public event Action<Node> NodeJump;

		protected virtual void OnNodeJump(Node node)
		{
			if (NodeJump != null)
				NodeJump(node);
		}

		/// <summary>
		/// Set on a mouse down that no control captured; the default CanPanView reads it.
		/// </summary>
		protected bool IsMouseDown {
			get;
			set;
		}

		/// <summary>
		/// Last cursor position in client pixels, refreshed by every panning check.
		/// </summary>
		protected Point LastMousePosition { get; set; }

		/// <summary>
		/// Returns a pan step per axis that grows linearly with how far into the 5 px edge band, or
		/// past the edge, the point lies. The step is scaled by 0.1 / Zoom and signed to reveal
		/// content on that side. Example at zoom 1: x = -15 gives 0.1 × 20 = 2, and x = 2 gives
		/// 0.3. Away from the edges the result is (0, 0).
		/// </summary>
		private PointF GetPointOutsideViewOffset(Point position)
		{
			//Small factor to make it more managable on the software user (he shouldn't have to click everything twice because the mouse moved a tad to far)
			var divFactor = 0.1f / Zoom;
			PointF offset = new PointF(0, 0);
			if (position.X < 5)
				offset.X = divFactor * (5 - position.X);
			else if (Width - position.X < 5)
				offset.X = -divFactor * (5 - (Width - position.X));

			if (position.Y < 5)
				offset.Y = divFactor * (5 - position.Y);
			else if (Height - position.Y < 5)
				offset.Y = -divFactor * (5 - (Height - position.Y));
			return offset;
		}

		/// <summary>
		/// The default pans only while the mouse was pressed inside this view.
		/// </summary>
		protected virtual bool CanPanView { get { return IsMouseDown; } }

		private bool NeedAutomaticPanning()
		{
			if (CanPanView) {
				LastMousePosition = PointToClient(Cursor.Position);
				PointF offset = GetPointOutsideViewOffset(LastMousePosition);
				return offset.X != 0 || offset.Y != 0;
			} else
				return false;
		}

		/// <summary>
		/// Only one view pans at a time across the process. Assigning a different view stops the
		/// old view's timer and starts the new one's; assigning the same view does nothing, and
		/// null stops panning.
		/// </summary>
		static internal NodeView CurrentlyAutoPannedNodeView {
			get {
				return currentlyAutoPannedNodeViewInstance;
			}
			set {
				if (currentlyAutoPannedNodeViewInstance != value) {
					if (currentlyAutoPannedNodeViewInstance != null)
						currentlyAutoPannedNodeViewInstance.EndAutomaticViewPanning();
					if (value != null)
						value.BeginAutomaticViewPanning();
					currentlyAutoPannedNodeViewInstance = value;
				}
			}
		}
		static NodeView currentlyAutoPannedNodeViewInstance;

		/// <summary>
		/// The first tick comes after 100 ms and then every 10 ms, each on a pool thread.
		/// </summary>
		private void BeginAutomaticViewPanning()
		{
			if (viewPanningTimer == null) {
				viewPanningTimer = new System.Threading.Timer(AutomaticPanView, null, 100, 10);
			}
		}

		private void EndAutomaticViewPanning()
		{
			if (viewPanningTimer != null) {
				viewPanningTimer.Dispose();
				viewPanningTimer = null;
			}
		}

		/// <summary>
		/// Ticks use a blocking Invoke and are skipped after disposal.
		/// </summary>
		private void AutomaticPanView(object state)
		{
			if (!IsDisposed)
				if (InvokeRequired)
					Invoke(new Action(AutomaticPanView), null);
				else
					AutomaticPanView();
		}

		/// <summary>
		/// A tick with the cursor back inside the view changes nothing, but the timer keeps running
		/// until panning ends. Offset + step is the wanted offset, and its negation is the ScrollTo
		/// position. At zoom 1 a step of 0.3 becomes 1 px per tick.
		/// </summary>
		protected virtual void AutomaticPanView()
		{
			LastMousePosition = PointToClient(Cursor.Position);
			PointF offset = GetPointOutsideViewOffset(LastMousePosition);
			if (offset.X != 0 || offset.Y != 0) {
				// Scroll bars take whole pixels, so a step is rounded away from zero; truncated, a
				// sub-pixel step would never pan down or right.
				if (HasLimitedScrollRange)
					offset = new PointF((float)(Math.Sign(offset.X) * Math.Ceiling(Math.Abs(offset.X))), (float)(Math.Sign(offset.Y) * Math.Ceiling(Math.Abs(offset.Y))));
				ScrollTo(Subtract(new PointF(0, 0), Add(Offset, offset)));
			}
		}

		private System.Threading.Timer viewPanningTimer;

		#endregion

		#region Top Menu Bar
		/// <summary>
		/// The expanded bar is 2 × IconsPadding + IconSize = 20 px high; collapsed it is a 4 px
		/// strip that still catches the mouse.
		/// </summary>
		private const int IconsPadding = 2;
		private const int IconSize = 16;
		private const int OptionsPaddingRight = 4;
		private const int CollapsedTopMenuBarHeight = 4;
		private const int TopMenuBarPinButtonWidth = 10;
		private const int TopMenuBarPinButtonHeight = 12;
		private const int TopMenuBarPinButtonPadding = 4;

		/// <summary>
		/// Becomes the alpha of the bar background: 0.9 gives 229. A value above 1 yields an alpha
		/// above 255, for which Color.FromArgb throws.
		/// </summary>
		public float TopMenuOpacity {
			get { return topMenuOpacity; }
			set { topMenuOpacity = value; }
		}

		float topMenuOpacity = 0.9f;

		/// <summary>
		/// Draws an outlined head whose height is 70% of the rectangle's width, a filled strip at
		/// the head's right side, a crossbar under the head and a needle down the centre. Example:
		/// a width of 10 gives a 6x7 head at x + 2 and a 2 px strip at x + 6.
		/// </summary>
		private static void DrawPushPin(Graphics graphics, Rectangle rectangle, Color color)
		{
			var pinTopWidth = (int)(rectangle.Width * 0.6f);
			var pinTopHeight = (int)(rectangle.Width * 0.7f);
			var pinBaseWidth = (int)(rectangle.Width * 0.2f);
			var pinTopX = (rectangle.Width - pinTopWidth) / 2;
			var pinTopRect = new Rectangle(rectangle.X + pinTopX, rectangle.Y, pinTopWidth, pinTopHeight);
			var pinBaseRect = new Rectangle(rectangle.Right - pinTopX - pinBaseWidth, rectangle.Y, pinBaseWidth, pinTopHeight);

			using (var brush = new SolidBrush(color)) {
				using (var pen = new Pen(brush)) {
					graphics.DrawRectangle(pen, pinTopRect);
					graphics.FillRectangle(brush, pinBaseRect);
					graphics.DrawLine(pen, new Point(rectangle.X, rectangle.Y + pinTopHeight), new Point(rectangle.Right, rectangle.Y + pinTopHeight));
					graphics.DrawLine(pen, new Point(rectangle.X + rectangle.Width / 2, rectangle.Y + pinTopHeight), new Point(rectangle.X + rectangle.Width / 2, rectangle.Bottom));
				}
			}
		}

		/// <summary>
		/// Nothing is drawn until a control is docked, and the layout runs on every paint. The
		/// background is filled even while the bar is collapsed. When the controls do not fit
		/// across the width, a second strip is filled above the horizontal scroll bar, where
		/// LayoutTopMenuControls places the right-docked controls. The pin and the controls are
		/// drawn only while the bar is shown.
		/// </summary>
		private void DrawTopMenuBar(Graphics graphics)
		{
			if (!TopMenuBarHasControls)
				return;

			LayoutTopMenuControls();

			var graphicsContext = new GraphicsContext(graphics);

			using (graphicsContext.SetTransform(new Point(0, 0))) {
				var rectangle = TopMenuBarRectangle;
				using (var brush = new SolidBrush(Color.FromArgb((int)(TopMenuOpacity * 255), Skin.ToolBarBackgroundColor))) {
					graphics.FillRectangle(brush, rectangle);
					if (!TopToolbarFitsHorizontally) {
						rectangle.Y = Height - HorizontalScrollbarHeight - rectangle.Height;
						rectangle.Width = Width;
						graphics.FillRectangle(brush, rectangle);
					}
				}

				if (ShowTopMenuBar) {
					var pushPinRect = TopMenuBarPinButtonRectangle;
					// The pin stands upright when pinned and is turned 90° about its centre when
					// not.
					using (graphicsContext.SetRotation(new PointF(pushPinRect.X + pushPinRect.Width / 2, pushPinRect.Y + pushPinRect.Height / 2), IsTopMenuBarPinned ? 0 : 90)) {
						DrawPushPin(graphics, pushPinRect, Skin.ForegroundColor);
					}
				}
			}
			if (ShowTopMenuBar) {
				foreach (var control in controlsDockedLeft) {
					using (graphicsContext.SetTransform(control.Offset)) {
						control.OnDraw(graphicsContext);
					}
				}
				foreach (var control in controlsDockedRight) {
					using (graphicsContext.SetTransform(control.Offset)) {
						control.OnDraw(graphicsContext);
					}
				}
			}
		}

		public bool ShowTopMenuBar { get; set; }
		public bool IsTopMenuBarPinned { get; set; }

		/// <summary>
		/// Width taken off the right end of the bar; it also moves the pin button and enters the
		/// fit test.
		/// </summary>
		protected virtual int TopMenuOffsetLeft { get { return 0; } }

		/// <summary>
		/// Uses the current bar rectangle, which is 4 px high when collapsed and 20 px when shown,
		/// plus the bottom strip when the controls do not fit.
		/// </summary>
		protected bool HitTestTopMenuBar(Point location)
		{
			if (!TopMenuBarHasControls)
				return false;

			
			var rect = TopMenuBarRectangle;
			if (rect.Contains(location))
				return true;

			if (!TopToolbarFitsHorizontally) {
				rect.Y = Height - HorizontalScrollbarHeight - rect.Height;
				rect.Width = Width;

				if (rect.Contains(location))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Left-docked controls are checked before right-docked ones. LocalToView leaves out the
		/// view Offset and Zoom, so the control offsets set by LayoutTopMenuControls are client
		/// pixels and compare directly with the mouse.
		/// </summary>
		private Control HitTestTopMenuBarControl(Point location)
		{
			foreach (Dorvara.Gui.NodeViews.Controls.Control childNode in controlsDockedLeft)
				if (childNode.LocalToView(childNode.BodyBounds).Contains(location))
					return childNode;

			foreach (Dorvara.Gui.NodeViews.Controls.Control childNode in controlsDockedRight)
				if (childNode.LocalToView(childNode.BodyBounds).Contains(location))
					return childNode;

			return null;
		}

		/// <summary>
		/// 4 px margin plus TopMenuOffsetLeft plus each control's width and a 2 px gap. Example:
		/// offset 0 and three 16 px controls give 58, so the controls fit in one row when Width
		/// exceeds 58.
		/// </summary>
		int TopMenuBarMinimumSize {
			get {
				var minSize = 4 + TopMenuOffsetLeft;
				foreach (Control childNode in controlsDockedLeft)
					minSize += childNode.Width + IconsPadding;
				foreach (Control childNode in controlsDockedRight)
					minSize += childNode.Width + IconsPadding;
				return minSize;
			}
		}

		bool TopMenuBarHasControls { get { return controlsDockedRight.Count > 0 || controlsDockedLeft.Count > 0; } }
		
		protected Rectangle GetTopMenuBarRectangle(bool expanded)
		{
			if (!TopMenuBarHasControls)
				return new Rectangle(0, 0, 0, 0);
			return expanded ? new Rectangle(0, 0, Width - TopMenuOffsetLeft, 2 * IconsPadding + IconSize) : new Rectangle(0, 0, Width - TopMenuOffsetLeft, CollapsedTopMenuBarHeight);
		}

		protected Rectangle TopMenuBarRectangle { get { return GetTopMenuBarRectangle(ShowTopMenuBar); } }
		/// <summary>
		/// Uses the pinned state rather than hover, so it gives the space the bar holds
		/// permanently; TotalTopMenuBarHeight doubles it when the bottom strip is needed. Example:
		/// pinned and not fitting gives 40.
		/// </summary>
		protected Rectangle AbsoluteTopMenuBarRectangle { get { return GetTopMenuBarRectangle(IsTopMenuBarPinned); } }
		protected int TotalTopMenuBarHeight { get { return AbsoluteTopMenuBarRectangle.Height * (TopToolbarFitsHorizontally ? 1 : 2); } }

		/// <summary>
		/// 10x12 button, 4 px from the top and 14 px left of the bar's end. Example: Width 300 and
		/// offset 0 give (286, 4, 10, 12).
		/// </summary>
		protected Rectangle TopMenuBarPinButtonRectangle {
			get {
				return new Rectangle(Width - TopMenuOffsetLeft - TopMenuBarPinButtonWidth - TopMenuBarPinButtonPadding, TopMenuBarPinButtonPadding, TopMenuBarPinButtonWidth, TopMenuBarPinButtonHeight);
			}
		}

		#region Controls added and removed from the top bar
		List<Control> controlsDockedLeft = new List<Control>();

		/// <summary>
		/// Returns a copy, so changes must go through AddTopMenuControl and ClearTopMenuControls.
		/// </summary>
		public Control[] ControlsDockedLeft {
			get {
				return controlsDockedLeft.ToArray();
			}
		}

		List<Control> controlsDockedRight = new List<Control>();

		public Control[] ControlsDockedRight {
			get {
				return controlsDockedRight.ToArray();
			}
		}

		/// <summary>
		/// With no docked controls left, the bar is neither drawn nor hit-tested.
		/// </summary>
		public void ClearTopMenuControls()
		{
			controlsDockedLeft.Clear();
			controlsDockedRight.Clear();
		}

		/// <summary>
		/// Sets the control's Owner to this view. Left controls run left to right from x = 4; right
		/// controls run leftwards from the pin in the order they were added.
		/// </summary>
		public void AddTopMenuControl(Control control, bool left)
		{
			if (left)
				controlsDockedLeft.Add(control);
			else
				controlsDockedRight.Add(control);

			control.Owner = this;

			topMenuLayoutValid = false;
		}
		#endregion

		bool topMenuLayoutValid = false;

		bool TopToolbarFitsHorizontally {
			get { return Width > TopMenuBarMinimumSize; }
		}

		/// <summary>
		/// Left-docked controls go left to right from x = 4 at y = 2 with 2 px gaps. If everything
		/// fits, right-docked controls go right to left, the first one added ending 4 px left of
		/// the pin; with the pin at 286, a 16 px control lands at 264. Otherwise they move to the
		/// bottom strip, laid left to right from x = 4 in reverse order, which keeps the same
		/// visual order.
		/// </summary>
		void LayoutTopMenuControls()
		{
			int offsetX = 4;
			int offsetY = IconsPadding;
			foreach (Control childNode in controlsDockedLeft) {
				childNode.Offset = new PointF(offsetX, offsetY);
				offsetX += childNode.Width + IconsPadding;
			}

			if (TopToolbarFitsHorizontally) {
				offsetX = TopMenuBarPinButtonRectangle.X - OptionsPaddingRight;
				offsetY = IconsPadding;
				foreach (Control childNode in controlsDockedRight) {
					offsetX -= childNode.Width + IconsPadding;
					childNode.Offset = new PointF(offsetX, offsetY);
				}
			} else {
				offsetX = 4;
				offsetY = Height - HorizontalScrollbarHeight - (IconSize + IconsPadding);
				for (int index = controlsDockedRight.Count - 1; index >= 0; index--) {
					var childNode = controlsDockedRight[index];
					childNode.Offset = new PointF(offsetX, offsetY);
					offsetX += childNode.Width + IconsPadding;
				}
			}
			topMenuLayoutValid = true;
		}

		/// <summary>
		/// 0 when there is no horizontal bar or it is hidden.
		/// </summary>
		private int HorizontalScrollbarHeight {
			get { return HorizontalScrollBar != null && HorizontalScrollBar.Visible ? HorizontalScrollBar.Height : 0; }
		}

		#endregion

		#region Node
		/// <summary>
		/// Tree element with a name, a type name, per-area tooltips, lazy layout driven by the
		/// skin, coordinate conversion up its parent chain and optional drawing through a cached
		/// bitmap. Children live in a private NodeCollection that calls back into OnNodeAdded and
		/// OnNodeRemoved, so each child gets this node as Parent and the same Owner. New nodes
		/// start collapsed, visible, fully opaque, 10 wide and 0 high.
		/// </summary>
		public abstract class Node : MarshalByRefObject, IEditableNodeContainer, IDisposable
		{
			/// <summary>
			/// The text area positions the rename box and accepts the slow-click rename; HitTest
			/// reports the body area when no named area is hit.
			/// </summary>
			public const string TextAreaName = "Text";
			public const string TypeTextAreaName = "TypeText";
			public const string NodeAreaName = "Node";
			public const string BodyAreaName = "Body";
			public const string ImageAreaName = "Image";

			private string name;
			private string typeName;
			private string toolTipText;
			private Area[] areas;
			private Bitmap imageBuffer;
			private Dictionary<string, string> toolTipTextByArea = new Dictionary<string, string>();
			private bool needEnumerateChildren = true;
			private int internalParentIndex = -1;
			private bool orderValid = false;
			/// <summary>
			/// Nodes start collapsed, so children are neither drawn, hit or walked until expanded.
			/// </summary>
			private bool collapsed = true;
			private bool imageBufferValid = false;
			/// <summary>
			/// Zoom at which the cached bitmap was rendered, used to undo the scaling when drawing
			/// it.
			/// </summary>
			private float imageBufferZoom = 1f;

			public event Action<Node> NodesCleared;
			public event Action<Node, Node> NodeRemoved;
			public event Action<Node, Node> NodeAdded;

			/// <summary>
			/// HierarchyDepth is computed once here, from the parent's depth at construction.
			/// </summary>
			public Node(NodeView owner, Node parent)
				: this()
			{
				Owner = owner;
				Parent = parent;
				if (Parent != null)
					HierarchyDepth = Parent.HierarchyDepth + 1;
				else
					HierarchyDepth = 0;
			}

			/// <summary>
			/// Stores the name directly, so no owner is notified and no layout is invalidated.
			/// </summary>
			public Node(string name, object tag)
				: this()
			{
				this.name = name;
				Tag = tag;
			}

			public Node()
			{
				IsDisposed = false;
				Width = 10;
				Height = 0;
				NeedLayout = true;
				Offset = new PointF(0f, 0f);
				Expandable = true;
				CollapsedAncestor = false;
				HasDynamicChildren = false;
				Highlight = false;
				Visible = true;
				Opacity = 1f;
				Nodes = new NodeCollection(this);
				AreasByName = new Dictionary<string, Area>();
			}

			/// <summary>
			/// Disposes the children through Nodes.Do, marks the node disposed, which
			/// ExpandNodeUnsafe checks, and frees the cached bitmap. It does not detach the node
			/// from its parent or from the selection.
			/// </summary>
			public virtual void Dispose()
			{
				Nodes.Do(child => child.Dispose());
				IsDisposed = true;
				ResetImageBuffer();
			}

			public bool IsDisposed { get; private set; }

			#region Names and tooltips
			/// <summary>
			/// Only the parent's layout is invalidated; the owner is not told and nothing is
			/// repainted.
			/// </summary>
			public virtual void SetNameWithoutNotifications(string name)
			{
				this.name = name;
				if (Parent != null)
					Parent.NeedLayout = true;
			}

			public virtual void SetTypeNameWithoutNotifications(string name)
			{
				typeName = name;
			}

			public virtual string Name {
				get { return name; }
				set {
					SetNameWithoutNotifications(value);
					if (Owner != null)
						Owner.OnNodeRenamed(this, name);
				}
			}

			public virtual string TypeName {
				get { return typeName; }
				set {
					SetTypeNameWithoutNotifications(value);
					if (Owner != null)
						Owner.OnNodeTypeNameChanged(this);
				}
			}

			public virtual bool RenameType { get { return false; } }

			/// <summary>
			/// Lookup order: text set for that area, then the node-wide text, then the owner's
			/// NodeToolTipText handler, which needs Owner set. Example: after
			/// SetToolTipText("Gain", "Text"), GetToolTipText("Image") falls back to the node-wide
			/// text.
			/// </summary>
			public virtual string GetToolTipText(string area = null)
			{
				if (area != null && toolTipTextByArea.ContainsKey(area))
					return toolTipTextByArea[area];
				else
					return toolTipText != null ? toolTipText : Owner.OnNodeToolTipText(this, area);
			}

			/// <summary>
			/// A null area sets the node-wide text. A null value stored for an area is returned as
			/// null for that area rather than falling back.
			/// </summary>
			public virtual void SetToolTipText(string value, string area = null)
			{
				if (area != null) {
					if (toolTipTextByArea.ContainsKey(area))
						toolTipTextByArea[area] = value;
					else
						toolTipTextByArea.Add(area, value);
				} else
					toolTipText = value;
			}
			#endregion

			#region Hierarchy
			/// <summary>
			/// Roots report their owning view, so upward walks end at the view.
			/// </summary>
			INodeContainer INodeContainer.Parent {
				get { return ParentContainer; }
			}

			/// <summary>
			/// Depth-first search below this node; a node is not its own ancestor.
			/// </summary>
			public bool IsAncestorOf(Node descendant)
			{
				foreach (Node child in Nodes)
					if (child == descendant || child.IsAncestorOf(descendant))
						return true;
				return false;
			}

			/// <summary>
			/// Walks the Parent chain; a node counts as its own descendant.
			/// </summary>
			public bool IsDescendantOf(Node ancestor)
			{
				if (ancestor == null)
					return false;
				if (this == ancestor)
					return true;
				if (Parent == null)
					return false;
				return Parent.IsDescendantOf(ancestor);
			}

			/// <summary>
			/// Counts all levels below this node, not the node itself.
			/// </summary>
			public int DescendantCount {
				get {
					int count = Nodes.Count;
					foreach (Node child in Nodes)
						count += child.DescendantCount;
					return count;
				}
			}

			/// <summary>
			/// Appends all direct children first, then each child's descendants. Example: children
			/// A and B, with A1 under A, give A, B, A1.
			/// </summary>
			public void GetDescendants(List<Node> destination)
			{
				destination.AddRange(Nodes);
				foreach (Node child in Nodes)
					child.GetDescendants(destination);
			}

			public IList<Node> Nodes { get; private set; }

			/// <summary>
			/// Throws InvalidCastException if the child is not a T.
			/// </summary>
			public T GetNode<T>(int index) where T : Node
			{
				return (T)Nodes[index];
			}

			/// <summary>
			/// The node collection raises this before it removes any child, so handlers still see
			/// the old children.
			/// </summary>
			protected virtual void OnNodesCleared()
			{
				if (NodesCleared != null)
					NodesCleared(this);
			}

			/// <summary>
			/// Deselects the node without notification and needs Owner. It is also raised when the
			/// node was not among the children.
			/// </summary>
			protected virtual void OnNodeRemoved(Node node)
			{
				Owner.Selection.Remove(node, false);
				needEnumerateChildren = true;
				if (NodeRemoved != null)
					NodeRemoved(this, node);
			}

			/// <summary>
			/// Sets Parent and Owner on the direct child only; its own children keep their Owner,
			/// and HierarchyDepth is left unchanged.
			/// </summary>
			protected virtual void OnNodeAdded(Node node)
			{
				node.Parent = this;
				node.Owner = Owner;
				needEnumerateChildren = true;
				InvalidateOrder();
				NeedLayout = true;
				if (NodeAdded != null)
					NodeAdded(this, node);
			}

			public int HierarchyDepth { get; private set; }

			/// <summary>
			/// Extra nodes that HitTest checks after the regular children; the base has none.
			/// </summary>
			public virtual IList<Node> SecondaryNodes { get { return null; } }

			public Node GetNode(string name)
			{
				if (Nodes != null)
					foreach (Node child in Nodes)
						if (child.Name == name)
							return child;
				return null;
			}

			public Node GetNode(object tag)
			{
				if (Nodes != null)
					foreach (Node child in Nodes)
						if (child.Tag == tag)
							return child;
				return null;
			}

			/// <summary>
			/// The key is TypeName when set, otherwise Name. Children sharing a key cannot be told
			/// apart, because GetChildByIndex returns the first match.
			/// </summary>
			public string GetChildIndex(Node child)
			{
				return child.TypeName != null ? child.TypeName : child.Name;
			}

			/// <summary>
			/// Matches on TypeName, and on Name only for children without a type name. Example: a
			/// child with TypeName "Osc" and Name "Osc1" is found by "Osc", not by "Osc1".
			/// </summary>
			public Node GetChildByIndex(string index)
			{
				foreach (Node child in Nodes)
					if (child.TypeName == index || child.TypeName == null && child.Name == index)
						return child;
				return null;
			}

			public Node Parent { get; set; }

			/// <summary>
			/// Setting any NodeView clears Parent, and any other value is cast to Node. A null
			/// value throws because GetType is called on it.
			/// </summary>
			public INodeContainer ParentContainer {
				get {
					if (Parent == null)
						return Owner;
					else
						return Parent;
				}
				set {
					if (value.GetType().IsSubclassOf(typeof(NodeView)))
						Parent = null;
					else
						Parent = (Node)value;
				}
			}

			public virtual NodeView Owner { get; internal set; }

			private void EnumerateChildren()
			{
				if (needEnumerateChildren && Nodes != null) {
					int index = 0;
					foreach (Node child in Nodes)
						child.internalParentIndex = index++;
				}
				needEnumerateChildren = false;
			}

			/// <summary>
			/// Renumbers the siblings lazily and returns the position, or -1 for a node never
			/// numbered. A root needs Owner to be set.
			/// </summary>
			public int ParentIndex {
				get {
					if (Parent != null)
						Parent.EnumerateChildren();
					else
						Owner.EnumerateNodes();
					return internalParentIndex;
				}
			}

			internal int InternalParentIndex {
				get { return internalParentIndex; }
				set { internalParentIndex = value; }
			}

			/// <summary>
			/// Needs Owner, because the owner's IsVisible is consulted.
			/// </summary>
			public bool HasVisibleChildren {
				get {
					if (Nodes != null)
						foreach (Node child in Nodes)
							if (child.Visible && Owner.IsVisible(child))
								return true;
					return false;
				}
			}

			/// <summary>
			/// Path of positions from this node down to descendant; ArgumentException if descendant
			/// is not below this node.
			/// </summary>
			public List<int> GetHierarchyIndex(Node descendant)
			{
				var index = new List<int>();
				NodeView.GetHierarchyIndex(this, descendant, index);
				index.Reverse();
				return index;
			}

			public Node GetDescendant(List<int> hierarchyIndex)
			{
				Node child = this;
				foreach (int index in hierarchyIndex)
					if (child.Nodes != null && index >= 0 && index < child.Nodes.Count)
						child = child.Nodes[index];
					else
						return null;
				return child;
			}

			public List<string> GetDescendantIndex(Node descendant)
			{
				var index = new List<string>();
				NodeView.GetDescendantIndex(this, descendant, index);
				index.Reverse();
				return index;
			}

			public Node GetDescendant(List<string> hierarchyIndex)
			{
				Node child = this;
				foreach (string index in hierarchyIndex) {
					child = child.GetChildByIndex(index);
					if (child == null)
						return null;
				}
				return child;
			}

			public void InvalidateOrder()
			{
				orderValid = false;
				InvalidateLayout();
			}
			#endregion

			#region Collapsing
			public virtual bool Expandable { get; set; }

			/// <summary>
			/// The owner is notified only on a real change, which invalidates the view layout and
			/// raises NodeCollapsed.
			/// </summary>
			public virtual bool Collapsed {
				get { return collapsed; }
				set {
					if (collapsed != value) {
						collapsed = value;
						if (Owner != null)
							Owner.OnNodeCollapsed(this);
					}
				}
			}

			public bool CollapsedAncestor { get; set; }

			/// <summary>
			/// True if any ancestor is collapsed; the node itself is not considered.
			/// </summary>
			public bool HasCollapsedAncestor {
				get {
					if (Parent != null)
						return Parent.Collapsed ? true : Parent.HasCollapsedAncestor;
					else
						return false;
				}
			}

			/// <summary>
			/// Returns the nearest collapsed ancestor, or null.
			/// </summary>
			public Node GetCollasedAncestor()
			{
				if (Parent != null)
					return Parent.Collapsed ? Parent : Parent.GetCollasedAncestor();
				else
					return null;
			}

			/// <summary>
			/// Walks the whole subtree; each actual change notifies the owner separately.
			/// </summary>
			public void CollapseDescendants(bool collapse, bool includeSelf)
			{
				if (includeSelf)
					Collapsed = collapse;
				foreach (Node child in Nodes)
					child.CollapseDescendants(collapse, true);
			}

			/// <summary>
			/// Walks the Parent chain up to the root.
			/// </summary>
			public void CollapseAncestors(bool collapse, bool includeSelf)
			{
				for (Node node = includeSelf ? this : Parent; node != null; node = node.Parent)
					node.Collapsed = collapse;
			}
			#endregion

			public bool HasDynamicChildren { get; set; }
			public bool Highlight { get; set; }
			public virtual object Tag { get; set; }
			public virtual bool Visible { get; set; }

			internal virtual void OnMouseDown(string areaName, MouseEventArgs e)
			{
			}

			internal virtual void OnMouseUp(string areaName, MouseEventArgs e)
			{
			}

			internal virtual void OnMouseDoubleClick(string areaName, MouseEventArgs e)
			{
			}

			/// <summary>
			/// Moving to the end puts the node last in drawing order among its siblings and first
			/// in HitTest's backward child scan. The root case needs Owner.
			/// </summary>
			public virtual void BringToFront()
			{
				if (Parent != null) {
					// The node moves to the end of its parent's list without a removal and an
					// addition, so it stays selected and no NodeRemoved or NodeAdded is raised.
					// Root nodes are reordered only in OrderedNodes, not in Nodes.
					var siblings = ((NodeCollection)Parent.Nodes).Nodes;
					siblings.Remove(this);
					siblings.Add(this);
					Parent.needEnumerateChildren = true;
					Parent.InvalidateOrder();
					Owner.InvalidateLayout();
				} else {
					Owner.OrderedNodes.Remove(this);
					Owner.OrderedNodes.Add(this);
				}
			}

			#region Layout
			/// <summary>
			/// Marks this node and the whole subtree below it for layout.
			/// </summary>
			public virtual void InvalidateLayout()
			{
				NeedLayout = true;
				if (Nodes != null)
					Nodes.Do(node => node.InvalidateLayout());
			}

			protected virtual bool NeedLayout { get; set; }

			public virtual int Width { get; set; }
			public virtual int Height { get; set; }
			public virtual PointF Offset { get; set; }

			/// <summary>
			/// Supplies the variables for the skin's size and area expressions. n.FontSize is a
			/// font height in pixels. Dictionary.Add throws on a duplicate key, so overrides must
			/// use new names.
			/// </summary>
			protected virtual void CollectParameters(Dictionary<string, int> destination)
			{
				Skin.NodeSkin nodeSkin = Owner.Skin.GetChildNodeSkin(this);
				destination.Add("n.IsCollapsed", Collapsed ? 1 : 0);
				destination.Add("n.FontSize", nodeSkin.Font != null ? nodeSkin.Font.Font.Height : Owner.Skin.Font.Height);
			}

			/// <summary>
			/// Rebuilds Areas, starting from the node's own areas and then evaluating the skin. The
			/// minimum and maximum expressions clamp Width and Height; an expression error shows a
			/// message and zeroes that size. Each skin area is then evaluated: one whose name
			/// already exists replaces that area's bounds and padding, and any other is appended.
			/// Children are sorted last when needed.
			/// </summary>
			public virtual void LayoutNodes()
			{
				if (!NeedLayout)
					return;

				Skin.NodeSkin nodeSkin = Owner.Skin.GetChildNodeSkin(this);
				var areaList = new List<Area>();
				var areaIndices = new Dictionary<string, int>();
				for (int i = 0; i < AreaCount; i++) {
					string areaName = GetAreaName(i);
					areaIndices.Add(areaName, areaList.Count);
					areaList.Add(new Area(areaName, GetAreaBounds(i), new Rectangle(0, 0, 0, 0)));
				}

				if (nodeSkin != null) {
					var parameters = new Dictionary<string, int>();
					CollectParameters(parameters);

					try {
						// The minimum is applied before the maximum, so the maximum wins a
						// conflict: minimum 120 and maximum 100 give 100.
						if (nodeSkin.MinimumWidth != null && nodeSkin.MinimumWidth != string.Empty)
							Width = Math.Max(nodeSkin.GetMinimumWidth(parameters), Width);
						if (nodeSkin.MaximumWidth != null && nodeSkin.MaximumWidth != string.Empty)
							Width = Math.Min(nodeSkin.GetMaximumWidth(parameters), Width);
					} catch (System.Reflection.TargetInvocationException e) {
						System.Windows.Forms.MessageBox.Show(e.ToString(), "Parameter Error");
						Width = 0;
					}

					try {
						if (nodeSkin.MinimumHeight != null && nodeSkin.MinimumHeight != string.Empty)
							Height = Math.Max(nodeSkin.GetMinimumHeight(parameters), Height);
						if (nodeSkin.MaximumHeight != null && nodeSkin.MaximumHeight != string.Empty)
							Height = Math.Min(nodeSkin.GetMaximumHeight(parameters), Height);
					} catch (System.Reflection.TargetInvocationException e) {
						System.Windows.Forms.MessageBox.Show(e.ToString(), "Parameter Error");
						Height = 0;
					}

					// Added after clamping, so the area expressions see the final size.
					parameters.Add("n.Width", Width);
					parameters.Add("n.Height", Height);

					if (nodeSkin.Areas != null)
						foreach (Skin.Area skinArea in nodeSkin.Areas) {
							var bounds = new Rectangle();
							bounds.X = skinArea.GetLeftValue(parameters);
							bounds.Y = skinArea.GetTopValue(parameters);
							bounds.Width = skinArea.GetWidthValue(parameters);
							bounds.Height = skinArea.GetHeightValue(parameters);

							var imagePadding = new Rectangle(0, 0, 0, 0);
							// The Rectangle carries insets, not a box: X is left, Y top, Width
							// right and Height bottom.
							if (skinArea.ImagePadding != null) {
								imagePadding.X = skinArea.ImagePadding.GetLeftValue(parameters);
								imagePadding.Y = skinArea.ImagePadding.GetTopValue(parameters);
								imagePadding.Width = skinArea.ImagePadding.GetRightValue(parameters);
								imagePadding.Height = skinArea.ImagePadding.GetBottomValue(parameters);
							}

							if (areaIndices.ContainsKey(skinArea.Name)) {
								var existingArea = areaList[areaIndices[skinArea.Name]];
								existingArea.Bounds = bounds;
								existingArea.ImagePadding = imagePadding;
							} else {
								areaIndices.Add(skinArea.Name, areaList.Count);
								areaList.Add(new Area(skinArea.Name, bounds, imagePadding));
							}
						}
				}

				// Node.OnDraw paints Areas in array order, so after the reversal the areas
				// appended last are painted first and the node's own areas are painted on top.
				areaList.Reverse();
				Areas = areaList.ToArray();

				// Requires Nodes to be the NodeCollection set up by the constructor.
				if (Owner.UseNodeSorting && !orderValid) {
					if (Nodes != null) {
						((NodeCollection)Nodes).Nodes.Sort(Owner.OnSortNodes);
						needEnumerateChildren = true;
					}
					orderValid = true;
				}

				NeedLayout = false;
			}
			#endregion

			#region Areas
			/// <summary>
			/// Reads the bounds stored by the last layout; before the first layout, or for an
			/// unknown name, it returns an empty rectangle.
			/// </summary>
			public virtual Rectangle GetAreaBounds(int rectIndex)
			{
				string areaName = GetAreaName(rectIndex);
				return AreasByName.ContainsKey(areaName) ? AreasByName[areaName].Bounds : new Rectangle(0, 0, 0, 0);
			}

			/// <summary>
			/// Null or empty names give an empty rectangle. The node's own area names are searched
			/// first, then any area that only the skin defines.
			/// </summary>
			public virtual Rectangle GetAreaBounds(string areaName)
			{
				if (string.IsNullOrEmpty(areaName))
					return new Rectangle(0, 0, 0, 0);

				for (int i = 0; i < AreaCount; i++)
					if (GetAreaName(i) == areaName)
						return GetAreaBounds(i);

				if (AreasByName.ContainsKey(areaName))
					return AreasByName[areaName].Bounds;
				return new Rectangle(0, 0, 0, 0);
			}

			/// <summary>
			/// DrawBounds fills every area except the two text areas, where it draws text instead.
			/// </summary>
			public virtual bool IsAreaVisible(string areaName)
			{
				return areaName != TextAreaName && areaName != TypeTextAreaName;
			}

			public virtual int AreaCount { get { return 0; } }

			public virtual int GetAreaState(string areaName)
			{
				return 0;
			}

			public virtual string GetAreaName(int boundsIndex)
			{
				return string.Empty;
			}

			/// <summary>
			/// Local bounds with the origin at the node's own top-left corner.
			/// </summary>
			public virtual Rectangle BodyBounds {
				get { return new Rectangle(0, 0, Width, Height); }
			}

			public virtual int TextBoundsIndex { get { return -1; } }

			public virtual int TextRenameBoundsIndex { get { return TextBoundsIndex; } }

			/// <summary>
			/// Rebuilding AreasByName would throw on a duplicate name; the name index in
			/// LayoutNodes prevents duplicates.
			/// </summary>
			public Area[] Areas {
				get { return areas; }
				protected set {
					areas = value;
					AreasByName.Clear();
					if (areas != null)
						foreach (Area area in areas)
							AreasByName.Add(area.Name, area);
				}
			}

			protected Dictionary<string, Area> AreasByName { get; private set; }
			#endregion

			#region Coordinates
			/// <summary>
			/// Sums the node's Offset and every ancestor's, and optionally the view Offset.
			/// Example: root (10, 10), child (5, 0) and view (-3, 0) give (12, 10) with the view
			/// included.
			/// </summary>
			private PointF AddOffsetRecursive(PointF offset, bool viewOffset)
			{
				offset = NodeView.Add(Offset, offset);
				if (Parent != null)
					return Parent.AddOffsetRecursive(offset, viewOffset);
				return viewOffset ? NodeView.Add(Owner.Offset, offset) : offset;
			}

			/// <summary>
			/// Subtracts the node's Offset and every ancestor's; with viewOffset it also removes
			/// the view Offset and divides by Zoom.
			/// </summary>
			private PointF SubtractOffsetRecursive(PointF offset, bool viewOffset)
			{
				offset = NodeView.Subtract(offset, Offset);
				if (Parent != null)
					return Parent.SubtractOffsetRecursive(offset, viewOffset);
				return viewOffset ? NodeView.Divide(NodeView.Subtract(offset, Owner.Offset), Owner.Zoom) : offset;
			}

			/// <summary>
			/// Adds every ancestor offset and the view Offset, but applies no Zoom, which is why
			/// GetNodeRenameBoxBounds scales the result.
			/// </summary>
			public virtual RectangleF LocalToControl(RectangleF rect)
			{
				return new RectangleF(LocalToControl(rect.Location), rect.Size);
			}

			public virtual RectangleF LocalToView(RectangleF rect)
			{
				return new RectangleF(LocalToView(rect.Location), rect.Size);
			}

			public virtual Rectangle LocalToControl(Rectangle rect)
			{
				return new Rectangle(LocalToControl(rect.Location), rect.Size);
			}

			public virtual Rectangle LocalToView(Rectangle rect)
			{
				return new Rectangle(LocalToView(rect.Location), rect.Size);
			}

			public virtual PointF LocalToControl(PointF point)
			{
				return NodeView.Add(point, AddOffsetRecursive(new PointF(0f, 0f), true));
			}

			/// <summary>
			/// Control pixels to node-local units: divide by Zoom, subtract the view Offset, then
			/// subtract each offset up the chain. Example: zoom 2, view Offset (10, 0), chain
			/// offsets totalling (30, 5) and point (100, 40) give (10, 15).
			/// </summary>
			public PointF ControlToNodeCoordinate(PointF point)
			{
				var viewPoint = NodeView.Subtract(NodeView.Divide(point, Owner.Zoom), Owner.Offset);
				return SubtractOffsetRecursive(viewPoint, false);
			}

			/// <summary>
			/// Adds the ancestor offsets only, without the view Offset; the top menu bar uses this
			/// for its client-pixel controls.
			/// </summary>
			public virtual PointF LocalToView(PointF point)
			{
				return NodeView.Add(point, AddOffsetRecursive(new PointF(0f, 0f), false));
			}

			/// <summary>
			/// Truncates toward zero to whole pixels.
			/// </summary>
			public virtual Point LocalToControl(Point point)
			{
				PointF controlPoint = LocalToControl((PointF)point);
				return new Point((int)controlPoint.X, (int)controlPoint.Y);
			}

			public virtual Point LocalToView(Point point)
			{
				return NodeView.Add(AddOffsetRecursive(new PointF(0f, 0f), false), point);
			}
			#endregion

			#region Drop targets
			protected virtual Rectangle InsertDropTargetBodyBounds {
				get { return BodyBounds; }
			}

			/// <summary>
			/// A band half the body height, centred on the top edge. Example: body (0, 0, 100, 40)
			/// gives y -10 and height 20; the bottom band then gives y 30 and height 20.
			/// </summary>
			public virtual Rectangle TopInsertDropTargetBounds {
				get {
					var bounds = InsertDropTargetBodyBounds;
					bounds.Y -= bounds.Height / 4;
					bounds.Height = bounds.Height / 2;
					return bounds;
				}
			}

			public virtual Rectangle BottomInsertDropTargetBounds {
				get {
					var bounds = InsertDropTargetBodyBounds;
					bounds.Y = bounds.Bottom - bounds.Height / 4;
					bounds.Height = bounds.Height / 2;
					return bounds;
				}
			}
			#endregion

			#region Drawing
			/// <summary>
			/// Fills each visible area with a hue spread around the colour wheel and shifted by
			/// depth, draws the name and type text in black, then recurses into the expanded,
			/// visible children. Without a node skin the whole node is filled grey.
			/// </summary>
			public void DrawBounds(GraphicsContext graphicsContext, int level = 0)
			{
				LayoutNodes();
				Skin.NodeSkin nodeSkin = Owner.Skin.GetChildNodeSkin(this);
				if (nodeSkin != null) {
					for (int i = 0; i < Areas.Length; i++) {
						var area = Areas[i];
						// Example: with 4 areas at level 1, area 3 wraps to index 0 (hue 0°) and
						// area 0 becomes index 1 (hue 90°).
						int colorIndex = i + level;
						if (colorIndex >= Areas.Length)
							colorIndex %= Areas.Length;
						if (IsAreaVisible(area.Name)) {
							using (var brush = new SolidBrush(Dorvara.Utilities.Color.ConvertHsvToRgb((float)colorIndex / (float)Areas.Length * 360f, 0.9f, 0.6f))) {
								graphicsContext.Graphics.FillRectangle(brush, area.Bounds);
							}
						}
					}

					var font = nodeSkin.Font != null ? nodeSkin.Font.Font : Owner.Skin.Font;
					if (Name != null) {
						var textBounds = GetAreaBounds(TextAreaName);
						graphicsContext.Graphics.DrawString(Name, font, Brushes.Black, textBounds, NodeView.GlobalStringFormat);
					}
					if (TypeName != null) {
						var typeFont = nodeSkin.TypeTextFont != null ? nodeSkin.TypeTextFont.Font : font;
						var typeTextBounds = GetAreaBounds(TypeTextAreaName);
						graphicsContext.Graphics.DrawString(TypeName, typeFont, Brushes.Black, typeTextBounds, NodeView.GlobalStringFormat);
					}
				} else
					graphicsContext.Graphics.FillRectangle(Brushes.Gray, new Rectangle(0, 0, Width, Height));

				if (!Collapsed)
					foreach (Node child in Nodes)
						if (Owner.IsVisible(child))
							using (graphicsContext.SetLocalTransform(child.Offset)) {
								child.DrawBounds(graphicsContext, level + 1);
							}
			}

			/// <summary>
			/// At 0, HitTest skips the node's areas and control nodes; with double buffering,
			/// DrawInternal applies the value as alpha.
			/// </summary>
			public float Opacity { get; set; }

			protected virtual void OnDrawArea(GraphicsContext graphicsContext, Skin.NodeSkin skin, Area area)
			{
				skin.AreaDrawer.DrawArea(graphicsContext, this, area, skin);
			}

			/// <summary>
			/// Draw subscribers paint first, underneath everything. Then come the skin areas, the
			/// expanded visible children in their local transforms, the control nodes, the insert
			/// bar for the current drop target and, last, the skin's PostDraw area on top. The
			/// quality settings stay on the shared Graphics.
			/// </summary>
			public virtual void OnDraw(GraphicsContext graphicsContext)
			{
				if (Draw != null)
					Draw(this, graphicsContext);

				graphicsContext.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graphicsContext.Graphics.PixelOffsetMode = PixelOffsetMode.Half;

				LayoutNodes();
				Skin.NodeSkin nodeSkin = Owner.Skin.GetChildNodeSkin(this);
				if (nodeSkin != null)
					for (int i = 0; i < Areas.Length; i++)
						OnDrawArea(graphicsContext, nodeSkin, Areas[i]);

				if (!Collapsed)
					foreach (Node child in Nodes)
						if (Owner.IsVisible(child))
							using (graphicsContext.SetLocalTransform(child.Offset)) {
								child.OnDraw(graphicsContext);
							}

				if (this is IControlNodeContainer) {
					var containerNode = (IControlNodeContainer)this;
					if (containerNode.Controls != null)
						foreach (Control control in containerNode.Controls)
							using (graphicsContext.SetLocalTransform(control.Offset)) {
								control.OnDraw(graphicsContext);
							}
				}

				if (Owner.AllowDropBetweenNodes && this == Owner.CurrentDropTarget) {
					switch (Owner.CurrentDropTargetArea) {
						case DropTargetArea.Above:
							graphicsContext.Graphics.FillRectangle(Brushes.Green, TopInsertDropTargetBounds);
							break;
						case DropTargetArea.Below:
							graphicsContext.Graphics.FillRectangle(Brushes.Green, BottomInsertDropTargetBounds);
							break;
					}
				}

				if (nodeSkin != null)
					OnDrawArea(graphicsContext, nodeSkin, PostDrawArea);
			}

			public event Action<Node, GraphicsContext> Draw;

			/// <summary>
			/// A double-buffered node renders OnDraw once into a bitmap at the view's zoom, or at 1
			/// when UseDoubleBufferZoom is false, and reuses it until InvalidateImageBuffer. A zoom
			/// change alone does not rebuild it. Drawing undoes the zoom so that bitmap pixels map
			/// one to one, then restores it. An empty node draws nothing, and Owner must be a
			/// Schematic.
			/// </summary>
			internal void DrawInternal(GraphicsContext graphicsContext)
			{
				if (IsDoubleBuffered) {
					LayoutNodes();
					if (Width <= 0 || Height <= 0)
						return;

					var schematic = (Schematic)Owner;
					if (!imageBufferValid) {
						ResetImageBuffer();
						imageBufferZoom = UseDoubleBufferZoom ? schematic.Zoom : 1f;
						// The bitmap size is the node size times the buffer zoom, truncated, and at
						// least 1 px. For example, 101x41 at zoom 1.5 gives 151x61.
						imageBuffer = new Bitmap(Math.Max(1, (int)(Width * imageBufferZoom)), Math.Max(1, (int)(Height * imageBufferZoom)), PixelFormat.Format32bppArgb);
						using (var graphics = Graphics.FromImage(imageBuffer)) {
							var bufferContext = new GraphicsContext(graphics);
							using (bufferContext.SetTransform(imageBufferZoom, new PointF(0f, 0f))) {
								OnDraw(bufferContext);
							}
						}
						imageBufferValid = true;
					}

					graphicsContext.Graphics.ScaleTransform(1f / imageBufferZoom, 1f / imageBufferZoom);
					if (Opacity != 1f) {
						// The fourth row scales each pixel's alpha by Opacity; 0.5 halves it.
						float[][] matrixItems = {
							new float[] { 1f, 0f, 0f, 0f, 0f },
							new float[] { 0f, 1f, 0f, 0f, 0f },
							new float[] { 0f, 0f, 1f, 0f, 0f },
							new float[] { 0f, 0f, 0f, Opacity, 0f },
							new float[] { 0f, 0f, 0f, 0f, 1f }
						};
						var colorMatrix = new ColorMatrix(matrixItems);
						using (var attributes = new ImageAttributes()) {
							attributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
							graphicsContext.Graphics.DrawImage(imageBuffer, new Rectangle(0, 0, imageBuffer.Width, imageBuffer.Height), 0, 0, imageBuffer.Width, imageBuffer.Height, GraphicsUnit.Pixel, attributes);
						}
					} else if (imageBuffer != null) {
						try {
							graphicsContext.Graphics.DrawImageUnscaled(imageBuffer, 0, 0);
						} catch (Exception) {
						}
					}
					graphicsContext.Graphics.ScaleTransform(imageBufferZoom, imageBufferZoom);
				} else
					OnDraw(graphicsContext);
			}

			private void ResetImageBuffer()
			{
				if (imageBuffer != null) {
					imageBuffer.Dispose();
					imageBuffer = null;
				}
			}

			/// <summary>
			/// The base draws directly, without the cached bitmap.
			/// </summary>
			protected virtual bool IsDoubleBuffered { get { return false; } }

			protected virtual bool UseDoubleBufferZoom { get { return true; } }

			public virtual void InvalidateImageBuffer()
			{
				imageBufferValid = false;
			}

			/// <summary>
			/// One shared area with empty bounds, handed to the skin's area drawer after everything
			/// else.
			/// </summary>
			public static readonly Area PostDrawArea = new Area("PostDraw", new Rectangle(), new Rectangle());
			#endregion

			/// <summary>
			/// Bounds and ImagePadding can be changed so that LayoutNodes can update an existing
			/// area in place; ImagePadding holds left, top, right and bottom insets in X, Y, Width
			/// and Height.
			/// </summary>
			public class Area
			{
				public Area(string name, Rectangle bounds, Rectangle imagePadding)
				{
					Name = name;
					Bounds = bounds;
					ImagePadding = imagePadding;
				}

				public string Name { get; private set; }
				public Rectangle Bounds { get; set; }
				public Rectangle ImagePadding { get; set; }

				public override string ToString()
				{
					return Name + " " + Bounds + " " + ImagePadding;
				}
			}

			/// <summary>
			/// Same pattern as the view's collection, except that Clear raises NodesCleared first,
			/// deselects each child silently and then empties the list, with no per-child removal
			/// callback. Insert with -1 appends, and the indexer setter throws.
			/// </summary>
			private class NodeCollection : MarshalByRefObject, IList<Node>
			{
				private Node owner;

				public List<Node> Nodes { get; private set; }

				public NodeCollection(Node owner)
				{
					this.owner = owner;
					Nodes = new List<Node>();
				}

				public int IndexOf(Node item)
				{
					return Nodes.IndexOf(item);
				}

				public void Insert(int index, Node node)
				{
					if (index != -1)
						Nodes.Insert(index, node);
					else
						Nodes.Add(node);
					owner.OnNodeAdded(node);
				}

				public void RemoveAt(int index)
				{
					Remove(this[index]);
				}

				public Node this[int index] {
					get { return Nodes[index]; }
					set { throw new NotSupportedException(); }
				}

				public void Add(Node node)
				{
					Nodes.Add(node);
					owner.OnNodeAdded(node);
				}

				public void Clear()
				{
					owner.OnNodesCleared();
					foreach (Node node in Nodes)
						owner.Owner.Selection.Remove(node, false);
					Nodes.Clear();
				}

				public bool Contains(Node item)
				{
					return Nodes.Contains(item);
				}

				public void CopyTo(Node[] array, int arrayIndex)
				{
					Nodes.CopyTo(array, arrayIndex);
				}

				public int Count { get { return Nodes.Count; } }
				public bool IsReadOnly { get { return false; } }

				public bool Remove(Node node)
				{
					bool removed = Nodes.Remove(node);
					owner.OnNodeRemoved(node);
					return removed;
				}

				public IEnumerator<Node> GetEnumerator()
				{
					return Nodes.GetEnumerator();
				}

				System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
				{
					return Nodes.GetEnumerator();
				}
			}
		}
		#endregion

		#region NodeCollection
		/// <summary>
		/// Root list of a view. Clear empties the list before OnNodesCleared, which is the opposite
		/// order to the nested collection. Remove calls back even when the node was not found.
		/// Insert with -1 appends.
		/// </summary>
		public class NodeCollection : MarshalByRefObject, IList<Node>
		{
			private NodeView owner;

			public List<Node> Nodes { get; private set; }

			public NodeCollection(NodeView owner)
			{
				this.owner = owner;
				Nodes = new List<Node>();
			}

			public int IndexOf(Node item)
			{
				return Nodes.IndexOf(item);
			}

			public void Insert(int index, Node node)
			{
				if (index != -1)
					Nodes.Insert(index, node);
				else
					Nodes.Add(node);
				owner.OnNodeAdded(node);
			}

			public void RemoveAt(int index)
			{
				Remove(this[index]);
			}

			public Node this[int index] {
				get { return Nodes[index]; }
				set { throw new NotSupportedException(); }
			}

			public void Add(Node node)
			{
				Nodes.Add(node);
				owner.OnNodeAdded(node);
			}

			public void Clear()
			{
				Nodes.Clear();
				owner.OnNodesCleared();
			}

			public bool Contains(Node item)
			{
				return Nodes.Contains(item);
			}

			public void CopyTo(Node[] array, int arrayIndex)
			{
				Nodes.CopyTo(array, arrayIndex);
			}

			public int Count { get { return Nodes.Count; } }
			public bool IsReadOnly { get { return false; } }

			public bool Remove(Node node)
			{
				bool removed = Nodes.Remove(node);
				owner.OnNodeRemoved(node);
				return removed;
			}

			public IEnumerator<Node> GetEnumerator()
			{
				return Nodes.GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Nodes.GetEnumerator();
			}
		}
		#endregion

		/// <summary>
		/// Above and Below make Node.OnDraw paint an insert bar for the current drop target; Middle
		/// paints none.
		/// </summary>
		public enum DropTargetArea {
			Above,
			Middle,
			Below,
		}
	}

}
