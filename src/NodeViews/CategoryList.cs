/*
 * CategoryList is a NodeView control whose top-level nodes are categories. It hosts the ListView
 * controls of all categories as its child controls, keeps each one with the offset and height its
 * category computed, and moves them over the painted categories after every draw. Layout stacks
 * categories with drop strips between them and sizes a vertical scrollbar. The wheel,
 * middle-button panning and the scrollbar all set Offset and reposition the list views. Mouse
 * presses hit-test categories, raise events and toggle collapse, and DropTarget records an
 * insertion point as a parent category (null for top level) and an index among its categories.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Dorvara.Utilities;
using Dorvara.Utilities.Collections;

namespace Dorvara.Gui.NodeViews
{
	public partial class CategoryList: NodeView
	{
		public CategoryList(): base()
		{
			InitializeVerticalScrollBar();
			DropMode = false;
			// With this on, a left click anywhere on a category toggles it, not just on the +/-
			// button.
			ExpandOnSingleClick = true;
		}

        /// <summary>
        /// While set, layout adds no drop strips inside this category or its descendants.
        /// </summary>
        public Category DragCategory
        {
            get;
            set;
        }

        /// <summary>Set while a category moves, so that leaving its old place keeps its list views.</summary>
        bool reparenting;

        /// <summary>
        /// A removed top-level category loses the list views of its whole subtree, unless it is
        /// being moved.
        /// </summary>
        protected override void OnNodeRemoved(Node node)
        {
            if (!reparenting)
                CategoryList.ListViewRemovePropagate(node as Category);
            base.OnNodeRemoved(node);
        }

        /// <summary>
        /// After the base clears the nodes, every hosted list view is disposed and the layout is
        /// redone.
        /// </summary>
        protected override void OnNodesCleared()
        {
            base.OnNodesCleared();
            ClearListViews();
            InvalidateLayout();
        }

        public delegate void CategoryMouseClickHandler(object sender, MouseEventArgs e);
        public delegate void CategoryMouseDownHandler(object sender, MouseEventArgs e);
        public delegate void CategoryMouseUpHandler(object sender, MouseEventArgs e);
        public event CategoryMouseDownHandler CategoryMouseDown;
        public event CategoryMouseUpHandler CategoryMouseUp;
        public delegate void CategoryReparentHandler(object sender, Category cat, INodeContainer oldParent, INodeContainer newParent, int newIndex);

        public delegate void CategoryItemDisplayChangeHandler(object sender, Category cat);
        public event CategoryItemDisplayChangeHandler CategoryItemDisplayChange;

        /// <summary>
        /// Called after the CategoryItemDisplayChange event, for subclasses.
        /// </summary>
        protected virtual void OnCategoryItemDisplayChange(Category cat)
        {
        }

		/// <summary>
		/// Removes the list views depth first; a category without a list view is simply passed over
		/// by RemoveListView.
		/// </summary>
		protected static void ListViewRemovePropagate(Category catParent)
		{
			catParent.RemoveListView();

			if (catParent.Nodes.Count > 0)
			{
				foreach(Node node in catParent.Nodes)
				{
					if (node is Category)
					{
						ListViewRemovePropagate((Category)node);
					}
				}
			}
		}

		/// <summary>
		/// Pairs a hosted control with its category; Offset and Height come from
		/// Category.LayoutListView, and Offset is in the category's local coordinates.
		/// </summary>
		private class LocalListView
		{
			public ListView ListView
			{
				get;
				set;
			}

			public Category Category
			{
				get;
				set;
			}

			public PointF Offset
			{
				get;
				set;
			}

			public int Height
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Every hosted list view, used for positioning and for clearing.
		/// </summary>
		List<LocalListView> listViews = new List<LocalListView>();

		class ListViewWithoutFlicker: ListView
		{
			public ListViewWithoutFlicker()
			{
				// Double buffering, plus notify messages so background erase messages can be
				// filtered.
				this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
				this.SetStyle(ControlStyles.EnableNotifyMessage, true);
			}

			protected override void OnNotifyMessage(Message m)
			{
				if (m.Msg != 0x14) // Filter out the WM_ERASEBKGND message
				{
					base.OnNotifyMessage(m);
				}
			}
		}

		/// <summary>
		/// Throws if the category already has a list view. The new control starts hidden as a child
		/// of this control, and UpdateListViewPositions later shows it. Tag holds the category, so
		/// the event handlers can find it.
		/// </summary>
		LocalListView AddListView(Category category)
		{
			if (category.ListView != null)
			{
				throw new ApplicationException("List view already present");
			}

			LocalListView listViewLocal = new LocalListView();
			listViewLocal.ListView = new ListViewWithoutFlicker();
			listViewLocal.ListView.Hide();
			listViewLocal.ListView.Parent = this;
			listViewLocal.Category = category;
			listViewLocal.ListView.MouseWheel += OnListViewMouseWheel;
			listViewLocal.ListView.MouseMove += OnListViewMouseMove;
			listViewLocal.ListView.MouseDown += OnListViewMouseDown;
			listViewLocal.ListView.MouseUp += OnListViewMouseUp;
			listViewLocal.ListView.DragDrop += OnListViewDragDrop;

			listViews.Add(listViewLocal);

			listViewLocal.ListView.Tag = category;
			OnListViewSetup(category, listViewLocal.ListView);


			return listViewLocal;
		}
        protected virtual void OnListViewDragDrop(object sender, DragEventArgs e)
        {
            // A drop on a list view ends auto panning.
            CurrentlyAutoPannedNodeView = null;
        }
		/// <summary>
		/// The list view is made non-scrollable so it always shows at the full height measured by
		/// ListViewMaxHeight, while the outer list does the scrolling. A column width of -1 sizes
		/// the column to its longest item.
		/// </summary>
		protected virtual void OnListViewSetup(Category category, ListView listView)
		{
			listView.Scrollable = false;
			listView.HeaderStyle = ColumnHeaderStyle.None;
			listView.Columns.Add("Name", -1);
			listView.LabelWrap = true;
			listView.BorderStyle = BorderStyle.None;
			listView.ShowItemToolTips = true;
			listView.Margin = new Padding(0);
		}

		protected virtual void OnListViewMouseWheel(object sender, MouseEventArgs e)
		{
			// Wheel turns over a list view are passed to the owning list, so the whole control
			// scrolls.
			CategoryList categoryList = (CategoryList)((Category)((ListView)sender).Tag).Owner;
			categoryList.OnMouseWheel(e);
		}

		/// <summary>
		/// Set by a middle press on this control or a list view, and cleared on mouse up.
		/// </summary>
		bool panningView = false;
		protected virtual void OnListViewMouseMove(object sender, MouseEventArgs e)
		{
			if (panningView)
			{
				// The list view's point is converted to this control's client coordinates, the
				// same space as positionMouseDown.
				PanView(PointToClient((sender as ListView).PointToScreen(e.Location)));
			}
		}

		/// <summary>
		/// Panning from a list view starts only when the scrollbar is showing.
		/// </summary>
		protected virtual void OnListViewMouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Middle)
			{
				if (VerticalScrollBar != null && VerticalScrollBar.Visible)
				{
					panningView = true;
					positionScrollBarDragStart = VerticalScrollBar.Value;
					positionMouseDown = PointToClient((sender as ListView).PointToScreen(e.Location));
				}
			}
		}
		
		protected virtual void OnListViewMouseUp(object sender, MouseEventArgs e)
		{
			panningView = false;
		}

		void ClearListViews()
		{
			foreach (LocalListView listViewLocal in listViews)
			{
				listViewLocal.ListView.Dispose();
			}
			listViews.Clear();
		}

		/// <summary>
		/// Throws when there is nothing to remove; otherwise hides and disposes the control and
		/// stops tracking it.
		/// </summary>
		void RemoveListView(LocalListView listViewLocal)
		{
			if (listViewLocal == null || listViewLocal.ListView == null)
			{
				throw new ApplicationException("Category doesn't have a listview");
			}

			listViewLocal.ListView.Hide();
			listViewLocal.ListView.Dispose();

			listViews.Remove(listViewLocal);
		}

		bool needUpdateListViewPositions = false;

		/// <summary>
		/// Runs only when flagged. Each offset is converted to control coordinates; a list view
		/// whose category and ancestors are expanded and whose rectangle overlaps the client area
		/// is placed and shown, and the others are hidden. If a hidden list view had focus, focus
		/// moves to this control first.
		/// </summary>
		void UpdateListViewPositions()
		{
			if (!needUpdateListViewPositions)
			{
				return;
			}

			SuspendLayout();
			foreach (LocalListView listViewLocal in listViews)
			{
				Category category = listViewLocal.Category;
				PointF p = category.LocalToControl(listViewLocal.Offset);
				
				Rectangle rect = new Rectangle((int)p.X, (int)p.Y, category.Width, listViewLocal.Height);

				if (!category.CollapsedAncestor && !category.Collapsed && ClientRectangle.IntersectsWith(rect))
				{
					listViewLocal.ListView.SetBounds((int)p.X, (int)p.Y, category.Width, listViewLocal.Height, BoundsSpecified.All);
					listViewLocal.ListView.Show();
				}
				else
				{
					if (listViewLocal.ListView.Focused) {
						Focus();
					}
					listViewLocal.ListView.Hide();
				}
			}
			ResumeLayout();
			needUpdateListViewPositions = false;
		}

		public ImageList ImageListBig
		{
			get;
			protected set;
		}
		
		public ImageList ImageListSmall
		{
			get;
			protected set;
		}

		public ImageList ImageListTiny
		{
			get;
			protected set;
		}

		/// <summary>
		/// The height of a list view with no items, and the divisor for the scrollbar's
		/// SmallChange.
		/// </summary>
		const int EmptyListViewHeight = 20;

        private static readonly Brush brushDropTarget = Brushes.Black;

		/// <summary>
		/// Top-level strips, with a null parent, in coordinates that leave out the scroll offset.
		/// </summary>
		List<DropTarget> dropTargets = new List<DropTarget>();

		/// <summary>
		/// Lays out first, clears to the skin background, then draws the categories under the
		/// scroll Offset, or a centred placeholder when there are none. List views are positioned
		/// last so they follow this layout.
		/// </summary>
		public override void OnDraw(GraphicsContext graphicsContext, bool drawNodeBounds)
		{
			LayoutNodes();
			
			Rectangle clientRectangle = ClientRectangle;
			
			graphicsContext.Graphics.Clear(Skin.BackgroundColor);

			if (Nodes.Count == 0)
			{
				string message = "- Empty -";
				SizeF size = graphicsContext.Graphics.MeasureString(message, Font);
				graphicsContext.Graphics.DrawString(message, Font, Brushes.Gray,
				                                    (clientRectangle.Width - (int)size.Width) / 2,
				                                    (clientRectangle.Height - (int)size.Height) / 2);
			}
			else
			{
				using (graphicsContext.SetTransform(Offset))
				{
					foreach (Node n in Nodes)
					{
						// Categories outside the visible client area are skipped.
						if (n.LocalToControl(n.BodyBounds).IntersectsWith(ClientRectangle))
						{
							using (graphicsContext.SetLocalTransform(n.Offset))
							{
								n.OnDraw(graphicsContext);
							}
						}
					}

					if (DropMode && CurrentCategoryListDropTarget != null)
					{
						foreach (DropTarget dropTarget in dropTargets)
						{
							// Targets are matched by hash code; for a top-level target, whose
							// Parent is null, the hash is just its Index.
							if (CurrentCategoryListDropTarget.GetHashCode() == dropTarget.GetHashCode())
							{
								graphicsContext.Graphics.FillRectangle(Brushes.Lime, dropTarget.Rect);
							}
						}
					}
				}
			}
			
			base.OnDraw(graphicsContext, drawNodeBounds);
			
			UpdateListViewPositions();
		}
		
		/// <summary>
		/// Left empty; OnDraw clears the background with the skin color.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
		}
		
		/// <summary>
		/// The height is the bottom of the last item plus 5, so a last item ending at 57 gives 62;
		/// an empty list gives 20.
		/// </summary>
		public static int ListViewMaxHeight(ListView lv)
		{
			return lv.Items.Count == 0 ? EmptyListViewHeight : // Set minimum to empty listview height
				   lv.GetItemRect(lv.Items.Count - 1, ItemBoundsPortion.Entire).Bottom + 5; // Return bottom of last item
		}
		
		protected int WidthWithScrollbar
		{
			// The usable width, less the scrollbar's width while it shows.
			get { return VerticalScrollBar.Visible ? Width - VerticalScrollBar.Width : Width; }
		}

		/// <summary>
		/// The total stacked height of all categories and drop strips.
		/// </summary>
		int contentHeight = 0;

		/// <summary>
		/// Strip index 0 lies above the first category, and index i + 1 below the i-th one.
		/// </summary>
		void LayoutNodesPass()
		{
			Skin.CategoryListSkin listSkin = Skin.CategoryList;

			Point position = new Point(0, 0);
			contentHeight = position.Y;
			
			dropTargets.Clear();
			// First drop target
			dropTargets.Add(new DropTarget(new Rectangle(position.X, position.Y, WidthWithScrollbar, listSkin.DropRectangleHeight), null, 0));
			position.Y += listSkin.DropRectangleHeight;

			int categoryIndex = 0;
			foreach(Category n in Nodes)
			{
				n.Offset = position;
				n.Width = WidthWithScrollbar;
				n.LayoutNodes();
				position.Y += n.Height;

				// Drop targets
				dropTargets.Add(new DropTarget(new Rectangle(position.X, position.Y, WidthWithScrollbar, listSkin.DropRectangleHeight), null, categoryIndex + 1));
				position.Y += listSkin.DropRectangleHeight;

				categoryIndex++;
			}
			
			contentHeight = position.Y - contentHeight;
			
			// For example, content 500 and client height 300 give Maximum 200, SmallChange 15 and
			// LargeChange 30, then Maximum 230. A WinForms scrollbar's user-reachable value stops
			// at Maximum - LargeChange + 1, so the added LargeChange lets scrolling reach about
			// 200.
			if (contentHeight > ClientRectangle.Height)
			{
				VerticalScrollBar.Show();
				VerticalScrollBar.Minimum = 0;
				VerticalScrollBar.Maximum = contentHeight - ClientRectangle.Height;
				VerticalScrollBar.SmallChange = ClientRectangle.Height / EmptyListViewHeight;
				VerticalScrollBar.LargeChange = ClientRectangle.Height / 10;
				VerticalScrollBar.Maximum += VerticalScrollBar.LargeChange;
			}
			else
			{
				// When everything fits, the view scrolls back to the top.
				Offset = new PointF(0, 0);
				VerticalScrollBar.Hide();
			}
		}

		/// <summary>
		/// The first pass is run with the scrollbar visible, so widths leave room for it. If that
		/// content fits, the scrollbar hides and a second pass lays out at full width. Category
		/// heights can change with width because the list views wrap. The flag is cleared first:
		/// showing or hiding the scrollbar may repaint, and so lay out, at once.
		/// </summary>
		public override void LayoutNodes()
		{
			if (!NeedLayout)
			{
				return;
			}
			NeedLayout = false;

			InvalidateNodesLayout();
			SuspendLayout();
			VerticalScrollBar.Show();

			LayoutNodesPass();
			if (!VerticalScrollBar.Visible)
			{
				// Try one more time
				InvalidateNodesLayout();
				LayoutNodesPass();
			}
			ResumeLayout();
		}

		/// <summary>
		/// A left or right press clears the selection. A middle press starts panning, recording the
		/// scrollbar value when it shows. A hit on a category goes to OnCategoryMouseDown with the
		/// area name.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			
			bool needInvalidate = false;
			switch (e.Button)
			{
				case MouseButtons.Left:
				case MouseButtons.Right:
					Selection.Clear();
					needInvalidate = true;
				break;

				case MouseButtons.Middle:
					panningView = true;
					if (VerticalScrollBar != null && VerticalScrollBar.Visible)
					{
						positionScrollBarDragStart = VerticalScrollBar.Value;
					}
					break;
			}
			
			// Category test and click indication
			Node node;
			string areaName;
			if (HitTest(e.Location, out node, out areaName))
			{
				OnCategoryMouseDown(node as Category, areaName, e);
			}
			
			if (needInvalidate)
			{
				Invalidate();
			}
			// Recorded after the handlers, as the reference point PanView measures drag distance
			// from.
			positionMouseDown = e.Location;
		}
		
		int positionScrollBarDragStart;
		PointF positionMouseDown = new PointF();
		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (panningView)
			{
				PanView(e.Location);
			}
			base.OnMouseMove(e);
		}

		/// <summary>
		/// The scroll value moves opposite to the drag and is clamped to the scrollbar range. For
		/// example, start value 50, pressed at y 100 and now at y 130 gives 50 - 30 = 20. The list
		/// views are moved at once.
		/// </summary>
		private void PanView(Point location)
		{
			if (VerticalScrollBar != null && VerticalScrollBar.Visible)
			{
				int pannedValue = positionScrollBarDragStart - (location.Y - (int)positionMouseDown.Y);
				int newPosition = Math.Min(VerticalScrollBar.Maximum, Math.Max(VerticalScrollBar.Minimum, pannedValue));
				VerticalScrollBar.Value = newPosition;
				Offset = new PointF(Offset.X, -VerticalScrollBar.Value);
				needUpdateListViewPositions = true;
				UpdateListViewPositions();
				Invalidate();
			}
		}
		
		public bool ExpandOnSingleClick
		{
			get;
			set;
		}

		/// <summary>
		/// The event is raised with the category as sender. A left click toggles collapse on any
		/// area when ExpandOnSingleClick is set, and otherwise only on the +/- button.
		/// </summary>
		protected virtual void OnCategoryMouseDown(Category category, string areaName, MouseEventArgs e)
		{
			if (CategoryMouseDown != null)
			{
				CategoryMouseDown(category, e);
			}
			
			if (e.Button == MouseButtons.Left)
			{
				// Toggle collapsed
				if (ExpandOnSingleClick || areaName == Category.ExpandCollapseButtonAreaName)
				{
					category.Collapsed = !category.Collapsed;
					Invalidate();
				}
			}
		}
		
		protected override void OnMouseUp(MouseEventArgs e)
		{
			Node node;
			string areaName;
			if (HitTest(e.Location, out node, out areaName))
			{
				OnCategoryMouseUp((Category)node, e);
			}
			
			panningView = false;
			base.OnMouseUp(e);
		}
		
		protected virtual void OnCategoryMouseUp(Category category, MouseEventArgs e)
		{
			if (CategoryMouseUp != null)
			{
				CategoryMouseUp(category, e);
			}
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// One wheel notch has a delta of 120, so each notch scrolls 120 px, clamped to the
			// scrollbar range. As in PanView, the list scrolls only while the scrollbar shows.
			if (VerticalScrollBar.Visible)
			{
				int newScrollValue = VerticalScrollBar.Value - e.Delta;
				VerticalScrollBar.Value = Math.Min(VerticalScrollBar.Maximum, Math.Max(VerticalScrollBar.Minimum, newScrollValue));
				Offset = new PointF(Offset.X, -VerticalScrollBar.Value);
				needUpdateListViewPositions = true;
				UpdateListViewPositions();
				Invalidate();
			}
			base.OnMouseWheel(e);
		}

		/// <summary>
		/// The first containing strip wins, the top-level ones first, then each category's depth
		/// first; null means none.
		/// </summary>
		protected DropTarget FindDropTarget(Point pointClient)
		{
			// First drop targets. They are drawn shifted by the scroll offset, which RectGlobal
			// leaves out for them.
			foreach (DropTarget dropTarget in dropTargets)
			{
				if (dropTarget.RectGlobal.Contains(pointClient.X - Offset.X, pointClient.Y - Offset.Y))
				{
					return dropTarget;
				}
			}

			// Category titles drop targets
			foreach (Category n in Nodes)
			{
				DropTarget dropTarget = n.FindDropTarget(pointClient);
				if (dropTarget != null)
				{
					return dropTarget;
				}
			}
			return null;
		}
		
		protected virtual void OnCategoryReparent(Category cat, INodeContainer oldParent, INodeContainer newParent, int newIndex)
		{
		}
		
		/// <summary>
		/// Category widths follow the client width, so a resize forces a full relayout.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			InvalidateLayout();
			Invalidate();
		}
		
		/// <summary>
		/// Nested drop strips are created and highlighted only in drop mode.
		/// </summary>
		public bool DropMode { get; set; }
		public DropTarget CurrentCategoryListDropTarget { get; set; }

		protected override void OnVerticalScroll(object sender, ScrollEventArgs e)
		{
			base.OnVerticalScroll(sender, e);
			// A scrollbar drag repositions the list views immediately.
			needUpdateListViewPositions = true;
			UpdateListViewPositions();
		}

		public override void ScrollTo(PointF position)
		{
			// The flag is set before scrolling, so the list views follow the new offset.
			needUpdateListViewPositions = true;
			base.ScrollTo(position);
		}

		/// <summary>
		/// Parent null means top level. Index 0 means before the first category, and k means after
		/// the k-th category.
		/// </summary>
		public class DropTarget
		{
			public DropTarget(Rectangle rect, Category catParent, int index)
			{
				Rect = rect;
				Parent = catParent;
				Index = index;
			}

			public override int GetHashCode()
			{
				// For a parent with hash h and index 2 this gives h * 100 + 2.
				return (Parent?.GetHashCode() ?? 0) * 100 + Index;
			}

			/// <summary>
			/// Rect is stored in the coordinates of the parent category, and converted here to
			/// control coordinates for hit testing. A top-level strip is returned as it is, without
			/// the list's scroll offset.
			/// </summary>
			public RectangleF RectGlobal
			{
				get {
					if (Parent == null)
					{
						return Rect;
					}
					else
					{
						return Parent.LocalToControl(Rect);
					}
				}
			}
			
			public Rectangle Rect
			{
				get;
				private set;
			}
			
			public Category Parent
			{
				get;
				private set;
			}
			
			public int Index
			{
				get;
				private set;
			}
		}
	}
}
