/*
 * Lays out, paints and handles mouse input for a tree of rows, each row being a TreeNode with an
 * expand/collapse button, icons, a label, optional type text and columns of hosted controls.
 * Tree.LayoutNodes places the root nodes top to bottom, and each TreeNode.LayoutNodes stacks its
 * children under its own head and positions its controls. In the multi-pane layouts
 * ComputeGlobalOffset then cuts that tall column into pane-sized pages and records in each node's
 * GlobalOffset every pane position its head appears at. OnPaint lays out first and then draws,
 * threading a running draw index through every row so that alternate rows can be shaded in display
 * order. The mouse handlers share gesture fields (selecting, initiallySelectedNode, draggingPane,
 * draggedColumnIndex and others) that OnMouseDown and OnMouseMove set and OnMouseUp resets
 * together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Gui.NodeViews.Controls;
using static Dorvara.Gui.NodeViews.Skin;
using Dorvara.Utilities.Collections;
using Control = Dorvara.Gui.NodeViews.Controls.Control;

namespace Dorvara.Gui.NodeViews
{
    /// <summary>
    /// A NodeView whose nodes are TreeNode rows. Layout is lazy: it is guarded by NeedLayout and
    /// redone at the start of each paint, so setters here mostly call InvalidateLayout rather than
    /// recomputing positions themselves.
    /// </summary>
    public class Tree : NodeView
    {
        #region Variables
        /// <summary>
        /// One row of the tree, plus the rows below it. All geometry is in node-local coordinates,
        /// where (0, 0) is the top-left of the head row. The node also hosts controls, grouped in
        /// columns that line up with the owner's Columns.
        /// </summary>
        [DebuggerDisplay("TreeNode {Name}")]
        public class TreeNode : Node, IControlNodeContainer
        {
            /// <summary>
            /// These three strings equal the names that GetAreaName returns for the matching Area
            /// values, so the mouse handlers can compare a hit-test area name against them.
            /// </summary>
            public const string ExpandCollapseButtonAreaName = "ExpandCollapseButton";
            public const string HeadAreaName = "Head";
            public const string IconAreaName = "Icon";

            /// <summary>
            /// Each value is an index accepted by GetAreaBounds. HitTest tries the areas in this
            /// order and the first one that contains the point wins, so a click on the label
            /// reports Text rather than Head, because Head covers the whole row and comes later.
            /// Count is not an area; it is the number of areas, returned by AreaCount.
            /// </summary>
            public enum Area
            {
                Icon,
                Text,
                TextRename,
                TextType,
                ExpandCollapseButton,
                ControlNodes,
                Head,
                Count
            }

            public bool TextBold { get; set; }

            // Cache for expensive label layout info
            /// <summary>
            /// Width of Text Area that shows information related to the Type of a node (see nodeTextTypeSpacing from Tree class)
            /// </summary>
            private int labelTypeWidth;

            /// <summary>
            /// Cached pixel width of the measured Name. The value -1 means it has not been
            /// measured; LabelWidth fills it in, and the Name setter puts it back to -1.
            /// </summary>
            private int labelWidth = -1;

            /// <summary>
            /// Constructor used for nodes created by a view. Both constructors run Initialize, so
            /// GlobalOffset is never null.
            /// </summary>
            internal TreeNode(NodeView owner, Node parent) : base(owner, parent)
            {
                Initialize();
            }

            public TreeNode(string name, object tag = null) : base(name, tag)
            {
                Initialize();
            }

            /// <summary>
            /// Starts GlobalOffset empty, so LocalToControl uses the base parent chain until a pane
            /// layout fills it. Color.Empty as the background means no fill is drawn.
            /// </summary>
            private void Initialize()
            {
                TextBold = false;
                BackgroundColor = Color.Empty;
                GlobalOffset = new List<PointF>();
            }

            /// <summary>
            /// Renaming changes the label width, and the label width moves the Text area and, when
            /// controls sit right of the text, the controls as well. So the cached width is dropped
            /// and the layout is invalidated.
            /// </summary>
            public override string Name
            {
                set
                {
                    base.Name = value;
                    labelWidth = -1;
                    InvalidateLayout();
                }
            }

            
            /// <summary>
            /// Disposes every hosted control in every column before the base node is disposed. It
            /// then sets ControlColumns to null, so a second Dispose skips the loop.
            /// </summary>
            public override void Dispose()
            {
                if (ControlColumns != null)
                {
                    foreach (List<Control> column in ControlColumns)
                    {
                        foreach (Control control in column)
                        {
                            control.Dispose();
                        }
                    }
                    ControlColumns = null;
                }
                base.Dispose();
            }

            public Rectangle LocalBounds(Area area)
            {
                return GetAreaBounds((int) area);
            }

            /// <summary>
            /// Converts an area index to its enum name, e.g. 6 gives "Head". The mouse handlers
            /// compare this string against the area-name constants and against "Text".
            /// </summary>
            public override string GetAreaName(int boundsIndex)
            {
                return ((Area) boundsIndex).ToString();
            }

            /// <summary>
            /// Works out each area from the owner's layout constants and the current icon, control
            /// and label sizes. Example for Icon: on an expandable node with a 10 px button,
            /// iconIndent 4, IconSize 16 and two icons, the area is X 14, width 32, height 16.
            /// </summary>
            public override Rectangle GetAreaBounds(int area)
            {
                Tree owner = (Tree) Owner;

                switch ((Area) area)
                {
                    case Area.Icon:
                        return new Rectangle(ExpandCollapseButtonWidth + owner.iconIndent, 0,
                                             IconsCount*owner.IconSize, owner.IconSize);
                    case Area.ExpandCollapseButton:
                        // Centres the button vertically on the first text line. With a font height
                        // of 14 and a button of 10, Y is 7 - 5 = 2. On a node that is not
                        // expandable the width is 0.
                        return new Rectangle(0, Owner.Font.Height/2 - owner.expandCollapseButtonSize/2, ExpandCollapseButtonWidth,
                                             owner.expandCollapseButtonSize);
                    case Area.ControlNodes:
                        // Adds up the widths of the controls in every column, each followed by
                        // controlPadding, and keeps the tallest height. LayoutNodes runs on each
                        // control first so that its size is current. Example: controls 40 and 30
                        // wide with padding 2 give a width of 74.
                        int controlNodeWidth = 0;
                        int controlNodesHeight = 0;
                        if (ControlColumns != null)
                        {
                            foreach (List<Control> column in ControlColumns)
                            {
                                foreach (Control controlNode in column)
                                {
                                    controlNode.LayoutNodes();
                                    controlNodeWidth += controlNode.Width + owner.controlPadding;
                                    controlNodesHeight = Math.Max(controlNodesHeight, controlNode.Height);
                                }
                            }
                        }
                        controlNodesHeight = Math.Min(Height, controlNodesHeight - 4);
                        int controlNodesXStart = UsableAreaXStart;
                        if (owner.Skin.Tree.ControlsPosition == TreeSkin.ControlsPositions.RightOfText)
                        {
                            // With controls right of the text, they start after the measured
                            // label. Their width is capped at what is left of the pane from that
                            // X.
                            controlNodesXStart += LabelWidth;
                            controlNodeWidth = Math.Min(owner.PaneWidth - controlNodesXStart, controlNodeWidth);
                        }
                        // Centres the controls vertically in the head. For example, a head of 18
                        // and controls 12 high give an offset of 3.
                        int controlNodesVerticalOffset = (HeadHeight - controlNodesHeight)/2;
                        return new Rectangle(controlNodesXStart, controlNodesVerticalOffset,
                                             controlNodeWidth, controlNodesHeight);
                    case Area.Text:
                        // The label starts after the button, the icons and nodeTextIndent. When
                        // controls sit left of the text, it also starts after the first column's
                        // controls.
                        int textXStart = UsableAreaXStart;

                        if (owner.Skin.Tree.ControlsPosition == TreeSkin.ControlsPositions.LeftOfText)
                        {
                            textXStart += GetControlNodesInFirstColumnWidth();
                        }

                        // The first table column's Width is compared with the label start in view
                        // coordinates, so the label is clipped at that column's right edge.
                        // Without table columns the node's own Width is used. The width never goes
                        // below 0.
                        var textStartPoint = LocalToView(new Point(textXStart,0));
                        var colSpace = (owner.Columns.Count > 0 ? owner.Columns[0].Width : Width) - textStartPoint.X;

                        return new Rectangle(textXStart, 0,
                                             Math.Min(LabelWidth, Math.Max(colSpace, 0)),
                                             Owner.Font.Height + 1);
                    case Area.TextRename:
                        return GetAreaBounds((int) Area.Text);
                    // The type label begins at the fixed X nodeTextTypeSpacing. Its width comes
                    // from labelTypeWidth, which only OnDraw measures, so it is 0 before the
                    // node's first draw.
                    case Area.TextType:
                        return new Rectangle(owner.nodeTextTypeSpacing, 0,
                                             Math.Min(labelTypeWidth, Math.Max(Width - owner.nodeTextTypeSpacing, 0)),
                                             Owner.Font.Height + 1);

                    // The full row at HeadHeight. Children are below it and outside this area.
                    case Area.Head:
                        return new Rectangle(0, 0, Width, HeadHeight);
                    default:
                        throw new ApplicationException("No such area exists");
                }
            }

            /// <summary>
            /// X where the label would start with no controls in front of it. Example: button 10 +
            /// one 16 px icon + nodeTextIndent 7 = 33.
            /// </summary>
            private int UsableAreaXStart
            {
                get
                {
                    Tree owner = (Tree) Owner;

                    return ExpandCollapseButtonWidth + IconsCount*owner.IconSize + owner.nodeTextIndent;
                }
            }

            /// <summary>
            /// Same sum as the ControlNodes area, but for the first column only. It is 0 when there
            /// are no controls.
            /// </summary>
            private int GetControlNodesInFirstColumnWidth()
            {
                Tree owner = (Tree)Owner;

                int firstColumnControlNodesWidth = 0;
                if(ControlColumns!=null && ControlColumns.Count > 0)
                {
                    foreach (Control controlNode in ControlColumns.First())
                    {
                        controlNode.LayoutNodes();
                        firstColumnControlNodesWidth += controlNode.Width + owner.controlPadding;
                    }
                }
                return firstColumnControlNodesWidth;
            }

            /// <summary>
            /// Non-expandable nodes reserve no space for the button, so their icons and text move
            /// left by the button size.
            /// </summary>
            private int ExpandCollapseButtonWidth
            {
                get
                {
                    Tree owner = (Tree)Owner;
                    return Expandable ? owner.expandCollapseButtonSize : 0;
                }
            }

            public override int TextBoundsIndex
            {
                get { return (int) Area.Text; }
            }

            public override int TextRenameBoundsIndex
            {
                get { return (int) Area.TextRename; }
            }

            /// <summary>
            /// HitTest loops from 0 up to this value, so Count itself is never passed to
            /// GetAreaBounds.
            /// </summary>
            public override int AreaCount
            {
                get { return (int) Area.Count; }
            }


            /// <summary>
            /// Height of one row. Example: nodeSpacing 0, a font height of 14 and nodeTextPadding 2
            /// give 0 + 14 + 4 = 18.
            /// </summary>
            public int HeadHeight
            {
                get
                {
                    Tree owner = (Tree) Owner;
                    return owner.nodeSpacing + Owner.Font.Height + owner.nodeTextPadding*2;
                }
            }

            /// <summary>
            /// In a pane layout the control position is the view Offset plus the first entry of
            /// GlobalOffset, so only the node's first pane copy counts. Otherwise the base walk
            /// through parent offsets is used.
            /// </summary>
            public override PointF LocalToControl(PointF point)
            {
                return GlobalOffset.Count > 0 ? NodeView.Add(Owner.Offset, NodeView.Add(point, GlobalOffset[0])) : base.LocalToControl(point);
            }

            /// <summary>
            /// A band half the head's height, centred on the head's top edge. For a head of 20 it
            /// runs from Y -5 to 5. UpdateDropArea tests this band first.
            /// </summary>
            public override Rectangle TopInsertDropTargetBounds
            {
                get
                {
                    var partBounds = LocalBounds(Area.Head);
                    partBounds.Y -= partBounds.Height / 4;
                    partBounds.Height = partBounds.Height / 2;

                    return partBounds;
                }
            }

            /// <summary>
            /// The matching band centred on the bottom edge. For a head of 20 it runs from Y 15 to
            /// 25.
            /// </summary>
            public override Rectangle BottomInsertDropTargetBounds
            {
                get
                {
                    var partBounds = LocalBounds(Area.Head);
                    partBounds.Y = partBounds.Bottom - partBounds.Height / 4;
                    partBounds.Height = partBounds.Height / 2;

                    return partBounds;
                }
            }

            /// <summary>
            /// Measures Name in the owner's font with a Graphics object for the owner's window
            /// handle, adds 4 px of slack, and caches the result until Name is set again.
            /// </summary>
            private int LabelWidth
            {
                get
                {
                    if (labelWidth == -1)
                    {
                        using (Graphics g = System.Drawing.Graphics.FromHwnd(Owner.Handle))
                        {
                            labelWidth = (int) g.MeasureString(Name, Owner.Font).Width + 4;
                        }
                    }
                    return labelWidth;
                }
            }

            public Color BackgroundColor { get; set; }

            /// <summary>
            /// The rows below move when a child comes or goes, so the whole tree is laid out again.
            /// </summary>
            protected override void OnNodeAdded(Node node)
            {
                base.OnNodeAdded(node);
                Owner?.InvalidateLayout();
            }

            /// <summary>
            /// Removing a child shifts the rows below it, just as adding one does, so the owner's
            /// whole layout is invalidated.
            /// </summary>
            protected override void OnNodeRemoved(Node node)
            {
                base.OnNodeRemoved(node);
                Owner.InvalidateLayout();
            }

            /// <summary>
            /// Draws this node and its children with the draw index starting at 0, so row shading
            /// counts from this node.
            /// </summary>
            public override void OnDraw(GraphicsContext context)
            {
                int index = 0;
                OnDraw(context, false, true, ref index);
            }

            /// <summary>
            /// Painting order: alternate-row stripe, then the measured type-label width, layout,
            /// background, hierarchy lines for leaves, icons, controls, highlighted text,
            /// drop-insert bar, expand button, children and the continuation line. indirectChild
            /// marks rows drawn beneath an invisible ancestor. drawChildren is false when panes
            /// draw each node on its own.
            /// </summary>
            public void OnDraw(GraphicsContext graphicsContext, bool indirectChild, bool drawChildren, ref int drawIndex)
            {
                using (var textPen = new Pen(Owner.Skin.ForegroundColor))
                {
                    TreeSkin skin = Owner.Skin.Tree;
                    Graphics graphics = graphicsContext.Graphics;
                    Tree tree = (Tree) this.Owner;

                    if (tree.Skin.Tree.UseAlternatingRowColor)
                    {
                        // drawIndex counts rows in display order, so only odd rows get the stripe:
                        // the first row is plain and the second is shaded.
                        if (drawIndex%2 != 0)
                        {
                            using (var brush = new SolidBrush(tree.Skin.Tree.AlternateRowSystemColor))
                            {
                                var translation = graphicsContext.Translation;
                                // The transform is moved to the origin so the stripe can span the
                                // whole pane from X 0. The row's current vertical translation is
                                // kept in headBounds.Y.
                                using (graphicsContext.SetTransform(new PointF(0, 0)))
                                {
                                    var headBounds = GetAreaBounds((int) Area.Head);
                                    headBounds.Y = (int)translation.Y;
                                    headBounds.Width = tree.PaneWidth;
                                    // In the single layout the stripe starts at the left edge. In
                                    // the dynamic pane layout it starts at the left of the pane
                                    // holding the node's first pane position, shifted by the
                                    // horizontal scroll. In the fixed pane layout the head's own
                                    // X, which is 0, is kept.
                                    switch (tree.PaneLayout)
                                    {
                                        case PaneLayoutType.Single:
                                            headBounds.X = 0;
                                            break;
                                        case PaneLayoutType.MultipleDynamic:
                                            int paneIndex = tree.GetPaneIndex(GlobalOffset[0].X);
                                            Point paneOffset = tree.GetPaneOffset(paneIndex);
                                            headBounds.X = paneOffset.X + (int)tree.Offset.X;
                                            break;
                                        case PaneLayoutType.MultipleFixed:
                                            break;
                                        default:
                                            throw new ArgumentOutOfRangeException();
                                    }
                                    graphics.FillRectangle(brush, headBounds);
                                }
                            }
                        }
                    }

                    if (TypeName != null)
                    {
                        // This is the only place labelTypeWidth is measured. The text wraps at the
                        // node width left after the usable X start, and 4 px of slack are added.
                        labelTypeWidth = (int) graphics.MeasureString(TypeName, tree.fontTextType, Width - UsableAreaXStart,
                                                                      GlobalStringFormat).Width + 4;
                    }

                    // Returns at once unless this node's layout is pending. This makes sure the
                    // child offsets and control positions used below are current.
                    LayoutNodes();

                    if (BackgroundColor != Color.Empty)
                    {
                        using (var brush = new SolidBrush(BackgroundColor))
                        {
                            graphics.FillRectangle(brush, BodyBounds);
                        }
                    }
                    // Half the button size is used both as the X of the vertical hierarchy line
                    // and as the start of the horizontal tick, so the lines pass through the
                    // button's centre.
                    int expandCollapseY1 = tree.expandCollapseButtonSize/2;
                    int expandCollapseX1 = expandCollapseY1;
                    // Rows under an invisible ancestor use the shared gray static pen; others use
                    // the foreground pen. Either pen is set to dotted and given an alpha of
                    // Opacity times 255, e.g. 127 at opacity 0.5.
                    Pen hierarchyPen = indirectChild ? IndirectHierarchyLinePen : textPen;
                    hierarchyPen.DashStyle = DashStyle.Dot;
                    hierarchyPen.Color = Color.FromArgb((int) (Opacity*255), hierarchyPen.Color);
                    // A leaf draws a vertical line and an arrowed tick toward its label. The last
                    // sibling's line stops at mid-height. Any other sibling's line runs through
                    // Height plus nodeSpacing so it joins the next sibling's line.
                    if (Nodes.Count == 0 && !HasDynamicChildren)
                    {
                        Point lineDestination = IsLastSibling()
                                                    ? new Point(expandCollapseX1, Height/2 - 1)
                                                    : new Point(expandCollapseX1,
                                                                Height + tree.nodeSpacing);
                        hierarchyPen.EndCap = LineCap.Flat;
                        graphics.DrawLine(hierarchyPen,
                                          new Point(expandCollapseX1, 1),
                                          lineDestination);
                        // The arrow cap is set only for the tick, which ends at X equal to the
                        // font height, and is reset to flat afterwards, because the same pen draws
                        // the later lines.
                        hierarchyPen.EndCap = LineCap.ArrowAnchor;
                        graphics.DrawLine(hierarchyPen,
                                          new Point(expandCollapseY1 + 1, Height/2),
                                          new Point(expandCollapseY1 + (Owner.Font.Height - expandCollapseY1), Height/2));
                        hierarchyPen.EndCap = LineCap.Flat;
                    }

                    // Icons are drawn left to right from the Icon area, each IconSize square. A
                    // direct Image takes precedence over an ImageList entry. DisplayGrayscale
                    // selects the skin's grayscale color matrix. An overlay is drawn on top
                    // without any matrix.
                    if (Icons != null && Icons.Count > 0)
                    {
                        Rectangle iconsArea = LocalBounds(Area.Icon);
                        Point nextTopLeftIconPosition = iconsArea.Location;
                        foreach (IconImage iconImage in Icons)
                        {
                            int iconX = nextTopLeftIconPosition.X;
                            int iconY = nextTopLeftIconPosition.Y;
                            if(iconImage.Image != null)
                                Utilities.Draw(graphics, iconImage.Image, iconImage.DisplayGrayscale ? Owner.Skin.IconGrayScaleColorMatrix : Owner.Skin.IconColorMatrix, iconX, iconY, tree.IconSize, tree.IconSize, true);
                            else if (iconImage.ImageList != null)
                                Utilities.Draw(graphics, iconImage.ImageList.Images[iconImage.ImageListIndex], iconImage.DisplayGrayscale ? Owner.Skin.IconGrayScaleColorMatrix : Owner.Skin.IconColorMatrix, iconX, iconY, tree.IconSize, tree.IconSize, true);
                            if(iconImage.ImageOverlay!=null)
                                graphics.DrawImage(iconImage.ImageOverlay, new Rectangle(iconX, iconY, tree.IconSize, tree.IconSize));
                            nextTopLeftIconPosition.X += tree.IconSize;
                        }
                    }

                    if (ControlColumns != null)
                    {
                        // Controls from all columns are drawn in column order at the Offset that
                        // LayoutNodes gave them. In pane layouts a control whose right edge passes
                        // the pane width is skipped.
                        foreach (Control controlNode in ControlColumns.SelectMany(column => column))
                        {
                            if(controlNode.Visible && (tree.PaneLayout == PaneLayoutType.Single || controlNode.Offset.X + controlNode.Width < tree.PaneWidth))
                            {
                                using (graphicsContext.SetLocalTransform(controlNode.Offset))
                                {
                                    controlNode.OnDraw(graphicsContext);
                                }
                            }
                        }
                    }

                    var textBounds = LocalBounds(Area.Text);

                    var textBackgroundBounds = textBounds;
                    // The highlight box is the Text area grown by nodeTextPadding above and below.
                    // For example, a text height of 15 with padding 2 gives a box 19 high.
                    textBackgroundBounds.Inflate(0, tree.nodeTextPadding);

                    using (var textBrush = new SolidBrush(Color.FromArgb((int) (Opacity*255), Owner.Skin.ForegroundColor)))
                    {
                        Brush textForegroundBrush = textBrush;

                        // Highlights are tried in priority order: selected, then drop target, then
                        // collapsed with selected descendants. Each replacement foreground brush
                        // is disposed after the text is drawn.
                        if (tree.Selection.Contains(this))
                        {
                            using (var brush = new SolidBrush(skin.SelectedNodeBackgroundSystemColor))
                            {
                                graphics.FillRectangle(brush, textBackgroundBounds);
                                textForegroundBrush = new SolidBrush(skin.SelectedNodeForegroundSystemColor);
                                using (Pen pen = new Pen(Color.Gray))
                                {
                                    pen.DashStyle = DashStyle.Dot;
                                    graphics.DrawRectangle(pen, textBackgroundBounds);
                                }
                            }
                        }
                        else if (ReferenceEquals(this, tree.CurrentDropTarget) &&
                                 (!tree.AllowDropBetweenNodes || tree.CurrentDropTargetArea == DropTargetArea.Middle))
                        {
                            using (var brush = new SolidBrush(skin.DropTargetBackgroundSystemColor))
                            {
                                graphics.FillRectangle(brush, textBackgroundBounds);
                                textForegroundBrush = new SolidBrush(skin.DropTargetForegroundSystemColor);
                            }
                        }
                        else if (Collapsed && tree.HasSelectedDescendants(this))
                        {
                            using (
                                var brush = new SolidBrush(Color.FromArgb((int) (Opacity*255),
                                                                          skin.SelectedDescendantBackgroundSystemColor)))
                            {
                                graphics.FillRectangle(brush, textBackgroundBounds);
                                textForegroundBrush =
                                    new SolidBrush(Color.FromArgb((int) (Opacity*255),
                                                                  skin.SelectedDescendantForegroundSystemColor));
                                using (Pen pen = new Pen(Color.FromArgb((int) (Opacity*255), Color.Gray)))
                                {
                                    pen.DashStyle = DashStyle.Dot;
                                    graphics.DrawRectangle(pen, textBackgroundBounds);
                                }
                            }
                        }

                        // Text is drawn only when the Text area has width. A name ending in a
                        // digit uses GlobalStringFormatTrimMiddle instead of GlobalStringFormat.
                        if (textBounds.Width > 0 && !String.IsNullOrEmpty(Name))
                            graphics.DrawString(Name, tree.Font, textForegroundBrush, textBounds, Char.IsDigit(Name[Name.Length - 1]) ? GlobalStringFormatTrimMiddle : GlobalStringFormat);

                        if (!ReferenceEquals(textForegroundBrush, textBrush))
                        {
                            textForegroundBrush.Dispose();
                        }
                    }

                    // While dropping between nodes, this row's Above or Below band is filled
                    // green. The Middle case was already shown as the label highlight.
                    if (tree.AllowDropBetweenNodes && ReferenceEquals(this, tree.CurrentDropTarget))
                    {
                        switch (tree.CurrentDropTargetArea)
                        {
                            case DropTargetArea.Above:
                                graphics.FillRectangle(Brushes.Green, TopInsertDropTargetBounds);
                                break;
                            case DropTargetArea.Below:
                                graphics.FillRectangle(Brushes.Green, BottomInsertDropTargetBounds);
                                break;
                        }
                    }

                    // The count goes up after this row and before its children, so children
                    // continue the numbering in display order.
                    drawIndex++;

                    // Draw children
                    if (Nodes.Count > 0 || HasDynamicChildren)
                    {
                        Rectangle expandCollapseBounds = LocalBounds(Area.ExpandCollapseButton);

                        // The button is drawn only on expandable nodes, with Collapsed choosing
                        // its sign and Opacity applied to both pens.
                        if (Expandable)
                        {
                            using (var signPen = new Pen(Color.FromArgb((int) (Opacity*255), Owner.Skin.ForegroundColor)))
                            using (var borderPen = new Pen(Color.FromArgb((int) (Opacity*255), ExpandCollapseButtonBorderPen.Color)))
                            {
                                Utilities.DrawExpandCollapseButton(graphics, signPen, borderPen, expandCollapseBounds, tree.expandCollapseButtonSignPadding, Collapsed, true);
                            }
                        }

                        if (drawChildren)
                        {
                            DrawChildren(graphicsContext, indirectChild, ref drawIndex);
                        }

                        // Once the children are drawn, an expandable node that is not the last
                        // sibling carries the hierarchy line from the bottom of its button down to
                        // the next sibling.
                        if (Expandable && !IsLastSibling())
                            graphics.DrawLine(hierarchyPen,
                                              new Point(expandCollapseX1, expandCollapseBounds.Bottom),
                                              new Point(expandCollapseX1,
                                                        Height + tree.nodeSpacing));
                    }
                    textPen.Dispose();
                }
            }

            /// <summary>
            /// Draws the children of an expanded node. Each child is drawn under a transform
            /// shifted by its Offset, or in pane layouts at each of its global offsets. A collapsed
            /// or childless node draws nothing.
            /// </summary>
            internal void DrawChildren(GraphicsContext graphicsContext, bool indirectChild, ref int drawIndex)
            {
                var tree = Owner as Tree;
                if (Collapsed)
                    return;
                if (Nodes.Count <= 0) return;

                var hasDrawnAtLeastOne = false;
                // Iterates over an array copy, so changes to Nodes made while drawing do not break
                // the enumeration.
                foreach (TreeNode node in Nodes.ToArray().Cast<TreeNode>())
                {
                    if(node.Visible && tree!=null)
                    {
                        if(tree.PaneLayout==PaneLayoutType.Single)
                        {
                            // Only children whose body intersects the client area are drawn. A
                            // skipped child still advances drawIndex by 1 plus its descendant
                            // count, so the stripes below stay in phase.
                            if (node.LocalToControl(node.BodyBounds).IntersectsWith(tree.ClientRectangle))
                            {
                                using (graphicsContext.SetLocalTransform(node.Offset))
                                {
                                    node.OnDraw(graphicsContext, indirectChild, true, ref drawIndex);
                                }
                                hasDrawnAtLeastOne = true;
                            }
                            else
                            {
                                drawIndex++;
                                drawIndex += node.DescendantCount;
                                // Get some performance because we already cover the visible area
                                if (hasDrawnAtLeastOne)
                                    break;
                            }
                        }
                        else
                        {
                            foreach (var globalOffset in node.GlobalOffset)
                            {
                                using (graphicsContext.SetTransform(NodeView.Add(tree.Offset,globalOffset)))
                                {
                                    node.OnDraw(graphicsContext, indirectChild, true, ref drawIndex);
                                }
                            }
                        }
                    }
                    else
                    {
                        // An invisible child, or a node without a Tree owner, draws no row of its
                        // own. Its children are drawn with indirectChild set, shifted by the
                        // child's Offset.
                        using (graphicsContext.SetLocalTransform(node.Offset))
                        {
                            node.DrawChildren(graphicsContext, true, ref drawIndex);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the index of the icon under a control-space point. Single layout example: at
            /// zoom 1 with the icon area's left at 40, X 60 gives (60 - 40) / 16 = 1, the second
            /// icon. The result is not clamped to IconsCount. In pane layouts only the first global
            /// offset is used and zoom is not divided out. The result is -1 when there is no offset
            /// or no Tree owner.
            /// </summary>
            public int HitTestIcon(Point location)
            {
                var owner = Owner as Tree;
                if (owner == null)
                    return -1;
                if (owner.PaneLayout == PaneLayoutType.Single)
                {
                    Rectangle iconRect = LocalToControl(LocalBounds(Area.Icon));
                    return ((int)(location.X / owner.Zoom) - iconRect.X) / owner.IconSize;
                }
                // PaneView
                else
                {
                    foreach (PointF globalOffset in GlobalOffset)
                    {
                        // Convert to Local Bound
                        Rectangle localBounds = LocalBounds(Area.Icon);
                        localBounds.X += (int)(globalOffset.X + owner.Offset.X);
                        localBounds.Y += (int)(globalOffset.Y + owner.Offset.Y);
                        return (location.X - localBounds.X) / owner.IconSize;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Sets Icons to null rather than leaving it empty, so IconsCount becomes 0 and the
            /// Icon area has no width.
            /// </summary>
            public void ClearIcons()
            {
                if (Icons != null)
                {
                    Icons.Clear();
                    Icons = null;
                }
            }

            /// <summary>
            /// Creates the list on first use. Icons are drawn in the order they were added.
            /// </summary>
            public void AddIcon(Image image)
            {
                if (Icons == null)
                    Icons = new List<IconImage>();

                Icons.Add(new IconImage(image));
            }

            public void AddIcon(ImageList imageList, int imageListIndex)
            {
                if (Icons == null)
                    Icons = new List<IconImage>();

                Icons.Add(new IconImage(imageList, imageListIndex));
            }

            /// <summary>
            /// The index must already exist in Icons. List indexing throws for an index out of
            /// range.
            /// </summary>
            public void SetIconOverlay(int index, Image image)
            {
                Icons[index].ImageOverlay = image;
            }

            /// <summary>
            /// Replaces the entry at the index with a new IconImage. The index must already exist.
            /// </summary>
            public void IconSet(int index, Image image)
            {
                Icons[index] = new IconImage(image);
            }

            public void IconSet(int index, ImageList imageList, int imageListIndex)
            {
                Icons[index] = new IconImage(imageList, imageListIndex);
            }

            public int IconImageListIndex(int index)
            {
                return Icons[index].ImageListIndex;
            }

            public List<IconImage> Icons { get; set; }

            public int IconsCount
            {
                get { return Icons != null ? Icons.Count : 0; }
            }

            /// <summary>
            /// Clears the pane positions of this node and all of its descendants. This sends
            /// LocalToControl back to the parent-chain path until ComputeGlobalOffset runs again.
            /// </summary>
            internal void ResetGlobalOffsets()
            {
                GlobalOffset.Clear();
                IEnumerable<Node> children = Nodes;
                if(children == null)
                    return;
                children.Do(child => ((TreeNode) child).ResetGlobalOffsets());
            }

            /// <summary>
            /// Lays out the children. They start at the icon's X plus NodeIndent and sit below this
            /// node's head, or at the top if this node is invisible. They are stacked with
            /// nodeSpacing between them, and each gets this node's width minus its indent. Example:
            /// icon X 14 and NodeIndent 2 put children at X 16. With a head of 18 and two children
            /// of 18, Height is 54. A collapsed node's Height is just its head.
            /// </summary>
            public override void LayoutNodes()
            {
                if (!NeedLayout)
                    return;
                base.LayoutNodes();
                var tree = (Tree)Owner;
                Point localOffset = new Point(0, 0);
                localOffset.X += (LocalBounds(Area.Icon).X + tree.NodeIndent);
                if (Visible)
                    localOffset.Y += HeadHeight;
                if (!Collapsed)
                {
                    foreach (Node node in Nodes)
                    {
                        // An invisible child gets X 0, so its own children indent from this node's
                        // left edge instead of one level deeper.
                        node.Offset = node.Visible ? localOffset : new Point(0, localOffset.Y);
                        node.Width = Width - localOffset.X;
                        node.LayoutNodes();
                        localOffset.Y += node.Height;
                        localOffset.Y += tree.nodeSpacing;
                    }
                }
                if (ControlColumns != null)
                {
                    // The first column's controls start in the ControlNodes area. Each later
                    // column starts at its table column's Left plus LeftPadding, converted to this
                    // node's coordinates by subtracting the node's control-space X.
                    Rectangle controlNodesArea = LocalBounds(Area.ControlNodes);
                    var availableWidth = tree.PaneWidth - (int)Offset.X;
                    int columnIndex = 0;
                    foreach (List<Control> column in ControlColumns)
                    {
                        TreeColumn tableColumn = columnIndex < tree.Columns.Count ? tree.Columns[columnIndex] : null;
                        int columnWidth = tableColumn?.Width ?? 0;
                        var left = tableColumn?.Left ?? 0;
                        var leftPadding = tableColumn?.LeftPadding ?? 0;
                        var rightPadding = tableColumn?.RightPadding ?? 0;

                        var rectArea = controlNodesArea;
                        if (columnIndex > 0)
                        {
                            rectArea.X = left + leftPadding;
                            rectArea.X -= LocalToControl(new Point(0, 0)).X;
                        }

                        foreach (Control controlNode in column)
                        {

                            // Controls in a column are placed left to right with controlPadding
                            // between them and centred vertically in the controls area.
                            controlNode.Offset = new PointF(rectArea.X,
                                                      rectArea.Y + (controlNodesArea.Height - controlNode.Height)/2);

                            // The last control of the last table column, when that is not the
                            // first column, is stretched to the pane edge minus RightPadding.
                            if (columnIndex > 0 && columnIndex == tree.Columns.Count - 1 && ReferenceEquals(controlNode, column[column.Count - 1]))
                            {
                                controlNode.Width = availableWidth - (int)controlNode.Offset.X - rightPadding;
                            }
                            else
                            {
                                // The space left in the column is the column width minus the
                                // control's view X measured from the column's Left. Example: a
                                // column 100 wide with the control at 80 leaves 20, so a 30 px
                                // control is hidden. Controls with no matching table column always
                                // stay visible.
                                var maxColWidth = Math.Max(0, columnWidth - LocalToView(new Point((int) controlNode.Offset.X - left, 0)).X);
                                if (tableColumn != null && controlNode.Width > Math.Min(controlNode.Width, maxColWidth))
                                {
                                    controlNode.Visible = false;
                                }
                                else
                                {
                                    controlNode.Visible = true;
                                }
                            }
                            rectArea.X += controlNode.Width + tree.controlPadding;
                        }
                        columnIndex++;
                    }
                }

                // The accumulated Y is the node's full height: its head, if visible, plus every
                // expanded child and its spacing. The node is then marked as laid out.
                Height = localOffset.Y;
                NeedLayout = false;
            }
            
            /// <summary>
            /// Head positions in pane layouts, in view coordinates before scrolling. There is one
            /// entry, or two when the head crosses a page boundary. ComputeGlobalOffset fills the
            /// list, and the list is emptied when the pane layout changes.
            /// </summary>
            internal List<PointF> GlobalOffset { get; set; }

            /// <summary>
            /// Does nothing if the owner is missing or hidden. Otherwise it calls
            /// CollapseAncestors(false, false), lays out the owner so positions are current, and
            /// scrolls only if the node's top-left is out of view. It aims to put the node at half
            /// the client height: a node at content Y 900 in a 400 px view scrolls to 700.
            /// </summary>
            public void EnsureVisible()
            {
                var owner = Owner as Tree;
                if (owner == null || !owner.Visible)
                    return;
                CollapseAncestors(false, false);
                owner.LayoutNodes();

                if (!IsInsideViewableArea)
                {
                    Rectangle ownerBounds = Owner.ClientRectangle;

                    PointF aimedPosition = NodeView.Subtract(LocalToControl(new PointF(0, 0)), owner.Offset);
                    aimedPosition.Y -= ownerBounds.Height/2f;

                    owner.ScrollTo(aimedPosition);
                }
            }

            /// <summary>
            /// Tests only the node's top-left corner, so a row whose top is visible but whose body
            /// is cut off still counts as inside.
            /// </summary>
            public bool IsInsideViewableArea
            {
                get
                {
                    Rectangle ownerBounds = Owner.ClientRectangle;
                    var localBound = LocalToControl(new Point(0, 0));

                    return ownerBounds.Contains(localBound);
                }
            }

            /// <summary>
            /// Root nodes are compared with the owner's list, and other nodes with their parent's
            /// list. An empty list counts as last.
            /// </summary>
            public bool IsLastSibling()
            {
                if (Parent == null)
                    return Owner.Nodes.Count==0 || ReferenceEquals(Owner.Nodes[Owner.Nodes.Count - 1], this);
                return Parent.Nodes.Count == 0 || ReferenceEquals(Parent.Nodes[Parent.Nodes.Count - 1], this);
            }

            /// <summary>
            /// Forces any pending layout down the whole subtree, including the children of
            /// collapsed nodes, which LayoutNodes itself does not visit.
            /// </summary>
            internal void ValidateNodesLayout()
            {
                LayoutNodes();

                if (Nodes == null)
                    return;
                foreach (var treeNode in Nodes.Cast<TreeNode>())
                {
                    treeNode.ValidateNodesLayout();
                }
            }

            #region IControlNodeContainer implementation
            /// <summary>
            /// Column index to the list of controls in that column. Column indices match the
            /// owner's Columns. The list is null until the first Add.
            /// </summary>
            internal List<List<Control>> ControlColumns { get; private set; }

            void IControlNodeContainer.Add(Control control)
            {
                Add(control);
            }

            /// <summary>
            /// Searches the columns in order and removes the first match only.
            /// </summary>
            bool IControlNodeContainer.Remove(Control nodeControl)
            {
                foreach (List<Control> column in ControlColumns)
                {
                    if (column.Remove(nodeControl)) return true;
                }
                return false;
            }

            /// <summary>
            /// Returns an empty rectangle when the node hosts no controls. Otherwise it returns the
            /// control's BodyBounds with only X replaced.
            /// </summary>
            RectangleF IControlNodeContainer.RectBodyControlNode(Control nodeControl)
            {
                var controlNodes = ((IControlNodeContainer)this).Controls;

                if (controlNodes == null)
                    return new RectangleF();

                // The X is the control's Offset, which the layout sets in the control's own column.
                Rectangle nodeBodyBounds = nodeControl.BodyBounds;
                nodeBodyBounds.X = (int)nodeControl.Offset.X;
                
                return nodeBodyBounds;
            }

            /// <summary>
            /// Flattens all columns in column order. It returns null rather than an empty array
            /// when there are no controls, and HitTest checks for that.
            /// </summary>
            Control[] IControlNodeContainer.Controls
            {
                get
                {
                    var controls = new List<Control>();
                    if (ControlColumns != null)
                    {
                        foreach (List<Control> column in ControlColumns)
                        {
                            controls.AddRange(column);
                        }
                    }
                    return controls.Count > 0 ? controls.ToArray() : null;
                }
            }

            /// <summary>
            /// The last column is removed entirely. An earlier column is only emptied, so the
            /// indices of the columns after it still match the table columns. An index past the end
            /// changes nothing.
            /// </summary>
            public void RemoveAllColumnControls(int columnIndex)
            {
                if (columnIndex == ControlColumns.Count - 1)
                {
                    ControlColumns.RemoveAt(ControlColumns.Count - 1);
                }
                else if (columnIndex < ControlColumns.Count)
                {
                    ControlColumns[columnIndex].Clear();
                }
            }

            /// <summary>
            /// Adds empty columns up to columnIndex. Example: with 1 column and an index of 3, the
            /// loop runs for i = 0, 1 and 2, giving 4 columns. Parent and Owner are set on the
            /// control so it can reach this node and the view.
            /// </summary>
            public void Add(Control control, int columnIndex = 0)
            {
                if (ControlColumns == null)
                    ControlColumns = new List<List<Control>> { new List<Control>() };
                // Prepare Columns
                if (columnIndex > ControlColumns.Count - 1)
                {
                    for (int i = ControlColumns.Count - 1; i < columnIndex; i++)
                    {
                        ControlColumns.Add(new List<Control>());
                    }
                }
                List<Control> controlColumn = ControlColumns[columnIndex];
                control.Parent = this;
                control.Owner = Owner;
                controlColumn.Add(control);
            }

            public Control GetControl(int columnIndex, int controlIndex)
            {
                return ControlColumns[columnIndex][controlIndex];
            }

            public int GetControlCount(int columnIndex)
            {
                return ControlColumns[columnIndex].Count;
            }
            #endregion
            
            // Performance
            private static readonly Pen ExpandCollapseButtonBorderPen = new Pen(Color.Gray);
            /// <summary>
            /// Shared by every node. OnDraw sets its dash style and alpha on each use.
            /// </summary>
            private static readonly Pen IndirectHierarchyLinePen = new Pen(Color.Gray);
        }

        #endregion


        // Dragging
        private const int DragBeginDistance = 8;
        private const int DropAreaHeight = 5;

        /// <summary>
        /// Snapshot of the selection taken at a Ctrl or Alt press. During a drag-select, each mouse
        /// move restores it and then adds or removes the range. It is cleared on mouse up.
        /// </summary>
        private List<Node> nodesInExistingSelection;

        /// <summary>
        /// Set by a double-click on a plain node, so that the next mouse up does not reduce the
        /// selection to that node.
        /// </summary>
        private bool doubleClickedNode = false;
        /// <summary>
        /// Anchor of the current gesture. It is the start of a drag-selected range and the node
        /// that the release is compared against.
        /// </summary>
        private Node initiallySelectedNode;
        /// <summary>
        /// True from a press that began a selection until mouse up. It turns mouse moves into range
        /// selection and blocks drag-and-drop from starting.
        /// </summary>
        private bool selecting = false;
        /// <summary>
        /// Selection edits during a gesture skip notifications. This flag makes OnMouseUp raise one
        /// OnNodeSelectionChanged at the end.
        /// </summary>
        private bool selectionChanged = false;

        private Color paneSizerBackColor = Color.DarkGray;
        private Color paneSizerForeColor = Color.DarkGray;
        private Color paneSizerActiveColor = Color.Yellow;

        /// <summary>
        /// Both events carry the area name from GetAreaName and are raised before the matching
        /// virtual handler runs.
        /// </summary>
        public event Action<object, MouseEventArgs, Node, string /*areaName*/> NodeMouseDown;
        public event Action<object, MouseEventArgs, Node, string /*areaName*/> NodeMouseDoubleClick;

        /// <summary>
        /// Set by UpdateBegin and cleared by UpdateEnd. While it is set, OnPaint returns without
        /// drawing anything.
        /// </summary>
        private bool updating = false;

        #region Layout constants
        /// <summary>
        /// Pixel constants read by TreeNode geometry and drawing. fontTextType is the font used to
        /// measure the type label.
        /// </summary>
        private Font fontTextType = new Font("Myriad", 10, FontStyle.Bold, GraphicsUnit.Pixel);
        private int nodeSpacing = 0;
        private int nodeTextIndent = 7;
        private int nodeTextPadding = 2;
        private int controlPadding = 2;
        private int nodeTextTypeSpacing = 190;
        private int expandCollapseButtonSize = 10;
        private int expandCollapseButtonSignPadding = 2;
        private int iconIndent = 4;
        /// <summary>
        /// EnsureSelectionVisible divides the spare vertical space by this value to decide how far
        /// below the top the selection lands.
        /// </summary>
        private int ensureVisibleOffsetFromTopFraction = 4;
        #endregion

        private PaneLayoutType paneLayout = PaneLayoutType.Single;
        /// <summary>
        /// The value -1 means not yet sized. The first Tree.LayoutNodes sets it from the available
        /// width.
        /// </summary>
        private int paneWidth = -1;

        // Calculated when laying out nodes
        private int contentWidth = 0;
        private int contentHeight = 0;
        private bool draggingPane = false;
        /// <summary>
        /// The sizer being dragged, counted from 1. Sizer n sits after pane n - 1, as returned by
        /// GetPaneSizerIndex. The value -1 means none.
        /// </summary>
        private int draggingPaneIndex = -1;

        private bool draggingScroll = false;
        /// <summary>
        /// Scroll bar value captured at a middle-button press. Middle-drag scrolling is measured
        /// from it.
        /// </summary>
        private int draggingScrollInitPos = 0;

        /// <summary>
        /// Column whose sizer is being dragged, and that column's width at the press. New widths
        /// are computed from that starting width.
        /// </summary>
        private int draggedColumnIndex = -1;
        private int draggedColumnInitialWidth = -1;
        private const int ColumnSizerWidth = 3;

        /// <summary>
        /// Sorts the pointer over a TreeNode drop target into Above, Below or Middle, using the
        /// node's head and insert bands in view coordinates. Example with a head from Y 0 to 20: Y
        /// 3 is Above, Y 17 is Below, Y 10 is Middle. Outside the head, the previous area is kept.
        /// </summary>
        protected override void UpdateDropArea(Point position)
        {
            if (CurrentDropTarget != null && CurrentDropTarget is TreeNode)
            {
                TreeNode target = (TreeNode) CurrentDropTarget;
                // The node bounds below are in view coordinates, so the pixel is taken there.
                Point localPosition = Point.Round(ClientToView(position));
                if (target.LocalToView(target.LocalBounds(TreeNode.Area.Head)).Contains(localPosition))
                {
                    Rectangle bounds;

                    bounds = target.LocalToView(target.TopInsertDropTargetBounds);
                    if (bounds.Contains(localPosition))
                        CurrentDropTargetArea = DropTargetArea.Above;
                    else
                    {
                        bounds = target.LocalToView(target.BottomInsertDropTargetBounds);
                        if (bounds.Contains(localPosition))
                            CurrentDropTargetArea = DropTargetArea.Below;
                        else
                            CurrentDropTargetArea = DropTargetArea.Middle;
                    }
                }
            }
        }

        /// <summary>
        /// Sets defaults: sorting on, drops only onto nodes, a single layout with pane view
        /// allowed, 8 px pane sizers, a 30 px snap tolerance, 16 px icons and an indent of 2.
        /// </summary>
        public Tree()
        {
            Font = new Font("Myriad", 12, FontStyle.Regular, GraphicsUnit.Pixel);

            UseNodeSorting = true;
            AllowDropBetweenNodes = false;
            CurrentDropTargetArea = DropTargetArea.Middle;

            PaneSizerWidth = 8;
            PaneSnapDelta = 30;
            Panes = new List<Pane>();

            CancelNodeDrag = false;
            AllowPaneView = true;

            // Initialize those variables with the default values
            IconSize = 16;
            NodeIndent = 2;
            Columns = new ColumnCollection(this);
        }

        /// <summary>
        /// While set, paint shows only a wait message, and mouse down, move, double-click and wheel
        /// input is ignored.
        /// </summary>
        public bool WaitMode { get; set; }

        /// <summary>
        /// Paints in this order: clear, then layout, then nodes under the zoom and scroll
        /// transform, then pane sizers, then column sizers. Column sizers are drawn with zoom but
        /// no scroll offset, so they stay put when the content scrolls.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (updating)
                return;

            var graphicsContext = new GraphicsContext(e.Graphics);
            Graphics graphics = e.Graphics;
            graphics.Clear(Skin.BackgroundColor);

            if (WaitMode)
            {
                SizeF messageSize = graphics.MeasureString("Please Wait...", Font);
                graphics.DrawString("Please Wait...", Font, Brushes.Black, Width/2 - messageSize.Width/2f, Height/2 - messageSize.Height/2f);
                base.OnPaint(e);
                return;
            }

            LayoutNodes();

            using (graphicsContext.SetTransform(Zoom, Offset))
            {
                Rectangle clientBounds = ClientRectangle;
                int drawIndex = 0;
                if (PaneLayout == PaneLayoutType.Single)
                {
                    foreach (TreeNode node in Nodes.Cast<TreeNode>())
                    {
                        Rectangle bodyBounds = node.BodyBounds;
                        // Root culling puts the body at the node's Offset plus the graphics
                        // transform's current translation before testing it against the client
                        // area.
                        bodyBounds.Offset((int) node.Offset.X + (int) graphicsContext.Graphics.Transform.OffsetX,
                                          (int) node.Offset.Y + (int) graphicsContext.Graphics.Transform.OffsetY);
                        if (bodyBounds.IntersectsWith(clientBounds))
                        {
                            using (graphicsContext.SetLocalTransform(node.Offset))
                            {
                                if (node.Visible)
                                    node.OnDraw(graphicsContext, false, true, ref drawIndex);
                                else
                                    node.DrawChildren(graphicsContext, false, ref drawIndex);
                            }
                        }
                        else
                        {
                            // A culled root still advances the row count by itself plus, when
                            // expanded, its descendants, so the stripes on later roots stay in
                            // phase.
                            drawIndex++;
                            drawIndex += node.Collapsed ? 0 : node.DescendantCount;
                        }
                    }
                }
                else
                {
                    // Each pane that touches the client area gets a background fill. Its nodes are
                    // drawn one by one with drawChildren false, because every visible node is
                    // listed in the pane that holds it. A pane out of view advances drawIndex by
                    // only 1.
                    int paneIndex = 0;
                    foreach (Pane pane in Panes)
                    {
                        Rectangle paneBounds = GetPaneBounds(paneIndex);
                        Rectangle viewPaneBounds = paneBounds;
                        viewPaneBounds.X += (int) Offset.X;
                        viewPaneBounds.Y += (int) Offset.Y;
                        if (clientBounds.Contains(viewPaneBounds) || clientBounds.IntersectsWith(viewPaneBounds))
                        {
                            using (var brush = new SolidBrush(Skin.BackgroundColor))
                            {
                                graphics.FillRectangle(brush, paneBounds);
                            }
                            foreach (TreeNode node in pane.Nodes)
                            {
                                // A node that straddles two panes is in both, each drawing it at
                                // its own offset.
                                foreach (PointF globalOffset in node.GlobalOffset.Where(offset => GetPaneIndex(offset.X) == paneIndex))
                                {
                                    using (graphicsContext.SetLocalTransform(globalOffset))
                                    {
                                        node.OnDraw(graphicsContext, false, false, ref drawIndex);
                                    }
                                }
                            }
                        }
                        else
                        {
                            drawIndex++;
                        }
                        paneIndex++;
                    }
                }

                if (AllowPaneView)
                {
                    // One pane plus its sizer. Example: PaneWidth 300 and a sizer of 8 give a
                    // stride of 308. An Offset.X of -616 gives a first pane of 2. On an 800 px
                    // control, sizers are drawn for panes 2 to 4, at X = (i + 1) × 308 - 8.
                    int paneStride = PaneWidth + PaneSizerWidth;
                    int firstPaneIndex = -(int) Offset.X/paneStride;
                    if (!DraggedPaneIsWithinSnapThreshold)
                    {
                        int visiblePaneCount = Width/paneStride;
                        for (int i = firstPaneIndex; i < firstPaneIndex + visiblePaneCount + 1; i++)
                        {
                            var sizerBounds = new Rectangle((i + 1)*paneStride - PaneSizerWidth, -(int) Offset.Y, PaneSizerWidth, Height);
                            // The sizer being dragged is drawn in the active color. Sizer indices
                            // are 1-based, hence the i + 1.
                            DrawPaneSizer(graphics, draggingPane && draggingPaneIndex == i + 1 ? PaneSizerActiveColor : PaneSizerBackColor,
                                          PaneSizerForeColor, sizerBounds);
                        }
                    }
                    else
                    {
                        // While the first sizer is dragged within the snap tolerance of the full
                        // width, one wide sizer is drawn from the first sizer to the right edge.
                        // It shows that releasing will return to a single pane.
                        int snapX = paneStride - PaneSizerWidth;
                        var snapBounds = new Rectangle(snapX, -(int) Offset.Y, Width - snapX, Height);
                        DrawPaneSizer(graphics, PaneSizerActiveColor, PaneSizerForeColor, snapBounds);
                    }
                }
            }

            // Column lines are drawn only when there are two or more columns. X sums the widths to
            // reach each column's right edge. Resizable columns get a 3 px sizer line, yellow
            // while dragged. The separator and snap positions are offsets from that edge, and -1
            // turns each one off.
            if (Columns.Count > 1)
            {
                using (graphicsContext.SetTransform(Zoom, new PointF(0, 0)))
                using (var sizerPen = new Pen(Color.Black, 3))
                using (var separatorPen = new Pen(Color.LightBlue, 1))
                using (var snapSeparatorPen = new Pen(Color.Orange, 1))
                using (var draggedSizerPen = new Pen(Color.Yellow, 3))
                {
                    int x = 0;
                    foreach (TreeColumn column in Columns)
                    {
                        x += column.Width;
                        Pen pen = Columns.IndexOf(column) == draggedColumnIndex ? draggedSizerPen : sizerPen;
                        if (column.IsResizable)
                            graphics.DrawLine(pen, new Point(x, 0), new Point(x, Height));
                        if (column.VerticalSeparatorPosition != -1)
                            graphics.DrawLine(separatorPen, new Point(x + column.VerticalSeparatorPosition, 0),
                                              new Point(x + column.VerticalSeparatorPosition, Height));
                        if (column.SnapSeparatorPosition != -1)
                            graphics.DrawLine(snapSeparatorPen, new Point(x + column.SnapSeparatorPosition, 0),
                                              new Point(x + column.SnapSeparatorPosition, Height));
                    }
                }
            }

            base.OnPaint(e);
        }

        public Color PaneSizerBackColor
        {
            get { return paneSizerBackColor; }
            set { paneSizerBackColor = value; }
        }

        public Color PaneSizerForeColor
        {
            get { return paneSizerForeColor; }
            set { paneSizerForeColor = value; }
        }

        public Color PaneSizerActiveColor
        {
            get { return paneSizerActiveColor; }
            set { paneSizerActiveColor = value; }
        }

        /// <summary>
        /// Fills the sizer, frames it with a 3D border, and draws three 7 px grip lines centred
        /// vertically at quarter positions. An 8 px wide sizer puts them at X + 2, X + 4 and X + 6.
        /// </summary>
        private void DrawPaneSizer(Graphics gfx, Color backgroundColor, Color foregroundColor, Rectangle rect)
        {
            using (var shadowPen = new Pen(Skin.BorderShadowColor))
            using (var highlightPen = new Pen(Skin.BorderHighlightColor))
            {
                using (var brush = new SolidBrush(backgroundColor))
                {
                    gfx.FillRectangle(brush, rect);
                }
                Utilities.Draw3DRect(gfx, shadowPen, highlightPen, rect);
            }

            const int gripLength = 7;
            const int gripCount = 3;
            int gripY = rect.Y + (rect.Height - gripLength)/2;
            for (int i = 0; i < gripCount; i++)
            {
                int gripX = rect.X + rect.Width/(gripCount + 1)*(i + 1);
                using (var pen = new Pen(foregroundColor))
                {
                    gfx.DrawLine(pen, new Point(gripX, gripY), new Point(gripX, gripY + gripLength));
                }
            }
        }

        public void UpdateBegin()
        {
            updating = true;
        }

        /// <summary>
        /// Only clears the flag. Nothing is invalidated here, so the next repaint has to be
        /// requested separately.
        /// </summary>
        public void UpdateEnd()
        {
            updating = false;
        }

        protected override int TopMenuOffsetLeft
        {
            // The width lost to the vertical scroll bar and to zoom, plus the pane sizer width
            // when in the single layout.
            get { return Width - WidthWithScrollBar + (PaneLayout == PaneLayoutType.Single ? PaneSizerWidth : 0); }
        }

        /// <summary>
        /// Hit-tests the point, raises NodeMouseDoubleClick, then runs the virtual handler. Nothing
        /// happens to nodes when the point misses every area.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (WaitMode)
                return;

            Node node;
            string areaName;
            if (HitTest(e.Location, out node, out areaName))
            {
                NodeMouseDoubleClick?.Invoke(this, e, node, areaName);
                OnNodeMouseDoubleClick(e, node, areaName);
            }
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (WaitMode)
                return;

            CancelNodeDrag = false;
            // A control holding the mouse gets the press from the view, and nothing else does.
            bool captured = NodeMouseCapture != null;
            base.OnMouseDown(e);
            if (captured || HitTestTopMenuBar(e.Location))
                return;

            // After capture and the top menu bar, the press is handled by the first match in this
            // order: pane sizer, column sizer, middle button, a node under the pointer, then a
            // left click on empty space, which clears the selection.
            Node node;
            string areaName;
            PointF viewLocation = ClientToView(new PointF(e.Location.X, e.Location.Y));
            draggedColumnIndex = GetColumnSizerIndex(viewLocation);
            // Both sizer indices are found from the view location before the branches below.
            // OnMouseMove reads draggedColumnIndex to resize a column.
            draggingPaneIndex = GetPaneSizerIndex(new Point((int) viewLocation.X, (int) viewLocation.Y));

            if (e.Button == MouseButtons.Left && AllowPaneView && draggingPaneIndex != -1)
            {
                draggingPane = true;
                Invalidate();
            }
            else if (e.Button == MouseButtons.Left && draggedColumnIndex != -1)
            {
                draggedColumnInitialWidth = Columns[draggedColumnIndex].Width;
            }
            else if (e.Button == MouseButtons.Middle)
            {
                draggingScroll = true;
                // Middle-drag scrolls the vertical bar when it is shown, otherwise the horizontal
                // one, starting from its value at the press.
                if (VerticalScrollBar != null && VerticalScrollBar.Visible)
                    draggingScrollInitPos = VerticalScrollBar.Value;
                else if (HorizontalScrollBar != null && HorizontalScrollBar.Visible)
                    draggingScrollInitPos = HorizontalScrollBar.Value;
            }
            else if (HitTest(e.Location, out node, out areaName))
            {
                NodeMouseDown?.Invoke(this, e, node as TreeNode, areaName);
                OnNodeMouseDown(e, node, areaName);
            }
            else if (e.Button == MouseButtons.Left)
            {
                // The selection is cleared without notification, and the change is reported once
                // on mouse up.
                Selection.Clear(false);
                selectionChanged = true;
            }

            if (ShowToolTips)
                ResetToolTip();

            // Origin for the drag-start distance, middle-drag scrolling and column resizing.
            MouseDownPosition = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (WaitMode)
                return;

            // The view routes the move to the control holding the mouse.
            if (NodeMouseCapture != null)
            {
                base.OnMouseMove(e);
                return;
            }

            // Drag-and-drop of the whole selection starts when the left button is held, the
            // pointer has moved more than 8 px, the drag was not cancelled, no range selection is
            // under way, something is selected and Ctrl is up.
            if (AllowDrag && MouseDownButton == MouseButtons.Left &&
                NodeView.Distance(e.Location, MouseDownPosition) > DragBeginDistance &&
                !CancelNodeDrag && !selecting && Selection.Count > 0 &&
                (ModifierKeys & Keys.Control) != Keys.Control)
            {
                DoDragDrop(new DragContext(this, Selection.ToArray()), DragDropEffects.All);
            }

            if (draggingScroll)
            {
                if (VerticalScrollBar != null && VerticalScrollBar.Visible)
                {
                    // The bar moves opposite to the pointer and is clamped to its range. Example:
                    // a start value of 100 and a 30 px move down give 70, and Offset.Y becomes
                    // -70.
                    VerticalScrollBar.Value = Math.Min(VerticalScrollBar.Maximum,
                                                       Math.Max(VerticalScrollBar.Minimum, draggingScrollInitPos - (e.Y - MouseDownPosition.Y)));
                    Offset = new PointF(Offset.X, -VerticalScrollBar.Value);
                    Invalidate();
                }
                else if (HorizontalScrollBar != null && HorizontalScrollBar.Visible)
                {
                    HorizontalScrollBar.Value = Math.Min(HorizontalScrollBar.Maximum,
                                                         Math.Max(HorizontalScrollBar.Minimum, draggingScrollInitPos - (e.X - MouseDownPosition.X)));
                    Offset = new PointF(-HorizontalScrollBar.Value, Offset.Y);
                    Invalidate();
                }
            }
            else if (selecting)
            {
                Node node;
                string areaName;
                // The range runs from the anchor to the node under the pointer, counted only over
                // a head or the label text. The selection is rebuilt from the snapshot on every
                // move; with Alt held the range is removed instead of added.
                if (e.Button == MouseButtons.Left && HitTest(e.Location, out node, out areaName) &&
                    (areaName == TreeNode.HeadAreaName || areaName == "Text"))
                {
                    List<Node> nodesBetween = CollectNodesBetween(initiallySelectedNode, node);
                    Selection.Clear(false);
                    if (nodesInExistingSelection != null)
                        SelectNodes(nodesInExistingSelection, false);
                    if (nodesBetween != null)
                    {
                        if (Utilities.AltPressed)
                            DeselectNodes(nodesBetween, false);
                        else
                            SelectNodes(nodesBetween, false);
                    }
                    Invalidate();
                }
            }
            else if (draggedColumnIndex != -1)
            {
                TreeColumn column = Columns[draggedColumnIndex];
                // The pointer travel is divided by Zoom so the width stays in unzoomed units.
                // Example: zoom 2 and a 40 px move make the column 20 wider.
                column.Width = draggedColumnInitialWidth + (int) ((e.Location.X - MouseDownPosition.X)/Zoom);
                InvalidateLayout();
            }
            else
            {
                PointF viewLocation = ClientToView(e.Location);
                // Shows the resize cursor over a pane sizer or while dragging one. Over a column
                // sizer it sets Cursor.Current instead. Otherwise the default cursor is restored.
                if (AllowPaneView && (draggingPane || GetPaneSizerIndex(new Point((int) viewLocation.X, (int) viewLocation.Y)) != -1))
                    Cursor = Cursors.SizeWE;
                else if (GetColumnSizerIndex(viewLocation) != -1)
                    Cursor.Current = Cursors.SizeWE;
                else
                    Cursor = DefaultCursor;

                if (draggingPane)
                {
                    // Shares the pointer's content X among the panes left of the dragged sizer,
                    // after removing their sizers. Example: sizer 2 at X 620 gives (620 - 16) / 2
                    // = 302. The width never goes below 50.
                    int newPaneWidth = ((int) viewLocation.X - (int) Offset.X - draggingPaneIndex*PaneSizerWidth)/draggingPaneIndex;
                    PaneWidth = Math.Max(newPaneWidth, 50);
                }
            }

            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            Node node;
            string areaName;

            // A captured control gets the release first. It can end the capture by clearing
            // Capture and can ask for a repaint.
            if (NodeMouseCapture != null)
            {
                var arguments = new Control.ControlArguments { Capture = true, Invalidate = false };
                NodeMouseCapture.OnMouseUp(e, arguments);
                if (!arguments.Capture)
                    NodeMouseCapture = null;
                if (arguments.Invalidate)
                    Invalidate();
            }

            if (draggingPane)
            {
                // Ending a pane drag: in a pane layout, a width close to full returns to a single
                // full-width pane. In the single layout, a width more than PaneSnapDelta short of
                // full switches to dynamic panes scrolled to the start; otherwise the width snaps
                // back. Example: full 800, delta 30: releasing at 760 switches, releasing at 780
                // snaps to 792.
                if (PaneLayout != PaneLayoutType.Single && DraggedPaneIsWithinSnapThreshold)
                {
                    PaneWidth = WidthWithScrollBar - PaneSizerWidth;
                    PaneLayout = PaneLayoutType.Single;
                }
                else if (PaneLayout == PaneLayoutType.Single)
                {
                    if (Math.Abs(WidthWithScrollBar - PaneWidth) > PaneSnapDelta)
                    {
                        PaneLayout = PaneLayoutType.MultipleDynamic;
                        Offset = new PointF(0, 0);
                    }
                    else
                    {
                        PaneWidth = WidthWithScrollBar - PaneSizerWidth;
                    }
                }
            }
            draggingPane = false;

            // A plain click released on the same head or label it was pressed on, with no modifier
            // held and no double-click, reduces the selection to that node. This is how clicking
            // one node of a multi-selection leaves just that node, since the press kept the
            // selection for dragging.
            if (e.Button == MouseButtons.Left && HitTest(e.Location, out node, out areaName) &&
                ReferenceEquals(initiallySelectedNode, node) && !doubleClickedNode &&
                (areaName == TreeNode.HeadAreaName || areaName == "Text"))
            {
                if ((ModifierKeys & Keys.Control) != Keys.Control &&
                    (ModifierKeys & Keys.Alt) != Keys.Alt &&
                    (ModifierKeys & Keys.Shift) != Keys.Shift)
                {
                    Selection.Clear(false);
                    Selection.Add(node, false);
                    selectionChanged = true;
                }
            }

            if (selectionChanged)
                OnNodeSelectionChanged();

            // Resets every per-gesture field and repaints once, whatever the gesture was.
            selectionChanged = false;
            selecting = false;
            draggingScroll = false;
            CurrentDropTarget = null;
            nodesInExistingSelection = null;
            base.OnMouseUp(e);
            MouseDownButton = MouseButtons.None;
            Invalidate();
            doubleClickedNode = false;
            draggedColumnIndex = -1;
        }

        /// <summary>
        /// A control no wider than one pane drops back to the single layout. The pane width is then
        /// reset to the full width, less the sizer when pane view is allowed, in any layout.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            if (PaneLayout != PaneLayoutType.Single && Width <= PaneWidth)
                PaneLayout = PaneLayoutType.Single;

            PaneWidth = WidthWithScrollBar - (AllowPaneView ? PaneSizerWidth : 0);
            InvalidateLayout();
            base.OnResize(e);
            Invalidate();
        }

        /// <summary>
        /// Scrolls the vertical bar when it is shown, otherwise the horizontal one, by the wheel
        /// delta, clamped to the bar's range.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (WaitMode)
                return;

            if (VerticalScrollBar != null && VerticalScrollBar.Visible)
            {
                VerticalScrollBar.Value = Math.Min(VerticalScrollBar.Maximum,
                                                   Math.Max(VerticalScrollBar.Minimum, VerticalScrollBar.Value - e.Delta));
                Offset = new PointF(Offset.X, -VerticalScrollBar.Value);
                Invalidate();
            }
            else if (HorizontalScrollBar != null && HorizontalScrollBar.Visible)
            {
                HorizontalScrollBar.Value = Math.Min(HorizontalScrollBar.Maximum,
                                                     Math.Max(HorizontalScrollBar.Minimum, HorizontalScrollBar.Value - e.Delta));
                Offset = new PointF(-HorizontalScrollBar.Value, Offset.Y);
                Invalidate();
            }
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// A hosted control gets the press through ControlArguments. Capture starts true if a
        /// control already holds the mouse, and a control that keeps it receives later moves and
        /// the release. For other nodes, the left or right button either toggles expansion on the
        /// button area or edits the selection.
        /// </summary>
        protected virtual void OnNodeMouseDown(MouseEventArgs e, Node node, string areaName)
        {
            var control = node as Control;
            if (control != null)
            {
                var arguments = new Control.ControlArguments { Capture = NodeMouseCapture != null, Invalidate = false };
                control.OnMouseDown(e, arguments);
                if (arguments.Capture)
                    NodeMouseCapture = control;
                if (arguments.Invalidate)
                    Invalidate();
                return;
            }

            if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)
            {
                // Toggles only on nodes that have children, or dynamic ones, matching where OnDraw
                // draws a button.
                if (areaName == TreeNode.ExpandCollapseButtonAreaName && (node.Nodes.Count > 0 || node.HasDynamicChildren))
                {
                    node.Collapsed = !node.Collapsed;
                    Invalidate();
                }
                else if (areaName == null || areaName == "Body" || areaName == TreeNode.HeadAreaName || areaName == "Text")
                {
                    initiallySelectedNode = node;
                    // Ctrl toggles the clicked node. Adding it also takes the snapshot used for
                    // Ctrl drag-selection.
                    if ((ModifierKeys & Keys.Control) == Keys.Control)
                    {
                        if (!Selection.Contains(node))
                        {
                            Selection.Add(node, false);
                            nodesInExistingSelection = new List<Node>(Selection);
                        }
                        else
                        {
                            Selection.Remove(node, false);
                        }
                        selectionChanged = true;
                        selecting = true;
                    }
                    else if ((ModifierKeys & Keys.Alt) == Keys.Alt)
                    {
                        if (Selection.Contains(node))
                        {
                            nodesInExistingSelection = new List<Node>(Selection);
                            Selection.Remove(node, false);
                            selectionChanged = true;
                            selecting = true;
                        }
                    }
                    else if ((ModifierKeys & Keys.Shift) == Keys.Shift)
                    {
                        if (!Selection.Contains(node) && Selection.Count > 0)
                        {
                            SelectNodes(CollectNodesBetween(Selection[0], node), false);
                            selectionChanged = true;
                        }
                    }
                    else if (Selection.Count == 0 || !Selection.Contains(node))
                    {
                        Selection.Clear(false);
                        Selection.Add(node, false);
                        selectionChanged = true;
                        selecting = true;
                    }
                    Invalidate();
                }
            }
            // Recorded for the drag-start check in OnMouseMove. The return for controls above
            // skips this.
            MouseDownButton = e.Button;
        }

        /// <summary>
        /// A control gets the double-click through ControlArguments, just as it gets a press. Other
        /// nodes only set the flag that stops the following mouse up from changing the selection.
        /// </summary>
        protected virtual void OnNodeMouseDoubleClick(MouseEventArgs e, Node node, string areaName)
        {
            var control = node as Control;
            if (control != null)
            {
                var arguments = new Control.ControlArguments { Capture = NodeMouseCapture != null, Invalidate = false };
                control.OnMouseDoubleClick(e, arguments);
                if (arguments.Capture)
                    NodeMouseCapture = control;
                if (arguments.Invalidate)
                    Invalidate();
            }
            else
            {
                doubleClickedNode = true;
            }
        }

        /// <summary>
        /// Returns the 1-based index of the sizer under a view point, or -1. A point counts as on a
        /// sizer when it lies fewer than PaneSizerWidth pixels before the end of a pane stride.
        /// Example: with a stride of 308 and a sizer of 8, X 305 gives 1, while X 299 and X 300
        /// give -1.
        /// </summary>
        private int GetPaneSizerIndex(Point pt)
        {
            if (PaneWidth == 0 || !AllowPaneView)
                return -1;

            int paneStride = PaneWidth + PaneSizerWidth;
            if (paneStride == 0)
                return -1;

            pt.X -= (int) Offset.X;
            int positionInPane = pt.X%paneStride;
            int paneIndex = pt.X/paneStride;
            int distanceToNextPane = paneStride - positionInPane;
            return distanceToNextPane < PaneSizerWidth ? paneIndex + 1 : -1;
        }

        /// <summary>
        /// Walks forward over visible nodes from nodeA, and if nodeB is never reached, walks
        /// backward instead. It returns null when nodeB cannot be reached in either direction.
        /// </summary>
        private List<Node> CollectNodesBetween(Node nodeA, Node nodeB)
        {
            var nodes = new List<Node>();
            Node current = nodeA;
            nodes.Add(nodeA);
            while (!ReferenceEquals(current, nodeB) && current != null)
            {
                nodes.Add(current);
                current = GetNextVisibleNode(current);
            }
            if (current != null)
            {
                nodes.Add(nodeB);
                return nodes;
            }

            nodes.Clear();
            current = nodeA;
            nodes.Add(nodeA);
            while (!ReferenceEquals(current, nodeB) && current != null)
            {
                nodes.Add(current);
                current = GetPreviousVisibleNode(current);
            }
            if (current == null)
                return null;

            nodes.Add(nodeB);
            return nodes;
        }

        /// <summary>
        /// Each node is added without notification, and at most one selection change is raised at
        /// the end.
        /// </summary>
        private void SelectNodes(IEnumerable<Node> nodes, bool sendNotifications = true)
        {
            foreach (Node node in nodes)
            {
                Selection.Add(node, false);
            }
            if (sendNotifications)
                OnNodeSelectionChanged();
        }

        private void DeselectNodes(IEnumerable<Node> nodes, bool sendNotifications = true)
        {
            foreach (Node node in nodes)
            {
                Selection.Remove(node, false);
            }
            if (sendNotifications)
                OnNodeSelectionChanged();
        }

        /// <summary>
        /// The indentation of a child node with respect to its parent in a tree.
        /// </summary>
        public int NodeIndent { get; set; }
        /// <summary>
        /// The size of the icons associated to the treeNodes in a tree.
        /// </summary>
        public int IconSize { get; set; }
        /// <summary>
        /// Determines if the treeview has the ability to split (or group) panes if the panes have different parent.
        /// </summary>
        public bool AllowPaneView { get; set; }

        /// <summary>
        /// Holds the tree's columns in a list. Add gives each new column its position in the list
        /// as its index.
        /// </summary>
        private class ColumnCollection : ITreeColumnCollection
        {
            private readonly Tree owner;

            public ColumnCollection(Tree owner)
            {
                this.owner = owner;
            }

            private readonly List<TreeColumn> items = new List<TreeColumn>();

            /// <summary>
            /// The column is created with items.Count as its index, so its index equals its
            /// position at the time it is added.
            /// </summary>
            TreeColumn ITreeColumnCollection.Add(string name, int width)
            {
                var column = new TreeColumn(owner, items.Count)
                                 {
                                     Name = name,
                                     Width = width
                                 };
                items.Add(column);
                return column;
            }


            int IList<TreeColumn>.IndexOf(TreeColumn item)
            {
                return items.IndexOf(item);
            }

            void IList<TreeColumn>.Insert(int index, TreeColumn item)
            {
                throw new NotImplementedException();
            }

            void IList<TreeColumn>.RemoveAt(int index)
            {
                items.RemoveAt(index);
            }

            TreeColumn IList<TreeColumn>.this[int index]
            {
                get { return items[index]; }
                set { throw new NotImplementedException(); }
            }

            void ICollection<TreeColumn>.Add(TreeColumn item)
            {
                throw new NotImplementedException();
            }

            void ICollection<TreeColumn>.Clear()
            {
                items.Clear();
            }

            bool ICollection<TreeColumn>.Contains(TreeColumn item)
            {
                return items.Contains(item);
            }

            void ICollection<TreeColumn>.CopyTo(TreeColumn[] array, int arrayIndex)
            {
                throw new NotImplementedException();
            }

            int ICollection<TreeColumn>.Count
            {
                get { return items.Count; }
            }

            bool ICollection<TreeColumn>.IsReadOnly
            {
                get { return false; }
            }

            bool ICollection<TreeColumn>.Remove(TreeColumn item)
            {
                return items.Remove(item);
            }

            IEnumerator<TreeColumn> IEnumerable<TreeColumn>.GetEnumerator()
            {
                return items.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<TreeColumn>) this).GetEnumerator();
            }
        }

        public ITreeColumnCollection Columns { get; private set; }

        /// <summary>
        /// Works only in the single layout with a non-empty selection. It can first call
        /// CollapseAncestors(false, false) on selected nodes with a collapsed ancestor and lay out
        /// again. If the top of every selected node is already in view, nothing moves.
        /// </summary>
        public void EnsureSelectionVisible(bool autoExpandHierarchy)
        {
            if (Selection.Count == 0 || PaneLayout != PaneLayoutType.Single)
                return;

            if (autoExpandHierarchy)
            {
                foreach (var selectedNode in Selection.Cast<TreeNode>().Where(selectedNode => selectedNode.HasCollapsedAncestor))
                {
                    selectedNode.CollapseAncestors(false, false);
                }
                LayoutNodes();
            }

            var allFullyVisible = Selection.Cast<TreeNode>().All(selectedNode => selectedNode.IsInsideViewableArea);

            if (allFullyVisible)
                return;

            // The span runs from the highest to the lowest top, in whatever order the nodes were
            // selected. Y starts at MaxValue and bottom at MinValue, so the first point sets both.
            Rectangle selectionBounds = new Rectangle(0, Int32.MaxValue, Width, Int32.MinValue);
            int bottom = Int32.MinValue;
            foreach (Point point in Selection.Cast<TreeNode>().Select(selectedNode => selectedNode.LocalToControl(new Point(0, 0))))
            {
                selectionBounds.Y = Math.Min(selectionBounds.Y, point.Y);
                bottom = Math.Max(bottom, point.Y);
                selectionBounds.Height = bottom - selectionBounds.Y;
            }

            // The spare space divided by 4 is how far below the top the selection's first row
            // lands. Example: height 600, span 200 and a menu of 30 give (600 - 200 - 30) / 4 =
            // 92. When the span does not fit, the top is placed just under the menu bar.
            int spareVerticalSpace = (Height - selectionBounds.Height - TotalTopMenuBarHeight)/
                                     ensureVisibleOffsetFromTopFraction;

            // Control position minus Offset converts the selection's top to a content position,
            // which is what ScrollTo takes.
            PointF newPosition = NodeView.Subtract(selectionBounds.Location, Offset);

            if (spareVerticalSpace < 0)
            {
                newPosition.Y -= TopMenuBarRectangle.Height; 
            }
            else
            {
                newPosition.Y -= spareVerticalSpace;
            }


            ScrollTo(newPosition);
        }

        /// <summary>
        /// Restores the default cursor when the pointer enters a scroll bar.
        /// </summary>
        private static void ScrollBar_MouseEnter(object sender, EventArgs e)
        {
            ((System.Windows.Forms.Control)sender).Cursor = Cursors.Default;
        }

        /// <summary>
        /// Hit test for one node in a pane layout, tried at each of its pane positions. Its
        /// controls are tested first, and only on visible nodes. Then its areas are tested in Area
        /// order. Children are not visited, because each pane lists its visible nodes separately.
        /// </summary>
        private bool HitTest(TreeNode parent, PointF location, out Node node, out string areaName)
        {
            foreach (PointF globalOffset in parent.GlobalOffset)
            {
                PointF bodyLocation = NodeView.Add(globalOffset, Offset);
                if (NodeView.OffsetRect(parent.BodyBounds, bodyLocation).Contains(location))
                {
                    if (parent.Visible && parent != null)
                    {
                        var nodeControls = ((IControlNodeContainer)parent);
                        if (nodeControls.Controls != null)
                        {
                            foreach (var nodeControl in nodeControls.Controls)
                            {
                                if (HitTest(nodeControl, location, out node, out areaName,
                                            NodeView.Add(globalOffset, nodeControl.Offset)))
                                    return true;
                            }
                        }
                    }

                    for (int i = 0; i < parent.AreaCount; i++)
                    {
                        if (NodeView.OffsetRect(parent.GetAreaBounds(i), bodyLocation).Contains(location))
                        {
                            node = parent;
                            areaName = parent.GetAreaName(i);
                            return true;
                        }
                    }
                }
            }
            node = null;
            areaName = null;
            return false;
        }

        /// <summary>
        /// The single layout uses the base hit test. Pane layouts divide out the zoom, find the
        /// panes whose scrolled bounds contain the point, and test their nodes in list order.
        /// </summary>
        protected override bool HitTest(PointF location, out Node node, out string areaName)
        {
            if (PaneLayout == PaneLayoutType.Single)
            {
                return base.HitTest(location, out node, out areaName);
            }
            else
            {
                location = NodeView.Divide(location, Zoom);

                int i = 0;
                foreach (Pane pane in Panes)
                {
                    Rectangle paneBounds = GetPaneBounds(i);
                    paneBounds.X += (int) Offset.X;
                    paneBounds.Y += (int) Offset.Y;

                    if (paneBounds.Contains(new Point((int) location.X, (int) location.Y)))
                    {
                        foreach (var treeNode in pane.Nodes)
                        {
                            if (HitTest(treeNode, location, out node, out areaName))
                                return true;
                        }
                    }
                    i++;
                }
                node = null;
                areaName = null;
                return false;
            }
        }

        // Pane support
        public int PaneSizerWidth { get; set; }

        /// <summary>
        /// How close, in pixels, a pane width must be to the full width for a pane drag to snap
        /// back to a single pane.
        /// </summary>
        public int PaneSnapDelta { get; set; }

        /// <summary>
        /// Pane index of a view X. Example: 620 / (300 + 8) gives pane 2.
        /// </summary>
        private int GetPaneIndex(float horizontalOffset)
        {
            return (int) (horizontalOffset/(PaneWidth + PaneSizerWidth));
        }

        /// <summary>
        /// Panes sit side by side at multiples of the stride and start below the root vertical
        /// padding.
        /// </summary>
        private Point GetPaneOffset(int indexPane)
        {
            return new Point(indexPane*(PaneWidth + PaneSizerWidth),
                             Skin.Tree.RootNodeVerticalPadding);
        }

        private Rectangle GetPaneBounds(int indexPane)
        {
            return new Rectangle(GetPaneOffset(indexPane),
                                 new Size(PaneWidth + PaneSizerWidth, Height));
        }

        /// <summary>
        /// Every assignment, even of the same value, invalidates the layout and clears all pane
        /// positions.
        /// </summary>
        public PaneLayoutType PaneLayout
        {
            get { return paneLayout; }
            set
            {
                paneLayout = value;
                OnPaneLayoutChanged();
            }
        }

        /// <summary>
        /// Clearing GlobalOffset throughout the tree keeps LocalToControl and hit testing from
        /// using pane positions from the previous layout.
        /// </summary>
        protected virtual void OnPaneLayoutChanged()
        {
            InvalidateLayout();
            InvalidateNodesLayout();
            Nodes.Do(child => ((TreeNode) child).ResetGlobalOffsets());
        }

        protected virtual void OnPaneWidthChanged()
        {
            InvalidateLayout();
            Invalidate();
        }

        /// <summary>
        /// Setting the property relayouts and repaints. Tree.LayoutNodes writes the field directly
        /// in the single layout, which skips OnPaneWidthChanged and its InvalidateLayout call.
        /// </summary>
        public int PaneWidth
        {
            get { return paneWidth; }
            set
            {
                paneWidth = value;
                OnPaneWidthChanged();
            }
        }

        /// <summary>
        /// Nodes whose heads appear in one pane. A node that crosses a page boundary is listed in
        /// two panes.
        /// </summary>
        protected class Pane
        {
            public Pane()
            {
                Nodes = new List<TreeNode>();
            }

            public List<TreeNode> Nodes { get; private set; }
        }

        private List<Pane> Panes { get; set; }

        /// <summary>
        /// Grows Panes as needed so the index exists. Example: from 0 panes, index 2 runs the loop
        /// for i = -1, 0 and 1, giving 3 panes.
        /// </summary>
        private Pane GetPane(int index)
        {
            if (index >= Panes.Count)
            {
                for (int i = Panes.Count - 1; i < index; i++)
                {
                    Panes.Add(new Pane());
                }
            }
            return Panes[index];
        }

        /// <summary>
        /// Control width in unzoomed units, less the vertical bar's width when the bar is shown.
        /// Example: width 820 at zoom 1 with a 17 px bar gives 803.
        /// </summary>
        public int WidthWithScrollBar
        {
            get
            {
                var localWidth = (int) (Width/Zoom);
                return VerticalScrollBar != null && VerticalScrollBar.Visible
                           ? localWidth - VerticalScrollBar.Width
                           : localWidth;
            }
        }

        public int HeightWithScrollBar
        {
            get
            {
                int localHeight = (int) (Height/Zoom);
                return HorizontalScrollBar != null && HorizontalScrollBar.Visible
                           ? localHeight - HorizontalScrollBar.Height
                           : localHeight;
            }
        }

        public void ValidateNodesLayout()
        {
            foreach (TreeNode node in Nodes.Cast<TreeNode>())
            {
                node.ValidateNodesLayout();
            }
        }

        /// <summary>
        /// Runs only when layout is pending. It sets column Left positions, places and lays out the
        /// roots, computes the content size, builds the panes when in a pane layout, and then sets
        /// up the scroll bars.
        /// </summary>
        public override void LayoutNodes()
        {
            if (!NeedLayout)
                return;

            // Init columns left positions
            var left = 0;
            // Each column's Left is the sum of the widths before it, and a width of -1 adds
            // nothing. Example: widths 200, -1 and 100 give Left values 0, 200 and 200.
            foreach (var column in Columns)
            {
                column.Left = left;
                if (column.Width != -1)
                    left += column.Width;
            }

            // Marks every node as needing layout, so each TreeNode.LayoutNodes below passes its
            // NeedLayout guard.
            InvalidateNodesLayout();
            base.LayoutNodes();
            NeedLayout = false;

            int availableWidth = WidthWithScrollBar;
            if (PaneWidth == -1)
                PaneWidth = availableWidth - (AllowPaneView ? PaneSizerWidth : 0);

            if (VerticalScrollBar != null && VerticalScrollBar.Visible)
                availableWidth -= VerticalScrollBar.Width;

            // Roots start at the skin's root padding. The single layout also moves them below the
            // top menu bar; in pane layouts ComputeGlobalOffset adds the menu height instead.
            PointF localOffset = new PointF(Skin.Tree.RootNodeHorizontalPadding, Skin.Tree.RootNodeVerticalPadding);
            if (PaneLayout == PaneLayoutType.Single)
                localOffset.Y += AbsoluteTopMenuBarRectangle.Height;

            PointF rootNodeOffset = localOffset;
            // Place and layout each root node
            foreach (TreeNode node in Nodes.Cast<TreeNode>())
            {
                // Roots are stacked top to bottom, each as wide as a pane less the horizontal
                // padding. The final Y is the content height before the menu bar is added.
                node.Offset = rootNodeOffset;
                node.Width = PaneWidth - Skin.Tree.RootNodeHorizontalPadding;
                node.LayoutNodes();
                rootNodeOffset.Y += node.Height;
                rootNodeOffset.Y += nodeSpacing;
            }

            contentHeight = (int) rootNodeOffset.Y;

            if (PaneLayout == PaneLayoutType.MultipleDynamic || PaneLayout == PaneLayoutType.MultipleFixed)
            {
                // Panes and contentWidth are rebuilt from scratch from the roots down. Then
                // Offset.X is clamped so the view does not scroll past the last pane. Example:
                // content 900, view 800 and Offset.X -200 become -100. Content narrower than the
                // view gives 0.
                Panes.Clear();
                contentWidth = 0;

                // Layout Panes
                foreach (TreeNode node in Nodes.Cast<TreeNode>())
                {
                    ComputeGlobalOffset(node, new PointF(0, 0));
                }
                if (-Offset.X + Width > contentWidth)
                {
                    Offset = new PointF(Math.Min(-(contentWidth - Width), 0), Offset.Y);
                }
            }

            // Account for Menu Bar
            contentHeight += TopMenuBarRectangle.Height;

            switch (PaneLayout)
            {
                case PaneLayoutType.Single:
                    if (HorizontalScrollBar != null)
                        HorizontalScrollBar.Hide();

                    // The vertical bar appears only when the content is taller than the client
                    // area. Its Maximum is the overflow. Example: a client height of 400 with 16
                    // px icons and an indent of 4 gives a SmallChange of 400 / 24 = 16 and a
                    // LargeChange of 64.
                    if (contentHeight > ClientRectangle.Height)
                    {
                        if (VerticalScrollBar == null)
                        {
                            InitializeVerticalScrollBar();

                            // Hide Cursor over the MenuStrip to avoid visual glitches
                            VerticalScrollBar.MouseEnter += ScrollBar_MouseEnter;
                        }
                        VerticalScrollBar.Show();
                        VerticalScrollBar.Minimum = 0;
                        VerticalScrollBar.Maximum = contentHeight - ClientRectangle.Height;
                        VerticalScrollBar.SmallChange = ClientRectangle.Height / (IconSize + iconIndent * 2);
                        VerticalScrollBar.LargeChange = VerticalScrollBar.SmallChange * 4;

                        // Maximum is the number plus the large change minus one
                        VerticalScrollBar.Maximum += VerticalScrollBar.LargeChange;
                    }
                    else
                    {
                        // Fix the position to prevent "field of blanks"
                        ScrollTo(new PointF(0, 0));
                        if (VerticalScrollBar != null)
                            VerticalScrollBar.Hide();
                    }

                    // In the single layout, outside a pane drag, the pane width follows the
                    // available width. Writing the field skips the setter's relayout.
                    if (!draggingPane)
                        paneWidth = WidthWithScrollBar - (AllowPaneView ? PaneSizerWidth : 0);

                    break;
                case PaneLayoutType.MultipleDynamic:
                    if (VerticalScrollBar != null)
                        VerticalScrollBar.Hide();

                    // In the dynamic pane layout, the horizontal bar appears only when the panes
                    // are wider than the client area. SmallChange is a tenth of the overflow.
                    if (contentWidth > ClientRectangle.Width)
                    {
                        if (HorizontalScrollBar == null)
                        {
                            InitializeHorizontalScrollBar();

                            // Hide Cursor over the MenuStrip to avoid visual glitches
                            HorizontalScrollBar.MouseEnter += ScrollBar_MouseEnter;
                        }

                        HorizontalScrollBar.Show();
                        HorizontalScrollBar.Minimum = 0;
                        HorizontalScrollBar.Maximum = contentWidth - ClientRectangle.Width;
                        HorizontalScrollBar.SmallChange = HorizontalScrollBar.Maximum/10;
                        HorizontalScrollBar.LargeChange = 10;
                    }
                    else
                    {
                        if (HorizontalScrollBar != null)
                            HorizontalScrollBar.Hide();
                    }
                    break;
                case PaneLayoutType.MultipleFixed:
                    break;
            }
        }


        /// <summary>
        /// Cuts the single column of rows into pages as tall as the view minus the menu bar. Page n
        /// becomes pane n, one stride to the right of pane n - 1. The node's head goes on the page
        /// of its top Y, at X page × stride plus its local X, and at Y menu height plus top Y
        /// modulo the page height. Collapsed nodes' children are not visited.
        /// </summary>
        private void ComputeGlobalOffset(TreeNode node, PointF accumulatedOffset)
        {
            int paneWidth = PaneWidth + (AllowPaneView ? PaneSizerWidth : 0);

            PointF localOffset = NodeView.Add(node.Offset, accumulatedOffset);

            int nodeHeight = node.HeadHeight;

            int heightWithoutMenu = HeightWithScrollBar - TotalTopMenuBarHeight;
            int startY = (int) localOffset.Y;
            int endY = startY + nodeHeight;

            int pageStart = startY/heightWithoutMenu;


            // Invisible nodes still get positions but join no pane, so pane painting and hit
            // testing do not reach them.
            if (node.Visible)
                GetPane(pageStart).Nodes.Add(node);

            node.GlobalOffset.Clear();
            node.GlobalOffset.Add(new PointF(pageStart*paneWidth + localOffset.X,
                                             AbsoluteTopMenuBarRectangle.Height + startY%heightWithoutMenu));

            int pageEndIndex = endY/heightWithoutMenu;
            // A head that crosses a page boundary also goes on the next page, with its bottom at
            // the same offset there. Example: a page of 500, a head of 20 and a top Y of 490 put a
            // second copy 10 px above the next page's top, after the menu bar, with its bottom 10
            // px showing.
            if (pageEndIndex != pageStart && pageEndIndex >= 0)
            {
                var y = AbsoluteTopMenuBarRectangle.Height + endY%heightWithoutMenu;
                node.GlobalOffset.Add(new PointF(pageEndIndex*paneWidth + localOffset.X,
                                                 y - node.HeadHeight));
                GetPane(pageEndIndex).Nodes.Add(node);
            }
            // The content extends to the end of the last page used. A head ending on page 3 gives
            // 4 strides.
            contentWidth = Math.Max(contentWidth, (pageEndIndex + 1)*paneWidth);

            if (node.Nodes == null || node.Collapsed)
                return;
            foreach (TreeNode child in node.Nodes.Cast<TreeNode>())
            {
                ComputeGlobalOffset(child, localOffset);
                // A parent widens to reach the far edge of each child's first copy. A child in a
                // later pane can make the parent span several panes.
                node.Width = Math.Max(node.Width, (int) child.GlobalOffset[0].X - (int) node.GlobalOffset[0].X + child.Width);
            }
        }

        /// <summary>
        /// Clamps each axis between 0 and the matching scroll bar's Maximum. An axis with no scroll
        /// bar is pinned to 0.
        /// </summary>
        public override void ScrollTo(PointF position)
        {
            // Constrain Position between acceptable bounds
            position.X = Math.Min((HorizontalScrollBar != null ? HorizontalScrollBar.Maximum : 0), Math.Max(0, position.X));
            position.Y = Math.Min((VerticalScrollBar != null ? VerticalScrollBar.Maximum : 0), Math.Max(0, position.Y));

            base.ScrollTo(position);
        }

        /// <summary>
        /// Only the first sizer can snap, and only while the pane width is within PaneSnapDelta of
        /// the full width. Example: full 800 and delta 30: a width of 780 is within the threshold.
        /// </summary>
        private bool DraggedPaneIsWithinSnapThreshold
        {
            get { return draggingPaneIndex == 1 && WidthWithScrollBar - PaneWidth < PaneSnapDelta; }
        }

        /// <summary>
        /// Reset to false on every mouse down. While it is true, OnMouseMove does not start
        /// drag-and-drop.
        /// </summary>
        public bool CancelNodeDrag { get; set; }

        /// <summary>
        /// Returns the position in Columns of the resizable column whose right edge is within
        /// ColumnSizerWidth pixels to the right of X, or -1. Only used when there are at least two
        /// columns.
        /// </summary>
        private int GetColumnSizerIndex(PointF coordinate)
        {
            if (Columns.Count > 1)
            {
                var x = 0;
                foreach (var column in Columns)
                {
                    x += column.Width;

                    if (column.IsResizable && coordinate.X >= x && coordinate.X <= x + ColumnSizerWidth)
                        return Columns.IndexOf(column);
                }
            }
            return -1;
        }
    }
}
