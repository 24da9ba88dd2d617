/*
 * Category is a node of the category list that has a header, an optional WinForms ListView of
 * items, and nested categories. LayoutNodes stacks the header, an optional first drop strip, the
 * list view and the child categories, with drop strips between them. It stores ContentHeight and
 * Height and rebuilds the hit-test areas. OnDraw calls LayoutNodes first, then paints the header,
 * sidebar, footer and visible children in local coordinates. Items enter through
 * InsertListViewNode, which creates the ListView through the owner on first use, and removing the
 * last item disposes it. Collapsing hides the list views of the whole subtree, and the Color
 * setter derives every header and list color from one color's hue and saturation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Utilities;
using Color = System.Drawing.Color;

namespace Dorvara.Gui.NodeViews
{
	public partial class CategoryList
	{
		/// <summary>
		/// A category's Nodes hold either ListViewNode entries that mirror its ListView items, or
		/// nested categories; layout positions only the nested categories.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("Category: {Name}, {Nodes.Count} Nodes")]
		public class Category: NodeView.Node
		{
			/// <summary>
			/// The +/- button is a 10 px square set 4 px in from the right edge and 4 px down, so
			/// at Width 200 it sits at (186, 4).
			/// </summary>
			const int ButtonCollapseSize = 10;
			const int ButtonCollapsePadding = 4;
			/// <summary>
			/// Equals Area.ExpandCollapseButton.ToString(), which is what GetAreaName returns, so
			/// OnCategoryMouseDown can compare the hit area name against it.
			/// </summary>
			public const string ExpandCollapseButtonAreaName = "ExpandCollapseButton";
			
			/// <summary>
			/// Stays null until the first item is inserted, and is set back to null by
			/// RemoveListView.
			/// </summary>
			LocalListView listViewLocal = null;
			/// <summary>
			/// Cleared and rebuilt on each LayoutNodes; the rectangles are in this category's local
			/// coordinates.
			/// </summary>
			List<DropTarget> dropTargets = new List<DropTarget>();

            /// <summary>
            /// Inherit is resolved through the parent chain by ItemDisplayAbsolute.
            /// </summary>
            public enum ItemDisplayValue { Inherit, Tiny, Small, Big }

            /// <summary>
            /// The values double as indices into Areas and GetAreaBounds; Count is not an area but
            /// the number of areas, returned by AreaCount.
            /// </summary>
            public enum Area
            {
                ExpandCollapseButton,
                Text,
                Header,
                Footer,
                SideBar,
                Count
            }

			/// <summary>
			/// Bounds are relative to the category's own top-left corner, not to the control.
			/// </summary>
			public Rectangle RectLocal(Area area)
			{
				return GetAreaBounds((int)area);
			}

            public override string GetAreaName(int boundsIndex)
            {
                return ((Area)boundsIndex).ToString();
            }

            /// <summary>
            /// Footer and SideBar depend on ContentHeight, so they are only right after
            /// LayoutNodes; with HeaderSize 20 and ContentHeight 100 the footer starts at y 120.
            /// </summary>
            public override Rectangle GetAreaBounds(int area)
            {
                Skin.CategoryListSkin listSkin = Owner.Skin.CategoryList;
                switch ((Area)area)
                {
                    case Area.ExpandCollapseButton:
                        return new Rectangle(Width - ButtonCollapseSize - ButtonCollapsePadding, 4, ButtonCollapseSize, ButtonCollapseSize);

                    case Area.Text:
                        // The text starts at x 22, right of the 16 px icon drawn at x 4, and stops
                        // short of the button: at Width 200 it is 200 - 10 - 16 - 22 = 152 px
                        // wide.
                        return new Rectangle(
                            22,
                            2,
                            Width - ButtonCollapseSize - 16 - 22,
                            14);

                    case Area.Footer:
                        return new Rectangle(0, listSkin.HeaderSize + ContentHeight, Width, listSkin.FooterSize);

                    case Area.Header:
                        return new Rectangle(0, 0, Width, listSkin.HeaderSize);

                    case Area.SideBar:
                        return new Rectangle(0, listSkin.HeaderSize, listSkin.SidebarWidth, ContentHeight);

                    default:
                        // Area.Count and any index outside the enum end here.
                        throw new ApplicationException("No such area exists");
                }
            }

            public override int TextBoundsIndex
            {
                get { return (int)Area.Text; }
            }

            public override int AreaCount
            {
                get { return (int)Area.Count; }
            }

			internal Category(CategoryList owner, Category parent): base(owner, parent)
			{
				Initialize();
            }
            public Category(string name, object tag = null): base(name, tag)
            {
				Initialize();
			}
			
			void Initialize()
			{
				// ContentHeight reads 0 until the first LayoutNodes.
				ContentHeight = 0;
			}
			
			/// <summary>
			/// A single static pen, 2 px wide, shared by every category to draw the +/- glyph.
			/// </summary>
			static Pen penButtonHighlight = new Pen(Color.White, 2);
			
			/// <summary>
			/// The horizontal bar is always drawn, and a collapsed category adds the vertical bar,
			/// so "+" means collapsed and "-" means expanded. For rect (186, 4, 10, 10) the bar
			/// runs from (186, 9) to (196, 9).
			/// </summary>
			public void DrawExpandCollapseButton(Graphics gfx, RectangleF rect)
			{
				gfx.DrawLine(penButtonHighlight, new PointF(rect.X, rect.Y + rect.Height / 2), new PointF(rect.X + rect.Width, rect.Y + rect.Height / 2));
				if (Collapsed)
				{
					gfx.DrawLine(penButtonHighlight, new PointF(rect.X + rect.Width / 2, rect.Y), new PointF(rect.X + rect.Width / 2, rect.Y + rect.Height));
				}
			}

			/// <summary>
			/// Draws in this category's local coordinates, because the caller pushes its Offset.
			/// The layout runs first so the heights and areas used below are current.
			/// </summary>
			public override void OnDraw(GraphicsContext gfxUtils)
			{
				CategoryList categoryList = (CategoryList)Owner;
				Skin.CategoryListSkin listSkin = Owner.Skin.CategoryList;
				Graphics gfx = gfxUtils.Graphics;
				
				LayoutNodes();
				
				int localContentHeight = ContentHeight;
				
				// Cache this here because the layout can be changed in between and display borders incorrectly while dragging
				bool isDragged = categoryList.DragCategory == this;
				// A selected category uses the brighter selected colors, unless it is being
				// dragged, in which case green-yellow overrides both.
				bool isSelected = categoryList.Selection.Contains(this);
				
				Color colorMainGrad1 = isSelected ? this.colorSelectedGrad1 : this.colorMainGrad1;
				Color colorMainGrad2 = isSelected ? this.colorSelectedGrad2 : this.colorMainGrad2;
				bool isDropMode = categoryList.DropMode;

				// Both brushes are disposed when the block ends; the stock brushes swapped in for
				// dragging are not owned here.
				using (SolidBrush solidBrushTitle = new SolidBrush(colorMainGrad1))
				using (SolidBrush solidBrushSide = new SolidBrush(Collapsed ? colorMainGrad2 : colorMainGrad1))
				{
					Brush brushTitle = solidBrushTitle;
					Brush brushTitleForeground = Brushes.White;
					Brush brushSide = solidBrushSide;

					if (isDragged)
					{
						brushTitle = Brushes.GreenYellow;
						brushTitleForeground = Brushes.Black;
						brushSide = Brushes.GreenYellow;
					}

					// Half the header height, the radius of the rounded left end of the header and
					// footer.
					int headerCornerSize = listSkin.HeaderSize / 2;
					
					Rectangle bodyBoundsVisual = BodyBounds;
					int dropRectangleHeight = listSkin.DropRectangleHeight;
					bodyBoundsVisual.X += dropRectangleHeight;
					bodyBoundsVisual.Y += dropRectangleHeight - 1;
					// The shadow is cast from the body bounds moved right and down by the drop
					// strip height (one pixel less downwards).
					Utilities.DrawShadow(gfx, bodyBoundsVisual, dropRectangleHeight, 0, true);
					
					PointF position = new PointF(0, 0);
					SmoothingMode previousSmoothingMode = gfx.SmoothingMode;
					gfx.SmoothingMode = SmoothingMode.AntiAlias;
					// GDI+ angles run clockwise from the x axis, so starting at 90 and sweeping
					// 180 fills the left half of a circle of diameter HeaderSize, rounding the
					// header's left end.
					gfx.FillPie(brushTitle, new Rectangle((int)position.X, (int)position.Y, listSkin.HeaderSize, listSkin.HeaderSize), 90, 180);
					if (!Collapsed)
					{
						// When expanded, the lower left quarter is squared off so the header joins
						// the sidebar below it.
						gfx.FillRectangle(brushTitle, new RectangleF(position.X, position.Y + headerCornerSize + 1, headerCornerSize, headerCornerSize));
					}
					gfx.SmoothingMode = previousSmoothingMode;
					gfx.FillRectangle(brushTitle, new RectangleF(position.X + headerCornerSize, position.Y, Width, listSkin.HeaderSize));
					if (Icon != null)
					{
						// The icon is drawn at 16 x 16 px at (4, 2), left of the text area.
						gfx.DrawImage(Icon, position.X + 4, position.Y + 2, 16, 16);
					}
					DrawExpandCollapseButton(gfx, RectLocal(Area.ExpandCollapseButton));
					
					Rectangle rectText = RectLocal(Area.Text);
					// The label is made 4 px taller than the text area.
					RectangleF label = new RectangleF(rectText.Left, rectText.Top, rectText.Width, rectText.Height + 4);
					if (!isDragged)
					{
						// Draw shadows
						label.Offset(1, 1);
						// The shadow is the name drawn in black one pixel down and right under the
						// real text; it is left out while dragging, when the text itself is black.
						gfx.DrawString(Name, categoryList.Font, Brushes.Black, label, GlobalStringFormat);
						label.Offset(-1, -1);
					}
					gfx.DrawString(Name, categoryList.Font, brushTitleForeground, label, GlobalStringFormat);
					
					// Move below category title
					position.Y += listSkin.HeaderSize;
					
					if (!Collapsed)
					{
						// Let's draw the side and the bottom bar
						PointF positionFooter = position;
						position.X += listSkin.SidebarWidth;
						
						if (Nodes.Count > 0)
						{
							if (isDropMode) position.Y += listSkin.DropRectangleHeight;
						}
						
						// The side fill covers the full width for ContentHeight px, so nested
						// categories and the list view are drawn over it.
						gfx.FillRectangle(brushSide, new RectangleF(positionFooter.X, positionFooter.Y, Width, localContentHeight));
						
						positionFooter.Y += localContentHeight;

						previousSmoothingMode = gfx.SmoothingMode;
						gfx.SmoothingMode = SmoothingMode.AntiAlias;
						// Moving the half circle up by FooterSize - HeaderSize lines its bottom up
						// with the footer's bottom; with FooterSize 10 and HeaderSize 20 it moves
						// up 10 px.
						gfx.FillPie(brushSide, new Rectangle((int)positionFooter.X, (int)positionFooter.Y + (listSkin.FooterSize - listSkin.HeaderSize), listSkin.HeaderSize, listSkin.HeaderSize), 90, 180);
						gfx.SmoothingMode = previousSmoothingMode;
						
						gfx.FillRectangle(brushSide, new RectangleF(positionFooter.X + headerCornerSize, positionFooter.Y, Width, listSkin.FooterSize));
						
						foreach (Node node in Nodes)
						{
							// Only children whose body bounds, in control coordinates, overlap the
							// visible client area are drawn, each inside its own pushed and popped
							// offset.
							if (node.LocalToControl(node.BodyBounds).IntersectsWith(categoryList.ClientRectangle))
							{
								gfxUtils.PushLocalTransform(node.Offset);
								node.OnDraw(gfxUtils);
								gfxUtils.PopTransform();
							}

							position.Y += node.Height;
							
							if (isDropMode) position.Y += listSkin.DropRectangleHeight;
						}

						position.X -= listSkin.SidebarWidth;
						position.Y += listSkin.FooterSize;
					}
				}

				// The current target is matched by reference and filled at its local Rect, since
				// this method draws in local coordinates.
				if (isDropMode && categoryList.CurrentCategoryListDropTarget != null)
				{
					foreach (DropTarget dropTarget in dropTargets)
					{
						if (categoryList.CurrentCategoryListDropTarget == dropTarget)
						{
							gfx.FillRectangle(Brushes.Lime, dropTarget.Rect);
						}
					}
				}
			}
			
			public Image Icon
			{
				get;
				set;
			}

			/// <summary>
			/// Takes a point in control coordinates. This category's own strips come first, through
			/// RectGlobal, then nested categories are searched depth first. The first hit wins, and
			/// null means no strip contains the point.
			/// </summary>
			public DropTarget FindDropTarget(Point client)
			{
				// First drop targets
				foreach(DropTarget dropTarget in dropTargets)
				{
					if (dropTarget.RectGlobal.Contains(client))
					{
						return dropTarget;
					}
				}

				// Category titles drop targets
				if (Nodes != null)
				{
					foreach (Node n in Nodes)
					{
						// Uses an exact type match, so subclasses of Category are not searched.
						if (n.GetType() == typeof(Category))
						{
							DropTarget dropTarget = ((Category)n).FindDropTarget(client);
							if (dropTarget != null)
							{
								return dropTarget;
							}
						}
					}
				}
				return null;
			}

			/// <summary>
			/// Does nothing unless NeedLayout is set. Positions are measured down from this
			/// category's top, and Height ends as the total and ContentHeight as the span between
			/// header and footer.
			/// </summary>
			public override void LayoutNodes()
			{
				if (!NeedLayout)
				{
					return;
				}

				CategoryList categoryList = (CategoryList)Owner;
				Skin.CategoryListSkin listSkin = Owner.Skin.CategoryList;
				bool isDropMode = categoryList.DropMode;

				dropTargets.Clear();
				
				PointF position = new PointF(0, 0);
				Height = (int)position.Y;
				// Children are indented by the sidebar width only when there are nodes.
				if (Nodes.Count > 0)   // to have a correct offset
				{
					position.X += listSkin.SidebarWidth;
				}
				position.Y += listSkin.HeaderSize;

				// ContentHeight briefly holds the header bottom as the starting point, and it is
				// subtracted again after the loop.
				ContentHeight = (int)position.Y;
				
				if (!Collapsed)
				{
					if (ListView == null)
					{
						// Drop targets
						if (categoryList.DragCategory == null || (!categoryList.DragCategory.IsAncestorOf(this) && categoryList.DragCategory != this))
						{
							// The strip starts one sidebar width right of position.X, so with
							// sidebar 10 and children present it begins at x 20 and is Width - 10
							// wide.
							dropTargets.Add(new DropTarget(new Rectangle((int)position.X + listSkin.SidebarWidth, (int)position.Y, Width - listSkin.SidebarWidth, listSkin.DropRectangleHeight), this, 0));
						}
						// The space is reserved even when no strip is added, so the layout does
						// not shift while dragging.
						position.Y += listSkin.DropRectangleHeight;
					}

					if (listViewLocal != null)
					{
						// Layout ListView
						LayoutListView();
						// The list view's height plus one drop strip's worth of space follows it,
						// but no target is created for that space.
						position.Y += listViewLocal.Height;

						// Drop targets for listview
						position.Y += listSkin.DropRectangleHeight;
					}

					// Counts categories only, the same way Reparent counts when it resolves a drop
					// index.
					int categoryIndex = 0;
					foreach (Node n in Nodes)
					{
						if (n is Category)
						{
							Category category = (Category)n;
							// The child's offset is in this category's local coordinates, and its
							// width shrinks by the indent.
							category.Offset = position;
							category.Width = Width - (int)position.X;
							// The child must lay itself out before its Height is read.
							category.LayoutNodes();
							position.Y += category.Height;

							// Drop targets
							if (isDropMode && this != categoryList.DragCategory)
							{
								if (categoryList.DragCategory == null || !categoryList.DragCategory.IsAncestorOf(category))
								{
									dropTargets.Add(new DropTarget(new Rectangle((int)position.X, (int)position.Y, Width, listSkin.DropRectangleHeight), this, categoryIndex + 1));
								}
							}
							position.Y += listSkin.DropRectangleHeight;

							categoryIndex++;
						}
					}
				}
				
				// For example header 20, list view 60 and drop strips of 4 bring position.Y to 88,
				// so ContentHeight is 68; a collapsed category gets 0.
				ContentHeight = (int)position.Y - ContentHeight;
				
				if (!Collapsed)
				{
					// A collapsed category has no footer, so its Height equals HeaderSize.
					position.Y += listSkin.FooterSize;
				}

				Height = (int)position.Y - Height;
				// The hit test finds the +/- button and the other areas only once they are filled.
				Areas = Enumerable.Range(0, AreaCount).Select(i => new Node.Area(GetAreaName(i), GetAreaBounds(i), new Rectangle())).ToArray();
				
				// Tells the owner to move the hosted list views on its next
				// UpdateListViewPositions.
				categoryList.needUpdateListViewPositions = true;
				NeedLayout = false;
			}
			
			/// <summary>
			/// The list view sits just below the header at the category's full width, and its
			/// height is measured from its last item.
			/// </summary>
			public void LayoutListView()
			{
				if (listViewLocal != null)
				{
					Skin.CategoryListSkin listSkin = Owner.Skin.CategoryList;

					Point position = new Point(0, 0);
				
					int listViewY = position.Y + listSkin.HeaderSize;
					
					// Only the width changes, so items rewrap to the new width before the height
					// is measured.
					listViewLocal.ListView.SetBounds(0, 0, Width, 0, BoundsSpecified.Width);
					int height = CategoryList.ListViewMaxHeight(listViewLocal.ListView);
					
					listViewLocal.Offset = new PointF(position.X, listViewY);
					listViewLocal.Height = height;
				}
			}

			public int ContentHeight
			{
				get;
				private set;
			}
			
			/// <summary>
			/// CollapsedAncestor is computed from the parent's own value, so the walk must go from
			/// the top down, as it does through the recursion.
			/// </summary>
			void UpdateListViewDisplayRecursive()
			{
				CollapsedAncestor = Parent != null && (Parent.Collapsed || ((Category)Parent).CollapsedAncestor);

				if (ListView != null)
				{
					if (Collapsed || CollapsedAncestor)
					{
						ListView.Hide();
					}
					else
					{
						ListView.Show();
					}
				}
				
				if (Nodes != null)
				{
					foreach (Node node in Nodes)
					{
						if (node is Category)
						{
							((Category)node).UpdateListViewDisplayRecursive();
						}
					}
				}
			}
			
			/// <summary>
			/// Changing the state also updates list view visibility in the whole subtree.
			/// </summary>
			public override bool Collapsed
			{
				get { return base.Collapsed; }
				set {
					base.Collapsed = value;
					UpdateListViewDisplayRecursive();
				}
			}
			
			/// <summary>
			/// Only the Color setter changes hue and saturation.
			/// </summary>
			float hue = 20;
			float saturation = 0.6f;
			
			/// <summary>
			/// Stays black until Color is set.
			/// </summary>
			Color colorMainGrad1 = Color.Black;
			Color colorMainGrad2 = Color.Black;
			Color colorSelectedGrad1 = Color.Black;
			Color colorSelectedGrad2 = Color.Black;
			
			Color listViewBackgroundColor = Color.White;
			Color listViewForegroundColor = Color.Black;
			
			/// <summary>
			/// The getter rebuilds the color at brightness 0.9, so the brightness given to the
			/// setter is not kept. The setter derives header colors at brightness 0.4/0.2 and
			/// selected colors at 0.6/0.3. The list background keeps the hue at saturation 0.06, at
			/// brightness 0.1 on a dark theme or 0.9 otherwise, and with no owner the light theme
			/// is used. The theme is read only when the color is set.
			/// </summary>
			public Color Color
			{
				get
				{
					return Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, 0.9f);
				}
				set
				{
					float brightness;
					Dorvara.Utilities.Color.ConvertRgbToHsv(value, out hue, out saturation, out brightness);

					bool isDarkTheme = Owner != null && Owner.Skin.IsDarkTheme;
					float listViewBrightness = isDarkTheme ? 0.1f : 0.9f;
					listViewForegroundColor = isDarkTheme ? Color.White : Color.Black;

					listViewBackgroundColor = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, 0.06f, listViewBrightness);
					colorMainGrad1 = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, 0.4f);
					colorMainGrad2 = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, 0.2f);
					colorSelectedGrad1 = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, 0.6f);
					colorSelectedGrad2 = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, 0.3f);
					if (listViewLocal != null)
					{
						UpdateListViewColors();
					}
				}
			}

			/// <summary>
			/// The new list view gets the cached colors and the resolved item display, and is
			/// suspended when a BeginAddingListViewNodes batch is open.
			/// </summary>
			ListView AddListView()
			{
				CategoryList categoryList = (CategoryList)Owner;
				listViewLocal = categoryList.AddListView(this);
				UpdateListViewColors();
				UpdateListViewItemDisplay();

				if (needToSuspendListviewLayout)
				{
					listViewLocal.ListView.SuspendLayout();
				}

				return listViewLocal.ListView;
			}

			void UpdateListViewColors()
			{
				if (listViewLocal != null)
				{
					listViewLocal.ListView.BackColor = listViewBackgroundColor;
					listViewLocal.ListView.ForeColor = listViewForegroundColor;
				}
			}

			/// <summary>
			/// The owner hides and disposes the control; clearing the field lets the next insert
			/// create a new one.
			/// </summary>
			internal void RemoveListView()
			{
				if (listViewLocal != null)
				{
					CategoryList categoryList = (CategoryList)Owner;
					categoryList.RemoveListView(listViewLocal);
					listViewLocal = null;
				}
			}

			/// <summary>
			/// Null while the category has no items.
			/// </summary>
			public ListView ListView
			{
				get { return listViewLocal != null ? listViewLocal.ListView : null; }
			}

			ItemDisplayValue itemDisplay = ItemDisplayValue.Inherit;

            /// <summary>
            /// Walks up until it finds an explicit value; a top-level category left on Inherit
            /// resolves to Small.
            /// </summary>
            public ItemDisplayValue ItemDisplayAbsolute
            {
                get {
					if (itemDisplay == ItemDisplayValue.Inherit)
					{
						Category parent = Parent as Category;
						return parent != null ? parent.ItemDisplayAbsolute : ItemDisplayValue.Small;
					}
					else
					{
						return itemDisplay;
					}
				}
            }

			/// <summary>
			/// Tiny and Small both use the SmallIcon view with different image lists, and Big uses
			/// LargeIcon. The owner relayouts because item sizes change. It recurses only when this
			/// category has no list view, so that inheriting children pick up the change.
			/// </summary>
			void UpdateListViewItemDisplay()
			{
				CategoryList categoryList = Owner as CategoryList;

                // Update the current ListView if present
				if (listViewLocal != null)
				{
					listViewLocal.ListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;

                    switch (ItemDisplayAbsolute)
					{
						case ItemDisplayValue.Tiny:
							listViewLocal.ListView.View = System.Windows.Forms.View.SmallIcon;
    						listViewLocal.ListView.SmallImageList = categoryList.ImageListTiny;
                            break;

						case ItemDisplayValue.Small:
							listViewLocal.ListView.SmallImageList = categoryList.ImageListSmall;
							listViewLocal.ListView.View = System.Windows.Forms.View.SmallIcon;
							break;

						case ItemDisplayValue.Big:
							listViewLocal.ListView.View = System.Windows.Forms.View.LargeIcon;
							listViewLocal.ListView.LargeImageList = categoryList.ImageListBig;
							break;
					}
					categoryList.NeedLayout = true;
					categoryList.Invalidate();
				}

                // If there are nodes, go to the children
				if (Nodes.Count > 0 && ListView == null)
				{
					foreach (Category category in Nodes)
					{
						category.UpdateListViewItemDisplay();
					}
				}
			}

			/// <summary>
			/// The order is store, refresh the list views, invalidate the layout, raise
			/// CategoryItemDisplayChange, then call the virtual hook.
			/// </summary>
			public ItemDisplayValue ItemDisplay
			{
				get { return itemDisplay; }
				set {
					itemDisplay = value;
					UpdateListViewItemDisplay();
					CategoryList categoryList = Owner as CategoryList;
					categoryList.InvalidateLayout();
					if (categoryList.CategoryItemDisplayChange != null)
					{
						categoryList.CategoryItemDisplayChange(categoryList, this);
					}
					categoryList.OnCategoryItemDisplayChange(this);
				}
			}

			protected override void OnNodesCleared()
			{
				// As when the last item is removed, the list views of this category and of the
				// categories under it go, and the list is laid out again.
				CategoryList.ListViewRemovePropagate(this);
				Owner?.InvalidateLayout();
				base.OnNodesCleared();
			}

			public ListViewNode AddListViewNode(string name, object tag)
			{
				// Index -1 means append.
				return InsertListViewNode(-1, name, tag);
			}

			// This can be used to speed up loading
			bool needToSuspendListviewLayout = false;

			/// <summary>
			/// Must be paired with EndAddingListViewNodes. When no list view exists yet, the flag
			/// makes AddListView suspend the new one.
			/// </summary>
			public void BeginAddingListViewNodes()
			{
				// If no listview is present we need to handle the Add in AddListViewNode
				if (ListView != null)
				{
					ListView.SuspendLayout();
				}
				else
				{
					needToSuspendListviewLayout = true;
				}
			}
			public void EndAddingListViewNodes()
			{
				if (ListView != null)
				{
					ListView.ResumeLayout();
				}
				needToSuspendListviewLayout = false;
			}

			/// <summary>
			/// The same index is used for Nodes and for the ListView items; -1 appends to both.
			/// </summary>
			public ListViewNode InsertListViewNode(int index, string name, object tag)
			{
				ListViewNode lvNode = new ListViewNode((CategoryList)Owner, this);
				Nodes.Insert(index, lvNode);

				// Since it have a list view node it must also have an list view
				ListView listView = ListView;
				if (listView == null)
				{
					listView = AddListView();
				}

				// Finally insert the ListViewItem
				ListViewItem lvItem = new ListViewItem(name);
				lvItem.Tag = tag;
				if (index != -1)
				{
					listView.Items.Insert(index, lvItem);
				}
				else
				{
					listView.Items.Add(lvItem);
				}
				// The node keeps its item so OnNodeRemoved can take it out of the list view.
				lvNode.Item = lvItem;
				lvNode.Name = name;
				lvNode.Tag = tag;
				Owner.InvalidateLayout();
				
				return lvNode;
			}

			/// <summary>
			/// For example, with categories A, B, C and A moved to index 2, catDrop is C; A is
			/// removed, then inserted before C, giving B, A, C. ParentContainer is updated only
			/// after the insert.
			/// </summary>
			public void Reparent(IEditableNodeContainer newParentContainer, int newIndex)
			{
				INodeContainer oldParentContainer = ParentContainer;

				Category catDrop = null;
				// Moving onto itself does nothing. Otherwise the category is inserted in front of
				// the category that currently occupies newIndex among the categories, as the drop
				// targets count them, located again by reference after removal, because removal
				// shifts the indices when the parent stays the same. When newIndex is past the
				// end, it is appended.
				var categories = newParentContainer.Nodes.OfType<Category>().ToList();
				if (newIndex < categories.Count)
				{
					catDrop = categories[newIndex]; // The category we are going to move over
				}
				
				if (catDrop == this)
				{
					return; // Don't do anything
				}

				// Remove from old, keeping the list views
				CategoryList categoryList = (CategoryList)Owner;
				// The flag is set only around the removal, so OnNodeRemoved and the owner keep the
				// list views of the moving subtree.
				categoryList.reparenting = true;
				ParentContainer.Nodes.Remove(this);
				categoryList.reparenting = false;

				// Add at right place
				if (catDrop != null)
				{
					newParentContainer.Nodes.Insert(newParentContainer.Nodes.IndexOf(catDrop), this);
				}
				else
				{
					newParentContainer.Nodes.Add(this);
				}
				
				ParentContainer = newParentContainer;
			}
			
			/// <summary>
			/// Removing an item node takes its item out of the parent's list view and disposes the
			/// list view once it is empty. Removing a category tears down the list views of its
			/// subtree, except while reparenting.
			/// </summary>
			protected override void OnNodeRemoved(Node node)
			{
				if (node is ListViewNode)
				{
					ListViewNode lvNode = (ListViewNode)node;
					Category catParent = (Category)lvNode.Parent;
				
					catParent.ListView.Items.Remove(lvNode.Item);
					if (catParent.ListView.Items.Count == 0)
					{
						catParent.RemoveListView();
					}
				}
				else if (!((CategoryList)Owner).reparenting)
				{
					CategoryList.ListViewRemovePropagate((Category)node);
				}

				Owner.InvalidateLayout();
				base.OnNodeRemoved(node);
			}
		}

		/// <summary>
		/// The node side of one ListView item; Item is set by InsertListViewNode.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("Listview Node: {Name}")]
		public class ListViewNode: NodeView.Node
		{
			public ListViewItem Item
			{
				get;
				internal set;
			}

			public Dorvara.Gui.NodeViews.Remoting.ListViewItem ListViewItem
			{
				// A new wrapper is created on each read.
				get { return new Dorvara.Gui.NodeViews.Remoting.ListViewItem(Item); }
			}

			internal ListViewNode(CategoryList owner, Category parent): base(owner, parent)
			{
			}
		}
	}
}
