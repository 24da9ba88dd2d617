/*
 * Tests the Schematic node view through HostSchematic, which builds a Source node with Name and
 * Size rows and a Target node with an Input row, records what its hooks are asked, and turns
 * points into synthetic mouse events. xUnit builds a new SchematicTests for each test, so every
 * test gets its own view and may change it freely. Most tests paint first so nodes have the area
 * bounds that Pixel reads. Wires, selection, zoom, port panels, saved state and drag-and-drop are
 * then checked through the state the view exposes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Dorvara.Gui.NodeViews;
using Dorvara.Gui.NodeViews.Controls;
using Xunit;

namespace Dorvara.Gui.Tests
{
	/// <summary>A host's Schematic: two typed nodes, wired where the host says so, driven by the mouse.</summary>
	class HostSchematic : Schematic
	{
		/// <summary>
		/// Each entry reads "from&gt;to", with "-" for a missing end, in the order NodeConnected
		/// was raised.
		/// </summary>
		public readonly List<string> Connections = new List<string>();
		/// <summary>
		/// One size per RequestImage call; tests compare the count before and after a repaint.
		/// </summary>
		public readonly List<Size> ImageRequests = new List<Size>();
		public readonly SchematicNode Source = new SchematicNode("Source");
		public readonly SchematicNode Target = new SchematicNode("Target");
		/// <summary>
		/// Name and Size sit under Source's "Fields" rollup; Input sits directly on Target.
		/// </summary>
		public ValueNode Name, Size, Input;

		public HostSchematic()
		{
			Width = 600;
			Height = 400;
			Skin = Skin.Minimalistic;
			// The handler records the request and makes the link itself by setting the target's
			// InputConnection. It returns true in every case, so this host refuses nothing here;
			// refusals come from CanConnectNodesEvent.
			NodeConnected += (from, to, fromPort, toPort) => {
				Connections.Add((from != null ? from.Name : "-") + ">" + (to != null ? to.Name : "-"));
				if (from != null && to != null)
					to.InputConnection = from;
				return true;
			};
			// Each request gets a blank bitmap of exactly the asked size.
			RequestImage += (node, size) => { ImageRequests.Add(size); return new Bitmap(size.Width, size.Height); };
			Nodes.Add(Source);
			Nodes.Add(Target);
			var fields = Source.AddRollup("Fields", null);
			Name = fields.AddValue("Name", null);
			Size = fields.AddValue("Size", null);
			// Both Source rows get output ports, which the wire tests start from.
			Name.HasOutputPort = Size.HasOutputPort = true;
			fields.Collapsed = false;
			Input = Target.AddValue("Input", null);
			Source.Offset = new PointF(40, 40);
			Target.Offset = new PointF(340, 60);
			Source.Collapsed = Target.Collapsed = false;
		}

		/// <summary>
		/// Maps an area's bounds from node-local to control coordinates, takes the centre and
		/// scales it by Zoom. Example: bounds (100, 50, 20, 10) at zoom 1.5 give ((100 + 10) * 1.5,
		/// (50 + 5) * 1.5), truncated to (165, 82).
		/// </summary>
		public Point Pixel(Node node, string area)
		{
			var bounds = node.LocalToControl(node.GetAreaBounds(area));
			return new Point((int)((bounds.X + bounds.Width / 2f) * Zoom), (int)((bounds.Y + bounds.Height / 2f) * Zoom));
		}

		/// <summary>
		/// Move passes 0 clicks, as a real mouse move carries none.
		/// </summary>
		static MouseEventArgs Args(Point p, MouseButtons button, int clicks = 1, int delta = 0) { return new MouseEventArgs(button, clicks, p.X, p.Y, delta); }
		public void Press(Point p, MouseButtons button = MouseButtons.Left) { OnMouseDown(Args(p, button)); }
		public void Move(Point p, MouseButtons button = MouseButtons.Left) { OnMouseMove(Args(p, button, 0)); }
		public void Release(Point p, MouseButtons button = MouseButtons.Left) { OnMouseUp(Args(p, button)); }
		public void Drag(Point from, Point to, MouseButtons button = MouseButtons.Left)
		{
			Press(from, button);
			// Passing through the midpoint gives the view movement between press and release. For
			// example, (100, 100) to (130, 100) goes via (115, 100).
			Move(new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2), button);
			Move(to, button);
			Release(to, button);
		}
		public void DoubleClick(Point p) { OnMouseDoubleClick(Args(p, MouseButtons.Left, 2)); }
		public void Wheel(Point p, int delta) { OnMouseWheel(Args(p, MouseButtons.None, 0, delta)); }

		/// <summary>
		/// Renders the control off screen at its own size; the caller disposes the bitmap.
		/// </summary>
		public Bitmap Paint()
		{
			var bitmap = new Bitmap(Width, Height);
			DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
			return bitmap;
		}
	}

	/// <summary>A host's control that lets the mouse go and asks for a repaint when double-clicked.</summary>
	class RepaintingControl : Dorvara.Gui.NodeViews.Controls.Control
	{
		/// <summary>
		/// Counts the double-clicks that reached this control.
		/// </summary>
		public int DoubleClicks;
		public override object Value { get; set; }
		public override void OnMouseDoubleClick(MouseEventArgs e, ControlArguments args)
		{
			DoubleClicks++;
			args.Capture = false;
			args.Invalidate = true;
		}
	}

	public class SchematicTests
	{
		readonly HostSchematic view = new HostSchematic();

		[Fact]
		public void ShowsNodesRowsAndTheWiresTheHostMade()
		{
			// NodeConnect goes through the NodeConnected hook, which is why "Size>Input" is
			// recorded and Input's InputConnection is set.
			view.NodeConnect(view.Size, view.Input);
			using (var bitmap = view.Paint()) {
				var from = view.Size.LocalToControl(view.Size.OutputTipPosition);
				var to = view.Input.LocalToControl(view.Input.InputTipPosition);
				// Samples a 7-pixel column (dy -3 to 3) at the midpoint between the two tips. At
				// least one pixel must be dark, below 128 in each channel, so the wire need not
				// pass exactly through the midpoint.
				var middle = new Point((int)(from.X + to.X) / 2, (int)(from.Y + to.Y) / 2);
				var wire = Enumerable.Range(-3, 7).Select(dy => bitmap.GetPixel(middle.X, middle.Y + dy)).ToArray();
				Assert.Contains(wire, pixel => pixel.R < 128 && pixel.G < 128 && pixel.B < 128);
			}
			Assert.Equal("Size>Input", view.Connections[0]);
			Assert.Same(view.Size, view.Input.InputConnection);

			// Adds a second hop from Target.Result to Sink.Total and hides Target. Somewhere in
			// the full 400-pixel column halfway between Size's output tip and Total's input tip, a
			// pixel darker than 180 in each channel is then expected.
			var result = view.Target.AddValue("Result", null);
			result.HasOutputPort = true;
			var sink = new Schematic.SchematicNode("Sink");
			view.Nodes.Add(sink);
			sink.Offset = new PointF(340, 300);
			sink.Collapsed = false;
			var total = sink.AddValue("Total", null);
			view.NodeConnect(result, total);
			view.Target.Visible = false;
			using (var bitmap = view.Paint()) {
				var from = view.Size.LocalToControl(view.Size.OutputTipPosition);
				var to = total.LocalToControl(total.InputTipPosition);
				var column = Enumerable.Range(0, 400).Select(y => bitmap.GetPixel((int)(from.X + to.X) / 2, y));
				Assert.Contains(column, pixel => pixel.R < 180 && pixel.G < 180 && pixel.B < 180);
			}
			view.Target.Visible = true;

			// With ShowOnlyConnectedPorts, only the unwired Name is listed as a hidden output of
			// Source. The tooltip of the hidden-outputs area counts it.
			view.ShowOnlyConnectedPorts = true;
			view.Paint().Dispose();
			Assert.Equal(new[] { view.Name }, view.Source.InvisibleOutputs);
			Assert.Equal(string.Format("Click for {0} hidden outputs", 1), view.Source.GetToolTipText(Schematic.SchematicRootNode.HiddenOutputsAreaName));
			// The count is read before Input is unwired, so the tooltip must grow by exactly one.
			int hiddenInputs = view.Target.InvisibleInputs.Count;
			view.Input.InputConnection = null;
			view.Paint().Dispose();
			Assert.Contains(view.Input, view.Target.InvisibleInputs);
			Assert.Equal(string.Format("Click for {0} hidden inputs", hiddenInputs + 1), view.Target.GetToolTipText(Schematic.SchematicRootNode.HiddenInputsAreaName));

			// An undocked port panel is one of the view's nodes when the setting changes.
			view.ShowInternalInputs = true;
			view.InternalInputs.IsDockedToView = false;
			view.ShowOnlyConnectedPorts = false;
			view.Paint().Dispose();
			// Turning the setting off must take Input out of the hidden list, with the undocked
			// panel present among the nodes.
			Assert.DoesNotContain(view.Input, view.Target.InvisibleInputs);
		}

		[Fact]
		public void DraggingFromAnOutputTipConnectsUnlessTheHostVetoes()
		{
			// Painting gives the rows the bounds that Pixel reads.
			view.Paint().Dispose();
			var output = view.Pixel(view.Name, Schematic.ValueNode.OutputTipAreaName);
			var input = view.Pixel(view.Input, Schematic.ValueNode.InputTipAreaName);
			view.Drag(output, input);
			Assert.Equal(new[] { "Name>Input" }, view.Connections);

			// The veto rejects any wire starting at Size. The second drag therefore records
			// nothing, and Connections keeps its single entry.
			view.CanConnectNodesEvent += (from, to, fromPort, toPort) => from != view.Size;
			view.Drag(view.Pixel(view.Size, Schematic.ValueNode.OutputTipAreaName), input);
			Assert.Single(view.Connections);

			// A press and move without release leaves the wire in flight in DraggedOutput. A
			// right-button press cancels it.
			view.Press(view.Pixel(view.Name, Schematic.ValueNode.OutputTipAreaName));
			view.Move(new Point(output.X + 30, output.Y));
			Assert.Same(view.Name, view.DraggedOutput);
			view.Press(new Point(output.X + 30, output.Y), MouseButtons.Right);
			Assert.Null(view.DraggedOutput);
		}

		[Fact]
		public void NodesAreSelectedMovedResizedCollapsedAndRenamed()
		{
			view.Paint().Dispose();
			var body = view.Pixel(view.Source, NodeView.Node.BodyAreaName);
			// This lasso spans almost all of the 600 by 400 control, enclosing both nodes.
			view.Press(new Point(5, 5));
			view.Move(new Point(590, 390));
			view.Release(new Point(590, 390));
			Assert.Equal(2, view.Selection.Count);

			view.Drag(body, new Point(body.X + 20, body.Y + 10));
			// Source starts at (40, 40); at zoom 1 a drag of (20, 10) moves it to (60, 50).
			Assert.Equal(new PointF(60, 50), view.Source.Offset);

			int width = view.Source.Width;
			view.Drag(view.Pixel(view.Source, Schematic.SchematicNode.ResizeGripAreaName), view.Pixel(view.Source, Schematic.SchematicNode.ResizeGripAreaName) + new Size(30, 0));
			Assert.Equal(width + 30, view.Source.Width);

			view.Press(view.Pixel(view.Target, Schematic.SchematicRootNode.ExpandCollapseButtonAreaName));
			Assert.True(view.Target.Collapsed);

			// Double-clicking the title opens a WinForms TextBox as a child of the view.
			view.DoubleClick(view.Pixel(view.Target, NodeView.Node.TextAreaName));
			Assert.Single(view.Controls.OfType<System.Windows.Forms.TextBox>());

			// The lasso also takes an undocked port panel; the buttons of a selected node still act
			// on all the selected nodes.
			view.ShowInternalInputs = true;
			view.InternalInputs.AddInput("Graph input", null, 0);
			view.InternalInputs.IsDockedToView = false;
			view.InternalInputs.Offset = new PointF(200, 250);
			view.Paint().Dispose();
			view.Press(new Point(5, 5));
			view.Move(new Point(590, 390));
			view.Release(new Point(590, 390));
			Assert.Contains(view.InternalInputs, view.Selection);
			// Target was left collapsed above and Source expanded. After one press on Source's
			// button, both are expected expanded, so the button acts on the whole selection.
			view.Press(view.Pixel(view.Source, Schematic.SchematicRootNode.ExpandCollapseButtonAreaName));
			Assert.False(view.Source.Collapsed);
			Assert.False(view.Target.Collapsed);
			view.Paint().Dispose();
			width = view.Target.Width;
			// Source's grip is dragged but Target's width is checked, so the resize reaches every
			// selected node.
			view.Drag(view.Pixel(view.Source, Schematic.SchematicNode.ResizeGripAreaName), view.Pixel(view.Source, Schematic.SchematicNode.ResizeGripAreaName) + new Size(30, 0));
			Assert.Equal(width + 30, view.Target.Width);
			// Whatever Source's image state was, one press flips it for both selected nodes.
			bool imageCollapsed = view.Source.IsImageCollapsed;
			view.Press(view.Pixel(view.Source, Schematic.SchematicNode.ImageExpandCollapseButtonAreaName));
			Assert.Equal(!imageCollapsed, view.Source.IsImageCollapsed);
			Assert.Equal(!imageCollapsed, view.Target.IsImageCollapsed);

			// A sticky node fed by a port panel is dragged; the panel is left where it is docked.
			view.ShowInternalOutputs = true;
			view.NodeConnect(view.InternalOutputs.AddOutput("Graph output", null, 0), view.Input);
			view.Target.StickyHierarchy = true;
			view.Paint().Dispose();
			var offset = view.Target.Offset;
			body = view.Pixel(view.Target, NodeView.Node.BodyAreaName);
			view.Drag(body, new Point(body.X + 20, body.Y + 10));
			Assert.Equal(new PointF(offset.X + 20, offset.Y + 10), view.Target.Offset);
		}

		[Fact]
		public void TabCommitsAValueAndOpensTheNextValuesEditor()
		{
			// These are the node-view library's controls, not WinForms ones; the editor they open
			// is a WinForms TabDetectingTextBox added to the view.
			var first = new Dorvara.Gui.NodeViews.Controls.TextBox { Value = "a" };
			var second = new Spinner { Value = 2f };
			view.Name.Add(first);
			view.Size.Add(second);
			var form = new Form();
			form.Controls.Add(view);
			form.Show();
			view.Paint().Dispose();
			first.BeginKeyboardEdit();
			var editor = view.Controls.OfType<TabDetectingTextBox>().Single();
			editor.Text = "b";
			// Tab followed by focus loss commits "b" to the first control. It also opens the next
			// editor on the Spinner, whose value 2 is shown as "2.0".
			User.PressTab(editor);
			User.Raise(editor, "OnLostFocus", EventArgs.Empty);
			Assert.Equal("b", first.Value);
			Assert.Equal("2.0", view.Controls.OfType<TabDetectingTextBox>().Single().Text);
			form.Dispose();
		}

		[Fact]
		public void DoubleClickingAControlOfARowOrOfANodeRepaintsThatNode()
		{
			var onRow = new RepaintingControl();
			var onNode = new RepaintingControl();
			view.Name.Add(onRow);
			view.Source.Add(onNode);
			view.Paint().Dispose();
			foreach (var control in new[] { onRow, onNode }) {
				// Each control's own rectangle is mapped to control coordinates and its centre is
				// double-clicked. Each control must count exactly one double-click, so the row's
				// control and the node's control never take each other's click.
				var bounds = control.LocalToControl(new Rectangle(0, 0, control.Width, control.Height));
				view.DoubleClick(new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2));
				Assert.Equal(1, control.DoubleClicks);
			}
			// Repaints after both controls asked for invalidation.
			view.Paint().Dispose();
		}

		[Fact]
		public void WheelZoomsWithinItsLimitsMiddleDragPansAndTheRadarMovesTheView()
		{
			// The limit is set before wheeling: one notch zooms in, and ten more must stop exactly
			// at 1.5.
			view.MaximumZoom = 1.5f;
			view.Paint().Dispose();
			view.Wheel(new Point(300, 200), 120);
			Assert.True(view.Zoom > 1f);
			for (int i = 0; i < 10; i++)
				view.Wheel(new Point(300, 200), 120);
			Assert.Equal(1.5f, view.Zoom);

			var offset = view.Offset;
			view.Drag(new Point(100, 100), new Point(130, 100), MouseButtons.Middle);
			// A 30-pixel middle drag at zoom 1.5 moves the offset by 30 / 1.5 = 20 view units,
			// compared to three decimals.
			Assert.Equal(offset.X + 30 / 1.5f, view.Offset.X, 3);

			// ZoomExtents must bring at least part of Target's body into the 600 by 400 client
			// area.
			view.ZoomExtents(view.Target);
			Assert.True(view.Target.LocalToControl(view.Target.BodyBounds).IntersectsWith(new Rectangle(0, 0, 600, 400)));

			// After a left drag starting near the top-right corner, a single press and release at
			// (500, 60) must change Offset, which the test name ties to the radar.
			view.Drag(new Point(595, 5), new Point(400, 150));
			view.Paint().Dispose();
			offset = view.Offset;
			view.Press(new Point(500, 60));
			view.Release(new Point(500, 60));
			Assert.NotEqual(offset, view.Offset);

			// Thirty notches out must clamp at exactly 0.005, and painting at that zoom must still
			// work.
			view.MinimumZoom = 0.005f;
			for (int i = 0; i < 30; i++)
				view.Wheel(new Point(300, 200), -120);
			Assert.Equal(0.005f, view.Zoom);
			view.Paint().Dispose();
		}

		[Fact]
		public void AutoLayoutPutsEachNodeRightOfTheNodesFeedingIt()
		{
			// Size feeds Input, so Source feeds Target. The two nodes start in reversed places,
			// with Target at the origin and Source at (500, 300).
			view.NodeConnect(view.Size, view.Input);
			view.Target.Offset = new PointF(0, 0);
			view.Source.Offset = new PointF(500, 300);
			view.LayoutNodes();
			Assert.True(view.Target.Offset.X > view.Source.Offset.X + view.Source.Width);

			view.Target.Offset = new PointF(0, 0);
			// With Target selected, laying out the selection must still place it right of Source.
			view.Selection.Set(true, view.Target);
			view.LayoutSelectedNodes();
			Assert.True(view.Target.Offset.X > view.Source.Offset.X);

			// An undocked port panel is among the nodes, here also among the selected ones.
			view.ShowInternalInputs = true;
			view.InternalInputs.IsDockedToView = false;
			view.Target.Offset = new PointF(0, 0);
			view.Selection.Set(true, view.Source, view.Target, view.InternalInputs);
			// Selecting the undocked panel along with both nodes must not stop Target from being
			// placed right of Source's right edge.
			view.LayoutSelectedNodes();
			Assert.True(view.Target.Offset.X > view.Source.Offset.X + view.Source.Width);
		}

		[Fact]
		public void GraphPortPanelsUndockByDragAndDockAgain()
		{
			view.ShowInternalInputs = true;
			view.InternalInputs.AddInput("Graph input", null, 0);
			// The panel starts docked after LayoutInternalPortNodes places it.
			view.LayoutInternalPortNodes();
			view.Paint().Dispose();
			var panel = view.InternalInputs;
			Assert.True(panel.IsDockedToView);

			// The grab point is the panel's horizontal middle, 2 pixels above its bottom edge.
			// Dropping it at (300, 300) undocks it and makes it one of Nodes.
			view.Drag(panel.LocalToControl(new Point(panel.Width / 2, panel.Height - 2)), new Point(300, 300));
			Assert.False(panel.IsDockedToView);
			Assert.Contains(panel, view.Nodes);

			// Dropping the panel near the right edge (x 595 of 600) docks it again.
			view.Drag(panel.LocalToControl(new Point(panel.Width / 2, panel.Height - 2)), new Point(595, 200));
			Assert.True(panel.IsDockedToView);

			// A skin may leave the panel's width to its ports; collapsed, the panel keeps its
			// place at the right edge.
			var skin = Skin.Minimalistic;
			skin.Schematic.Node.InternalInputs.MinimumWidth = null;
			view.Skin = skin;
			view.Paint().Dispose();
			view.Press(view.Pixel(panel, Schematic.SchematicRootNode.ExpandCollapseButtonAreaName));
			view.Paint().Dispose();
			Assert.True(panel.Collapsed);
			// With MinimumWidth cleared, the collapsed panel's X must stay within 0 to the view's
			// width.
			Assert.InRange(panel.Offset.X, 0, view.Width);
		}

		[Fact]
		public void NodeImagesAreRequestedAndRequestedAgainOnInvalidate()
		{
			view.Paint().Dispose();
			Assert.NotEmpty(view.ImageRequests);
			int requests = view.ImageRequests.Count;
			// After InvalidateImage, the next paint must ask for at least one more image.
			view.Source.InvalidateImage();
			view.Paint().Dispose();
			Assert.True(view.ImageRequests.Count > requests);
		}

		[Fact]
		public void ConnectionsAndDisplayStateAreSavedAndRestored()
		{
			view.NodeConnect(view.Size, view.Input);
			List<Schematic.SchematicNodeConnection> saved;
			// Target's wires are collected, cut, and restored from the list, which brings Size
			// back as Input's source.
			view.CollectConnections(view.Target, out saved);
			view.Input.InputConnection = null;
			view.RestoreConnections(saved);
			Assert.Same(view.Size, view.Input.InputConnection);

			// The display state round-trips through XML text. RestoreTo puts back the
			// constructor's (40, 40) offset and expanded state, undoing the changes made after
			// saving.
			var state = new NodeControlDisplayState(view);
			var serializer = new XmlSerializer(typeof(NodeControlDisplayState));
			var text = new StringWriter();
			serializer.Serialize(text, state);
			view.Source.Offset = new PointF(0, 0);
			view.Source.Collapsed = true;
			((NodeControlDisplayState)serializer.Deserialize(new StringReader(text.ToString()))).RestoreTo(view);
			Assert.Equal(new PointF(40, 40), view.Source.Offset);
			Assert.False(view.Source.Collapsed);

			// A wire from the second output of the graph's port panel, docked and undocked.
			view.ShowInternalOutputs = true;
			view.InternalOutputs.AddOutput("First", null, 0);
			var second = view.InternalOutputs.AddOutput("Second", null, 1);
			// Whether the panel is docked or undocked, a wire from its second output (index 1)
			// must be restored to that same output and not to the first.
			foreach (bool docked in new[] { true, false }) {
				view.InternalOutputs.IsDockedToView = docked;
				view.NodeConnect(second, view.Input);
				view.CollectConnections(view.Target, out saved);
				view.Input.InputConnection = null;
				view.RestoreConnections(saved);
				Assert.Same(second, view.Input.InputConnection);
			}
		}

		[Fact]
		public void DraggedNodesDropOnAnotherView()
		{
			// The drop target is a second view on a shown form, because DragEventArgs carry screen
			// coordinates from PointToScreen. The dragging view is never shown.
			var other = new HostSchematic { AllowDrop = true };
			var form = new Form();
			form.Controls.Add(other);
			form.Show();
			other.Paint().Dispose();
			string dropped = null;
			// CanDrop accepts only drags from the first view; the test then expects OnDragOver to
			// set the Move effect.
			other.CanDrop += (e, context) => context.Sender == view;
			other.Drop += (e, context) => dropped = context.DraggedNodes[0].Name + " on " + other.CurrentDropTarget.Name;
			var screen = other.PointToScreen(other.Pixel(other.Target, NodeView.Node.BodyAreaName));
			var args = new DragEventArgs(new DataObject(new DragContext(view, view.Source)), 0, screen.X, screen.Y, DragDropEffects.All, DragDropEffects.None);
			User.Raise(other, "OnDragOver", args);
			Assert.Equal(DragDropEffects.Move, args.Effect);
			User.Raise(other, "OnDragDrop", args);
			Assert.Equal("Source on Target", dropped);

			// This handler is added after the first one and runs after it, so dropped ends up
			// holding the area name.
			other.Drop += (e, context) => dropped = other.CurrentDropTargetArea.ToString();
			var fields = other.Source.Nodes[0];
			var top = fields.LocalToControl(fields.TopInsertDropTargetBounds);
			// The point is 2 pixels above the bottom of the Fields rollup's top-insert area, which
			// must register as Above.
			screen = other.PointToScreen(new Point(top.X + top.Width / 2, top.Bottom - 2));
			args = new DragEventArgs(new DataObject(new DragContext(view, view.Target)), 0, screen.X, screen.Y, DragDropEffects.All, DragDropEffects.None);
			User.Raise(other, "OnDragOver", args);
			Assert.Equal(NodeView.DropTargetArea.Above, other.CurrentDropTargetArea);
			User.Raise(other, "OnDragDrop", args);
			Assert.Equal("Above", dropped);
			form.Dispose();
		}

		[Fact]
		public void SkinsLoadAndTheirColoursReachTheView()
		{
			Assert.True(Skin.Default.Schematic.ShowGrid);
			var plate = Skin.Minimalistic.CreateBoilerPlateSchematicView();
			Assert.Equal(new[] { true, true, true, false }, plate.InternalOutputs.Outputs.Select(output => output.IsOutputCompatible));
			var minimalistic = Skin.Minimalistic;
			minimalistic.GenerateBoilerPlateSchematicNodeBitmap(true).Dispose();
			Assert.True(minimalistic.Schematic.ShowGrid);
			Assert.NotNull(System.ComponentModel.TypeDescriptor.GetProperties(typeof(Skin.CategoryListSkin))["SidebarWidth"].Description);
			// Uses a unique temp folder. The skin is saved as Mine.xml beside a 400 by 400
			// Mine.png, and Load(folder, "Mine") must read the grid spacing 25 back.
			var folder = Path.Combine(Path.GetTempPath(), "dorvara-skin-" + Guid.NewGuid());
			Directory.CreateDirectory(folder);
			var skin = Skin.Minimalistic;
			skin.Schematic.GridSpacing = 25;
			using (var stream = File.Create(Path.Combine(folder, "Mine.xml")))
				new XmlSerializer(typeof(Skin)).Serialize(stream, skin);
			new Bitmap(400, 400).Save(Path.Combine(folder, "Mine.png"));
			var loaded = Skin.Load(folder, "Mine");
			Assert.Equal(25, loaded.Schematic.GridSpacing);

			loaded.BackgroundColor = Color.Teal;
			view.Skin = loaded;
			Assert.Equal(Color.Teal, view.BackColor);
			int changes = 0;
			// The handler is added after the Teal change, so only Navy and UseSystemColors are
			// counted, giving 2.
			loaded.ColorChanged += () => changes++;
			loaded.BackgroundColor = Color.Navy;
			Assert.Equal(Color.Navy, view.BackColor);
			loaded.UseSystemColors();
			Assert.Equal(Color.LightGray, view.BackColor);
			Assert.Equal(2, changes);
			view.Paint().Dispose();
		}
	}
}
