/*
 * Renders and edits a node graph in a Windows Forms control. Root nodes carrying value ports are
 * drawn as boxes joined by Bezier wires, and pan and zoom map control pixels to view space through
 * Zoom and Offset. Mouse handlers drive selection, lasso, moving and resizing nodes, and wire
 * drags; while a wire is held every port's compatibility flag is set, and drops are passed to
 * NodeConnect. LayoutNodes arranges nodes in columns that grow leftwards from the starting nodes
 * to the nodes feeding them, then nudges them vertically over fifty relaxation passes. Two
 * optional port panels, one of output-only ports and one of input ports, can dock to the left and
 * right edges, where Schematic lays them out, hit-tests and draws them in control pixels instead
 * of view space.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Utilities.Runtime.PInvoke;
using Dorvara.Gui.NodeViews.Controls;
using Dorvara.Gui.Resources;

namespace Dorvara.Gui.NodeViews
{
    /// <summary>
    /// Holds the view state (zoom, offset, radar, drag state) and the layout engine. Ordinary nodes
    /// are SchematicRootNode instances in Nodes. Docked port panels are held only by
    /// InternalOutputs and InternalInputs and are not in Nodes, so layout, hit testing, drawing and
    /// invalidation each handle them separately.
    /// </summary>
    public class Schematic : NodeView, IControlNodeUser
    {
        /// <summary>
        /// The rollup last highlighted as a drop target. It is kept so that its root's cached image
        /// can be redrawn without the highlight once the pointer moves on to another target.
        /// </summary>
        private SchematicViewNode lastDropTarget = null;
        /// <summary>
        /// Sets the default display and interaction options. The radar starts as the small square
        /// created by the field initializer, pinned to the right edge, and maps the view-space
        /// region from (-3000,-2000) to (3000,2000).
        /// </summary>
        public Schematic()
        {
            RenameOnDoubleClick = true;
            UpdateRadarBounds();
            radarViewBounds = new Rectangle(-3000, -2000, 6000, 4000);
            UseNodeSorting = false;
            WireColor = Color.Black;
            FillBackground = true;
            AutoLayoutVerticalAlign = AutoLayoutVerticalAlignType.Top;
            MinimizeWireDistances = false;
            IsZoomable = true;
            IsPannable = true;
            PanningView = false;
            ShowInputs = true;
            ShowWires = true;
            ImageCollapsedPaddingLeft = 4;
            EnableRadar = true;
            ShowRadar = true;
            DisplayNodeText = true;
            DisplayNodeChildren = true;
            DisplayNodeOutputHandles = true;
            ResizableNodes = true;
            MovableNodes = true;
            CollapseImageOnDoubleClick = false;
        }

        /// <summary>
        /// Reporting no limited scroll range lets panning and the radar move the view anywhere in
        /// view space.
        /// </summary>
        public override bool HasLimitedScrollRange
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Changing the filter changes which value nodes IsVisible reports, so every node's layout
        /// and cached image is rebuilt. Docked panels are not in Nodes and are not refreshed by
        /// this setter.
        /// </summary>
        public bool ShowOnlyConnectedPorts
        {
            get
            {
                return showOnlyConnectedPorts;
            }
            set
            {
                showOnlyConnectedPorts = value;
                foreach (Node node in Nodes)
                {
                    node.InvalidateLayout();
                    node.InvalidateImageBuffer();
                }
            }
        }

        public bool ShowWires { get; set; }
        public bool ShowInputs { get; set; }
        public int ImageCollapsedPaddingLeft { get; set; }
        public bool IsZoomable { get; set; }
        public bool IsPannable { get; set; }

        public float SchematicNodeHeadBackgroundValue
        {
            get
            {
                return schematicNodeHeadBackgroundValue;
            }
            set
            {
                schematicNodeHeadBackgroundValue = value;
            }
        }

        public float SchematicNodeControlsBackgroundValue
        {
            get
            {
                return schematicNodeControlsBackgroundValue;
            }
            set
            {
                schematicNodeControlsBackgroundValue = value;
            }
        }

        public bool DisplayNodeText { get; set; }
        public bool DisplayNodeChildren { get; set; }
        public bool DisplayNodeOutputHandles { get; set; }
        public bool ResizableNodes { get; set; }
        public bool MovableNodes { get; set; }

        /// <summary>
        /// Any new node marks the automatic layout as stale. The relayout itself happens in OnDraw,
        /// and only when AlwaysAutoLayout is on.
        /// </summary>
        protected override void OnNodeAdded(Node node)
        {
            AutoLayoutInvalidate();
            base.OnNodeAdded(node);
        }

        /// <summary>
        /// A removed root node first drops every wire leaving its outputs and empties its children,
        /// so the nodes left in the view keep no connection into it. Other node kinds go straight
        /// to the base handler.
        /// </summary>
        protected override void OnNodeRemoved(Node node)
        {
            if (node is SchematicNode)
            {
                SchematicNode schematicNode = (SchematicNode)node;
                foreach (ValueNode output in schematicNode.Outputs)
                    output.ClearOutputConnections();
                schematicNode.Nodes.Clear();
                AutoLayoutInvalidate();
            }
            base.OnNodeRemoved(node);
        }

        /// <summary>
        /// Fits the rectangle into the control by the tighter axis, clamps the zoom, then centres.
        /// On an 800x600 control, the rectangle (0,0,400,100) has aspect 0.25, below the view's
        /// 0.75, so Zoom = 800/400 = 2. Offset then becomes (0, (300-100)/2) = (0,100), which shows
        /// view Y from -100 to 200 with the rectangle centred vertically.
        /// </summary>
        public void ZoomExtents(RectangleF rectangle)
        {
            float viewAspectRatio = (float)Height / (float)Width;
            float rectangleAspectRatio = rectangle.Height / rectangle.Width;
            Zoom = viewAspectRatio < rectangleAspectRatio ? Height / rectangle.Height : Width / rectangle.Width;
            if (Zoom < MinimumZoom)
                Zoom = MinimumZoom;
            if (Zoom > MaximumZoom)
                Zoom = MaximumZoom;
            Offset = new PointF(-rectangle.X + (Width / Zoom - rectangle.Width) / 2.0f, -rectangle.Y + (Height / Zoom - rectangle.Height) / 2.0f);
            InvalidateNodeImageBuffers();
            Invalidate();
        }

        /// <summary>
        /// Wraps the array so that the enumerable overload does the work. A call with no nodes
        /// leaves the view unchanged.
        /// </summary>
        public void ZoomExtents(params Node[] nodes)
        {
            ZoomExtents((IEnumerable<Node>)nodes);
        }

        /// <summary>
        /// Builds the bounding box of the nodes in two passes over the sequence, then fits the view
        /// to it. Only each node's Offset and its BodyBounds size are used; BodyBounds.X and
        /// BodyBounds.Y are ignored. A null or empty sequence returns without changing the view.
        /// </summary>
        public virtual void ZoomExtents(IEnumerable<Node> nodes)
        {
            if (nodes == null)
                return;

            bool hasNodes = false;
            // Width and Height start at float.MinValue because, until the end, they hold the
            // largest right edge and the largest bottom edge. They are turned into sizes only
            // after the second pass.
            RectangleF bounds = new RectangleF(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
            foreach (Node node in nodes)
            {
                bounds.X = Math.Min(node.Offset.X, bounds.X);
                bounds.Y = Math.Min(node.Offset.Y, bounds.Y);
                hasNodes = true;
            }
            // An empty sequence would leave the sentinel values in place, so the method returns
            // with the view unchanged.
            if (!hasNodes)
                return;

            // Example: a node at (10,20) with body 100x50 and a node at (200,-30) with body 80x40
            // give X 10, Y -30, right 280 and bottom 70. After subtracting, the box is
            // (10,-30,270,100).
            foreach (Node node in nodes)
            {
                Rectangle bodyBounds = node.BodyBounds;
                bounds.Width = Math.Max(node.Offset.X + bodyBounds.Width, bounds.Width);
                bounds.Height = Math.Max(node.Offset.Y + bodyBounds.Height, bounds.Height);
            }
            bounds.Width -= bounds.X;
            bounds.Height -= bounds.Y;
            ZoomExtents(bounds);
        }

        /// <summary>
        /// Fits every node in Nodes. Docked port panels are not in Nodes and are left out of the
        /// fit.
        /// </summary>
        public virtual void ZoomExtents()
        {
            ZoomExtents(Nodes);
        }

        /// <summary>
        /// The view-space rectangle the control shows. Control pixel (0,0) maps to -Offset, and the
        /// size shrinks by Zoom. At Zoom 2 on an 800x600 control with Offset (100,50), the
        /// rectangle is (-100,-50,400,300).
        /// </summary>
        public RectangleF ViewBounds
        {
            get
            {
                return new RectangleF(-Offset.X, -Offset.Y, Width / Zoom, Height / Zoom);
            }
        }

        /// <summary>
        /// Collapsing or expanding a node changes its height, so automatic layout is flagged.
        /// </summary>
        protected override void OnNodeCollapsed(Node node)
        {
            AutoLayoutInvalidate();
            base.OnNodeCollapsed(node);
        }

        /// <summary>
        /// Children of a docked port panel are placed in control pixels. Their text area is
        /// therefore converted with LocalToControl and shifted back by -Offset, instead of using
        /// the base placement.
        /// </summary>
        protected override RectangleF GetNodeRenameBoxBounds(Node node)
        {
            if (node is SchematicViewNode && ((SchematicViewNode)node).Root is InternalPortsNode && ((InternalPortsNode)((SchematicViewNode)node).Root).IsDockedToView)
            {
                RectangleF result = node.LocalToControl(node.GetAreaBounds("Text"));
                result.Offset(-Offset.X, -Offset.Y);
                return result;
            }
            return base.GetNodeRenameBoxBounds(node);
        }

        /// <summary>
        /// A new name can change the text width, so the cached picture of the renamed root node, or
        /// of the root owning a renamed value node, is dropped before the repaint.
        /// </summary>
        protected override void OnNodeRenamed(Node node, string newName)
        {
            base.OnNodeRenamed(node, newName);
            if (node is SchematicNode)
                ((SchematicNode)node).InvalidateImageBuffer();
            else if (node is ValueNode)
                ((ValueNode)node).Root.InvalidateImageBuffer();
            Invalidate();
        }

        /// <summary>
        /// Raised from the SchematicNode.IsImageCollapsed setter, after the node's layout and image
        /// are invalidated, whenever that node has an owner.
        /// </summary>
        public event Action<Schematic, SchematicNode> NodeImageCollapsed;
        protected virtual void OnNodeImageCollapsed(SchematicNode node)
        {
            if (NodeImageCollapsed != null)
                NodeImageCollapsed(this, node);
        }

        /// <summary>
        /// Drops the layout and cached image of every node, including the docked panels, which
        /// Nodes does not hold. Used at the start and end of wire drags, when the compatibility
        /// flags that colour the ports change.
        /// </summary>
        private void InvalidateAllNodesImageBuffers()
        {
            foreach (Node node in Nodes)
            {
                node.InvalidateLayout();
                node.InvalidateImageBuffer();
            }
            if (ShowInternalOutputs)
            {
                InternalOutputs.InvalidateLayout();
                InternalOutputs.InvalidateImageBuffer();
            }
            if (ShowInternalInputs)
            {
                InternalInputs.InvalidateLayout();
                InternalInputs.InvalidateImageBuffer();
            }
        }

        /// <summary>
        /// Converts the pointer from control pixels to view space (divide by Zoom, then subtract
        /// Offset, as ControlToView does) and picks the drop area on a rollup target. The rollup's
        /// top insert band gives Above, its bottom band Below, and the rest of its body Middle.
        /// Outside the rollup's body the previous area is kept. Any target that is not a rollup
        /// gets Middle.
        /// </summary>
        protected override void UpdateDropArea(Point position)
        {
            PointF floatPosition = new PointF(position.X, position.Y);
            floatPosition = Divide(floatPosition, Zoom);
            floatPosition = Subtract(floatPosition, Offset);
            position.X = (int)floatPosition.X;
            position.Y = (int)floatPosition.Y;

            // When the target changes, the previous target's root is repainted so that its
            // highlight disappears.
            if (lastDropTarget != null && lastDropTarget != CurrentDropTarget)
                lastDropTarget.Root.InvalidateImageBuffer();

            if (CurrentDropTarget != null && CurrentDropTarget is RollupNode)
            {
                RollupNode rollupNode = (RollupNode)CurrentDropTarget;
                if (rollupNode.LocalToView(rollupNode.BodyBounds).Contains(position))
                {
                    if (rollupNode.LocalToView(rollupNode.TopInsertDropTargetBounds).Contains(position))
                        CurrentDropTargetArea = DropTargetArea.Above;
                    else if (rollupNode.LocalToView(rollupNode.BottomInsertDropTargetBounds).Contains(position))
                        CurrentDropTargetArea = DropTargetArea.Below;
                    else
                        CurrentDropTargetArea = DropTargetArea.Middle;
                }
                // The root is repainted on every move so the highlight follows the chosen area,
                // and the rollup is remembered for the next call.
                rollupNode.Root.InvalidateImageBuffer();
                lastDropTarget = rollupNode;
            }
            else
            {
                CurrentDropTargetArea = DropTargetArea.Middle;
            }
        }

        /// <summary>
        /// Leaving the control removes the highlight from the current target's root before the base
        /// handler runs.
        /// </summary>
        protected override void OnDragLeave(EventArgs e)
        {
            if (CurrentDropTarget != null && CurrentDropTarget is SchematicViewNode)
                ((SchematicViewNode)CurrentDropTarget).Root.InvalidateImageBuffer();

            base.OnDragLeave(e);
        }

        /// <summary>
        /// CurrentDropTarget is cleared before its root is repainted, so the repaint no longer
        /// shows the target highlight. The base drop handler runs afterwards.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            if (CurrentDropTarget != null && CurrentDropTarget is SchematicViewNode)
            {
                SchematicViewNode schematicViewNode = (SchematicViewNode)CurrentDropTarget;
                CurrentDropTarget = null;
                schematicViewNode.Root.InvalidateImageBuffer();
            }
            base.OnDragDrop(drgevent);

        }

        /// <summary>
        /// When set, the parameterless LayoutNodes starts from this node alone, and every other
        /// visible root node becomes a loose node that joins a column by its remembered index or by
        /// its X position. When null, layout starts from all sink nodes.
        /// </summary>
        public SchematicRootNode RootAutoLayoutNode
        {
            get;
            set;
        }

        /// <summary>
        /// Set by AutoLayoutInvalidate and consumed by OnDraw, which runs LayoutNodes only if
        /// AlwaysAutoLayout is also true. The flag stays set while AlwaysAutoLayout is false.
        /// </summary>
        private bool needAutoLayout = false;
        private bool alwaysAutoLayout = false;
        /// <summary>
        /// Gaps in view units: between layout columns (horizontal) and between nodes stacked in a
        /// column (vertical).
        /// </summary>
        private float horizontalLayoutPadding = 20.0f;
        private float verticalLayoutPadding = 10.0f;
        void AutoLayoutInvalidate()
        {
            needAutoLayout = true;
        }

        protected override bool InheritVisibility
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The top menu's left offset equals the current radar width, so it changes whenever the
        /// radar is resized or shrinks back to its button.
        /// </summary>
        protected override int TopMenuOffsetLeft
        {
            get
            {
                return radarBounds.Width;
            }
        }

        /// <summary>
        /// Turning this on also flags a layout, so the next paint arranges the graph.
        /// </summary>
        public bool AlwaysAutoLayout
        {
            get
            {
                return alwaysAutoLayout;
            }
            set
            {
                alwaysAutoLayout = value;
                if (value)
                    AutoLayoutInvalidate();
            }
        }
        /// <summary>
        /// Runs the column layout starting at this node's current position. The node stays where it
        /// is, and the nodes feeding it are arranged in columns to its left.
        /// </summary>
        public void LayoutDescendants(SchematicNode node)
        {
            LayoutNodes(node.Offset, null, node);
        }

        /// <summary>
        /// Lays out the whole graph from the view-space origin, starting either from
        /// RootAutoLayoutNode or from every sink node.
        /// </summary>
        public override void LayoutNodes()
        {
            if (RootAutoLayoutNode != null)
                LayoutNodes(new PointF(0.0f, 0.0f), null, RootAutoLayoutNode);
            else
            {
                // The starting set is the sink nodes, whose outputs feed no SchematicNode. Orphans
                // are removed here because the main layout adds them afterwards to whichever
                // column their X position falls in.
                List<SchematicRootNode> rootNodes = new List<SchematicRootNode>(RootNodes);
                if (rootNodes == null)
                    return;

                SchematicRootNode[] orphanNodes = OrphanNodes;
                foreach (SchematicRootNode node in orphanNodes)
                    rootNodes.Remove(node);

                LayoutNodes(new PointF(0.0f, 0.0f), null, rootNodes.ToArray());
            }
        }

        /// <summary>
        /// Rearranges only the selected nodes. Fewer than two selected nodes leave everything
        /// unchanged.
        /// </summary>
        public void LayoutSelectedNodes()
        {
            if (Selection.Count < 2)
                return;

            // x becomes the rightmost selected X and y the topmost selected Y. The arrangement
            // starts there and grows leftwards, so the group stays anchored at its top-right.
            float x = float.MinValue;
            float y = float.MaxValue;
            foreach (Node node in Selection)
            {
                if (x < node.Offset.X)
                    x = node.Offset.X;
                if (node.Offset.Y < y)
                    y = node.Offset.Y;
            }

            HashSet<SchematicNode> selectedNodes = new HashSet<SchematicNode>(Selection.OfType<SchematicNode>());
            // Every unselected SchematicNode goes into the ignore set, so the upstream search
            // never pulls nodes outside the selection into the rearranged group.
            HashSet<SchematicNode> ignoredNodes = new HashSet<SchematicNode>(Nodes.OfType<SchematicNode>());
            ignoredNodes.ExceptWith(selectedNodes);

            // The start set is the selection's own sinks. A selected node that feeds another
            // selected node is dropped from the start set and is reached later as an upstream
            // column. Testing against the unchanged copy keeps the check stable while
            // selectedNodes shrinks.
            HashSet<SchematicNode> selectedNodesCopy = new HashSet<SchematicNode>(selectedNodes);
            foreach (SchematicNode node in selectedNodesCopy)
            {
                if (node.Outputs != null && node.Outputs.Any(output => output.OutputConnections != null && output.OutputConnections.Any(connection => selectedNodesCopy.Contains<SchematicRootNode>(connection.Root))))
                    selectedNodes.Remove(node);
            }

            LayoutNodes(new PointF(x, y), ignoredNodes, selectedNodes.ToArray());
        }

        /// <summary>
        /// Casts every node in Nodes to SchematicRootNode and keeps those whose IsOrphan holds: no
        /// outgoing wire and nothing feeding any of their inputs.
        /// </summary>
        public SchematicRootNode[] OrphanNodes
        {
            get
            {
                return Nodes.Cast<SchematicRootNode>().Where(node => node.IsOrphan).ToArray();
            }
        }

        /// <summary>
        /// Top starts every column at the layout origin's Y. Center shifts each later column down
        /// by half the difference between the first column's total height and its own.
        /// </summary>
        public AutoLayoutVerticalAlignType AutoLayoutVerticalAlign
        {
            get;
            set;
        }

        /// <summary>
        /// Turns on the wire-pull part of the relaxation passes. When off, only overlap removal
        /// moves nodes vertically.
        /// </summary>
        public bool MinimizeWireDistances
        {
            get;
            set;
        }

        /// <summary>
        /// Each change flags an automatic layout so that the new gap is applied.
        /// </summary>
        public float HorizontalLayoutPadding
        {
            get
            {
                return horizontalLayoutPadding;
            }
            set
            {
                horizontalLayoutPadding = value;
                AutoLayoutInvalidate();
            }
        }
        public float VerticalLayoutPadding
        {
            get
            {
                return verticalLayoutPadding;
            }
            set
            {
                verticalLayoutPadding = value;
                AutoLayoutInvalidate();
            }
        }

        /// <summary>
        /// Lays the node out so that BodyBounds is current, then adds its height plus one vertical
        /// gap to the running total and widens the running maximum. Three nodes 40, 60 and 30 high
        /// with a gap of 10 give a total of 160.
        /// </summary>
        static void UpdateMaximumWidthAndTotalHeight(Node node, float paddingY, ref float height, ref float widthMax)
        {
            node.LayoutNodes();
            Rectangle nodeBounds = node.BodyBounds;
            height += nodeBounds.Height + paddingY;
            widthMax = Math.Max(widthMax, nodeBounds.Width);
        }
        /// <summary>
        /// Column layout. Column 0 holds the given nodes at rootOffset; each later column holds the
        /// visible SchematicNodes feeding the previous column's inputs and is placed to its left.
        /// Nodes already placed or listed in ignoredNodes are skipped, so each node lands in one
        /// column. With RootAutoLayoutNode set, the other visible root nodes are loose and join
        /// columns by remembered index or by X position. Orphans are then added to the column under
        /// them, and fifty relaxation passes nudge nodes vertically.
        /// </summary>
        public void LayoutNodes(PointF rootOffset, IEnumerable<SchematicRootNode> ignoredNodes, params SchematicRootNode[] nodes)
        {
            // Loose nodes exist only when RootAutoLayoutNode is set. Otherwise this list stays
            // empty, and only the wiring decides the columns.
            List<SchematicRootNode> nodeLineRest = new List<SchematicRootNode>();
            if (RootAutoLayoutNode != null)
            {
                nodeLineRest.AddRange(RootNodes);
                nodeLineRest.Remove(RootAutoLayoutNode);
            }
            List<SchematicRootNode> nodeLineRestCopy = new List<SchematicRootNode>(nodeLineRest);
            // Hidden loose nodes are dropped, so they neither take up space nor join a column.
            foreach (SchematicRootNode looseNode in nodeLineRestCopy)
            {
                if (!looseNode.Visible || !IsVisible(looseNode))
                    nodeLineRest.Remove(looseNode);
            }
            List<SchematicRootNode> nodeLine = new List<SchematicRootNode>(nodes);

            float x = rootOffset.X;
            float paddingX = HorizontalLayoutPadding;
            float paddingY = VerticalLayoutPadding;

            // Total height of column 0. Center alignment of later columns is measured against it.
            float heightMax = 0.0f;

            List<List<SchematicRootNode>> columns = new List<List<SchematicRootNode>>();
            List<Rectangle> columnBounds = new List<Rectangle>();

            // Nodes already placed or excluded. CollectNextSiblings skips them, so a node that
            // feeds two columns stays in the first column that reaches it, and wiring that loops
            // back does not add columns forever.
            HashSet<SchematicRootNode> allColumnsNodes = new HashSet<SchematicRootNode>();
            if (ignoredNodes != null)
                allColumnsNodes.UnionWith(ignoredNodes);
            int columnIndex = 0;
            while (nodeLine.Count > 0)
            {
                // The width and height cover this column's nodes plus every loose node still
                // unplaced, since any of them may join this column.
                float widthMax = float.MinValue;
                float height = 0.0f;

                foreach (SchematicRootNode node in nodeLine)
                    UpdateMaximumWidthAndTotalHeight(node, paddingY, ref height, ref widthMax);
                foreach (SchematicRootNode node in nodeLineRest)
                    UpdateMaximumWidthAndTotalHeight(node, paddingY, ref height, ref widthMax);

                float y = height;
                // Column 0 records its height and starts at rootOffset. Later columns start at the
                // origin's Y (Top) or are centred against column 0 (Center). x then moves left by
                // this column's widest node plus the gap: with the previous x at 0, widest 120 and
                // gap 20, x becomes -140.
                if (columnIndex == 0)
                {
                    heightMax = height;
                    x = rootOffset.X;
                    y = rootOffset.Y;
                }
                else
                {
                    switch (AutoLayoutVerticalAlign)
                    {
                        case AutoLayoutVerticalAlignType.Top:
                            y = rootOffset.Y;
                            break;
                        case AutoLayoutVerticalAlignType.Center:
                            y = rootOffset.Y + (heightMax - height) / 2.0f;
                            break;
                    }
                    x -= widthMax + paddingX;
                }

                List<SchematicRootNode> verticalLine = new List<SchematicRootNode>();
                nodeLineRestCopy = new List<SchematicRootNode>(nodeLineRest);
                // A loose node joins this column when it remembers this column index, or when it
                // has no index and its position says so. A copy is walked because joined nodes are
                // removed from nodeLineRest.
                foreach (SchematicRootNode node in nodeLineRestCopy)
                {
                    bool joinsColumn = false;
                    if (node.AutoLayoutColumnIndex == columnIndex)
                        joinsColumn = true;
                    else if (node.AutoLayoutColumnIndex == -1)
                    {
                        // A node with no index joins when its centre X lies in [x, x + widthMax +
                        // gap), the strip this column covers. With x -140, widest 120 and gap 20,
                        // centres from -140 up to, but not including, 0 join. In column 0, a node
                        // whose left edge lies right of that strip also joins, since no column
                        // exists further right.
                        float nextX = (x + widthMax + paddingX);
                        bool skipOneColumn = columnIndex == 0 && node.Offset.X > nextX;

                        float nodeCenterX = node.Offset.X + node.Width / 2;
                        joinsColumn = (nodeCenterX >= x && nodeCenterX < nextX) || skipOneColumn;
                    }

                    if (joinsColumn)
                    {
                        verticalLine.Add(node);
                        nodeLineRest.Remove(node);
                        // A wider loose node pushes the column's left edge further left by the
                        // extra width, so its right side stays put. With widest 120, a 150-wide
                        // node moves x by -30 and widest becomes 150.
                        x += Math.Min(0.0f, widthMax - node.Width);
                        widthMax = Math.Max(widthMax, node.Width);
                        node.AutoLayoutColumnIndex = columnIndex;
                    }
                }

                // Joined loose nodes take the column's final X now. Their Y is settled below.
                foreach (SchematicRootNode node in verticalLine)
                    node.Offset = new PointF(x, node.Offset.Y);

                // Only X and Right of these bounds are read later, when orphans are placed. The
                // height of 1000 is a filler.
                columnBounds.Add(new Rectangle((int)x, (int)y, (int)(widthMax + paddingX), 1000));
                // Layout all downstream nodes that should be at the top of the column
                List<SchematicRootNode> verticalLineCopy = new List<SchematicRootNode>(verticalLine);
                // Loose nodes with no row index whose centre lies above the column's start go to
                // the top of the column with row 0. Nodes with a remembered row go back to that
                // row, or to the end if the column is shorter. Both kinds leave verticalLine, so
                // only unassigned nodes level with or below the column's start remain in it.
                foreach (SchematicRootNode node in verticalLineCopy)
                {
                    if (node.AutoLayoutRowIndex == -1)
                    {
                        if (node.Offset.Y + node.Height / 2 < y)
                        {
                            node.AutoLayoutRowIndex = 0;
                            nodeLine.Insert(0, node);
                            verticalLine.Remove(node);
                        }
                    }
                    else
                    {
                        if (node.AutoLayoutRowIndex < nodeLine.Count)
                            nodeLine.Insert(node.AutoLayoutRowIndex, node);
                        else
                            nodeLine.Add(node);
                        verticalLine.Remove(node);
                    }
                }

                // Layout all nodes
                int index = 0;
                // A copy is walked because loose nodes are inserted into nodeLine while placing.
                // Before each node, any remaining loose node whose centre falls between y and y
                // plus that node's height and gap is stacked at y first and given the next row
                // index.
                List<SchematicRootNode> nodeLineCopy = new List<SchematicRootNode>(nodeLine);
                foreach (SchematicRootNode node in nodeLineCopy)
                {
                    verticalLineCopy = new List<SchematicRootNode>(verticalLine);
                    foreach (SchematicRootNode looseNode in verticalLineCopy)
                    {
                        float looseNodeCenterY = looseNode.Offset.Y + looseNode.Height / 2;
                        if (looseNodeCenterY >= y && looseNodeCenterY < y + node.Height + paddingY)
                        {
                            looseNode.Offset = new PointF(looseNode.Offset.X, y);
                            looseNode.LayoutNodes();
                            y += looseNode.BodyBounds.Height + paddingY;
                            looseNode.AutoLayoutRowIndex = index++;
                            nodeLine.Insert(looseNode.AutoLayoutRowIndex, looseNode);
                            verticalLine.Remove(looseNode);
                        }
                    }
                    // With Top alignment, a node is not placed above the node it feeds in the
                    // previous column: y is raised to that consumer's root Y. If the consumer sits
                    // at 200 and y is 120, this node starts at 200.
                    if (columns.Count > 0 && AutoLayoutVerticalAlign == AutoLayoutVerticalAlignType.Top)
                    {
                        ValueNode lastOutput = FindOutputOfNode(columns[columns.Count - 1], node);
                        if (lastOutput != null)
                            y = Math.Max(y, lastOutput.Root.Offset.Y);
                    }

                    // Each node is laid out after it is placed, so its BodyBounds height is
                    // current before y advances.
                    node.Offset = new PointF(x, y);
                    node.LayoutNodes();
                    y += node.BodyBounds.Height + paddingY;
                    index++;
                }

                // Layout any nodes below the last node in the column
                foreach (SchematicRootNode node in verticalLine)
                {
                    // Loose nodes still left go under the last node and get row numbers past the
                    // end of the column.
                    node.AutoLayoutRowIndex = nodeLine.Count;
                    nodeLine.Add(node);
                    node.Offset = new PointF(x, y);
                    y += node.BodyBounds.Height + paddingY;
                }

                // Marking this column's nodes as placed keeps the upstream search from returning
                // them again.
                allColumnsNodes.UnionWith(nodeLine);
                columns.Add(nodeLine);

                List<SchematicRootNode> nodeLineNext = new List<SchematicRootNode>();
                // The next column is made of the visible SchematicNodes feeding this column's
                // inputs, plus loose nodes remembered for the next column index, inserted at their
                // remembered rows when those rows exist.
                CollectNextSiblings(nodeLine, nodeLineNext, allColumnsNodes, true);
                nodeLineRestCopy = new List<SchematicRootNode>(nodeLineRest);
                foreach (SchematicRootNode looseNode in nodeLineRestCopy)
                {
                    if (looseNode.AutoLayoutColumnIndex == columns.Count)
                    {
                        if (looseNode.AutoLayoutRowIndex != -1 && looseNode.AutoLayoutRowIndex < nodeLineNext.Count)
                            nodeLineNext.Insert(looseNode.AutoLayoutRowIndex, looseNode);
                        else
                            nodeLineNext.Add(looseNode);
                        nodeLineRest.Remove(looseNode);
                    }
                }
                // When nothing feeds this column, all remaining loose nodes move into one further
                // column in their current order with fresh row numbers, so the loop goes on until
                // every loose node is placed.
                if (nodeLineNext.Count == 0)
                {
                    int rowIndex = 0;
                    foreach (SchematicRootNode node in nodeLineRest)
                    {
                        node.AutoLayoutColumnIndex = columns.Count;
                        node.AutoLayoutRowIndex = rowIndex++;
                    }
                    nodeLineNext.AddRange(nodeLineRest);
                    nodeLineRest.Clear();
                }

                nodeLine = nodeLineNext;

                columnIndex++;
                // Hard stop after 101 columns (indexes 0 to 100), whatever is left unplaced.
                if (columnIndex > 100)
                    break;
            }

            // Add orphan nodes to the column they belong to, beofre making the proximity moves
            foreach (SchematicRootNode orphan in OrphanNodes)
            {
                // An orphan joins the column whose X range from columnBounds holds its centre, at
                // the row FindClosestNodeIndex picks by Y, and snaps to that column's X. An orphan
                // outside every column keeps its position and takes no part in the relaxation
                // passes.
                Rectangle orphanBounds = orphan.LocalToView(orphan.BodyBounds);
                int orphanCenterX = orphanBounds.X + orphanBounds.Width / 2;

                for (int i = 0; i < columns.Count; i++)
                {
                    Rectangle columnBound = columnBounds[i];
                    if (orphanCenterX > columnBound.X && orphanCenterX <= columnBound.Right)
                    {
                        // The orphan is inserted into the column before relaxation, so the overlap
                        // pass also pushes it clear of its new neighbours.
                        int index = FindClosestNodeIndex(columns[i], orphan);
                        columns[i].Insert(index, orphan);
                        orphan.Offset = new PointF(columnBound.X, orphan.Offset.Y);
                        break;
                    }
                }
            }

            // Passes alternate direction, top-down on even passes and bottom-up on odd ones, so
            // overlaps are resolved from both ends of each column in turn.
            const int relaxationPassCount = 50;

            // Try to minimize wire direction changes
            for (int k = 0; k < relaxationPassCount; k++)
            {
                foreach (List<SchematicRootNode> column in columns)
                {
                    for (int r = 0; r < column.Count; r++)
                    {
                        SchematicRootNode node = k % 2 == 0 ? column[r] : column[column.Count - r - 1];

                        // heightBias is the vertical distance from this node's output tips down to
                        // the inputs they feed, summed over all wires but divided by the number of
                        // connected outputs. heightBiasInverse is the average distance from this
                        // node's input tips up to their source outputs, per wire;
                        // IndirectInputConnections reaches past hidden nodes. Both stay 0 when
                        // MinimizeWireDistances is off.
                        float heightBias = 0.0f;
                        float heightBiasInverse = 0.0f;
                        if (MinimizeWireDistances)
                        {
                            int connectionCount = 0;
                            foreach (ValueNode output in node.Outputs)
                            {
                                PointF from = output.LocalToView(output.OutputTipPosition);
                                if (output.OutputConnections != null && output.OutputConnections.Count > 0)
                                {
                                    foreach (ValueNode outputConnection in output.OutputConnections)
                                        heightBias += outputConnection.LocalToView(outputConnection.InputTipPosition).Y - from.Y;
                                    connectionCount++;
                                }
                            }
                            if (connectionCount > 0)
                                heightBias /= connectionCount;

                            List<ValueNode> inputs = new List<ValueNode>();
                            CollectDescendantValueNodes(node, true, false, inputs);
                            int inputConnectionCount = 0;
                            foreach (ValueNode input in inputs)
                            {
                                PointF to = input.LocalToView(input.InputTipPosition);
                                ValueNode[] sourceOutputs = input.IndirectInputConnections;
                                if (sourceOutputs != null)
                                {
                                    foreach (ValueNode sourceOutput in sourceOutputs)
                                    {
                                        PointF fromA = sourceOutput.LocalToView(sourceOutput.OutputTipPosition);
                                        heightBiasInverse += fromA.Y - to.Y;
                                        inputConnectionCount++;
                                    }
                                }
                            }
                            if (inputConnectionCount > 0)
                                heightBiasInverse /= inputConnectionCount;
                        }

                        // Only the stronger pull is used, and only a tenth of it per pass: a pull
                        // of 40 units moves the node 4 units, so positions settle gradually over
                        // the fifty passes.
                        float heightBiasCorrect = Math.Abs(heightBiasInverse) > Math.Abs(heightBias) ? heightBiasInverse : heightBias;
                        node.Offset = new PointF(node.Offset.X, node.Offset.Y + heightBiasCorrect * 0.1f);

                        // Make nodes not start over eachother
                        float proximityDelta = FindNodeProximityDelta(column, node, true, paddingY, k);
                        
                        // The overlap shift is added after the wire pull, so overlap removal has
                        // the last word in each pass.
                        node.Offset = new PointF(node.Offset.X, node.Offset.Y + proximityDelta);
                    }
                }
            }
        }

        /// <summary>
        /// Looks through this node's output wires for the connected input whose root sits earliest
        /// in searchIn, the previous column, and returns that input. A wire into a hidden root is
        /// followed through that root's own outputs. Returns null when no wire reaches searchIn.
        /// </summary>
        static ValueNode FindOutputOfNode(List<SchematicRootNode> searchIn, SchematicRootNode node)
        {
            ValueNode result = null;
            foreach (ValueNode output in node.Outputs)
            {
                if (output.OutputConnections != null)
                {
                    int minIndex = int.MaxValue;
                    foreach (ValueNode outputConnection in output.OutputConnections)
                    {
                        if (outputConnection.Root.Visible)
                        {
                            int index = searchIn.IndexOf(outputConnection.Root);
                            if (index != -1 && index < minIndex)
                            {
                                minIndex = index;
                                result = outputConnection;
                            }
                        }
                        else
                            result = FindOutputOfNode(searchIn, outputConnection.Root);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first index i for which the node's Y lies after entry i-1 and at or before
        /// entry i, the slot that keeps the column ordered by Y. With entries at Y 0, 100 and 200
        /// and a node at 150, the result is 2. A node above the first entry or below the last gets
        /// 0. nodeLine must not be empty.
        /// </summary>
        static int FindClosestNodeIndex(List<SchematicRootNode> nodeLine, Node node)
        {
            int index = 0;
            PointF pointPrevious = nodeLine[0].LocalToView(nodeLine[0].Offset);
            PointF point = node.LocalToView(node.Offset);
            for (int i = 1; i < nodeLine.Count; i++)
            {
                PointF pointCurrent = nodeLine[i].LocalToView(nodeLine[i].Offset);
                if (point.Y > pointPrevious.Y && point.Y <= pointCurrent.Y)
                {
                    index = i;
                    break;
                }
                pointPrevious = pointCurrent;
            }
            return index;
        }

        /// <summary>
        /// The docked panels are tested before the base hit test because they are drawn on top of
        /// every other node.
        /// </summary>
        protected override bool HitTest(PointF position, out Node node, out string areaName)
        {
            // Docked panels are in control pixels; undocked ones are ordinary nodes found below.
            if (ShowInternalOutputs && InternalOutputs.IsDockedToView)
            {
                if (HitTest(InternalOutputs, position, out node, out areaName, InternalOutputs.Offset))
                    return true;
            }
            if (ShowInternalInputs && InternalInputs.IsDockedToView)
            {
                if (HitTest(InternalInputs, position, out node, out areaName, InternalInputs.Offset))
                    return true;
            }
            return base.HitTest(position, out node, out areaName);
        }

        /// <summary>
        /// Returns the vertical shift that moves node out of the first column neighbour it
        /// overlaps, or 0 when it overlaps none. Both boxes are taken in view space and grown
        /// vertically by half the gap.
        /// </summary>
        static float FindNodeProximityDelta(List<SchematicRootNode> nodeLine, Node node, bool above, float padding, int iterationIndex)
        {
            Rectangle nodeBounds = node.LocalToView(node.BodyBounds);
            // The cast happens before the division, so a gap of 10 grows each box by 5 above and 5
            // below: half the gap on each side, a full gap between two boxes.
            nodeBounds.Inflate(0, (int)padding / 2);

            for (int i = 0; i < nodeLine.Count; i++)
            {
                SchematicRootNode currentNode = iterationIndex % 2 == 0 ? nodeLine[i] : nodeLine[nodeLine.Count - i - 1];
                if (currentNode == node)
                    continue;
                Rectangle bounds = currentNode.LocalToView(currentNode.BodyBounds);
                bounds.Inflate(0, (int)padding / 2);
                // Only the first overlapping neighbour counts, in the scan order set by the pass
                // index, and the node moves by the smaller of the two shifts that put it just
                // below or just above that neighbour. With the neighbour spanning 0 to 55 and the
                // node 50 to 80, below needs +5 and above needs -80, so the result is +5.
                if (bounds.IntersectsWith(nodeBounds) || bounds.Contains(nodeBounds) || nodeBounds.Contains(bounds))
                {
                    float deltaAbove = bounds.Bottom - nodeBounds.Top;
                    float deltaBelow = bounds.Top - nodeBounds.Bottom;
                    return Math.Abs(deltaAbove) < Math.Abs(deltaBelow) ? deltaAbove : deltaBelow;
                }

            }
            return 0.0f;
        }

        public Color WireColor { get; set; }
        /// <summary>
        /// Builds the same curve DrawWire strokes, but the 30-unit horizontal handles are
        /// multiplied by zoom, because WireHitTest works in zoomed control pixels.
        /// </summary>
        static GraphicsPath GetWire(PointF from, PointF to, float zoom)
        {
            GraphicsPath result = new GraphicsPath();
            result.AddBezier(from, Add(from, new PointF(30.0f * zoom, 0.0f)), Add(to, new PointF(-30.0f * zoom, 0.0f)), to);
            return result;
        }

        /// <summary>
        /// A cubic Bezier that leaves from heading right and enters to from the left, with 30-unit
        /// handles. Antialiasing is switched on for the stroke and the previous mode restored. An
        /// OverflowException thrown while drawing is swallowed, so that wire is skipped.
        /// </summary>
        static void DrawWire(Graphics graphics, Pen pen, PointF from, PointF to)
        {
            SmoothingMode oldSmoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                graphics.DrawBezier(pen, from, Add(from, new PointF(30.0f, 0.0f)), Add(to, new PointF(-30.0f, 0.0f)), to);
            }
            catch (OverflowException)
            {
            }
            graphics.SmoothingMode = oldSmoothingMode;
        }

        /// <summary>
        /// Draws the same curve with a pen whose colour blends from colorFrom to colorTo along the
        /// straight line between the two ends.
        /// </summary>
        static void DrawWire(Graphics graphics, PointF from, PointF to, Color colorFrom, Color colorTo, float thickness)
        {
            SmoothingMode oldSmoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush brush = new LinearGradientBrush(from, to, colorFrom, colorTo))
            using (Pen pen = new Pen(brush, thickness))
                graphics.DrawBezier(pen, from, Add(from, new PointF(30.0f, 0.0f)), Add(to, new PointF(-30.0f, 0.0f)), to);

            graphics.SmoothingMode = oldSmoothingMode;
        }

        /// <summary>
        /// Copies the bitmap's pixels onto graphics at (x, y) with GDI BitBlt and SrcCopy through a
        /// memory device context, so they replace what is underneath without blending.
        /// </summary>
        static void DrawBitmap(Graphics graphics, Bitmap bitmap, int x, int y)
        {
            IntPtr hdc = graphics.GetHdc();
            IntPtr hdcBitmap = Gdi32.CreateCompatibleDC(hdc);
            Gdi32.SelectObject(hdcBitmap, bitmap.GetHbitmap());
            using (Graphics graphicsBitmap = Graphics.FromHdc(hdcBitmap))
            {
                IntPtr hdcBitmapGraphics = graphicsBitmap.GetHdc();
                Gdi32.BitBlt(hdc, x, y, bitmap.Width, bitmap.Height, hdcBitmapGraphics, 0, 0, Gdi32.TernaryRasterOperations.SrcCopy);
                graphicsBitmap.ReleaseHdc(hdcBitmapGraphics);
            }
            Gdi32.SelectObject(hdcBitmap, IntPtr.Zero);
            graphics.ReleaseHdc(hdc);
        }

        /// <summary>
        /// Sizes in pixels used by node layout and text measuring: default node width, expanded and
        /// collapsed image sizes, header text padding, port tip and handle widths, expand button
        /// size and padding, rollup and value padding, and the rollup and value fonts.
        /// </summary>
        private bool showOnlyConnectedPorts = false;
        private int widthNodeDefault = 100;
        private int imageSizeExpanded = 64;
        private int imageSizeCollapsed = 16;
        private int paddingHeaderText = 2;
        private int outputTipWidth = 7;
        private int outputHandleWidth = 5;
        private int expandCollapseButtonSize = 10;
        private int expandCollapseButtonPadding = 2;
        private int shadowOffset = 10;
        private int rollupHeaderPaddingText = 2;
        private Font rollupHeaderFont = new Font("Myriad", 10, GraphicsUnit.Pixel);
        private int rollupHeaderBottomPadding = 0;
        private int valuePaddingText = 4;
        private int valuePaddingControlNode = 2;
        private Font valueFont = new Font("Myriad", 9, GraphicsUnit.Pixel);
        private int inputTipSize = 14;
        private int controlPadding = 2;
        /// <summary>
        /// Brightness values behind the SchematicNodeHeadBackgroundValue and
        /// SchematicNodeControlsBackgroundValue properties.
        /// </summary>
        private float schematicNodeHeadBackgroundValue = 0.9f;
        private float schematicNodeControlsBackgroundValue = 1.0f;

        public bool FillBackground { get; set; }

        /// <summary>
        /// Draws the grid lines in control pixels. The offset modulo the spacing gives the phase of
        /// the first line. With spacing 20 and Offset.X 45, lines fall at view X 5, 25, 45 and so
        /// on, times Zoom. Two extra lines cover the partial cells at both ends, including a
        /// negative phase when the offset is negative.
        /// </summary>
        private void DrawGrid(GraphicsContext graphicsContext)
        {
            using (Pen pen = new Pen(Skin.GridColor))
            {
                float gridOffsetX = Offset.X % Skin.Schematic.GridSpacing;
                float totalWidth = Width / Zoom;
                int amountX = (int)(totalWidth / Skin.Schematic.GridSpacing) + 2;
                for (int i = 0; i < amountX; i++)
                {
                    int x = (int)((gridOffsetX + i * Skin.Schematic.GridSpacing) * Zoom);
                    graphicsContext.Graphics.DrawLine(pen, new Point(x, 0), new Point(x, Height));
                }

                float gridOffsetY = Offset.Y % Skin.Schematic.GridSpacing;
                float totalHeight = Height / Zoom;
                int amountY = (int)(totalHeight / Skin.Schematic.GridSpacing) + 2;
                for (int i = 0; i < amountY; i++)
                {
                    int y = (int)((gridOffsetY + i * Skin.Schematic.GridSpacing) * Zoom);
                    graphicsContext.Graphics.DrawLine(pen, new Point(0, y), new Point(Width, y));
                }
            }
        }

        /// <summary>
        /// Paint order: deferred layout, background and grid, then under the zoom transform the
        /// visible nodes and the wires, then the radar and the docked panels in control pixels,
        /// then the dragged wire and the lasso in view space, and finally the dock highlight.
        /// </summary>
        public override void OnDraw(GraphicsContext graphicsContext, bool drawNodeBounds = false)
        {
            // Deferred automatic layout. Structural changes only set the flag, and the arrangement
            // happens here once, before anything is drawn.
            if (AlwaysAutoLayout && needAutoLayout)
            {
                LayoutNodes();
                needAutoLayout = false;
            }

            Graphics graphics = graphicsContext.Graphics;
            // Images drawn under the zoom transform are scaled without smoothing.
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;

            if (FillBackground)
                graphics.Clear(Skin.BackgroundColor);

            if (Skin.Schematic.ShowGrid)
                DrawGrid(graphicsContext);

            // Captured once. Culling compares each node's body, moved by its Offset, with this
            // view-space rectangle, so nodes fully outside the view are not drawn.
            RectangleF viewBounds = ViewBounds;

            // Draw nodes
            using (graphicsContext.SetTransform(Zoom, Offset))
            {
                if (BackgroundImage != null)
                {
                    // The background image is centred on the view-space origin, so it pans and
                    // scales with the graph.
                    graphics.DrawImageUnscaled(BackgroundImage, new Point(-BackgroundImage.Width / 2, -BackgroundImage.Height / 2));
                }
                // drawNodeBounds replaces normal drawing with bounds-only drawing for every
                // visible node.
                foreach (Node node in OrderedNodes)
                {
                    RectangleF nodeBounds = new RectangleF(node.BodyBounds.X, node.BodyBounds.Y, node.BodyBounds.Width, node.BodyBounds.Height);
                    nodeBounds.X += node.Offset.X;
                    nodeBounds.Y += node.Offset.Y;
                    if (node.Visible && viewBounds.IntersectsWith(nodeBounds))
                    {
                        using (graphicsContext.SetLocalTransform(node.Offset))
                        {
                            if (drawNodeBounds)
                                node.DrawBounds(graphicsContext);
                            else
                                node.DrawInternal(graphicsContext);
                        }
                    }
                }

                // Docked panels are repositioned before wires are drawn, because wire ends on them
                // read the panels' current offsets.
                LayoutInternalPortNodes();

                if (ShowWires)
                {
                    foreach (Node node in OrderedNodes)
                    {
                        if (!node.Visible)
                            continue;
                        if (node is SchematicRootNode)
                        {
                            SchematicRootNode schematicRootNode = (SchematicRootNode)node;
                            // A wire that passes through hidden nodes starts at this node's output
                            // that leads into them.
                            foreach (ValueNode output in schematicRootNode.Outputs ?? new ValueNode[0])
                            {
                                List<ValueNode> visibleOutputConnections = new List<ValueNode>();
                                GetAllVisibleOutputs(output, visibleOutputConnections);
                                foreach (ValueNode visibleOutput in visibleOutputConnections)
                                {
                                    ValueNode from = schematicRootNode.Outputs.Length > 0 && !visibleOutput.Visible ? schematicRootNode.Outputs[0] : output;
                                    DrawWire(graphics, from, visibleOutput);
                                }
                            }
                        }
                    }
                    // Docked InternalOutputs is not in Nodes, so its wires are drawn here. Each
                    // wire starts at the input's actual connection, which is not output itself
                    // when the path runs through hidden nodes.
                    if (ShowInternalOutputs && InternalOutputs.Nodes != null && InternalOutputs.IsDockedToView)
                    {
                        foreach (ValueNode output in InternalOutputs.Nodes)
                        {
                            List<ValueNode> visibleOutputConnections = new List<ValueNode>();
                            GetAllVisibleOutputs(output, visibleOutputConnections);
                            foreach (ValueNode visibleOutput in visibleOutputConnections)
                            {
                                DrawWire(graphics, visibleOutput.InputConnection, visibleOutput);
                            }
                        }
                    }
                }

            }

            // The radar is drawn outside the view transform, in control pixels, above nodes and
            // wires.
            if (EnableRadar)
                DrawRadar(graphics);

            // Draw input and output ports after wires, so that they hilight completely
            if (ShowInternalOutputs && InternalOutputs.IsDockedToView)
            {
                using (graphicsContext.SetLocalTransform(InternalOutputs.Offset))
                {
                    if (drawNodeBounds)
                        InternalOutputs.DrawBounds(graphicsContext);
                    else
                        InternalOutputs.DrawInternal(graphicsContext);
                }
            }
            if (ShowInternalInputs && InternalInputs.IsDockedToView)
            {
                using (graphicsContext.SetLocalTransform(InternalInputs.Offset))
                {
                    if (drawNodeBounds)
                        InternalInputs.DrawBounds(graphicsContext);
                    else
                        InternalInputs.DrawInternal(graphicsContext);
                }
            }

            // Dragged wires and the lasso go back into view space. The mouse position is converted
            // with the same rule as ControlToView: divide by Zoom, then subtract Offset.
            int portTipSize = Skin.Schematic.InputTipSize;
            using (graphicsContext.SetTransform(Zoom, Offset))
            {
                // Wires in the process of being created through dragging
                if (DraggedOutput != null)
                {
                    PointF from = GetOutputTipPosition(DraggedOutput);
                    PointF to = new PointF(LastMousePosition.X / Zoom - Offset.X, LastMousePosition.Y / Zoom - Offset.Y);
                    // Alpha follows the source root's opacity, or 1 when the output has no root:
                    // opacity 0.5 gives alpha 127.
                    using (Pen pen = new Pen(Color.FromArgb((int)((DraggedOutput.Root != null ? DraggedOutput.Root.Opacity : 1.0f) * 255.0f), Skin.Schematic.WireColors.DraggedColor), Skin.Schematic.WireThickness))
                        DrawWire(graphics, pen, from, to);

                    if (Skin.Schematic.DrawDraggedWireTip)
                        using (SolidBrush brush = new SolidBrush(Skin.Schematic.WireColors.DraggedColor))
                            graphics.FillEllipse(brush, to.X - portTipSize / 2, to.Y - portTipSize / 2, portTipSize, portTipSize);
                }
                else if (DraggedInput != null)
                {
                    PointF from = GetInputTipPosition(DraggedInput);
                    PointF to = new PointF(LastMousePosition.X / Zoom - Offset.X, LastMousePosition.Y / Zoom - Offset.Y);
                    // Drawn from the pointer to the input, so the curve leaves the pointer heading
                    // right and enters the input from the left, the same shape as a finished wire.
                    using (Pen pen = new Pen(Color.FromArgb((int)(DraggedInput.Root.Opacity * 255.0f), Color.Yellow), Skin.Schematic.WireThickness))
                        DrawWire(graphics, pen, to, from);

                    if (Skin.Schematic.DrawDraggedWireTip)
                        using (SolidBrush brush = new SolidBrush(Skin.Schematic.WireColors.DraggedColor))
                            graphics.FillEllipse(brush, to.X - portTipSize / 2, to.Y - portTipSize / 2, portTipSize, portTipSize);
                }

                // Lasso selection
                if (DraggingSelection)
                {
                    using (Pen pen = new Pen(Skin.Schematic.SelectionLassoSystemColor))
                    {
                        pen.DashStyle = DashStyle.Dash;
                        // The lasso's first corner uses the offset captured at mouse down, so it
                        // stays anchored to the same graph point if the view pans during the drag.
                        graphics.DrawRectangle(pen, Utilities.RectangleContaining(ControlToView(MouseDownPosition, mouseDownOffset), ControlToView(LastMousePosition)));
                    }
                }
            }

            // While a port panel is being moved, a dark translucent strip (alpha 100) fills its
            // dock strip at the left or right edge once the cursor is inside it, showing that a
            // release there docks the panel.
            using (SolidBrush hilightBrush = new SolidBrush(Color.FromArgb(100, Color.Black)))
            {
                if (isMovingInternalOutputs && IsCoordinateWithinInternalOutputsDockRectangle(PointToClient(Cursor.Position)))
                    graphics.FillRectangle(hilightBrush, new Rectangle(0, 0, InternalPortDockWidth, Height));

                if (isMovingInternalInputs && IsCoordinateWithinInternalInputsDockRectangle(PointToClient(Cursor.Position)))
                    graphics.FillRectangle(hilightBrush, new Rectangle(Width - InternalPortDockWidth, 0, InternalPortDockWidth, Height));
            }
            base.OnDraw(graphicsContext, drawNodeBounds);
        }

        /// <summary>
        /// Width in control pixels of the edge strips where a moved panel docks: the left strip for
        /// InternalOutputs and the right strip for InternalInputs.
        /// </summary>
        private const int InternalPortDockWidth = 50;
        private bool isMovingInternalOutputs = false;
        private bool isMovingInternalInputs = false;

        /// <summary>
        /// True for control X in the left strip, 0 to 49.
        /// </summary>
        private bool IsCoordinateWithinInternalOutputsDockRectangle(Point coordinate)
        {
            return coordinate.X < InternalPortDockWidth;
        }

        /// <summary>
        /// True for control X strictly inside the right strip. On an 800-wide control that is X 751
        /// and above.
        /// </summary>
        private bool IsCoordinateWithinInternalInputsDockRectangle(Point coordinate)
        {
            return coordinate.X > Width - InternalPortDockWidth;
        }

        /// <summary>
        /// Lays out the docked panels and centres them vertically, InternalOutputs against the left
        /// edge and InternalInputs against the right edge, in control pixels. A 200-high panel in a
        /// 600-high control sits at Y 200.
        /// </summary>
        public void LayoutInternalPortNodes()
        {
            if (ShowInternalOutputs && InternalOutputs.IsDockedToView)
            {
                InternalOutputs.LayoutNodes();
                InternalOutputs.Offset = new PointF(0.0f, (Height - InternalOutputs.Height) / 2);
            }
            if (ShowInternalInputs && InternalInputs.IsDockedToView)
            {
                InternalInputs.LayoutNodes();
                InternalInputs.Offset = new PointF(Width - InternalInputs.Width, (Height - InternalInputs.Height) / 2);
            }
        }

        /// <summary>
        /// Collects, for all of node's outputs, every input on a visible root reachable through
        /// chains of hidden roots.
        /// </summary>
        static void GetAllVisibleOutputs(SchematicRootNode node, List<ValueNode> destination)
        {
            if (node.Outputs != null)
            {
                foreach (ValueNode output in node.Outputs)
                    GetAllVisibleOutputs(output, destination);
            }
        }
        /// <summary>
        /// A wire into a hidden root is followed through all of that root's outputs, so destination
        /// receives only inputs whose root is visible. The hidden root is cast to SchematicNode to
        /// follow it.
        /// </summary>
        static void GetAllVisibleOutputs(ValueNode output, List<ValueNode> destination)
        {
            if (output.OutputConnections != null)
            {
                foreach (ValueNode outputConnection in output.OutputConnections)
                {
                    if (outputConnection.Root.Visible)
                        destination.Add(outputConnection);
                    else
                        GetAllVisibleOutputs((SchematicNode)outputConnection.Root, destination);
                }
            }
        }

        /// <summary>
        /// Control pixels to view space: divide by Zoom, subtract Offset, then truncate to int. At
        /// Zoom 2 and Offset (100,50), pixel (400,300) maps to (100,100).
        /// </summary>
        protected Point ControlToView(Point p)
        {
            return new Point((int)(p.X / Zoom - Offset.X), (int)(p.Y / Zoom - Offset.Y));
        }
        protected Point ControlToView(PointF p)
        {
            return ControlToView(p, Offset);
        }
        /// <summary>
        /// Takes an explicit offset so callers can convert with the offset captured at mouse down.
        /// </summary>
        protected Point ControlToView(PointF p, PointF offset)
        {
            return new Point((int)((p.X) / Zoom - offset.X), (int)((p.Y) / Zoom - offset.Y));
        }

        /// <summary>
        /// Supplies node pictures on demand. ValidateImage calls OnRequestImage with the node's
        /// image area size, and the returned image becomes the node's Image. With no handler the
        /// image stays null.
        /// </summary>
        public event Func<SchematicNode, Size, System.Drawing.Image> RequestImage;
        protected virtual void OnRequestImage(SchematicNode node, ref System.Drawing.Image image, Size size)
        {
            if (RequestImage != null)
                image = RequestImage(node, size);
        }

        /// <summary>
        /// Feeds the n.HasImage parameter in SchematicNode.CollectParameters.
        /// </summary>
        protected virtual bool NodeHasImage(SchematicNode node)
        {
            return node.Image != null;
        }

        /// <summary>
        /// Finds where a wire leaves an output, in the view space used for drawing wires.
        /// </summary>
        PointF GetOutputTipPosition(ValueNode output)
        {
            // When the output sits inside a collapsed node, the wire starts at that ancestor's
            // collapsed tip, the right middle of its body or header, instead of at the hidden
            // port.
            Node collapsedAncestor = output.GetCollasedAncestor();
            PointF result = new PointF(0, 0);
            if (collapsedAncestor != null)
            {
                if (collapsedAncestor is SchematicRootNode)
                    result = collapsedAncestor.LocalToView(((SchematicRootNode)collapsedAncestor).CollapsedOutputsTipPosition);
                else if (collapsedAncestor is RollupNode)
                    result = collapsedAncestor.LocalToView(((RollupNode)collapsedAncestor).CollapsedOutputsTipPosition);
            }
            else
                result = output.LocalToView(output.OutputTipPosition);

            // Docked InternalOutputs is placed in control pixels. Dividing by Zoom and subtracting
            // Offset puts the tip into view space, where wires are drawn.
            if (output.Root is InternalOutputsNode && ((InternalOutputsNode)output.Root).IsDockedToView)
                result = Subtract(Divide(result, Zoom), Offset);

            return result;
        }

        /// <summary>
        /// Chooses where a wire enters an input. The options are the docked input panel's own tip
        /// (or its collapsed tip), the root's collapsed tip when the root is collapsed or the port
        /// is filtered out, a collapsed rollup's header tip, or the port's own tip. Docked
        /// positions are converted from control pixels with /Zoom - Offset; the others are shifted
        /// by -Offset.
        /// </summary>
        PointF GetInputTipPosition(ValueNode input)
        {
            PointF result;
            if (input.Root is InternalInputsNode && ((InternalInputsNode)input.Root).IsDockedToView)
            {
                if (input.Root.Collapsed)
                    result = input.Root.LocalToView(((InternalInputsNode)input.Root).CollapsedInputsTipPosition);
                else
                    result = input.LocalToView(input.InputTipPosition);
            }
            else if (input.Root.Collapsed || !IsVisible(input))
            {
                result = new PointF(0, 0);
                if (input.Root != null)
                    result = input.Root.LocalToControl(input.Root.CollapsedInputsTipPosition);
            }
            else if (input.Parent is RollupNode && ((RollupNode)input.Parent).Collapsed)
                result = input.Parent.LocalToControl(((RollupNode)input.Parent).CollapsedInputsTipPosition);
            else
                result = input.LocalToControl(input.InputTipPosition);
            if (input.Root is InternalInputsNode && ((InternalInputsNode)input.Root).IsDockedToView)
                result = Subtract(Divide(result, Zoom), Offset);
            else
                result = Subtract(result, Offset);

            return result;
        }

        /// <summary>
        /// Draws one finished wire with a colour gradient from its output end to its input end.
        /// </summary>
        void DrawWire(Graphics graphics, ValueNode output, ValueNode input)
        {
            SchematicRootNode fromRoot = output.Root;
            PointF from = GetOutputTipPosition(output);
            PointF to = GetInputTipPosition(input);

            // The output end uses the normal colour unless the output sets WireColor. The input
            // end uses the read-only colour for inputs that cannot be set, and the input's own
            // WireColor when one is set.
            Color outputColor = Skin.Schematic.WireColors.NormalColor;
            Color inputColor = input.IsSettable ? Skin.Schematic.WireColors.NormalColor : Skin.Schematic.WireColors.ReadOnlyColor;
            if (!input.WireColor.IsEmpty)
                inputColor = input.WireColor;
            inputColor = Color.FromArgb((int)(Math.Min(input.Root.Opacity, fromRoot.Opacity) * 255.0f), inputColor);
            if (!output.WireColor.IsEmpty)
                outputColor = output.WireColor;

            // A wire whose input is really connected to a different root is a link routed through
            // hidden nodes. Both of its ends fade to alpha 0.3 (76) and the stroke is dashed;
            // other wires take each end root's opacity.
            bool isWireHidden = input.InputConnection.Root != fromRoot;
            Color outputColorFinal = Color.FromArgb((int)((isWireHidden ? 0.3f : fromRoot.Opacity) * 255.0f), outputColor);
            Color inputColorFinal = Color.FromArgb((int)((isWireHidden ? 0.3f : input.Root.Opacity) * 255.0f), inputColor);

            // The gradient runs along the straight line between the ends, stretched 5 units past
            // each end so that the end colours are solid at the tips. When from equals to, the
            // direction is NaN, and a solid brush is used instead.
            PointF direction = new PointF(to.X - from.X, to.Y - from.Y);
            float directionLength = (float)Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
            direction.X /= directionLength;
            direction.Y /= directionLength;
            PointF gradientFrom = new PointF(from.X - direction.X * 5.0f, from.Y - direction.Y * 5.0f);
            PointF gradientTo = new PointF(to.X + direction.X * 5.0f, to.Y + direction.Y * 5.0f);
            using (Brush brush = from != to ? (Brush)new LinearGradientBrush(gradientFrom, gradientTo, outputColorFinal, inputColorFinal) : new SolidBrush(outputColorFinal))
            using (Pen pen = new Pen(brush, Skin.Schematic.WireThickness))
            {
                if (isWireHidden)
                    pen.DashStyle = DashStyle.Dash;
                DrawWire(graphics, pen, from, to);
            }
        }

        /// <summary>
        /// The selection is copied before the base clears it, so each formerly selected node's root
        /// can still be repainted without its highlight. The loop casts each node to
        /// SchematicViewNode.
        /// </summary>
        protected override void OnClearSelection()
        {
            Node[] selectedNodesCopy = new Node[Selection.Count];
            Selection.CopyTo(selectedNodesCopy, 0);
            base.OnClearSelection();
            foreach (SchematicViewNode node in selectedNodesCopy)
            {
                if (node.Root != null)
                    node.Root.InvalidateImageBuffer();
            }
        }

        /// <summary>
        /// Returns the first input whose wire passes under location, or null. Only visible roots
        /// and visible inputs are tested, in the order of Nodes and their outputs.
        /// </summary>
        protected ValueNode WireHitTest(Point location)
        {
            foreach (SchematicRootNode node in Nodes)
            {
                if (!node.Visible)
                    continue;
                if (node.Outputs != null)
                {
                    foreach (ValueNode output in node.Outputs)
                    {
                        if (output.OutputConnections != null)
                        {
                            // Both ends are taken in control coordinates and scaled by Zoom, and
                            // the curve's handles are scaled too, so the tested path lines up with
                            // the drawn wire in pixels.
                            PointF from = output.LocalToControl(output.OutputTipPosition);
                            from.X *= Zoom;
                            from.Y *= Zoom;
                            foreach (ValueNode input in output.OutputConnections)
                            {
                                if (!input.Visible)
                                    continue;
                                PointF to;
                                if (input.Root is SchematicNode && input.Root.Collapsed)
                                    to = input.Root.LocalToControl(((SchematicNode)input.Root).CollapsedInputsTipPosition);
                                else if (input.Parent is RollupNode && ((RollupNode)input.Parent).Collapsed)
                                    to = input.Parent.LocalToControl(((RollupNode)input.Parent).CollapsedInputsTipPosition);
                                else
                                    to = input.LocalToControl(input.InputTipPosition);
                                to.X *= Zoom;
                                to.Y *= Zoom;
                                using (GraphicsPath path = GetWire(from, to, Zoom))
                                {
                                    using (Pen pen = new Pen(Color.Black, 4.0f))
                                    {
                                        // Widening with a 4-pixel pen turns the curve into a band
                                        // about 4 pixels wide, so a click only needs to land near
                                        // the wire.
                                        path.Widen(pen);
                                    }
                                    if (path.IsVisible(location))
                                        return input;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// DraggedOutput is set while a wire is dragged from an output, and DraggedInput while one
        /// is dragged from an input. OnEndDraggingWire clears both.
        /// </summary>
        public ValueNode DraggedOutput { get; private set; }
        public ValueNode DraggedInput { get; private set; }

        /// <summary>
        /// Starts a wire drag: records the held port, sets each port's compatibility flag for it,
        /// then invalidates every node so the flags show.
        /// </summary>
        protected virtual void OnBeginDraggingWire(ValueNode node, ValueNode.PortType port)
        {
            switch (port)
            {
                case ValueNode.PortType.Output:
                    DraggedOutput = node;
                    break;
                case ValueNode.PortType.Input:
                    DraggedInput = node;
                    break;
            }
            foreach (SchematicRootNode rootNode in Nodes)
            {
                switch (port)
                {
                    // With an input held, outputs are marked compatible if they could feed it, and
                    // other inputs are marked compatible if the held input's wire could move onto
                    // them (an Input-to-Input move).
                    case ValueNode.PortType.Input:
                        if (rootNode.Outputs != null)
                        {
                            foreach (ValueNode output in rootNode.Outputs)
                                output.IsOutputCompatible = CanConnectNodes(output, DraggedInput, ValueNode.PortType.Output, ValueNode.PortType.Input);
                        }
                        if (rootNode.Inputs != null)
                        {
                            foreach (ValueNode input in rootNode.Inputs)
                            {
                                if (DraggedInput != input)
                                    input.IsInputCompatible = CanConnectNodes(DraggedInput, input, ValueNode.PortType.Input, ValueNode.PortType.Input);
                            }
                        }
                        break;
                    // With an output held, only inputs are marked; outputs keep their flags.
                    case ValueNode.PortType.Output:
                        if (rootNode.Inputs != null)
                        {
                            foreach (ValueNode input in rootNode.Inputs)
                                input.IsInputCompatible = CanConnectNodes(DraggedOutput, input, ValueNode.PortType.Output, ValueNode.PortType.Input);
                        }
                        break;
                }
            }
            // Docked panels are outside Nodes, so they are updated here: the outputs panel only
            // when an input is held, the inputs panel only when an output is held. Both are
            // redrawn in either case.
            if (ShowInternalOutputs && InternalOutputs.IsDockedToView)
            {
                switch (port)
                {
                    case ValueNode.PortType.Input:
                        foreach (ValueNode output in InternalOutputs.Outputs)
                            output.IsOutputCompatible = CanConnectNodes(output, DraggedInput, ValueNode.PortType.Output, ValueNode.PortType.Input);
                        break;
                }
                InternalOutputs.InvalidateLayout();
                InternalOutputs.InvalidateImageBuffer();
            }
            if (ShowInternalInputs && InternalInputs.IsDockedToView)
            {
                switch (port)
                {
                    case ValueNode.PortType.Output:
                        foreach (ValueNode input in InternalInputs.Nodes)
                            input.IsInputCompatible = CanConnectNodes(DraggedOutput, input, ValueNode.PortType.Output, ValueNode.PortType.Input);
                        break;
                }
                InternalInputs.InvalidateLayout();
                InternalInputs.InvalidateImageBuffer();
            }
            InvalidateAllNodesImageBuffers();
        }
        /// <summary>
        /// Ends a wire drag by setting every compatibility flag back to true, docked panels
        /// included, redrawing all nodes and clearing both dragged ports.
        /// </summary>
        protected virtual void OnEndDraggingWire(ValueNode node, ValueNode.PortType port)
        {
            foreach (SchematicRootNode rootNode in Nodes)
            {
                if (rootNode.Outputs != null)
                {
                    foreach (ValueNode output in rootNode.Outputs)
                        output.IsOutputCompatible = true;
                }
                if (rootNode.Inputs != null)
                {
                    foreach (ValueNode input in rootNode.Inputs)
                        input.IsInputCompatible = true;
                }
            }
            if (ShowInternalOutputs && InternalOutputs.IsDockedToView)
            {
                foreach (ValueNode output in InternalOutputs.Outputs)
                    output.IsOutputCompatible = true;
                InternalOutputs.InvalidateLayout();
                InternalOutputs.InvalidateImageBuffer();
            }
            if (ShowInternalInputs && InternalInputs.IsDockedToView)
            {
                foreach (ValueNode input in InternalInputs.Nodes)
                    input.IsInputCompatible = true;
                InternalInputs.InvalidateLayout();
                InternalInputs.InvalidateImageBuffer();
            }
            InvalidateAllNodesImageBuffers();
            DraggedOutput = null;
            DraggedInput = null;
        }

        /// <summary>
        /// Mouse-gesture state: the nodes being resized with their sizes at press time, each moved
        /// node's offset from the pointer, the offset at press time, the node pressed on, and
        /// whether a Ctrl+Alt middle-drag zoom is in progress.
        /// </summary>
        private SchematicNode[] resizedNodes = null;
        private Size[] resizedNodesInitialSizes = null;
        private Dictionary<SchematicRootNode, PointF> originalMovedNodesOffsets = new Dictionary<SchematicRootNode, PointF>();
        private PointF mouseDownOffset = new Point();
        private Node nodeUnderMouseDown = null;
        private bool zoomingNodes = false;

        /// <summary>
        /// Routes a press to the radar, a capturing control, the top menu bar, or the node under
        /// the pointer, in that order, and records where, when and with which button the press
        /// began.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The radar takes the press first. When OnRadarMouseDown starts a radar drag or
            // resize, the press goes no further.
            if (IsPointInsideRadar(e.Location))
            {
                OnRadarMouseDown(e);
                if (radarMouseDown)
                    return;
            }

            base.OnMouseDown(e);

            if (NodeMouseCapture != null)
                return;

            if (HitTestTopMenuBar(e.Location))
                return;

            Node node;
            string areaName;
            bool nodeHit = HitTest(e.Location, out node, out areaName);

            switch (e.Button)
            {
                case MouseButtons.Left:
                    if (!nodeHit)
                    {
                        // Ctrl or Alt keeps the current selection, so the lasso adds nodes to it
                        // or removes them.
                        if (!Utilities.ControlPressed && !Utilities.AltPressed)
                        {
                            Selection.Clear();
                        }
                        DraggingSelection = true;
                    }
                    Invalidate();
                    break;
                case MouseButtons.Middle:
                    PanningView = true;
                    break;
                // A right press cancels whatever is in progress: a wire drag ends, and a node drag
                // or lasso stops.
                case MouseButtons.Right:
                    if (DraggedInput != null || DraggedOutput != null)
                    {
                        OnEndDraggingWire(DraggedInput != null ? DraggedInput : DraggedOutput, DraggedInput != null ? ValueNode.PortType.Input : ValueNode.PortType.Output);
                    }
                    // A right press during a middle-button pan cancels the pan: zoom and offset go
                    // back to their values at the middle press.
                    if (PanningView)
                    {
                        Zoom = originalZoom;
                        Offset = mouseDownOffset;
                        this.PanningView = false;
                        IsMouseDown = false;
                        return;
                    }

                    DraggingNodes = false;
                    DraggingSelection = false;
                    IsMouseDown = false;
                    InvalidateAllNodesImageBuffers();
                    Invalidate();
                    break;
            }
            
            if (ShowToolTips)
                ResetToolTip();
            // originalZoom is the base that ZoomAt adds to, so a Ctrl+Alt middle drag zooms
            // relative to the zoom at the press.
            originalZoom = Zoom;
            if (nodeHit)
            {
                nodeUnderMouseDown = node;
                OnNodeMouseDown(node, areaName, e);
            }

            MouseDownPosition = e.Location;
            MouseDownButton = e.Button;
            // The offset at the press anchors panning and the lasso's first corner.
            this.mouseDownOffset = this.Offset;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Hovering the radar's button square shows a show/hide tooltip and skips all other
            // handling.
            if (EnableRadar && RadarButtonRectangle.Contains(e.Location))
            {
                ProcessToolTip(ShowRadar ? Strings.HideRadar : Strings.ShowRadar);
                return;
            }

            if (NodeMouseCapture != null)
                return;

            if (radarMouseDown)
            {
                OnRadarMouseMove(e);
                return;
            }

            LastMousePosition = e.Location;
            // Without a pressed button or a wire drag there is nothing to update.
            if (!IsMouseDown && DraggedInput == null && DraggedOutput == null)
                return;

            switch (MouseDownButton)
            {
                case MouseButtons.Left:
                    // A press on an output tip becomes a wire drag only once the pointer has moved
                    // more than 5 pixels, so a plain click on the tip starts none.
                    if (DraggedOutput == null && mouseDownOutputNode != null && NodeView.Distance(MouseDownPosition, e.Location) > 5.0f)
                        OnBeginDraggingWire(mouseDownOutputNode, ValueNode.PortType.Output);

                    // While a wire is held, hovering a collapsed node starts its expansion timer;
                    // moving off every node resets the timer.
                    if (DraggedInput != null || DraggedOutput != null)
                    {
                        Node hitNode;
                        string hitNodeAreaName;
                        if (HitTest(e.Location, out hitNode, out hitNodeAreaName))
                        {
                            if (hitNode.Collapsed)
                                BeginExpansionTimer(hitNode);
                        }
                        else
                        {
                            ResetExpansionTimer();
                        }
                    }
                    else if (MovableNodes && Selection.Count > 0 && originalMovedNodesOffsets.Count > 0 && DraggingNodes)
                    {
                        ResetRenaming();
                        // Each moved node is placed at the pointer in view space minus the gap
                        // cached at the press, so it keeps its distance from the pointer. Column
                        // and row indexes are reset to -1, so the next automatic layout places the
                        // node by position.
                        foreach (KeyValuePair<SchematicRootNode, PointF> pair in originalMovedNodesOffsets)
                        {
                            PointF delta = pair.Value;
                            pair.Key.Offset = new PointF(e.X / Zoom - delta.X - Offset.X, e.Y / Zoom - delta.Y - Offset.Y);
                            if (pair.Key is SchematicNode)
                            {
                                SchematicNode schematicNode = (SchematicNode)pair.Key;
                                schematicNode.AutoLayoutColumnIndex = schematicNode.AutoLayoutRowIndex = -1;
                            }
                        }
                    }
                    else if (MouseDownValueNode != null && MouseDownValueNode.HasInputPort && MouseDownValueNode.IsSettable && e.Location.X - MouseDownPosition.X < -10 && Math.Abs(e.Location.Y - MouseDownPosition.Y) < 8)
                    {
                        // A press on a value node, dragged more than 10 pixels left while staying
                        // within 8 pixels vertically, starts an input wire drag if the port has an
                        // input and can be set. Dragged right instead, it starts an output wire
                        // drag.
                        OnBeginDraggingWire(MouseDownValueNode, ValueNode.PortType.Input);
                        MouseDownValueNode = null;
                    }
                    else if (MouseDownValueNode != null && MouseDownValueNode.HasOutputPort && e.Location.X - MouseDownPosition.X > 10 && Math.Abs(e.Location.Y - MouseDownPosition.Y) < 8)
                    {
                        OnBeginDraggingWire(MouseDownValueNode, ValueNode.PortType.Output);
                        MouseDownValueNode = null;
                    }
                    else
                    {
                        // Otherwise, a move of more than 10 pixels with a selection and no Ctrl
                        // starts an OLE drag of the selected nodes, unless nodes are being
                        // resized.
                        if (AllowDrag && resizedNodes == null && NodeView.Distance(e.Location, MouseDownPosition) > 10.0f && Selection.Count > 0 && (ModifierKeys & Keys.Control) != Keys.Control)
                            DoDragDrop(new DragContext(this, Selection.ToArray()), DragDropEffects.All);
                    }
                    break;
                case MouseButtons.Middle:
                    if (ModifierKeys == (Keys.Control | Keys.Alt))
                    {
                        if (IsZoomable)
                        {
                            // A Ctrl+Alt middle drag zooms around the press point. Each pixel
                            // upward adds 0.01 to the zoom at press time, so 50 pixels up turns
                            // 1.0 into 1.5 before clamping.
                            ZoomAt(MouseDownPosition, (MouseDownPosition.Y - e.Location.Y) * 0.01f);
                            zoomingNodes = true;
                        }
                    }
                    else
                    {
                        // Panning sets the offset to its press-time value plus the pointer travel
                        // in view units: a 100-pixel drag at Zoom 2 moves the offset by 50.
                        if (IsPannable)
                            Offset = new PointF(mouseDownOffset.X + (e.Location.X - MouseDownPosition.X) / Zoom, mouseDownOffset.Y + (e.Location.Y - MouseDownPosition.Y) / Zoom);
                    }
                    break;
            }

            if (resizedNodes != null)
            {
                // Resize deltas are in view units. Each resized node is sized from its own size at
                // press time, so repeated moves do not add up.
                int deltaX = (int)((e.X - MouseDownPosition.X) / Zoom);
                int deltaY = (int)((e.Y - MouseDownPosition.Y) / Zoom);
                for (int i = 0; i < resizedNodes.Length; i++)
                    ResizeNode(resizedNodes[i], resizedNodesInitialSizes[i].Width, resizedNodesInitialSizes[i].Height, deltaX, deltaY);
            }

            Invalidate();
        }

        private ValueNode MouseDownValueNode { get; set; }
        private ValueNode mouseDownOutputNode = null;

        /// <summary>
        /// Finishes the gesture that OnMouseDown began: radar drag, lasso, node mouse-up, auto
        /// layout after a move, zoom cleanup, wire drop and resize.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (NodeMouseCapture != null)
                return;

            if (radarMouseDown)
            {
                OnRadarMouseUp(e);
                if (radarMouseDown)
                    return;
            }

            if (DraggingSelection)
            {
                // The lasso rectangle is built in the same space as the LocalToControl node bounds
                // by adding Offset back to the view positions. With Alt, touched nodes are removed
                // from the selection; otherwise they are added.
                Rectangle selectionBounds = Utilities.RectangleContaining(Add(Offset, ControlToView(MouseDownPosition, mouseDownOffset)), Add(Offset, ControlToView(LastMousePosition)));
                foreach (Node node in Nodes)
                {
                    if (node.Visible && IsVisible(node) && selectionBounds.IntersectsWith(node.LocalToControl(node.BodyBounds)))
                    {
                        if (Utilities.AltPressed)
                            Selection.Remove(node);
                        else
                            Selection.Add(node);
                        node.InvalidateImageBuffer();
                    }
                }
                OnNodeSelectionChanged();
                DraggingSelection = false;
                Invalidate();
            }

            // Read before OnNodeMouseUp, which clears DraggingNodes.
            bool needNodeAutolayout = this.DraggingNodes;

            Node hitNode;
            string areaName;

            bool isAnyNodeHit = HitTest(e.Location, out hitNode, out areaName);
            if (isAnyNodeHit)
                OnNodeMouseUp(hitNode, areaName, e);
            // The node pressed on also gets a mouse-up, with no area name, when the release lands
            // elsewhere, so it can end a move it began.
            if (nodeUnderMouseDown != null && nodeUnderMouseDown != hitNode)
                OnNodeMouseUp(nodeUnderMouseDown, null, e);

            nodeUnderMouseDown = null;

            if (AlwaysAutoLayout & needNodeAutolayout)
            {
                AutoLayoutInvalidate();
                Invalidate();
            }

            if (zoomingNodes)
            {
                foreach (Node node in Nodes)
                {
                    node.InvalidateImageBuffer();
                }
                Invalidate();
            }
            zoomingNodes = false;

            IsMouseDown = false;
            PanningView = false;

            // Releasing a wire over empty space reports the drag with the other end null.
            // OnNodeConnect uses this to toggle the port's pinned visibility when only connected
            // ports are shown.
            if (DraggedInput != null && !isAnyNodeHit)
            {
                NodeConnect(null, DraggedInput, ValueNode.PortType.Output, ValueNode.PortType.Input);
            }
            else if (DraggedOutput != null && !isAnyNodeHit)
            {
                NodeConnect(DraggedOutput, null, ValueNode.PortType.Output, ValueNode.PortType.Input);
            }

            bool needInvalidate = DraggedOutput != null || DraggedInput != null;
            if (DraggedOutput != null)
            {
                OnEndDraggingWire(DraggedOutput, ValueNode.PortType.Output);
            }
            if (DraggedInput != null)
            {
                OnEndDraggingWire(DraggedInput, ValueNode.PortType.Input);
            }
            if (needInvalidate)
            {
                Invalidate();
            }

            // Resized nodes get their images invalidated and an automatic layout request through
            // OnNodeResized.
            if (resizedNodes != null)
                OnNodeResized(resizedNodes);

            resizedNodes = null;

            mouseDownOutputNode = null;
        }

        private float originalZoom = 1.0f;
        /// <summary>
        /// Wheel zoom scales with the current zoom: one 120 notch adds 120 * 0.002 * Zoom, which is
        /// 24 percent, around the pointer.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);

            if (IsZoomable)
            {
                originalZoom = Zoom;
                ZoomAt(e.Location, e.Delta * 0.002f * originalZoom);
                InvalidateNodeImageBuffers();
                Invalidate();
            }
        }

        /// <summary>
        /// Width always follows the drag. Head height follows only while the image is expanded, so
        /// an image-collapsed node keeps its compact header.
        /// </summary>
        static void ResizeNode(SchematicNode node, int initialWidth, int initialHeight, int deltaX, int deltaY)
        {
            node.Width = initialWidth + deltaX;
            if (!node.IsImageCollapsed)
                node.HeadHeight = initialHeight + deltaY;
            node.InvalidateLayout();
            node.InvalidateImageBuffer();
        }

        /// <summary>
        /// A double click on a control node goes only to that control, with capture requested by
        /// default. If the control clears Capture, mouse capture is released; if it sets
        /// Invalidate, its parent's root is redrawn. Other double clicks go to the base handler.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            Node node;
            string areaName;
            if (HitTest(e.Location, out node, out areaName))
            {
                if (node is Controls.Control)
                {
                    Controls.Control control = (Controls.Control)node;
                    Controls.Control.ControlArguments args = new Controls.Control.ControlArguments();
                    args.Capture = true;
                    args.Invalidate = false;
                    control.OnMouseDoubleClick(e, args);
                    if (!args.Capture)
                        NodeMouseCapture = null;
                    if (args.Invalidate)
                    {
                        ((SchematicViewNode)control.Parent).Root.InvalidateImageBuffer();
                        Invalidate();
                    }
                    return;
                }
            }
            base.OnMouseDoubleClick(e);
        }

        public bool CollapseImageOnDoubleClick { get; set; }
        /// <summary>
        /// Flips the image state of node. When node is selected, every other selected SchematicNode
        /// that allows it gets the same new state, not its own flipped state.
        /// </summary>
        void ToggleSchematicNodeImageCollapsed(SchematicNode node)
        {
            bool newValue = !node.IsImageCollapsed;
            node.IsImageCollapsed = newValue;
            if (Selection.Contains(node))
            {
                foreach (SchematicNode selectedNode in Selection.OfType<SchematicNode>())
                {
                    if (selectedNode != node && selectedNode.IsImageCollapsable)
                    {
                        selectedNode.IsImageCollapsed = newValue;
                    }
                }
            }
            AutoLayoutInvalidate();
            Invalidate();
        }

        protected override void OnNodeMouseDoubleClick(Node node, string areaName, MouseEventArgs e)
        {
            node.OnMouseDoubleClick(areaName, e);
            base.OnNodeMouseDoubleClick(node, areaName, e);
        }
        /// <summary>
        /// Control nodes get the press directly and may capture the mouse; any other node gets its
        /// own OnMouseDown.
        /// </summary>
        protected virtual void OnNodeMouseDown(Node node, string areaName, MouseEventArgs e)
        {
            if (node is Controls.Control)
            {
                Controls.Control control = (Controls.Control)node;
                Controls.Control.ControlArguments args = new Controls.Control.ControlArguments();
                // Capture starts true only when some control already holds the mouse.
                args.Capture = NodeMouseCapture != null;
                args.Invalidate = false;
                control.OnMouseDown(e, args);
                if (args.Capture)
                    NodeMouseCapture = control;
                if (args.Invalidate)
                {
                    if (node.Parent is ValueNode)
                    {
                        ((ValueNode)node.Parent).Root.InvalidateImageBuffer();
                    }
                    else if (node.Parent is SchematicNode)
                    {
                        ((SchematicNode)node.Parent).InvalidateImageBuffer();
                    }
                    Invalidate();
                }
                // IsMouseDown is cleared so that moving the mouse does not also pan, draw a lasso
                // or drag nodes behind the control.
                IsMouseDown = false;
                return;
            }
            node.OnMouseDown(areaName, e);
        }
        /// <summary>
        /// Every node mouse-up ends node dragging.
        /// </summary>
        protected virtual void OnNodeMouseUp(Node node, string areaName, MouseEventArgs e)
        {
            node.OnMouseUp(areaName, e);
            DraggingNodes = false;
        }

        /// <summary>
        /// A child's cached look is part of its parent's image, so the owning root (for a value
        /// node parent) or the SchematicNode parent is invalidated as well.
        /// </summary>
        protected override void InvalidateNode(Node node)
        {
            if (node.Parent is ValueNode)
                ((ValueNode)node.Parent).Root.InvalidateImageBuffer();
            else if (node.Parent is SchematicNode)
                ((SchematicNode)node.Parent).InvalidateImageBuffer();
            base.InvalidateNode(node);
        }

        protected bool DraggingNodes { get; set; }
        protected bool DraggingSelection { get; set; }
        public bool PanningView { get; private set; }
        public void InvalidateNodeImageBuffers()
        {
            foreach (Node node in Nodes)
            {
                node.InvalidateImageBuffer();
            }
        }

        /// <summary>
        /// Unlike InvalidateNodeImageBuffers, this also marks each SchematicNode's picture as
        /// stale, so the next ValidateImage asks RequestImage again.
        /// </summary>
        public void InvalidateNodeImages()
        {
            foreach (Node node in Nodes)
            {
                if (node is SchematicNode)
                    ((SchematicNode)node).InvalidateImage();
            }
        }

        /// <summary>
        /// Zooms by amount relative to originalZoom and keeps the view point under point fixed.
        /// Going from Zoom 1 to 2 at pixel (400,300), the view position of that pixel moves from
        /// (400,300) to (200,150), so Offset shifts by (-200,-150) and the same graph point stays
        /// under the cursor.
        /// </summary>
        public void ZoomAt(PointF point, float amount)
        {
            PointF viewPointBefore = new PointF(point.X / Zoom, point.Y / Zoom);
            Zoom = Math.Max(MinimumZoom, Math.Min(MaximumZoom, originalZoom + amount));
            PointF viewPointAfter = new PointF(point.X / Zoom, point.Y / Zoom);
            Offset = new PointF(Offset.X + viewPointAfter.X - viewPointBefore.X, Offset.Y + viewPointAfter.Y - viewPointBefore.Y);
        }
        /// <summary>
        /// Rebuilds the pointer-to-node gaps used while dragging. It covers selected SchematicNodes
        /// and a selected port panel that is being dragged, plus, for sticky nodes, every upstream
        /// node in their hierarchy. Each node is stored once.
        /// </summary>
        protected void SetOriginalSelectedNodeOffsetCache(Point location)
        {
            originalMovedNodesOffsets.Clear();
            foreach (SchematicViewNode selectedNode in Selection)
            {
                if (selectedNode is SchematicNode || (selectedNode is InternalPortsNode && ((InternalPortsNode)selectedNode).IsDraggingNode))
                {
                    SchematicRootNode schematicRootNode = (SchematicRootNode)selectedNode;
                    if (!originalMovedNodesOffsets.ContainsKey(schematicRootNode))
                        AddOriginalSelectedNodeOffsetCache(location, schematicRootNode);

                    if (selectedNode is SchematicNode)
                    {
                        SchematicNode selectedSchematicNode = (SchematicNode)selectedNode;
                        if (selectedSchematicNode.StickyHierarchy)
                        {
                            foreach (SchematicNode hierarchyDescendant in selectedSchematicNode.HierarchyDescendants)
                            {
                                if (!originalMovedNodesOffsets.ContainsKey(hierarchyDescendant))
                                    AddOriginalSelectedNodeOffsetCache(location, hierarchyDescendant);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Stores the pointer's view position minus the node's offset. OnMouseMove and
        /// AutomaticPanView subtract it from later pointer positions.
        /// </summary>
        private void AddOriginalSelectedNodeOffsetCache(Point location, SchematicRootNode node)
        {
            originalMovedNodesOffsets.Add(node, new PointF(location.X / Zoom - node.Offset.X - Offset.X, location.Y / Zoom - node.Offset.Y - Offset.Y));
        }

        /// <summary>
        /// Wire drags also allow automatic panning, so a wire can be pulled towards an off-screen
        /// port.
        /// </summary>
        protected override bool CanPanView
        {
            get
            {
                return base.CanPanView || DraggedInput != null || DraggedOutput != null;
            }
        }

        /// <summary>
        /// While the view pans by itself during a node drag, the dragged nodes are moved again with
        /// the new offset, so they stay under the pointer.
        /// </summary>
        protected override void AutomaticPanView()
        {
            base.AutomaticPanView();
            if (MovableNodes && Selection.Count > 0 && DraggingNodes)
            {
                foreach (KeyValuePair<SchematicRootNode, PointF> pair in originalMovedNodesOffsets)
                {
                    PointF delta = pair.Value;
                    pair.Key.Offset = new PointF(LastMousePosition.X / Zoom - delta.X - Offset.X, LastMousePosition.Y / Zoom - delta.Y - Offset.Y);
                    if (pair.Key is SchematicNode)
                    {
                        SchematicNode schematicNode = (SchematicNode)pair.Key;
                        schematicNode.AutoLayoutColumnIndex = schematicNode.AutoLayoutRowIndex = -1;
                    }
                }
            }

        }

        /// <summary>
        /// Nodes whose outputs feed no SchematicNode. These include nodes with no outputs, nodes
        /// with no wires and nodes feeding only a port panel. Every node in Nodes is cast to
        /// SchematicRootNode.
        /// </summary>
        public SchematicRootNode[] RootNodes
        {
            get
            {
                List<SchematicRootNode> result = new List<SchematicRootNode>();
                bool feedsSchematicNode;
                foreach (SchematicRootNode rootNode in Nodes)
                {
                    feedsSchematicNode = false;
                    if (rootNode.Outputs != null)
                    {
                        foreach (ValueNode output in rootNode.Outputs)
                        {
                            if (output.OutputConnections != null && output.OutputConnections.Any(connection => connection.Root is SchematicNode))
                            {
                                feedsSchematicNode = true;
                                break;
                            }
                        }
                    }
                    if (!feedsSchematicNode)
                        result.Add(rootNode);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Adds to destination the SchematicNode roots feeding any input port under the source
        /// nodes, found through IndirectInputConnections so that hidden nodes are skipped.
        /// visibleOnly drops hidden roots, and ignore drops roots already handled. Duplicates are
        /// removed at the end.
        /// </summary>
        static void CollectNextSiblings(List<SchematicRootNode> source, List<SchematicRootNode> destination, HashSet<SchematicRootNode> ignore, bool visibleOnly)
        {
            foreach (SchematicRootNode node in source)
            {
                List<ValueNode> inputs = new List<ValueNode>();
                CollectDescendantValueNodes(node, true, false, inputs);
                foreach (ValueNode input in inputs)
                {
                    ValueNode[] nextOutputs = input.IndirectInputConnections;
                    if (nextOutputs != null)
                    {
                        foreach (ValueNode nextOutput in nextOutputs)
                        {
                            if (nextOutput.Root is SchematicNode && (!visibleOnly || nextOutput.Root.Visible) && (ignore == null || !ignore.Contains(nextOutput.Root)))
                                destination.Add(nextOutput.Root);
                        }
                    }
                }
            }
            // Rebuilding from a HashSet removes duplicates when two source nodes share a feeder.
            HashSet<SchematicRootNode> distinctNodes = new HashSet<SchematicRootNode>(destination);
            destination.Clear();
            destination.AddRange(distinctNodes);
        }

        /// <summary>
        /// Depth-first walk that stops at each ValueNode, so nodes nested under a value node are
        /// never collected. mustHaveInputPort keeps only nodes with an input port;
        /// mustHaveOutputPort keeps only nodes with an output port.
        /// </summary>
        protected static void CollectDescendantValueNodes(Node node, bool mustHaveInputPort, bool mustHaveOutputPort, List<ValueNode> destination)
        {
            if (node is ValueNode)
            {
                ValueNode valueNode = (ValueNode)node;
                if ((!mustHaveInputPort || valueNode.HasInputPort) && (!mustHaveOutputPort || valueNode.HasOutputPort))
                    destination.Add(valueNode);
            }
            else
            {
                foreach (Node descendant in node.Nodes)
                    CollectDescendantValueNodes(descendant, mustHaveInputPort, mustHaveOutputPort, destination);
            }
        }

        /// <summary>
        /// A wire recorded by hierarchy position: OutputNodeIndex is the source root's first
        /// hierarchy index, OutputIndex is the position in that root's Outputs, and InputIndex is
        /// the full index path of the input.
        /// </summary>
        public struct SchematicNodeConnection
        {
            public int OutputNodeIndex;
            public int OutputIndex;
            public int[] InputIndex;
        }

        /// <summary>
        /// Records each wired input under node as index paths that RestoreConnection can resolve
        /// after the graph is rebuilt. Inputs flagged with a hidden connection are skipped.
        /// </summary>
        public void CollectConnections(SchematicNode node, out List<SchematicNodeConnection> result)
        {
            result = new List<SchematicNodeConnection>();
            List<ValueNode> inputValueNodes = new List<ValueNode>();
            CollectDescendantValueNodes(node, true, false, inputValueNodes);
            foreach (ValueNode inputValueNode in inputValueNodes)
            {
                if (!inputValueNode.HasHiddenInputConnection && inputValueNode.InputConnection != null)
                {
                    SchematicNodeConnection connection = new SchematicNodeConnection();
                    connection.InputIndex = GetHierarchyIndex(inputValueNode).ToArray();
                    connection.OutputNodeIndex = GetHierarchyIndex(inputValueNode.InputConnection.Root)[0];
                    connection.OutputIndex = inputValueNode.InputConnection.OutputIndex;
                    result.Add(connection);
                }
            }
        }

        public void RestoreConnection(SchematicNodeConnection connection)
        {
            // Throws ArgumentException when either saved path no longer resolves. Index -1 is the
            // docked internal outputs panel, which is not in Nodes.
            SchematicRootNode outputNode = (connection.OutputNodeIndex == -1 ? InternalOutputs : GetDescendant(new List<int> { connection.OutputNodeIndex })) as SchematicRootNode;
            ValueNode inputNode = GetDescendant(new List<int>(connection.InputIndex)) as ValueNode;
            if (outputNode == null || inputNode == null)
                throw new ArgumentException("Connection cannot be restored because specified output or input wasn't found");

            NodeConnect(outputNode.Outputs[connection.OutputIndex], inputNode, ValueNode.PortType.Output, ValueNode.PortType.Input);
        }

        /// <summary>
        /// An exception from any entry stops the loop and leaves the earlier entries already
        /// connected.
        /// </summary>
        public void RestoreConnections(List<SchematicNodeConnection> connections)
        {
            foreach (SchematicNodeConnection connection in connections)
            {
                RestoreConnection(connection);
            }
        }

        /// <summary>
        /// True only while a click on a node's expand/collapse button is applying the change,
        /// including the change to the rest of the selection.
        /// </summary>
        protected bool ExpandingNodeThroughUserClick
        {
            get
            {
                return expandingNodeThroughUserClick;
            }
        }

        /// <summary>
        /// Handlers return false to veto a connection. OnNodeConnect then returns before its own
        /// visibility updates and repaint.
        /// </summary>
        public event Func<ValueNode, ValueNode, ValueNode.PortType, ValueNode.PortType, bool> NodeConnected;
        /// <summary>
        /// Selection rules: Ctrl toggles the node, Alt removes it, and a plain click replaces the
        /// selection unless the node is already selected. Afterwards the drag offsets are cached,
        /// listeners are told, the node is redrawn and brought forward, and node dragging begins.
        /// </summary>
        private void SelectNode(SchematicViewNode node, Point mouseLocation)
        {
            if (Utilities.ControlPressed)
            {
                if (Selection.Contains(node))
                    Selection.Remove(node);
                else
                    Selection.Add(node);
            }
            else if (Utilities.AltPressed)
            {
                if (Selection.Contains(node))
                    Selection.Remove(node);
            }
            else
            {

                // A plain click on a node that is already selected keeps the whole selection, so
                // the group can be dragged together.
                if (!Selection.Contains(node))
                    Selection.Clear();
                Selection.Add(node);
            }

            // Offsets are cached after the selection changes, so every node now selected moves
            // with the pointer.
            SetOriginalSelectedNodeOffsetCache(mouseLocation);

            OnNodeSelectionChanged();
            if (node.Root != null)
                node.Root.InvalidateImageBuffer();
            if (node is SchematicNode)
                node.BringToFront();
            DraggingNodes = true;
        }

        private bool expandingNodeThroughUserClick = false;
        /// <summary>
        /// New sizes invalidate the pictures, which depend on the image area size, and flag an
        /// automatic layout.
        /// </summary>
        protected virtual void OnNodeResized(SchematicNode[] nodes)
        {
            foreach (SchematicNode node in nodes)
                node.InvalidateImage();
            AutoLayoutInvalidate();
            Invalidate();
        }
        /// <summary>
        /// Raises NodeConnected, which may veto; this method itself changes no InputConnection.
        /// With ShowOnlyConnectedPorts, a drop with one side null toggles that port's pinned
        /// visibility, so a wire dropped on empty space shows or hides the dragged port.
        /// </summary>
        protected virtual void OnNodeConnect(ValueNode nodeFrom, ValueNode nodeTo, ValueNode.PortType fromPort = ValueNode.PortType.Output, ValueNode.PortType toPort = ValueNode.PortType.Input)
        {
            if (NodeConnected != null)
            {
                if (!NodeConnected(nodeFrom, nodeTo, fromPort, toPort))
                    return;
            }
            if (ShowOnlyConnectedPorts)
            {
                if (nodeFrom != null && nodeTo == null)
                {
                    nodeFrom.IsAwaysVisible = !nodeFrom.IsAwaysVisible;
                    nodeFrom.Root.InvalidateImageBuffer();
                }
                else if (nodeFrom == null && nodeTo != null)
                {
                    nodeTo.IsAwaysVisible = !nodeTo.IsAwaysVisible;
                    nodeTo.Root.InvalidateImageBuffer();
                }
            }
            Invalidate();
        }

        public event Func<ValueNode, ValueNode, ValueNode.PortType, ValueNode.PortType, bool> CanConnectNodesEvent;
        /// <summary>
        /// A registered CanConnectNodesEvent can veto first. The built-in rule is applied only when
        /// no handler vetoes.
        /// </summary>
        public virtual bool CanConnectNodes(ValueNode nodeFrom, ValueNode nodeTo, ValueNode.PortType fromPort = ValueNode.PortType.Output, ValueNode.PortType toPort = ValueNode.PortType.Input)
        {
            if (CanConnectNodesEvent != null)
            {
                if (!CanConnectNodesEvent(nodeFrom, nodeTo, fromPort, toPort))
                    return false;
            }

            // Only connections into an Input port are accepted, from an Output or, when a wire is
            // moved, from another Input. The target must be settable with an input port and belong
            // to a different root than the source, so a node cannot feed itself.
            if ((fromPort == ValueNode.PortType.Output || fromPort == ValueNode.PortType.Input) && toPort == ValueNode.PortType.Input)
            {
                return (nodeTo == null || (nodeTo.IsSettable && nodeTo.HasInputPort)) && nodeTo.Root != nodeFrom.Root;
            }
            return false;
        }

        public override void OnControlNodeValueChange(Controls.Control node, ChangeState changeState)
        {
            // The node's picture is drawn again once a change is final.
            if (changeState == ChangeState.Once || changeState == ChangeState.End)
            {
                if (node.Parent != null && node.Parent is ValueNode)
                    (node.Parent as ValueNode).Root.InvalidateImageBuffer();
                else if (node.Parent is SchematicNode)
                    ((SchematicNode)node.Parent).InvalidateImageBuffer();
            }
        }

        /// <summary>
        /// When called from another thread, the call is marshalled to the UI thread with a blocking
        /// Invoke.
        /// </summary>
        public void NodeConnect(ValueNode nodeFrom, ValueNode nodeTo, ValueNode.PortType fromPort = ValueNode.PortType.Output, ValueNode.PortType toPort = ValueNode.PortType.Input)
        {
            if (InvokeRequired)
                Invoke(new Action<ValueNode, ValueNode, ValueNode.PortType, ValueNode.PortType>(OnNodeConnect), nodeFrom, nodeTo, fromPort, toPort);
            else
                OnNodeConnect(nodeFrom, nodeTo, fromPort, toPort);
        }

        /// <summary>
        /// Value nodes and rollups use the port filter; everything else falls back to the base
        /// rule.
        /// </summary>
        protected override bool IsVisible(Node node)
        {
            if (node is ValueNode)
                return IsVisible((ValueNode)node);
            if (node is RollupNode)
                return IsVisible((RollupNode)node);
            return base.IsVisible(node);
        }

        /// <summary>
        /// A hidden node is never shown. A node pinned with IsAwaysVisible, or whose root sets
        /// AlwaysShowPorts, is always shown when visible. Without ShowOnlyConnectedPorts every
        /// visible port shows.
        /// </summary>
        bool IsVisible(ValueNode node)
        {
            if (!node.Visible)
                return false;

            if (node.IsAwaysVisible)
                return true;

            if (node.Root != null && node.Root.AlwaysShowPorts)
                return true;

            // Under the filter, ports with outgoing wires and the dragged port itself show. During
            // a drag, other ports show only if they could take part in the held wire. Otherwise an
            // input shows only when it has an incoming connection, shown or hidden.
            if (ShowOnlyConnectedPorts)
            {
                if (node.OutputConnections != null && node.OutputConnections.Count > 0)
                    return true;
                if (DraggedOutput == node || DraggedInput == node)
                    return true;
                if (DraggedOutput != null && node.HasInputPort)
                {
                    return CanConnectNodes(DraggedOutput, node, ValueNode.PortType.Output, ValueNode.PortType.Input);
                }
                if (DraggedInput != null && node.HasOutputPort)
                {
                    return CanConnectNodes(node, DraggedInput, ValueNode.PortType.Output, ValueNode.PortType.Input);
                }
                if (node.InputConnection == null && !node.HasHiddenInputConnection)
                    return false;

            }
            return true;
        }

        /// <summary>
        /// Under the filter, a rollup shows only while at least one of its value nodes shows, so an
        /// empty group disappears.
        /// </summary>
        bool IsVisible(RollupNode node)
        {
            if (!node.Visible)
                return false;

            if (ShowOnlyConnectedPorts)
            {
                foreach (ValueNode valueNode in node.Nodes)
                    if (IsVisible(valueNode))
                        return true;
                return false;
            }
            return true;
        }

        public bool ShowRadar
        {
            get;
            set;
        }

        /// <summary>
        /// radarBounds is the radar's rectangle in control pixels, pinned to the right edge with Y
        /// 0. radarViewBounds is the view-space region the radar maps. The remaining fields track
        /// an active radar drag or resize.
        /// </summary>
        int radarWidth = 180;
        Rectangle radarBounds = new Rectangle(0, 0, 10, 10);
        Rectangle radarViewBounds = new Rectangle();
        bool radarMouseDown = false;
        bool resizingRadar = false;

        Color radarBackgroundColor = Color.Black;
        Color radarViewRectangleColor = Color.LightGray;
        Color radarNodesColor = Color.White;
        float radarTransparency = 0.3f;

        public bool EnableRadar
        {
            get;
            set;
        }

        public int RadarWidth
        {
            get
            {
                return radarWidth;
            }
            set
            {
                radarWidth = value;
            }
        }

        public Rectangle RadarViewBounds
        {
            get
            {
                return radarViewBounds;
            }
            set
            {
                radarViewBounds = value;
            }
        }

        /// <summary>
        /// A 10-pixel square at the radar's bottom-left corner. Y is taken from the radar height
        /// because the radar always starts at control Y 0.
        /// </summary>
        public Rectangle RadarResizeGripBounds
        {
            get
            {
                Rectangle result = radarBounds;
                result.Y = result.Height - RadarResizeRegionSize;
                result.Width = RadarResizeRegionSize;
                result.Height = RadarResizeRegionSize;
                return result;
            }
        }

        /// <summary>
        /// Keeps the radar's right edge on the control's right edge at the current size. It is
        /// called from the constructor and after each size change.
        /// </summary>
        void UpdateRadarBounds()
        {
            radarBounds = new Rectangle(Width - radarBounds.Width, 0, radarBounds.Width, radarBounds.Height);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateRadarBounds();
        }

        bool IsPointInsideRadar(Point point)
        {
            return radarBounds.Contains(point);
        }
        bool IsPointInsideRadarResizeRegion(Point point)
        {
            return RadarResizeGripBounds.Contains(point);
        }

        const int RadarButtonSize = 10;
        const int RadarResizeRegionSize = 10;
        const int MinimumRadarWidth = 70;
        const int MinimumRadarHeight = 70;
        PointF originalRadarOffset = new PointF();
        Rectangle originalRadarBounds = new Rectangle();

        /// <summary>
        /// Linear map from radar pixels to view space. With the radar at (620,0) sized 180x120 and
        /// the default view region, the radar's centre (710,60) maps to view (0,0).
        /// </summary>
        Point TransformFromRadarToView(Point point)
        {
            float xT = (float)(point.X - radarBounds.X) / (float)radarBounds.Width;
            float yT = (float)(point.Y - radarBounds.Y) / (float)radarBounds.Height;

            return new Point(RadarViewBounds.X + (int)(xT * RadarViewBounds.Width), RadarViewBounds.Y + (int)(yT * RadarViewBounds.Height));
        }

        /// <summary>
        /// Linear map from view space into radar pixels. With the default region
        /// (-3000,-2000,6000,4000) and the radar at (620,0,180,120), the view rectangle
        /// (0,0,600,400) maps to (710,60,18,12).
        /// </summary>
        Rectangle TransformToRadar(Rectangle rectangle)
        {
            RectangleF rectangleMapped = new RectangleF();

            float scaleX = (float)rectangle.Width / (float)RadarViewBounds.Width;
            float scaleY = (float)rectangle.Height / (float)RadarViewBounds.Height;

            rectangleMapped.X = (float)(rectangle.X - RadarViewBounds.X) / (float)RadarViewBounds.Width;
            rectangleMapped.Y = (float)(rectangle.Y - RadarViewBounds.Y) / (float)RadarViewBounds.Height;
            rectangleMapped.Width = scaleX;
            rectangleMapped.Height = scaleY;

            rectangle.X = radarBounds.X + (int)(rectangleMapped.X * radarBounds.Width);
            rectangle.Y = radarBounds.Y + (int)(rectangleMapped.Y * radarBounds.Height);
            rectangle.Width = (int)(rectangleMapped.Width * radarBounds.Width);
            rectangle.Height = (int)(rectangleMapped.Height * radarBounds.Height);

            return rectangle;
        }

        /// <summary>
        /// A left press on the grip starts a resize and remembers the bounds. A right press during
        /// an active drag or resize cancels it, restoring the bounds or the view offset. Any other
        /// press outside a resize remembers the offset, recentres the view on the pressed point and
        /// starts a drag.
        /// </summary>
        void OnRadarMouseDown(MouseEventArgs e)
        {
            if (IsPointInsideRadarResizeRegion(e.Location) && e.Button == MouseButtons.Left)
            {
                radarMouseDown = true;
                resizingRadar = true;
                MouseDownPosition = e.Location;
                originalRadarBounds = radarBounds;
            }

            if (radarMouseDown && e.Button == MouseButtons.Right)
            {
                if (resizingRadar)
                {
                    resizingRadar = false;
                    radarBounds = originalRadarBounds;
                }
                else
                {
                    Offset = originalRadarOffset;
                }    
                radarMouseDown = false;
                Invalidate();
                
            }
            else if (!resizingRadar)
            {
                originalRadarOffset = Offset;
                UpdateOffsetFromRadar(e.Location);
                radarMouseDown = true;
            }


        }

        /// <summary>
        /// Resizing keeps the right edge fixed. With the control 800 wide, the radar at X 620 and
        /// width 180, and a drag 30 pixels left, the width becomes 800 - 590 = 210 at X 590. A new
        /// width or height is applied only while it stays under half the control's width or height.
        /// </summary>
        void OnRadarMouseMove(MouseEventArgs e)
        {
            if (resizingRadar)
            {
                int newWidth = Width - (originalRadarBounds.X+(e.X - MouseDownPosition.X));
                int newHeight = originalRadarBounds.Height+(e.Y - MouseDownPosition.Y);

                // Width check
                if (newWidth < Width/2)
                {
                    radarBounds.X = Width - newWidth;
                    radarBounds.Width = newWidth;
                }

                if (newHeight < Height/2)
                {
                    radarBounds.Height = newHeight;
                }
                Invalidate();
            }
            else
            {
                UpdateOffsetFromRadar(e.Location);
            }
        }

        /// <summary>
        /// A resize that ends below 70 pixels in either direction shrinks the radar back to its
        /// 10-pixel button square at the top-right corner.
        /// </summary>
        void OnRadarMouseUp(MouseEventArgs e)
        {
            if (resizingRadar)
            {
                if (radarBounds.Width < MinimumRadarWidth || radarBounds.Height < MinimumRadarHeight)
                {
                    radarBounds.Width = RadarButtonSize;
                    radarBounds.X = Width - radarBounds.Width;
                    radarBounds.Height = RadarButtonSize;
                }
            }
            radarMouseDown = false;
            resizingRadar = false;
        }

        /// <summary>
        /// Centres the view on the view point under the radar pixel. On an 800-wide control at Zoom
        /// 1, mapping to view X 0 gives Offset.X 400, so the view spans -400 to 400.
        /// </summary>
        void UpdateOffsetFromRadar(Point location)
        {
            Point transformed = TransformFromRadarToView(location);

            Offset = new PointF(Width / Zoom / 2 - transformed.X, Height / Zoom / 2 - transformed.Y);
            Invalidate();
        }

        /// <summary>
        /// The 10-pixel square at the top-right corner, the size the radar shrinks to when closed.
        /// Hovering it shows the radar tooltip.
        /// </summary>
        Rectangle RadarButtonRectangle
        {
            get
            {
                return new Rectangle(Width-RadarButtonSize, 0, RadarButtonSize, RadarButtonSize);
            }
        }

        public Color RadarBackgroundColor { get { return radarBackgroundColor; } set { radarBackgroundColor = value; } }
        public Color RadarViewRectangleColor { get { return radarViewRectangleColor; } set { radarViewRectangleColor = value; } }
        public Color RadarNodesColor { get { return radarNodesColor; } set { radarNodesColor = value; } }
        public float RadarTransparency { get { return radarTransparency; } set { radarTransparency = value; } }

        /// <summary>
        /// Draws the radar background and grip, and, when the radar is large enough, the current
        /// view rectangle and a filled rectangle for each visible node, all in control pixels.
        /// </summary>
        void DrawRadar(Graphics graphics)
        {
            int cornerRadius = 5;

            using (SolidBrush backgroundBrush = new SolidBrush(Color.FromArgb((int)(RadarTransparency * 255), RadarBackgroundColor)))
            {
                // Two rectangles and a quarter pie give the background a rounded bottom-left
                // corner of radius 5.
                graphics.FillRectangle(backgroundBrush, new Rectangle(radarBounds.X+cornerRadius, radarBounds.Y, radarBounds.Width-cornerRadius, radarBounds.Height));
                graphics.FillRectangle(backgroundBrush, new Rectangle(radarBounds.X, radarBounds.Y, cornerRadius, radarBounds.Height-cornerRadius));
                graphics.FillPie(backgroundBrush, new Rectangle(radarBounds.X, radarBounds.Bottom-cornerRadius*2, cornerRadius*2, cornerRadius*2), 90.0f, 90.0f);
                
                // Antialiasing stays on for the drawing that follows in this method and after it.
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Utilities.DrawResizeGrip(graphics, RadarResizeGripBounds, Color.Black, Utilities.ResizeGripOrientation.SouthWest);
            }

            // The contents are drawn only when the radar is larger than 70 by 70 pixels; smaller,
            // it shows just the background and grip.
            if (radarBounds.Width>MinimumRadarWidth && radarBounds.Height > MinimumRadarHeight)
            {
                // The visible area in view space: top-left at -Offset, size divided by Zoom.
                Rectangle clientBounds = ClientRectangle;
                clientBounds.X -= (int)Offset.X;
                clientBounds.Y -= (int)Offset.Y;
                clientBounds.Width = (int)(clientBounds.Width / Zoom);
                clientBounds.Height = (int)(clientBounds.Height / Zoom);

                using (Pen viewRectanglePen = new Pen(RadarViewRectangleColor))
                {
                    // Current view

                    Rectangle clientBoundsMapped = TransformToRadar(clientBounds);

                    // Stop it from being moved outside of the radar
                    // Maximize sizes from the edge
                    if (clientBoundsMapped.Left < radarBounds.Left)
                        clientBoundsMapped.Width = (clientBoundsMapped.Right - radarBounds.Left);
                    else if (clientBoundsMapped.Right > radarBounds.Right)
                        clientBoundsMapped.Width = radarBounds.Right - clientBoundsMapped.Left;
                    // After the width is trimmed at the crossed edge, X is clamped into the radar,
                    // so a view extending outside the mapped region draws as a rectangle cut at
                    // the radar border.
                    clientBoundsMapped.X = Math.Min(radarBounds.Right, Math.Max(clientBoundsMapped.X, radarBounds.X));

                    if (clientBoundsMapped.Top < radarBounds.Top)
                        clientBoundsMapped.Height = (clientBoundsMapped.Bottom - radarBounds.Top);
                    else if (clientBoundsMapped.Bottom > radarBounds.Bottom)
                        clientBoundsMapped.Height = radarBounds.Bottom - clientBoundsMapped.Top;
                    clientBoundsMapped.Y = Math.Min(radarBounds.Bottom, Math.Max(clientBoundsMapped.Y, radarBounds.Y));
                    
                    graphics.DrawRectangle(viewRectanglePen, clientBoundsMapped);
                }

                using (SolidBrush nodesBrush = new SolidBrush(RadarNodesColor))
                {
                    // All nodes
                    foreach (Node node in Nodes)
                    {
                        if (!node.Visible)
                            continue;
                        // Each visible node's body, moved by its Offset, is drawn as a filled
                        // rectangle scaled into the radar.
                        Rectangle nodeBounds = node.BodyBounds;
                        nodeBounds.X += (int)node.Offset.X;
                        nodeBounds.Y += (int)node.Offset.Y;
                        graphics.FillRectangle(nodesBrush, TransformToRadar(nodeBounds));
                    }
                }
            }
        }

        /// <summary>
        /// Panel of output-only value nodes that docks at the left edge; null while hidden.
        /// ShowInternalOutputs creates it on demand and disposes it when turned off.
        /// </summary>
        public InternalOutputsNode InternalOutputs { get; private set; }
        public bool ShowInternalOutputs
        {
            get
            {
                return InternalOutputs != null;
            }
            set
            {
                if (value)
                    InternalOutputs = InternalOutputs ?? new InternalOutputsNode(this);
                else
                {
                    if (InternalOutputs != null)
                    {
                        InternalOutputs.Dispose();
                        InternalOutputs = null;
                    }
                }
            }
        }

        /// <summary>
        /// Moves undocked panels to the end of Nodes, after every other node. Docked panels are not
        /// in Nodes and are left alone.
        /// </summary>
        internal void PushInternalPortsNodesToEnd()
        {
            if (ShowInternalInputs && !InternalInputs.IsDockedToView)
            {
                Nodes.Remove(InternalInputs);
                Nodes.Add(InternalInputs);
            }

            if (ShowInternalOutputs && !InternalOutputs.IsDockedToView)
            {
                Nodes.Remove(InternalOutputs);
                Nodes.Add(InternalOutputs);
            }
        }

        /// <summary>
        /// Panel of input value nodes that docks at the right edge; null while hidden.
        /// ShowInternalInputs creates it on demand and disposes it when turned off.
        /// </summary>
        public InternalInputsNode InternalInputs { get; private set; }
        public bool ShowInternalInputs
        {
            get
            {
                return InternalInputs != null;
            }
            set
            {
                if (value)
                    InternalInputs = InternalInputs ?? new InternalInputsNode(this);
                else
                {
                    if (InternalInputs != null)
                    {
                        InternalInputs.Dispose();
                        InternalInputs = null;
                    }
                }
            }
        }

        /// <summary>
        /// With proportions constrained, zoom follows the control's width, so the visible
        /// view-space width stays the same after a resize.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            if (ConstrainZoomProportions)
                Zoom = Width * zoomProportionsRatio;
            Invalidate();
            base.OnResize(e);
        }

        bool constrainZoomProportions = false;
        float zoomProportionsRatio = 1.0f;
        /// <summary>
        /// Enabling this records zoom per pixel of width. Enabled at Zoom 1 and width 800, the
        /// ratio is 0.00125, so widening to 1200 gives Zoom 1.5.
        /// </summary>
        public bool ConstrainZoomProportions
        {
            get
            {
                return constrainZoomProportions;
            }
            set
            {
                constrainZoomProportions = value;
                if (constrainZoomProportions)
                    zoomProportionsRatio = Zoom / Width;
            }
        }

        /// <summary>
        /// Moves keyboard editing to the next value node with controls under the same
        /// SchematicNode, in descendant order, opening its first control. Nothing happens after the
        /// last one. If the current node has no controls, IndexOf gives -1 and the first such node
        /// is chosen. Non-value nodes use the base rule.
        /// </summary>
        public override void BeginKeyboardEditForNextNode(Node currentNode)
        {
            if (currentNode is ValueNode)
            {
                ValueNode currentValueNode= (ValueNode)currentNode;
                if (currentValueNode.Root is SchematicNode)
                {
                    SchematicNode currentRootNode = (SchematicNode)currentValueNode.Root;
                    List<Node> rootDescendants = new List<Node>();
                    currentRootNode.GetDescendants(rootDescendants);
                    List<ValueNode> rootValues = rootDescendants.OfType<ValueNode>().Where(node => node.Controls.Length > 0).ToList();
                    int currentIndex =rootValues.IndexOf(currentValueNode);
                
                    if (currentIndex < rootValues.Count-1)
                    {
                        ValueNode nextNode = rootValues[currentIndex + 1];
                        nextNode.Controls[0].BeginKeyboardEdit();
                    }
                }
            }
            else
            {
                base.BeginKeyboardEditForNextNode(currentNode);
            }

        }

        /// <summary>
        /// Shared base of the two port panels. Docked, a panel sits outside Nodes and is laid out,
        /// hit-tested and drawn by Schematic in control pixels. Dragged by its body, it undocks,
        /// joins Nodes and behaves as an ordinary node in view space until it is released over its
        /// dock strip.
        /// </summary>
        public abstract class InternalPortsNode : SchematicRootNode
        {
            public const string ChildrenAreaName = "Children";

            /// <summary>
            /// The order matches the area indexes: GetAreaName maps an index to its enum name, and
            /// Count gives AreaCount.
            /// </summary>
            public enum Area
            {
                ExpandCollapseButton,
                HiddenInputs,
                HiddenOutputs,
                Body,
                Count
            }

            /// <summary>
            /// Docking removes the panel from the owner's Nodes and redraws it. Undocking adds it
            /// back, so the view treats it as an ordinary node again. Setting the current value
            /// does nothing.
            /// </summary>
            public bool IsDockedToView
            {
                get
                {
                    return isDockedToView;
                }
                set
                {
                    if (isDockedToView != value)
                    {
                        isDockedToView = value;
                        if (isDockedToView)
                        {
                            Owner.Nodes.Remove(this);
                            InvalidateImageBuffer();
                        }
                        else
                            Owner.Nodes.Add(this);
                    }
                }
            }

            internal bool IsDraggingNode { get; private set; }

            /// <summary>
            /// The field initializer already makes isDockedToView true, so setting IsDockedToView
            /// here changes nothing and never touches Owner.Nodes; a new panel starts docked and
            /// outside Nodes.
            /// </summary>
            internal InternalPortsNode(Schematic owner) : base(owner, null)
            {
                Width = 10;
                Height = 0;
                Collapsed = false;
                IsDockedToView = true;
                IsDraggingNode = false;
            }

            /// <summary>
            /// A panel takes its width from its widest child in LayoutNodes, not from its own text.
            /// </summary>
            public override int TextFitWidth
            {
                get
                {
                    return 0;
                }
            }

            /// <summary>
            /// A docked panel is already in control pixels, so its points are turned into screen
            /// coordinates without the zoom scaling the base ToView applies. Used to place the
            /// hidden-port menus.
            /// </summary>
            protected override Point ToView(Point coordinate)
            {
                if (IsDockedToView)
                {
                    Point p = LocalToControl(coordinate);
                    return Owner.PointToScreen(new Point((int)(p.X - Owner.Offset.X), (int)(p.Y - Owner.Offset.Y)));
                }
                else return base.ToView(coordinate);
            }

            /// <summary>
            /// Sum of the visible children's heights, set by the subclass LayoutNodes and added to
            /// the layout parameters as n.ChildrenHeight.
            /// </summary>
            protected int ChildrenHeight { get; set; }
            protected override void CollectParameters(Dictionary<string, int> destination)
            {
                destination.Add("n.ChildrenHeight", ChildrenHeight);
                base.CollectParameters(destination);
            }

            private bool isDockedToView = true;

            /// <summary>
            /// Hidden-port areas open their menus and the expand button toggles collapse. A left
            /// press on the body starts a move and selects the panel.
            /// </summary>
            internal override void OnMouseDown(string areaName, MouseEventArgs e)
            {
                switch (areaName)
                {
                    case HiddenInputsAreaName:
                        HandleHiddenInputsClick();
                        break;
                    case HiddenOutputsAreaName:
                        HandleHiddenOutputsClick();
                        break;
                    case ExpandCollapseButtonAreaName:
                        Collapsed = !Collapsed;
                        
                        InvalidateLayout();
                        InvalidateImageBuffer();
                        break;
                    case BodyAreaName:
                        if (e.Button == MouseButtons.Left)
                        {
                            // The move starts before selection, so the offset cached by SelectNode
                            // is measured from the panel's new view-space position, and
                            // IsDraggingNode is already true, which
                            // SetOriginalSelectedNodeOffsetCache requires before it will include a
                            // panel.
                            OnBeginMovingNode(e);
                            ((Schematic)Owner).SelectNode(this, e.Location);
                        }
                        break;
                }
                base.OnMouseDown(areaName, e);
            }

            /// <summary>
            /// Undocking moves the panel into view space with its top-left at the pointer.
            /// </summary>
            protected virtual void OnBeginMovingNode(MouseEventArgs e)
            {
                IsDraggingNode = true;
                if (IsDockedToView)
                {
                    IsDockedToView = false;
                    Offset = Owner.ClientToView(e.Location);
                }
            }

            protected virtual void OnEndMovingNode(MouseEventArgs e)
            {
                IsDraggingNode = false;
            }

            /// <summary>
            /// Any mouse-up on the panel ends a move, and the subclasses then check for docking.
            /// </summary>
            internal override void OnMouseUp(string areaName, MouseEventArgs e)
            {
                OnEndMovingNode(e);

                base.OnMouseUp(areaName, e);
            }

            protected override bool IsDoubleBuffered
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// Docked panels are drawn without zoom, so their buffer is not zoomed either.
            /// </summary>
            protected override bool UseDoubleBufferZoom
            {
                get
                {
                    return !IsDockedToView;
                }
            }

            public override int AreaCount
            {
                get
                {
                    return (int)Area.Count;
                }
            }

            public override string GetAreaName(int boundsIndex)
            {
                return ((Area)boundsIndex).ToString();
            }
        }

        /// <summary>
        /// Port panel whose value nodes keep the default input port. It docks at the right edge;
        /// Outputs is null and Inputs lists its value nodes.
        /// </summary>
        [DebuggerDisplay("InternalInputs[{Inputs.Length}]")]
        public class InternalInputsNode : InternalPortsNode
        {
            internal InternalInputsNode(Schematic owner) : base(owner)
            {
            }

            /// <summary>
            /// Marks the owner as moving the inputs panel, which turns on the right dock-strip
            /// highlight in OnDraw.
            /// </summary>
            protected override void OnBeginMovingNode(MouseEventArgs e)
            {
                base.OnBeginMovingNode(e);

                ((Schematic)Owner).isMovingInternalInputs = true;
            }

            /// <summary>
            /// Released inside the right strip, the panel docks again. The highlight flag is
            /// cleared either way.
            /// </summary>
            protected override void OnEndMovingNode(MouseEventArgs e)
            {
                base.OnEndMovingNode(e);

                Schematic schematic = (Schematic)Owner;
                if (schematic.IsCoordinateWithinInternalInputsDockRectangle(e.Location))
                    IsDockedToView = true;

                schematic.isMovingInternalInputs = false;
            }

            /// <summary>
            /// Before the children go, each port drops its own child nodes and its incoming wire.
            /// </summary>
            protected override void OnNodesCleared()
            {
                if (Nodes != null)
                {
                    foreach (ValueNode output in Nodes)
                    {
                        output.Nodes.Clear();
                        output.InputConnection = null;
                    }
                }
                base.OnNodesCleared();
            }

            /// <summary>
            /// Inserts a new value node at index with the default ports (input only). TypeName and
            /// Tag are set after insertion.
            /// </summary>
            public ValueNode AddInput(string name, object tag, int index)
            {
                ValueNode newInput = new ValueNode((Schematic)Owner, this, Root);
                Nodes.Insert(index, newInput);
                newInput.TypeName = name;
                newInput.Tag = tag;
                return newInput;
            }

            /// <summary>
            /// Two passes over the visible children: first each is measured at its text fit width
            /// to find the widest and the total height, then all are set to the widest and laid out
            /// again. After the base layout, the children are stacked from the top of the Children
            /// area, or from 0 if that area is absent, keeping their X.
            /// </summary>
            public override void LayoutNodes()
            {
                if (!NeedLayout)
                    return;
                int childWidth = 0;
                Schematic owner = (Schematic)Owner;

                ChildrenHeight = 0;
                if (!Collapsed)
                {
                    foreach (SchematicViewNode node in Nodes)
                    {
                        if (owner.IsVisible(node))
                        {
                            node.Width = node.TextFitWidth;
                            node.LayoutNodes();
                            childWidth = Math.Max(childWidth, node.Width);
                            ChildrenHeight += node.Height;
                        }
                    }

                    foreach (SchematicViewNode node in Nodes)
                    {
                        if (owner.IsVisible(node))
                        {
                            node.Width = childWidth;
                            node.InvalidateLayout();
                            node.LayoutNodes();
                        }
                    }
                }

                // The panel's width is its widest visible child, and 0 when it is collapsed or no
                // child is visible.
                Width = childWidth;

                base.LayoutNodes();
                Rectangle childrenArea = new Rectangle(0, 0, Width, Height);
                if (AreasByName.ContainsKey(ChildrenAreaName))
                    childrenArea = AreasByName[ChildrenAreaName].Bounds;

                // Collapsed panels skip stacking, and their children keep their old offsets.
                if (!Collapsed)
                {
                    int y = childrenArea.Top;
                    foreach (Node node in Nodes)
                    {
                        if (owner.IsVisible(node))
                        {
                            node.Offset = new PointF(node.Offset.X, y);
                            y += node.Height;
                        }
                    }
                }
            }

            public override ValueNode[] Outputs
            {
                get
                {
                    return null;
                }
            }

            public override ValueNode[] Inputs
            {
                get
                {
                    return Nodes != null ? Nodes.Select(node => (ValueNode)node).ToArray() : null;
                }
            }
        }
        /// <summary>
        /// Vertical placement of columns after the first in LayoutNodes.
        /// </summary>
        public enum AutoLayoutVerticalAlignType
        {
            Top,
            Center
        }

        /// <summary>
        /// Implemented by node kinds that can create child value ports: SchematicNode and
        /// RollupNode.
        /// </summary>
        public interface IValueNodeContainer
        {
            ValueNode AddValue(string name, object tag);
        }

        /// <summary>
        /// A box with a header, an optional picture, inline controls and a drop-down list of value
        /// ports and rollups. Its height is HeadHeight plus the visible children, and its picture
        /// comes from the owner's RequestImage event.
        /// </summary>
        [DebuggerDisplay("SchematicNode: {Name}")]
        public class SchematicNode : SchematicRootNode, IValueNodeContainer, IControlNodeContainer
        {
            /// <summary>
            /// The order matches the area indexes used by GetAreaName, GetAreaBounds and AreaCount.
            /// </summary>
            public enum Area
            {
                ExpandCollapseButton,
                Text,
                TypeText,
                HiddenInputs,
                HiddenOutputs,

                ImageExpandCollapseButton,
                ResizeGrip,
                Controls,

                Image,

                Dropdown,
                Body,
                Count
            }

            public const string DropDownAreaName = "Dropdown";
            public const string ImageExpandCollapseButtonAreaName = "ImageExpandCollapseButton";
            public const string ResizeGripAreaName = "ResizeGrip";

            const float ShadowOpacity = 0.2f;
            private static readonly System.Drawing.Color selectecBackgroundColor = Dorvara.Utilities.Color.ConvertHsvToRgb(65.0f, 1.0f, 0.6f);
            private static readonly Brush selectedBackgroundBrush = new SolidBrush(selectecBackgroundColor);

            public event Action<SchematicNode> ImageChanged;

            public Rectangle GetAreaBounds(Area area)
            {
                return GetAreaBounds((int)area);
            }

            public override string GetAreaName(int boundsIndex)
            {
                return ((Area)boundsIndex).ToString();
            }
            /// <summary>
            /// Area states pack two flags: bit 0 and bit 4 (16). For the expand button, bit 0 is
            /// collapsed and bit 4 is selected, so a collapsed, selected node gives 17. For the
            /// body the roles swap: bit 0 is selected and bit 4 is image-collapsed.
            /// </summary>
            public override int GetAreaState(string name)
            {
                switch (name)
                {
                    case ExpandCollapseButtonAreaName:
                        if (Collapsed)
                            return 1 | (Owner.Selection.Contains(this) ? 1 << 4 : 0);
                        else
                            return 0 | (Owner.Selection.Contains(this) ? 1 << 4 : 0);
                    case ImageExpandCollapseButtonAreaName:
                        if (IsImageCollapsed)
                            return 1 | (Owner.Selection.Contains(this) ? 1 << 4 : 0);
                        else
                            return 0 | (Owner.Selection.Contains(this) ? 1 << 4 : 0);
                    case ImageAreaName:
                        if (IsImageCollapsed)
                            return 1;
                        else
                            return 0;
                    case BodyAreaName:
                        if (Owner.Selection.Contains(this))
                            return 1 | (IsImageCollapsed ? 1 << 4 : 0);
                        else
                            return 0 | (IsImageCollapsed ? 1 << 4 : 0);
                    case ResizeGripAreaName:
                        if (Owner.Selection.Contains(this))
                            return 1;
                        else
                            return 0;
                }
                return base.GetAreaState(name);
            }

            /// <summary>
            /// The drop-down area is never reported as visible, so it is laid out but has no drawn
            /// frame of its own.
            /// </summary>
            public override bool IsAreaVisible(string name)
            {
                switch (name)
                {
                    case DropDownAreaName:
                        return false;
                    default:
                        return base.IsAreaVisible(name);
                }
            }

            /// <summary>
            /// With the image collapsed, the text starts after the left padding, the 16-pixel image
            /// and the header padding: 4 + 16 + 2 = 22 at the defaults. Expanded, it is half the
            /// padding plus the header padding: 2 + 2 = 4.
            /// </summary>
            int LeftMargin
            {
                get
                {
                    Schematic owner = (Schematic)Owner;
                    if (IsImageCollapsed)
                        return owner.ImageCollapsedPaddingLeft + owner.imageSizeCollapsed + owner.paddingHeaderText;
                    else
                    {
                        int halfMargin = owner.ImageCollapsedPaddingLeft / 2;
                        return halfMargin + owner.paddingHeaderText;
                    }
                }
            }

            public override int TextBoundsIndex
            {
                get
                {
                    return (int)Area.Text;
                }
            }
            public int HeadHeight { get; set; }

            /// <summary>
            /// Total width of the inline controls, with no gaps between them.
            /// </summary>
            int ControlsWidth
            {
                get
                {
                    return this.Controls.Sum(control  => control.Width);
                }
            }
            /// <summary>
            /// Header height with the image collapsed: 2 * 2 + 16 = 20 at the defaults.
            /// </summary>
            int CollapsedHeadHeight
            {
                get
                {
                    return OwnerView.paddingHeaderText * 2 + OwnerView.imageSizeCollapsed; 
                }
            }

            /// <summary>
            /// Centres the picture, or the 64-pixel default when there is none, horizontally: a
            /// 100-wide node with no image gives (100 - 64) / 2 = 18.
            /// </summary>
            int ImageLeftPadding
            {
                get
                {
                    return (Width - (Image != null ? Image.Width : OwnerView.imageSizeExpanded)) / 2;
                }
            }

            Schematic OwnerView
            {
                get
                {
                    return (Schematic)Owner;
                }
            }
            public override int AreaCount
            {
                get
                {
                    return (int)Area.Count;
                }
            }
            /// <summary>
            /// isImageValid caches the requested picture until InvalidateImage.
            /// expandedImageNodeHeightDelta holds the height lost by collapsing the image and is
            /// finished after the next layout.
            /// </summary>
            bool isImageValid = false;
            private int expandedImageNodeHeightDelta = 0;
            private bool expandedImageNodeHeightDeltaInavlid = false;
            private bool isImageCollapsed = false;
            private int dropDownHeight = 0;
            private List<Controls.Control> controlNodes = new List<Controls.Control>();

            /// <summary>
            /// While an input is being dragged, only outputs that could feed it show their handle.
            /// </summary>
            bool ShowOutputHandle(int outputIndex)
            {
                return OwnerView.DraggedInput == null || OwnerView.CanConnectNodes(Outputs[outputIndex], OwnerView.DraggedInput, ValueNode.PortType.Output, ValueNode.PortType.Input);
            }

            /// <summary>
            /// n.ChildrenHeight is fed from DropDownHeight, the height of the visible children, or
            /// 0 when collapsed or when children are not displayed.
            /// </summary>
            protected override void CollectParameters(Dictionary<string, int> destination)
            {
                destination.Add("n.ChildrenHeight", DropDownHeight);
                destination.Add("n.IsImageCollapsed", IsImageCollapsed ? 1 : 0);
                destination.Add("n.ControlsWidth", ControlsWidth);
                destination.Add("n.IsImageCollapsable", IsImageCollapsable ? 1 : 0);
                destination.Add("n.HasImage", OwnerView.NodeHasImage(this) ? 1 : 0);
                base.CollectParameters(destination);
            }

            internal SchematicNode(Schematic owner)
                : base(owner, null)
            {
                Initialize();
            }

            public SchematicNode(string name, object tag = null) : base(name, tag)
            {
                Initialize();
            }

            void Initialize()
            {
                StickyHierarchy = false;
                OutputHighlight = false;
                IsImageCollapsable = true;
                UseMultiThreadedPreview = false;
            }

            /// <summary>
            /// Assigning an owner resets the node to that owner's default width (100) and a head
            /// height of 100.
            /// </summary>
            public override NodeView Owner
            {
                internal set
                {
                    base.Owner = value;
                    Schematic owner = (Schematic)value;
                    Width = owner.widthNodeDefault;
                    HeadHeight = 100;
                }
            }
            public bool OutputHighlight { get; set; }

            /// <summary>
            /// Three diagonal lines cutting the rect's bottom-right corner at a third, two thirds
            /// and the full size, drawn with the rect's location as origin.
            /// </summary>
            static void DrawResizeGrip(GraphicsContext graphicsContext, Pen pen, Rectangle rect)
            {
                using (graphicsContext.SetTransform(rect.Location))
                {
                    const int amount = 3;
                    for (int i = 0; i < amount; i++)
                    {
                        float factor = (i + 1) / (float)amount;
                        graphicsContext.Graphics.DrawLine(pen, rect.Width - rect.Width * factor, rect.Height, rect.Width, rect.Height - rect.Height * factor);
                    }
                }
            }

            /// <summary>
            /// The picture is fetched on first draw of the image area and scaled to fit inside the
            /// area before the skin draws over it.
            /// </summary>
            protected override void OnDrawArea(GraphicsContext graphicsContext, Skin.NodeSkin skin, Node.Area area)
            {
                if (area.Name == ImageAreaName)
                {
                    ValidateImage();
                    if (Image != null)
                        graphicsContext.Graphics.DrawImage(Image, Utilities.FitBoundsInside(area.Bounds, new Rectangle(0, 0, Image.Width, Image.Height)));
                }
                base.OnDrawArea(graphicsContext, skin, area);
            }

            /// <summary>
            /// Controls are drawn after the node itself, each at its own offset, so they appear on
            /// top.
            /// </summary>
            public override void OnDraw(GraphicsContext graphicsContext)
            {
                base.OnDraw(graphicsContext);

                foreach (Controls.Control control in Controls)
                {
                    using (graphicsContext.SetLocalTransform(control.Offset))
                    {
                        control.OnDraw(graphicsContext);
                    }
                }
            }

            protected override bool IsDoubleBuffered
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// Marks the picture stale and drops the cached drawing. The next ValidateImage
            /// requests a new picture.
            /// </summary>
            public void InvalidateImage()
            {
                isImageValid = false;
                InvalidateImageBuffer();
            }

            /// <summary>
            /// Requests the picture once per invalidation, sized like the image area but at least
            /// 5x5: a 3x40 area requests 5x40. The result, possibly null, is stored through Image,
            /// which raises ImageChanged.
            /// </summary>
            public void ValidateImage()
            {
                if (!isImageValid)
                {
                    Schematic owner = (Schematic)Owner;
                    System.Drawing.Image image = null;
                    Size size = GetAreaBounds(Area.Image).Size;
                    if (size.Width < 5)
                        size.Width = 5;
                    if (size.Height < 5)
                        size.Height = 5;
                    owner.OnRequestImage(this, ref image, size);
                    Image = image;
                    isImageValid = true;
                }
            }

            /// <summary>
            /// Collapsing stores the current height, and the next layout subtracts the new height
            /// to leave the difference; expanding adds that difference back. Collapsing from 160 to
            /// a laid-out 60 stores 100, and expanding adds 100. Every change relays out the node,
            /// invalidates its picture and tells the owner.
            /// </summary>
            public bool IsImageCollapsed
            {
                get
                {
                    return isImageCollapsed;
                }
                set
                {
                    if (!value)
                        Height += expandedImageNodeHeightDelta;
                    else
                    {
                        expandedImageNodeHeightDelta = Height;
                        expandedImageNodeHeightDeltaInavlid = true;
                    }

                    isImageCollapsed = value;
                    InvalidateLayout();
                    InvalidateImage();

                    if (Owner != null)
                        ((Schematic)Owner).OnNodeImageCollapsed(this);
                }
            }
            public bool IsImageCollapsable { get; set; }

            public bool UseMultiThreadedPreview { get; set; }

            System.Drawing.Image image = null;
            public System.Drawing.Image Image
            {
                get
                {
                    return image;
                }
                set
                {
                    image = value;
                    if (ImageChanged != null)
                        ImageChanged(this);
                }
            }
            /// <summary>
            /// A new name can change the header, so the cached drawing is dropped.
            /// </summary>
            public override string Name
            {
                set
                {
                    base.Name = value;
                    InvalidateImageBuffer();
                }
            }
            /// <summary>
            /// Only a real change of visibility flags an automatic layout.
            /// </summary>
            public override bool Visible
            {
                set
                {
                    if (value != Visible && Owner != null)
                        ((Schematic)Owner).AutoLayoutInvalidate();
                    base.Visible = value;
                }
            }

            /// <summary>
            /// Largest text fit width among this node and all its SchematicViewNode descendants.
            /// </summary>
            static int GetMaximumTextFitWidth(SchematicViewNode node)
            {
                int result = node.TextFitWidth;
                if (node.Nodes != null)
                {
                    foreach (Node childNode in node.Nodes)
                    {
                        if (childNode is SchematicViewNode)
                            result = Math.Max(result, GetMaximumTextFitWidth((SchematicViewNode)childNode));
                    }
                }
                return result;
            }

            /// <summary>
            /// Sets the width to the widest text in the subtree, clamped to the range given. With a
            /// widest text of 180, maximum 150 and minimum 80, the width becomes 150.
            /// </summary>
            public void ResizeToFitText(int minimumWidth = int.MinValue, int maximumWidth = int.MaxValue)
            {
                int childrenMaximumWidth = GetMaximumTextFitWidth(this);
                if (childrenMaximumWidth != -1)
                {
                    Width = Math.Max(Math.Min(childrenMaximumWidth, maximumWidth), minimumWidth);
                    InvalidateLayout();
                    InvalidateImageBuffer();
                }
            }

            /// <summary>
            /// Lays out each visible child and sums the heights, then marks each child's layout
            /// stale again so the next LayoutNodes lays it out at its final width.
            /// </summary>
            private int ChildrenHeight
            {
                get
                {
                    Schematic owner = (Schematic)Owner;
                    int result = 0;
                    foreach (Node node in Nodes)
                    {
                        if (node is RollupNode)
                        {
                            RollupNode rollup = (RollupNode)node;
                            if (!owner.IsVisible(rollup))
                                continue;
                            rollup.LayoutNodes();
                            result += rollup.Height;
                            rollup.InvalidateLayout();
                        }
                        else if (node is ValueNode)
                        {
                            ValueNode valueNode = (ValueNode)node;
                            if (!owner.IsVisible(valueNode))
                                continue;
                            valueNode.LayoutNodes();
                            result += valueNode.Height;
                            valueNode.InvalidateLayout();
                        }
                    }
                    return result;
                }
            }
            /// <summary>
            /// Children count only when the owner displays them and the node is expanded.
            /// </summary>
            public void UpdateDropDownHeight()
            {
                Schematic owner = (Schematic)Owner;
                dropDownHeight = owner.DisplayNodeChildren && !Collapsed ? ChildrenHeight : 0;
            }
            public int DropDownHeight
            {
                get
                {
                    UpdateDropDownHeight();
                    return dropDownHeight;
                }
            }

            /// <summary>
            /// Sets the total height. With an owner, the head takes what is left after the
            /// children: a total of 200 with 80 of children gives HeadHeight 120.
            /// </summary>
            public void SetHeight(int value)
            {
                if (Owner == null)
                    Height = value;
                else
                    HeadHeight = value - DropDownHeight;
            }

            /// <summary>
            /// Sets Height from the head and children, runs the base layout, then places the
            /// controls and the visible children.
            /// </summary>
            public override void LayoutNodes()
            {
                if (!NeedLayout)
                {
                    return;
                }
                Schematic owner = (Schematic)Owner;

                Height = HeadHeight + DropDownHeight;

                if (IsImageCollapsed)
                    ValidateImage();

                base.LayoutNodes();

                // Controls are placed left to right from the top-left of the Controls area, with
                // no gaps between them.
                if (Controls.Length > 0)
                {
                    Rectangle controlBounds = GetAreaBounds(Area.Controls);
                    Point offset = new Point(controlBounds.Left, controlBounds.Top);
                    for (int i = 0; i < Controls.Length; i++)
                    {
                        Controls[i].Offset = offset;
                        offset.X += Controls[i].Width;
                    }
                }
                Rectangle dropDownArea = GetAreaBounds(Area.Dropdown);
                Point nextPoint = new Point(dropDownArea.Left, dropDownArea.Top);
                // Visible children are stacked in the Dropdown area at its full width, each laid
                // out after it is sized.
                if (owner.DisplayNodeChildren && !Collapsed)
                {
                    foreach (Node node in Nodes)
                    {
                        if (node is RollupNode)
                        {
                            RollupNode rollupNode = (RollupNode)node;
                            if (!owner.IsVisible(rollupNode))
                                continue;
                        }
                        else if (node is ValueNode)
                        {
                            ValueNode valueNode = (ValueNode)node;
                            if (!owner.IsVisible(valueNode))
                                continue;
                        }
                        node.Offset = nextPoint;
                        node.Width = dropDownArea.Width;
                        node.LayoutNodes();
                        nextPoint.Y += node.Height;
                    }
                }

                NeedLayout = false;
                // The first layout after an image collapse turns the stored old height into the
                // difference that IsImageCollapsed adds back on expand.
                if (expandedImageNodeHeightDeltaInavlid)
                {
                    expandedImageNodeHeightDelta -= Height;
                    expandedImageNodeHeightDeltaInavlid = false;
                }
            }

            /// <summary>
            /// A change coming from another thread is marshalled to the UI thread with a blocking
            /// Invoke.
            /// </summary>
            public override bool Collapsed
            {
                get
                {
                    return base.Collapsed;
                }
                set
                {
                    if (Owner.InvokeRequired)
                        Owner.Invoke(new Action<bool>(SetCollapsed), value);
                    else
                        SetCollapsed(value);
                }
            }

            /// <summary>
            /// The height changes by the children's total before the base flag flips, then layout
            /// and drawing are invalidated.
            /// </summary>
            private void SetCollapsed(bool value)
            {
                if (!value)
                    Height += ChildrenHeight;
                else
                    Height -= ChildrenHeight;

                InvalidateLayout();
                InvalidateImageBuffer();
                base.Collapsed = value;
            }

            /// <summary>
            /// Before the children are cleared, each one drops its own children, and value ports
            /// drop their incoming and outgoing wires, so no wire keeps pointing at a removed port.
            /// </summary>
            protected override void OnNodesCleared()
            {
                foreach (Node node in Nodes)
                {
                    node.Nodes.Clear();
                    if (node is ValueNode)
                    {
                        ValueNode valueNode = (ValueNode)node;
                        if (valueNode.InputConnection != null && !valueNode.IsDisposed)
                            valueNode.InputConnection = null;
                        valueNode.ClearOutputConnections();
                    }
                }
                Root.InvalidateImageBuffer();
                base.OnNodesCleared();
            }

            protected override void OnNodeAdded(Node node)
            {
                base.OnNodeAdded(node);
                Root.InvalidateImageBuffer();
            }

            /// <summary>
            /// A removed value port drops its incoming wire, which also removes it from its
            /// source's OutputConnections.
            /// </summary>
            protected override void OnNodeRemoved(Node node)
            {
                if (node is ValueNode)
                {
                    ValueNode valueNode = (ValueNode)node;
                    // HACK: Disposed check to prevent exceptions when deleting steps while the connection exists (because parent nodes are already null)
                    if (!valueNode.IsDisposed)
                        valueNode.InputConnection = null;
                }
                base.OnNodeRemoved(node);
            }

            /// <summary>
            /// Creates a value port owned by this node and adds it to the children. The name is set
            /// without rename notifications.
            /// </summary>
            public ValueNode AddValue(string name, object tag)
            {
                ValueNode newValueNode = new ValueNode((Schematic)Owner, this, this);
                Nodes.Add(newValueNode);
                newValueNode.SetNameWithoutNotifications(name);
                newValueNode.Tag = tag;
                return newValueNode;
            }

            /// <summary>
            /// Creates a rollup group under this node; value ports added to it share this node as
            /// root.
            /// </summary>
            public RollupNode AddRollup(string name, object tag)
            {
                RollupNode newRollup = new RollupNode((Schematic)Owner, this, this);
                Nodes.Add(newRollup);
                newRollup.SetNameWithoutNotifications(name);
                newRollup.Tag = tag;
                return newRollup;
            }

            /// <summary>
            /// Counts input ports under this node that have a wire, and also those with a hidden
            /// connection when countHidden is true.
            /// </summary>
            public int ConnectedInputsCount(bool countHidden)
            {
                List<ValueNode> inputs = new List<ValueNode>();
                CollectDescendantValueNodes(this, true, false, inputs);

                int count = 0;
                foreach (ValueNode inputNode in inputs)
                {
                    if (inputNode.InputConnection != null || (countHidden && inputNode.HasHiddenInputConnection))
                        ++count;
                }
                return count;
            }

            public bool StickyHierarchy { get; set; }

            /// <summary>
            /// The base tooltip wins. Otherwise the hidden-port areas report their counts, and the
            /// grip and expand buttons describe their action.
            /// </summary>
            public override string GetToolTipText(string area)
            {
                string result = base.GetToolTipText(area);
                if (result == null)
                {
                    switch (area)
                    {
                        case HiddenInputsAreaName:
                            {
                                // Counts filtered-out inputs plus filtered-out ports of neither
                                // kind, matching the entries that HandleHiddenInputsClick lists.
                                int hiddenInputCount = InvisibleInputs.Count + InvisibleValueNodes.Count;
                                return hiddenInputCount > 0 ? string.Format(Strings.ClickForNHiddenInputs, hiddenInputCount) : null;
                            }
                        case HiddenOutputsAreaName:
                            {
                                int hiddenOutputCount = InvisibleOutputs.Count;
                                return hiddenOutputCount > 0 ? string.Format(Strings.ClickForNHiddenOutputs, hiddenOutputCount) : null;
                            }
                        case ResizeGripAreaName:
                            {
                                return Strings.DragToResizeNode;
                            }
                        case ExpandCollapseButtonAreaName:
                            {
                                return Collapsed ? Strings.ClickToExpand : Strings.ClickToCollapse;
                            }
                        case ImageExpandCollapseButtonAreaName:
                            {
                                return IsImageCollapsed ? Strings.ClickToExpandImage : Strings.ClickToCollapseImage;
                            }
                    }
                }
                return result;
            }

            /// <summary>
            /// Rebuilt on every access: all value nodes under this node that have an output port.
            /// </summary>
            public override ValueNode[] Outputs
            {
                get 
                {
                    List<ValueNode> outputValueNodes = new List<ValueNode>();
                    CollectDescendantValueNodes(this, false, true, outputValueNodes);
                    return outputValueNodes.ToArray();
                }
            }

            /// <summary>
            /// Rebuilt on every access: all value nodes under this node that have an input port.
            /// </summary>
            public override ValueNode[] Inputs
            {
                get
                {
                    List<ValueNode> inputValueNodes = new List<ValueNode>();
                    CollectDescendantValueNodes(this, true, false, inputValueNodes);
                    return inputValueNodes.ToArray();
                }
            }

            /// <summary>
            /// Used by SetOriginalSelectedNodeOffsetCache for sticky nodes. A node reached along
            /// two paths appears twice.
            /// </summary>
            public SchematicNode[] HierarchyDescendants
            {
                get
                {
                    List<SchematicNode> hierarchyDescendants = new List<SchematicNode>();
                    CollectHierarchyDescendants(this, hierarchyDescendants);
                    return hierarchyDescendants.ToArray();
                }
            }

            static void CollectHierarchyDescendants(Node node, List<SchematicNode> destination)
            {
                if (node.Nodes != null)
                {
                    foreach (Node childNode in node.Nodes)
                    {
                        if (childNode is ValueNode)
                        {
                            ValueNode valueNode = (ValueNode)childNode;
                            if (valueNode.InputConnection != null && valueNode.InputConnection.Root is SchematicNode)
                            {
                                // Follows each wired input to the node feeding it, recursively, so
                                // a sticky node drags its whole upstream tree; a port panel feeding
                                // it stays. A cycle in the wiring would not end.
                                SchematicNode connectedNode = (SchematicNode)valueNode.InputConnection.Root;
                                destination.Add(connectedNode);
                                CollectHierarchyDescendants(connectedNode, destination);
                            }
                        }
                        CollectHierarchyDescendants(childNode, destination);
                    }
                }
            }

            /// <summary>
            /// Width needed for the wider of name and type name in the skin's fonts, plus the left
            /// margin, the controls and the expand button with its padding. Measuring uses the
            /// owner's window handle.
            /// </summary>
            public override int TextFitWidth
            {
                get
                {
                    Schematic owner = OwnerView;
                    using (Graphics graphics = Graphics.FromHwnd(owner.Handle))
                    {
                        Skin.NodeSkin nodeSkin = Owner.Skin.GetChildNodeSkin(this);
                        Font font = nodeSkin.Font != null ? nodeSkin.Font.Font : owner.Font;
                        Font typeFont = nodeSkin.TypeTextFont != null ? nodeSkin.TypeTextFont.Font : font;

                        int nameWidth = (int)graphics.MeasureString(Name, font).Width;
                        int typeNameWidth = (int)graphics.MeasureString(TypeName, typeFont).Width;

                        return Math.Max(nameWidth, typeNameWidth) + LeftMargin + ControlsWidth + owner.expandCollapseButtonPadding + owner.expandCollapseButtonSize;
                    }
                }
            }

            /// <summary>
            /// A copy, so changing the returned array does not add or remove controls.
            /// </summary>
            public Controls.Control[] Controls
            {
                get
                {
                    return controlNodes != null ? controlNodes.ToArray() : null;
                }
            }

            public RectangleF RectBodyControlNode(Controls.Control nodeControl)
            {
                return BodyBounds;
            }

            /// <summary>
            /// The control takes this node's owner and becomes its child before it is listed.
            /// </summary>
            public void Add(Controls.Control nodeControl)
            {
                nodeControl.Owner = Owner;
                nodeControl.Parent = this;
                controlNodes.Add(nodeControl);
            }

            public bool Remove(Controls.Control nodeControl)
            {
                return controlNodes.Remove(nodeControl);
            }

            /// <summary>
            /// Left presses act by area: expand button, image button, resize grip, hidden-port
            /// menus, or selection for the body and texts. Right presses on the body or texts
            /// select.
            /// </summary>
            internal override void OnMouseDown(string areaName, MouseEventArgs e)
            {
                Schematic owner = (Schematic)Owner;
                switch (e.Button)
                {
                    case MouseButtons.Left:
                        switch (areaName)
                        {
                            case ExpandCollapseButtonAreaName:
                                if (owner.DisplayNodeChildren)
                                {
                                    // The flag is raised only while this click applies the new
                                    // state to this node and to every other selected
                                    // SchematicNode. Without child display, the button just
                                    // selects.
                                    owner.expandingNodeThroughUserClick = true;

                                    bool newCollapse = !Collapsed;
                                    Collapsed = newCollapse;
                                    if (Owner.Selection.Contains(this))
                                    {
                                        SchematicNode[] nodes = Owner.Selection.OfType<SchematicNode>().ToArray();
                                        for (int i = 0; i < nodes.Length; i++)
                                        {
                                            SchematicNode node = nodes[i];
                                            if (node != this)
                                                node.Collapsed = newCollapse;
                                        }
                                    }

                                    owner.expandingNodeThroughUserClick = false;
                                    Owner.Invalidate();
                                }
                                else
                                    owner.SelectNode(this, e.Location);
                                break;
                            case ImageExpandCollapseButtonAreaName:
                                if (IsImageCollapsable && !owner.CollapseImageOnDoubleClick)
                                    owner.ToggleSchematicNodeImageCollapsed(this);
                                else
                                    owner.SelectNode(this, e.Location);
                                break;
                            // Starts a resize of this node, and of every selected SchematicNode
                            // when this node is selected, recording each one's width and head
                            // height. Node dragging is turned off so the press resizes instead of
                            // moving.
                            case ResizeGripAreaName:
                                if (owner.ResizableNodes)
                                {
                                    owner.DraggingNodes = false;
                                    List<SchematicNode> selectedNodes = new List<SchematicNode>();
                                    List<Size> selectedNodeSizes = new List<Size>();

                                    selectedNodes.Add(this);
                                    selectedNodeSizes.Add(new Size(Width, HeadHeight));

                                    if (Owner.Selection.Contains(this))
                                    {
                                        foreach (SchematicNode nextNode in Owner.Selection.OfType<SchematicNode>())
                                        {
                                            selectedNodes.Add(nextNode);
                                            selectedNodeSizes.Add(new Size(nextNode.Width, nextNode.HeadHeight));
                                        }
                                    }
                                    owner.resizedNodes =  selectedNodes.ToArray();
                                    owner.resizedNodesInitialSizes = selectedNodeSizes.ToArray();
                                }
                                break;

                            case ImageAreaName:
                            case BodyAreaName:
                            case TextAreaName:
                            case TypeTextAreaName:
                                owner.SelectNode(this, e.Location);
                                break;
                            case HiddenInputsAreaName:
                                HandleHiddenInputsClick();
                                break;
                            case HiddenOutputsAreaName:
                                HandleHiddenOutputsClick();
                                break;
                        }

                        break;
                    case MouseButtons.Right:
                        switch (areaName)
                        {
                            case BodyAreaName:
                            case TextAreaName:
                            case TypeTextAreaName:
                                owner.SelectNode(this, e.Location);
                                break;
                        }
                        break;
                }

                base.OnMouseDown(areaName, e);
            }


            /// <summary>
            /// In double-click mode, the image button toggles the image on a double click instead
            /// of a single click.
            /// </summary>
            internal override void OnMouseDoubleClick(string areaName, MouseEventArgs e)
            {
                Schematic owner = (Schematic)Owner;
                switch (e.Button)
                {
                    case MouseButtons.Left:
                        switch (areaName)
                        {
                            case ImageExpandCollapseButtonAreaName:
                                if (IsImageCollapsable && owner.CollapseImageOnDoubleClick)
                                    owner.ToggleSchematicNodeImageCollapsed(this);
                                break;
                        }
                        break;
                }
                base.OnMouseDoubleClick(areaName, e);
            }
        }

        /// <summary>
        /// Base of every top-level node: it is its own Root, tracks which ports are filtered out
        /// for the hidden-port menus, and stores its automatic-layout column and row.
        /// </summary>
        public abstract class SchematicRootNode : SchematicViewNode
        {
            public const string ExpandCollapseButtonAreaName = "ExpandCollapseButton";
            public const string HiddenInputsAreaName = "HiddenInputs";
            public const string HiddenOutputsAreaName = "HiddenOutputs";

            public abstract ValueNode[] Outputs { get; }
            public abstract ValueNode[] Inputs { get; }

            public SchematicRootNode(NodeView owner, Node parent)
                : base(null, owner, parent)
            {
                Initialize();
            }

            public SchematicRootNode(string name, object tag)
                : base(name, tag)
            {
                Initialize();
            }


            /// <summary>
            /// Column and row -1 mean not yet placed by automatic layout.
            /// </summary>
            private void Initialize()
            {
                Root = this;
                AlwaysShowPorts = false;
                InvisibleInputs = new List<ValueNode>();
                InvisibleOutputs = new List<ValueNode>();
                InvisibleValueNodes = new List<ValueNode>();
                AutoLayoutColumnIndex = -1;
                AutoLayoutRowIndex = -1;
            }

            public bool AlwaysShowPorts { get; set; }
            /// <summary>
            /// The wire end used when the node is collapsed: the right middle of its body for
            /// outputs and the left middle for inputs.
            /// </summary>
            public PointF CollapsedOutputsTipPosition
            {
                get
                {
                    Rectangle bodyArea = GetAreaBounds(BodyAreaName);
                    return new PointF(bodyArea.Right, bodyArea.Y + bodyArea.Height / 2);
                }
            }

            public PointF CollapsedInputsTipPosition
            {
                get
                {
                    Rectangle bodyArea = GetAreaBounds(BodyAreaName);
                    return new PointF(bodyArea.Left, bodyArea.Y + bodyArea.Height / 2);
                }
            }

            public List<ValueNode> InvisibleInputs { get; private set; }
            public List<ValueNode> InvisibleOutputs { get; private set; }
            public List<ValueNode> InvisibleValueNodes { get; private set; }

            /// <summary>
            /// Rebuilds the three hidden-port lists from all value nodes under this node. A port
            /// with both an input and an output lands in both the input and output lists.
            /// </summary>
            void UpdateInvisibleValueNodes()
            {
                InvisibleInputs.Clear();
                InvisibleOutputs.Clear();
                InvisibleValueNodes.Clear();

                List<ValueNode> descendantNodes = new List<ValueNode>();
                CollectDescendantValueNodes(this, false, false, descendantNodes);

                Schematic owner = (Schematic)Owner;
                IEnumerable<ValueNode> hiddenDescendants;
                // The hidden value nodes: those filtered out, or all of them when the node is
                // collapsed. They feed the hidden-port menus.
                if (!Collapsed)
                    hiddenDescendants = descendantNodes.Where(valueNode => !owner.IsVisible(valueNode)).ToArray();
                else
                    hiddenDescendants = descendantNodes;

                InvisibleInputs.AddRange(hiddenDescendants.Where(valueNode => valueNode.HasInputPort));
                InvisibleOutputs.AddRange(hiddenDescendants.Where(valueNode => valueNode.HasOutputPort));
                InvisibleValueNodes.AddRange(hiddenDescendants.Where(valueNode => !valueNode.HasInputPort && !valueNode.HasOutputPort));
            }

            /// <summary>
            /// The hidden-port lists are refreshed after every layout, so the menus match what is
            /// shown.
            /// </summary>
            public override void LayoutNodes()
            {
                base.LayoutNodes();
                UpdateInvisibleValueNodes();
            }

            System.Drawing.Color color = System.Drawing.Color.Gray;
            public System.Drawing.Color Color
            {
                get
                {
                    return color;
                }
                set
                {
                    color = value;
                    InvalidateImageBuffer();
                }
            }

            /// <summary>
            /// Local point to screen for placing menus: to control coordinates, scaled by Zoom,
            /// then PointToScreen. At Zoom 2 a control point (50,30) becomes client (100,60).
            /// </summary>
            protected virtual Point ToView(Point coordinate)
            {
                Point p = LocalToControl(coordinate);
                return Owner.PointToScreen(new Point((int)(p.X * Owner.Zoom), (int)(p.Y * Owner.Zoom)));
            }

            /// <summary>
            /// Shows a menu of hidden outputs at the hidden-outputs area. Picking one starts
            /// dragging a wire from it.
            /// </summary>
            protected void HandleHiddenOutputsClick()
            {
                if (InvisibleOutputs.Count > 0)
                {
                    ContexMenuStripWithAllImages cms = new ContexMenuStripWithAllImages();
                    foreach (ValueNode valueNode in InvisibleOutputs)
                    {
                        ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem(valueNode.Name);
                        toolStripMenuItem.Tag = valueNode;
                        toolStripMenuItem.ToolTipText = valueNode.GetToolTipText(null);
                        cms.Items.Add(toolStripMenuItem);
                    }
                    cms.ItemClicked += new ToolStripItemClickedEventHandler(InvisibleOutputsMenu_ItemClicked);
                    cms.Show(ToView(AreasByName[HiddenOutputsAreaName].Bounds.Location));
                }
            }
            void InvisibleOutputsMenu_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
            {
                Schematic owner = (Schematic)Owner;
                ValueNode valueNode = (ValueNode)e.ClickedItem.Tag;
                owner.OnBeginDraggingWire(valueNode, ValueNode.PortType.Output);
            }

            /// <summary>
            /// Shows a menu of hidden inputs, then hidden ports that have neither input nor output,
            /// at the hidden-inputs area.
            /// </summary>
            protected void HandleHiddenInputsClick()
            {
                int count = InvisibleInputs.Count + InvisibleValueNodes.Count;
                if (count > 0)
                {
                    ContexMenuStripWithAllImages cms = new ContexMenuStripWithAllImages();
                    foreach (ValueNode valueNode in InvisibleInputs)
                    {
                        ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem(valueNode.Name);
                        toolStripMenuItem.Tag = valueNode;
                        toolStripMenuItem.ToolTipText = valueNode.GetToolTipText(null);
                        cms.Items.Add(toolStripMenuItem);
                    }
                    foreach (ValueNode valueNode in InvisibleValueNodes)
                    {
                        ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem(valueNode.Name);
                        toolStripMenuItem.Tag = valueNode;
                        toolStripMenuItem.ToolTipText = valueNode.GetToolTipText(null);
                        cms.Items.Add(toolStripMenuItem);
                    }
                    cms.ItemClicked += new ToolStripItemClickedEventHandler(InvisibleInputsMenu_ItemClicked);
                    cms.Show(ToView(AreasByName[HiddenInputsAreaName].Bounds.Location));
                }
            }
            /// <summary>
            /// A settable input starts an input wire drag. Any other entry is pinned visible, and
            /// its root is relaid out and redrawn.
            /// </summary>
            void InvisibleInputsMenu_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
            {
                Schematic owner = (Schematic)Owner;
                ValueNode valueNode = (ValueNode)e.ClickedItem.Tag;
                if (valueNode.HasInputPort && valueNode.IsSettable)
                    owner.OnBeginDraggingWire(valueNode, ValueNode.PortType.Input);
                else
                {
                    valueNode.IsAwaysVisible = true;
                    valueNode.Root.InvalidateLayout();
                    valueNode.Root.InvalidateImageBuffer();
                    Owner.Invalidate();
                }
            }

            /// <summary>
            /// True when no output has a wire and nothing feeds any input, hidden feeders included,
            /// since CollectNextSiblings is called with visibleOnly false.
            /// </summary>
            public bool IsOrphan
            {
                get
                {
                    if (Outputs != null)
                    {
                        foreach (ValueNode output in Outputs)
                        {
                            if (output.OutputConnections != null && output.OutputConnections.Count > 0)
                            {
                                return false;
                            }
                        }
                    }


                    List<SchematicRootNode> siblings = new List<SchematicRootNode>();
                    CollectNextSiblings(new List<SchematicRootNode>() { this }, siblings, null, false);
                    return siblings.Count == 0;
                }
            }

            /// <summary>
            /// Set by LayoutNodes so a node keeps its column and row across layouts. Dragging a
            /// node resets both to -1.
            /// </summary>
            internal int AutoLayoutColumnIndex { get; set; }
            internal int AutoLayoutRowIndex { get; set; }
        }
        /// <summary>
        /// Port panel whose value nodes are output-only. It docks at the left edge; Inputs is null
        /// and Outputs lists its value nodes.
        /// </summary>
        [DebuggerDisplay("InternalOutputs[{Outputs.Length}]")]
        public class InternalOutputsNode : InternalPortsNode
        {
            internal InternalOutputsNode(Schematic owner)
                : base(owner)
            {
            }

            /// <summary>
            /// Marks the owner as moving the outputs panel, which turns on the left dock-strip
            /// highlight in OnDraw.
            /// </summary>
            protected override void OnBeginMovingNode(MouseEventArgs e)
            {
                base.OnBeginMovingNode(e);

                ((Schematic)Owner).isMovingInternalOutputs = true;
            }

            /// <summary>
            /// Released inside the left strip, the panel docks again. The highlight flag is cleared
            /// either way.
            /// </summary>
            protected override void OnEndMovingNode(MouseEventArgs e)
            {
                base.OnEndMovingNode(e);

                Schematic schematic = (Schematic)Owner;
                if (schematic.IsCoordinateWithinInternalOutputsDockRectangle(e.Location))
                    IsDockedToView = true;

                schematic.isMovingInternalOutputs = false;
            }

            /// <summary>
            /// Inserts a new value node at index with only an output port. TypeName and Tag are set
            /// after insertion.
            /// </summary>
            public ValueNode AddOutput(string name, object tag, int index)
            {
                ValueNode newOutput = new ValueNode((Schematic)Owner, this, Root, Nodes.Count);
                Nodes.Insert(index, newOutput);
                newOutput.TypeName = name;
                newOutput.Tag = tag;
                newOutput.HasInputPort = false;
                newOutput.HasOutputPort = true;
                return newOutput;
            }

            /// <summary>
            /// Every output drops its wires before the children are cleared.
            /// </summary>
            protected override void OnNodesCleared()
            {
                foreach (ValueNode valueNode in Nodes)
                    valueNode.ClearOutputConnections();
                base.OnNodesCleared();
            }

            public override ValueNode[] Inputs
            {
                get
                {
                    return null;
                }
            }

            public override ValueNode[] Outputs
            {
                get
                {
                    return Nodes != null ? Nodes.Select(node => (ValueNode)node).ToArray() : null;
                }
            }

            /// <summary>
            /// Same two-pass sizing as the inputs panel, except that each child's layout is
            /// invalidated before its width is set, and the stacked children are placed at X 0.
            /// </summary>
            public override void LayoutNodes()
            {
                if (!NeedLayout)
                    return;
                int childWidth = 0;
                Schematic owner = (Schematic)Owner;

                ChildrenHeight = 0;
                if (!Collapsed)
                {
                    foreach (SchematicViewNode node in Nodes)
                    {
                        if (owner.IsVisible(node))
                        {
                            node.Width = node.TextFitWidth;
                            node.LayoutNodes();
                            childWidth = Math.Max(childWidth, node.Width);
                            ChildrenHeight += node.Height;
                        }
                    }

                    foreach (SchematicViewNode node in Nodes)
                    {
                        if (owner.IsVisible(node))
                        {
                            node.InvalidateLayout();
                            node.Width = childWidth;
                            node.LayoutNodes();
                        }
                    }
                }

                Width = childWidth;

                base.LayoutNodes();

                Rectangle childrenArea = new Rectangle(0, 0, Width, Height);
                if (AreasByName.ContainsKey(ChildrenAreaName))
                    childrenArea = AreasByName[ChildrenAreaName].Bounds;

                if (!Collapsed)
                {
                    int y = childrenArea.Top;
                    foreach (SchematicViewNode node in Nodes)
                    {
                        if (owner.IsVisible(node))
                        {
                            node.Offset = new PointF(0.0f, y);
                            y += node.Height;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A collapsible group of value ports under a root node: a header row, then its visible
        /// ports stacked at the rollup's width.
        /// </summary>
        public class RollupNode : SchematicViewNode, IValueNodeContainer
        {
            public const string HeaderAreaName = "Header";
            public const string ExpandCollapseButtonAreaName = "ExpandCollapseButton";

            public enum Area
            {
                ExpandCollapseButton,
                Text,
                Header,
                Count
            }

            internal RollupNode(Schematic owner, Node parent, SchematicRootNode root)
                : base(root, owner, parent)
            {
            }

            public RollupNode(string name, object tag = null)
                : base(name, tag)
            {
            }

            public override string GetAreaName(int boundsIndex)
            {
                return ((Area)boundsIndex).ToString();
            }
            public override int GetAreaState(string name)
            {
                switch (name)
                {
                    case ExpandCollapseButtonAreaName:
                        if (Collapsed)
                            return 1;
                        else
                            return 0;
                }
                return base.GetAreaState(name);
            }

            public Rectangle GetAreaBounds(Area area)
            {
                return GetAreaBounds((int)area);
            }

            protected override Rectangle InsertDropTargetBodyBounds
            {
                get
                {
                    return GetAreaBounds(Area.Header);
                }
            }

            public override int TextBoundsIndex
            {
                get
                {
                    return (int)Area.Text;
                }
            }
            public override int AreaCount
            {
                get
                {
                    return (int)Area.Count;
                }
            }

            /// <summary>
            /// Width for the name in the rollup header font, plus the input tip and text padding on
            /// both sides, and the expand button with padding on both sides.
            /// </summary>
            public override int TextFitWidth
            {
                get
                {
                    Schematic owner = (Schematic)Owner;
                    using (Graphics graphics = Graphics.FromHwnd(Owner.Handle))
                    {
                        int namePaddingSize = owner.inputTipSize + owner.rollupHeaderPaddingText * 2;
                        SizeF nameSize = graphics.MeasureString(Name, owner.rollupHeaderFont);
                        return namePaddingSize + (int)nameSize.Width + owner.expandCollapseButtonPadding * 2 + owner.expandCollapseButtonSize;
                    }
                }
            }

            /// <summary>
            /// The wire ends used when the rollup is collapsed: the left and right middle of its
            /// header.
            /// </summary>
            public Point CollapsedInputsTipPosition
            {
                get
                {
                    Rectangle headerArea = GetAreaBounds(Area.Header);
                    return new Point(headerArea.Left, headerArea.Top + headerArea.Height / 2);
                }
            }

            public PointF CollapsedOutputsTipPosition
            {
                get
                {
                    Rectangle headerArea = GetAreaBounds(Area.Header);
                    return new PointF(headerArea.Right, headerArea.Top + headerArea.Height / 2);
                }
            }

            /// <summary>
            /// Height is the header plus the visible children plus the bottom padding: a 20-high
            /// header and two 17-high ports give 54 at the defaults. A collapsed rollup is just its
            /// header plus padding.
            /// </summary>
            public override void LayoutNodes()
            {
                if (!NeedLayout)
                    return;
                Schematic owner = (Schematic)Owner;
                Point nextPoint = new Point(0, 0);

                base.LayoutNodes();

                nextPoint.Y += GetAreaBounds(Area.Header).Height;

                if (Nodes != null && !Collapsed)
                {
                    foreach (ValueNode node in Nodes)
                    {
                        if (!owner.IsVisible(node))
                            continue;

                        node.Offset = nextPoint;
                        node.Width = Width;
                        
                        node.LayoutNodes();
                        nextPoint.Y += node.Height;
                    }
                }

                nextPoint.Y += owner.rollupHeaderBottomPadding;
                Height = nextPoint.Y;

                NeedLayout = false;
            }

            /// <summary>
            /// Lays out each visible port and sums the heights.
            /// </summary>
            private int ChildrenHeight
            {
                get
                {
                    Schematic owner = (Schematic)Owner;
                    int result = 0;
                    foreach (ValueNode node in Nodes)
                    {
                        if (!owner.IsVisible(node))
                            continue;

                        node.LayoutNodes();
                        result += node.Height;
                    }
                    return result;
                }
            }

            /// <summary>
            /// The root's layout and drawing are invalidated before the flag changes, so the root
            /// recomputes its height with the rollup's new state.
            /// </summary>
            public override bool Collapsed
            {
                set
                {
                    Root.InvalidateLayout();
                    Root.InvalidateImageBuffer();

                    base.Collapsed = value;
                }
            }

            /// <summary>
            /// Before the ports are cleared, each one drops its own children and its incoming wire.
            /// </summary>
            protected override void OnNodesCleared()
            {
                foreach (Node node in Nodes)
                {
                    node.Nodes.Clear();
                    if (node is ValueNode)
                    {
                        ValueNode valueNode = (ValueNode)node;
                        if (!valueNode.IsDisposed)
                            valueNode.InputConnection = null;
                    }
                }
                base.OnNodesCleared();
            }

            /// <summary>
            /// The new port gets this rollup as parent and the rollup's root as its root.
            /// </summary>
            public ValueNode AddValue(string name, object tag)
            {
                ValueNode newValueNode = new ValueNode((Schematic)Owner, this, Root);
                Nodes.Add(newValueNode);
                newValueNode.SetNameWithoutNotifications(name);
                newValueNode.Tag = tag;
                return newValueNode;
            }

            /// <summary>
            /// True when any port has a wire in, shown or hidden.
            /// </summary>
            public bool HasValueNodeWithConnection
            {
                get
                {
                    return Nodes.Cast<ValueNode>().Any(node => node.HasHiddenInputConnection || node.InputConnection != null);
                }
            }

            /// <summary>
            /// True when output could connect to any port in the group.
            /// </summary>
            public bool HasConnectableValueNode(ValueNode output)
            {
                Schematic owner = (Schematic)Owner;
                return Nodes.Cast<ValueNode>().Any(valueNode => owner.CanConnectNodes(output, valueNode, ValueNode.PortType.Output, ValueNode.PortType.Input));
            }

            /// <summary>
            /// Ports in the group that have an output port.
            /// </summary>
            public ValueNode[] Outputs
            {
                get
                {
                    return Nodes.OfType<ValueNode>().Where(node => node.HasOutputPort).ToArray();
                }
            }

            /// <summary>
            /// A left press on the expand button toggles the group; anywhere else it selects the
            /// rollup.
            /// </summary>
            internal override void OnMouseDown(string areaName, MouseEventArgs e)
            {
                Schematic owner = (Schematic)Owner;
                switch (e.Button)
                {
                    case MouseButtons.Left:
                        switch (areaName)
                        {
                            case ExpandCollapseButtonAreaName:
                                Collapsed = !Collapsed;
                                Root.InvalidateImageBuffer();
                                break;
                            default:
                                owner.SelectNode(this, e.Location);
                                break;
                        }
                        break;
                }
                base.OnMouseDown(areaName, e);
            }
        }
        /// <summary>
        /// Base of every node drawn in the schematic: it knows its root node and how wide its text
        /// needs to be.
        /// </summary>
        public abstract class SchematicViewNode : Node
        {
            public SchematicViewNode(SchematicRootNode root, NodeView owner, Node parent)
                : base(owner, parent)
            {
                Root = root;
                DraggedOverTop = true;
                DraggedOver = false;
            }

            public SchematicViewNode(string name, object tag)
                : base(name, tag)
            {
                DraggedOverTop = true;
                DraggedOver = false;
            }

            /// <summary>
            /// A child added under this node takes the same root.
            /// </summary>
            protected override void OnNodeAdded(Node node)
            {
                if (node is SchematicViewNode)
                    ((SchematicViewNode)node).Root = Root;
                base.OnNodeAdded(node);
            }

            public SchematicRootNode Root { get; protected set; }
            public bool DraggedOver { get; set; }
            public bool DraggedOverTop { get; set; }

            public abstract int TextFitWidth { get; }
        }
        /// <summary>
        /// One port row: an optional input tip on the left, text, inline controls and an optional
        /// output tip on the right. Each input has one source, and each output keeps the set of
        /// inputs it feeds, both updated together by the InputConnection setter.
        /// </summary>
        [DebuggerDisplay("ValueNode: {Name}, {TypeName}")]
        public class ValueNode : SchematicViewNode, IControlNodeContainer
        {
            public enum Area
            {
                InputTip,
                OutputTip,
                Text,
                ControlNode,
                Count
            }

            /// <summary>
            /// Values returned by GetAreaState for port tips: Disconnected 0, Connected 1,
            /// HasHiddenConnection 2, Incompatible 3.
            /// </summary>
            private enum PortState
            {
                Disconnected,
                Connected,
                HasHiddenConnection,
                Incompatible
            }

            public enum PortType
            {
                Input,
                Output
            }

            public const string InputTipAreaName = "InputTip";
            public const string OutputTipAreaName = "OutputTip";

            ValueNode inputConnection;

            const int EmptyTextWidth = 5;
            bool showText = true;
            /// <summary>
            /// Toggling the text resizes the node to its text fit width.
            /// </summary>
            internal bool ShowText
            {
                get
                {
                    return showText;
                }
                set
                {
                    if (value != showText)
                    {
                        showText = value;
                        Width = TextFitWidth;
                    }
                }
            }

            /// <summary>
            /// Position of this port in its root's Outputs, or -1 when it is not there. The array
            /// is rebuilt on each call.
            /// </summary>
            public int OutputIndex { get { return Array.IndexOf(Root.Outputs, this); } }

            public bool HasOutputPort { get; set; }

            /// <summary>
            /// The inputs this port feeds. Null rather than empty when it feeds nothing: created by
            /// AddOutputConnection and set back to null by ClearOutputConnections.
            /// </summary>
            public HashSet<ValueNode> OutputConnections { get; private set; }

            /// <summary>
            /// Disconnects every input this port feeds. It uses SetInputConnection instead of the
            /// InputConnection setter, which would remove entries from the set while it is being
            /// enumerated here.
            /// </summary>
            public void ClearOutputConnections()
            {
                if (OutputConnections != null)
                {
                    foreach (ValueNode output in OutputConnections)
                    {
                        output.SetInputConnection(null);
                        output.Root.InvalidateImageBuffer();
                    }
                    if (((Schematic)Owner).ShowOnlyConnectedPorts && OutputConnections.Count > 0)
                    {
                        Root.InvalidateLayout();
                        Root.InvalidateImageBuffer();
                    }
                    OutputConnections.Clear();
                    OutputConnections = null;
                }
            }

            /// <summary>
            /// With the filter on, the first wire makes the port visible, so the root is relaid
            /// out.
            /// </summary>
            internal void AddOutputConnection(ValueNode node)
            {
                if (OutputConnections == null)
                    OutputConnections = new HashSet<ValueNode>();
                if (((Schematic)Owner).ShowOnlyConnectedPorts && OutputConnections.Count == 0)
                {
                    Root.InvalidateLayout();
                    Root.InvalidateImageBuffer();
                }
                OutputConnections.Add(node);
            }

            /// <summary>
            /// With the filter on, removing the last wire hides the port, so the root is relaid
            /// out.
            /// </summary>
            internal bool RemoveOutputConnection(ValueNode node)
            {
                if (OutputConnections == null)
                    return false;
                if (((Schematic)Owner).ShowOnlyConnectedPorts && OutputConnections.Count == 1)
                {
                    Root.InvalidateLayout();
                    Root.InvalidateImageBuffer();
                }
                return OutputConnections.Remove(node);
            }

            /// <summary>
            /// Changing the source updates both sides: the old source forgets this input, the new
            /// source records it, and any hidden-connection flag is cleared. The root is redrawn
            /// and automatic layout is flagged. Assigning to a disposed port throws.
            /// </summary>
            public ValueNode InputConnection
            {
                get
                {
                    return inputConnection;
                }
                set
                {
                    if (IsDisposed)
                        throw new ApplicationException("Cannot assign connection to a disposed input node");
                    // Setting the same source, or a source that already lists this input, changes
                    // nothing.
                    if (inputConnection == value || (value != null && value.OutputConnections != null && value.OutputConnections.Contains(this)))
                        return;

                    if (inputConnection != null)
                    {
                        // The old source must lose exactly one entry; any other count throws.
                        int oldCount = inputConnection.OutputConnections.Count;
                        InputConnection.RemoveOutputConnection(this);
                        if (InputConnection.OutputConnections.Count != oldCount - 1)
                            throw new ApplicationException("Output wasn't properly removed");
                    }
                    SetInputConnection(value);
                    if (InputConnection != null)
                    {
                        InputConnection.AddOutputConnection(this);
                        HasHiddenInputConnection = false;
                    }
                    if (((Schematic)Owner).ShowOnlyConnectedPorts)
                        Root.InvalidateLayout();
                    Root.InvalidateImageBuffer();
                    ((Schematic)Owner).AutoLayoutInvalidate();
                }
            }

            /// <summary>
            /// The visible sources behind this input. A source on a visible root is returned as is.
            /// A source on a hidden root is replaced by that root's own inputs' sources,
            /// recursively. Null when nothing is connected.
            /// </summary>
            public ValueNode[] IndirectInputConnections
            {
                get
                {
                    if (InputConnection == null)
                        return null;
                    if (InputConnection.Root.Visible)
                        return new ValueNode[] { InputConnection };
                    if (InputConnection.Root.Nodes != null)
                    {
                        List<ValueNode> results = new List<ValueNode>();

                        List<ValueNode> inputValueNodes = new List<ValueNode>();
                        CollectDescendantValueNodes(InputConnection.Root, true, false, inputValueNodes);


                        foreach (ValueNode valueNode in inputValueNodes)
                        {
                            ValueNode[] innerResults = valueNode.IndirectInputConnections;
                            if (innerResults != null)
                                results.AddRange(innerResults);
                        }
                        return results.ToArray();
                    }

                    return null;
                }
            }

            internal void SetInputConnection(ValueNode value)
            {
                inputConnection = value;
            }

            public bool HasInputPort { get; set; }

            public bool IsSettable { get; set; }

            public override string GetAreaName(int boundsIndex)
            {
                return ((Area)boundsIndex).ToString();
            }
            /// <summary>
            /// Incompatible takes priority over Connected, which takes priority over a hidden
            /// connection. The node area reports selection as 1 or 0.
            /// </summary>
            public override int GetAreaState(string name)
            {
                switch (name)
                {
                    case InputTipAreaName:
                        if (!IsInputCompatible)
                            return (int)PortState.Incompatible;
                        if (InputConnection != null)
                            return (int)PortState.Connected;
                        if (HasHiddenInputConnection)
                            return (int)PortState.HasHiddenConnection;
                        return (int)PortState.Disconnected;
                    case OutputTipAreaName:
                        if (!IsOutputCompatible)
                            return (int)PortState.Incompatible;
                        if (OutputConnections != null && OutputConnections.Count > 0)
                            return (int)PortState.Connected;
                        if (HasHiddenOutputConnections)
                            return (int)PortState.HasHiddenConnection;
                        return (int)PortState.Disconnected;
                    case NodeAreaName:
                        return Owner.Selection.Contains(this) ? 1 : 0;
                }
                return base.GetAreaState(name);
            }

            public Rectangle RectLocal(Area area)
            {
                return GetAreaBounds((int)area);
            }

            protected override void CollectParameters(Dictionary<string, int> destination)
            {
                destination.Add("n.HasInputPort", HasInputPort ? 1 : 0);
                destination.Add("n.HasOutputPort", HasOutputPort ? 1 : 0);
                destination.Add("n.ControlsWidth", ControlsWidth);
                base.CollectParameters(destination);
            }
            bool HasNoText
            {
                get
                {
                    return string.IsNullOrEmpty(TypeName ?? Name);
                }
            }
            /// <summary>
            /// Sum of control widths with padding between them, plus 5 when there is no text. Two
            /// controls 30 and 40 wide with padding 2 give 72.
            /// </summary>
            int ControlsWidth
            {
                get
                {
                    Schematic owner = (Schematic)Owner;

                    int width = 0;
                    if (Controls != null)
                    {
                        width += Controls.Sum(control => control.Width + owner.controlPadding);
                        if (Controls.Length > 0)
                        {
                            width -= owner.controlPadding;
                            if (HasNoText)
                                width += EmptyTextWidth;
                        }
                    }

                    return width;
                }
            }

            /// <summary>
            /// Lays the node out first, so the tip comes from current bounds: the right middle of
            /// the output tip area.
            /// </summary>
            public PointF OutputTipPosition
            {
                get
                {
                    LayoutNodes();
                    Rectangle rect = RectLocal(Area.OutputTip);

                    return new PointF(rect.Right, rect.Top + rect.Height / 2);
                }
            }

            public bool OutputTipVisible
            {
                get
                {
                    Schematic owner = (Schematic)Owner;
                    return owner.DraggedInput == null || owner.CanConnectNodes(this, owner.DraggedInput, PortType.Output, PortType.Input);
                }
            }

            public override int AreaCount
            {
                get
                {
                    return (int)Area.Count;
                }
            }

            public override int TextBoundsIndex
            {
                get
                {
                    return (int)Area.Text;
                }
            }

            /// <summary>
            /// Hidden while a dragged output cannot connect here, or while another dragged input
            /// could not move onto this port.
            /// </summary>
            bool InputTipVisible
            {
                get
                {
                    Schematic owner = (Schematic)Owner;
                    return (owner.DraggedOutput == null || owner.CanConnectNodes(owner.DraggedOutput, this, PortType.Output, PortType.Input)) && (owner.DraggedInput != null && owner.DraggedInput != this ? owner.CanConnectNodes(owner.DraggedInput, this, PortType.Output, PortType.Input) : true);
                }
            }

            public PointF InputTipPosition
            {
                get
                {
                    Rectangle rect = RectLocal(Area.InputTip);

                    return new PointF(rect.Left, rect.Top + rect.Height / 2);
                }
            }

            /// <summary>
            /// Width for the wider of name and type name, plus the input tip or text padding, the
            /// output handle, tip and shadow, and the controls.
            /// </summary>
            public override int TextFitWidth
            {
                get
                {
                    Schematic owner = (Schematic)Owner;
                    using (Graphics graphics = Graphics.FromHwnd(Owner.Handle))
                    {
                        int nameWidth = (int)graphics.MeasureString(Name, owner.rollupHeaderFont).Width;
                        int typeNameWidth = (int)graphics.MeasureString(TypeName, owner.rollupHeaderFont).Width;

                        return Math.Max(nameWidth, typeNameWidth) + (HasInputPort ? owner.inputTipSize : owner.valuePaddingText) + (owner.outputHandleWidth + owner.outputTipWidth + owner.shadowOffset) + ControlsWidth;
                    }
                }
            }

            /// <summary>
            /// Height is twice the text padding plus the value font size: 4 * 2 + 9 = 17 at the
            /// defaults. Controls are then placed in the ControlNode area.
            /// </summary>
            public override void LayoutNodes()
            {
                if (!NeedLayout)
                    return;
                Schematic owner = (Schematic)Owner;
                Point nextPoint = new Point(0, 0);
                nextPoint.Y += owner.valuePaddingText * 2 + (int)owner.valueFont.Size;

                Height = nextPoint.Y;

                base.LayoutNodes();

                if (Controls != null)
                {
                    Rectangle controlBounds = RectLocal(Area.ControlNode);

                    // If no text, assume ValueNode with LargePreview user drawn control
                    // Dock and stretch control to fit the width
                    if (HasNoText && Controls.Length > 0)
                    {
                        // Without text, the first control is widened so the row is filled. It
                        // starts just past the input tip, padding and the empty-text width, and
                        // stretchRight is the width left over.
                        int stretchLeft = RectLocal(Area.InputTip).Right + owner.valuePaddingText + EmptyTextWidth;
                        int stretchRight = Width - (stretchLeft + controlBounds.Width + owner.valuePaddingControlNode * 2);
                        Controls[0].Width += stretchRight;

                        PointF offset = new PointF(stretchLeft, controlBounds.Location.Y);
                        foreach (Controls.Control control in Controls)
                        {
                            control.Offset = new PointF(offset.X, offset.Y + (controlBounds.Height - control.Height) / 2);
                            control.Height = controlBounds.Height;
                            offset.X += control.Width + owner.controlPadding;
                        }
                    }
                    else
                    {
                        Point offset = controlBounds.Location;
                        foreach (Controls.Control control in Controls)
                        {
                            // Each control's offset is computed from its height before that height
                            // is replaced by the area height.
                            control.Offset = new PointF(offset.X, offset.Y + (controlBounds.Height - control.Height) / 2);
                            control.Height = controlBounds.Height;
                            offset.X += control.Width + owner.controlPadding;
                        }
                    }
                }
                NeedLayout = false;
            }

            /// <summary>
            /// The internal constructor is used when a node or panel creates ports. outputIndex is
            /// accepted but not stored.
            /// </summary>
            internal ValueNode(Schematic owner, Node parent, SchematicRootNode root, int outputIndex = -1)
                : base(root, owner, parent)
            {
                Initialize();
            }

            /// <summary>
            /// The name is stored as TypeName, and the port flags given here replace those set by
            /// Initialize.
            /// </summary>
            public ValueNode(string name, object tag = null, bool hasInputPort = true, bool hasOutputPort = false) :
                base(null, tag)
            {
                TypeName = name;
                Initialize();
                HasInputPort = hasInputPort;
                HasOutputPort = hasOutputPort;
            }

            /// <summary>
            /// Defaults: an input port and no output, settable, both ends compatible, no hidden
            /// connections, and empty colours so the skin colours apply.
            /// </summary>
            private void Initialize()
            {
                DisplayTypeName = true;
                WireColor = BackgroundColor = System.Drawing.Color.Empty;
                IsSettable = true;
                HasInputPort = true;
                HasOutputPort = false;
                HasHiddenInputConnection = false;
                HasHiddenOutputConnections = false;
                IsInputCompatible = true;
                IsOutputCompatible = true;
                PreferredInsertTarget = false;
            }

            /// <summary>
            /// The incoming wire is dropped before the base dispose, because the InputConnection
            /// setter throws once the port is disposed.
            /// </summary>
            public override void Dispose()
            {
                InputConnection = null;
                base.Dispose();
            }

            public System.Drawing.Color WireColor { get; set; }
            public System.Drawing.Color BackgroundColor { get; set; }

            public bool DisplayTypeName { get; set; }

            /// <summary>
            /// TypeName, when set, is what the port shows as its name.
            /// </summary>
            public override string Name
            {
                get
                {
                    return TypeName != null ? TypeName : base.Name;
                }
            }
            public override bool Expandable
            {
                get
                {
                    return false;
                }
            }
            /// <summary>
            /// Ports cannot collapse: the getter is always false and the setter ignores its value.
            /// </summary>
            public override bool Collapsed
            {
                get
                {
                    return false;
                }
                set
                { }
            }

            /// <summary>
            /// Flags for connections that exist but are not drawn as wires. They set the hidden
            /// port states and keep a port visible under the filter.
            /// </summary>
            public bool HasHiddenInputConnection { get; set; }
            public bool HasHiddenOutputConnections { get; set; }

            public bool IsInputCompatible { get; set; }
            public bool IsOutputCompatible { get; set; }

            /// <summary>
            /// Pinned by the hidden-inputs menu or toggled by a wire dropped on empty space. It
            /// keeps the port shown in IsVisible regardless of ShowOnlyConnectedPorts.
            /// </summary>
            public bool IsAwaysVisible { get; set; }

            public override bool RenameType
            {
                get { return true; }
            }

            public bool PreferredInsertTarget { get; set; }

            public RectangleF RectBodyControlNode(Controls.Control nodeControl)
            {
                return RectLocal(Area.ControlNode);
            }

            /// <summary>
            /// Children of a port take it as parent and share its owner.
            /// </summary>
            protected override void OnNodeAdded(Node node)
            {
                node.Parent = this;
                node.Owner = Owner;
                base.OnNodeAdded(node);
            }

            /// <summary>
            /// The new control starts at the top-left of the ControlNode area; LayoutNodes
            /// positions it properly.
            /// </summary>
            public void Add(Controls.Control control)
            {
                if (controlNodes == null)
                    controlNodes = new List<Controls.Control>();
                controlNodes.Add(control);
                Rectangle controlBounds = RectLocal(Area.ControlNode);
                control.Parent = this;
                control.Owner = Owner;
                control.Offset = controlBounds.Location;
            }

            public bool Remove(Controls.Control nodeControl)
            {
                if (controlNodes != null)
                    return controlNodes.Remove(nodeControl);
                return false;
            }

            public void ClearControls()
            {
                if (controlNodes != null)
                    controlNodes.Clear();
            }

            List<Controls.Control> controlNodes = new List<Controls.Control>();
            public Controls.Control[] Controls
            {
                get
                {
                    return controlNodes.ToArray();
                }
            }

            /// <summary>
            /// A left press on the input tip starts an input wire drag at once, when inputs and
            /// wires are shown. A press on the output tip only remembers the port, and OnMouseMove
            /// starts the drag after 5 pixels. Anywhere else selects the port and remembers it for
            /// the drag-left or drag-right gestures.
            /// </summary>
            internal override void OnMouseDown(string areaName, MouseEventArgs e)
            {
                Schematic owner = (Schematic)Owner;
                switch (e.Button)
                {
                    case MouseButtons.Left:
                        if (areaName == InputTipAreaName && owner.ShowInputs && HasInputPort && (IsSettable || HasHiddenInputConnection))
                        {
                            if (owner.ShowWires)
                                owner.OnBeginDraggingWire(this, ValueNode.PortType.Input);
                        }
                        else if (areaName == OutputTipAreaName && HasOutputPort)
                            owner.mouseDownOutputNode = this;
                        else
                        {
                            owner.SelectNode(this, e.Location);
                            owner.MouseDownValueNode = this;
                        }
                        break;
                }
                base.OnMouseDown(areaName, e);
            }

            /// <summary>
            /// A release with an area name completes a held wire. A dragged output connects here if
            /// allowed. A dragged input moves onto this input tip, or takes this port's output as
            /// its source. The remembered press port is cleared in every case.
            /// </summary>
            internal override void OnMouseUp(string areaName, System.Windows.Forms.MouseEventArgs e)
            {
                Schematic owner = (Schematic)Owner;

                if (areaName != null)
                {
                    if (owner.DraggedOutput != null && HasInputPort)
                    {
                        if (owner.CanConnectNodes(owner.DraggedOutput, this, ValueNode.PortType.Output, ValueNode.PortType.Input))
                            owner.OnNodeConnect(owner.DraggedOutput, this, ValueNode.PortType.Output, ValueNode.PortType.Input);
                    }
                    else if (owner.DraggedInput != null)
                    {
                        if (HasInputPort && areaName == InputTipAreaName && owner.CanConnectNodes(owner.DraggedInput, this, ValueNode.PortType.Input, ValueNode.PortType.Input))
                        {
                            owner.OnNodeConnect(owner.DraggedInput, this, ValueNode.PortType.Input, ValueNode.PortType.Input);
                        }
                        else if (HasOutputPort)
                        {
                            if (owner.CanConnectNodes(this, owner.DraggedInput, ValueNode.PortType.Output, ValueNode.PortType.Input))
                                owner.OnNodeConnect(this, owner.DraggedInput, ValueNode.PortType.Output, ValueNode.PortType.Input);
                        }
                    }
                }
                owner.MouseDownValueNode = null;

                base.OnMouseUp(areaName, e);
            }

            /// <summary>
            /// A name change can change text width, so the root is relaid out and redrawn.
            /// </summary>
            public override void SetNameWithoutNotifications(string name)
            {
                base.SetNameWithoutNotifications(name);
                if (Root != null)
                {
                    Root.InvalidateLayout();
                    Root.InvalidateImageBuffer();
                }
            }

            /// <summary>
            /// Type names are shown as the name, so a change relays out and redraws the root in the
            /// same way.
            /// </summary>
            public override void SetTypeNameWithoutNotifications(string name)
            {
                base.SetTypeNameWithoutNotifications(name);
                if (Root != null)
                {
                    Root.InvalidateLayout();
                    Root.InvalidateImageBuffer();
                }
            }
        }
    }
}
