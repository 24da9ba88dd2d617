/*
 * Shows the view's own skin objects as schematic nodes and writes edits back to them through
 * reflection. The constructor makes one node per skin part, with an output row for the part itself
 * and up to eight property rows. It then wires each property row whose current value is another
 * part to that part's output. Writable int, float, string, bool and enum properties get a control,
 * and OnControlNodeValueChange converts the control's value to the property type and sets it on
 * the object tagged on the row's root.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Dorvara.Gui.NodeViews;
using Dorvara.Gui.NodeViews.Controls;

namespace Dorvara.Gui.Example
{
	/// <summary>
	/// The view's own skin as a graph: one node per skin object, a row per property, and a wire
	/// where a property holds another node's object. Editing a row's control sets the property.
	/// </summary>
	class SkinSchematic : Schematic
	{
		public SkinSchematic()
		{
			// The skin is set first, so every part below is read from Skin.Minimalistic.
			Skin = Skin.Minimalistic;
			object[] parts = { Skin, Skin.Schematic, Skin.Tree, Skin.CategoryList, Skin.ScrollBar };
			// Keyed by the part objects themselves; it is filled as the nodes are built and later
			// maps a property value to the output row of the part it refers to.
			var outputs = parts.ToDictionary(part => part, part => (ValueNode)null);
			foreach (var part in parts) {
				var node = new SchematicNode(part.GetType().Name, part) { TypeName = part.GetType().FullName };
				Nodes.Add(node);
				var self = node.AddValue("object", part);
				// The "object" row is only a source of wires, never a target.
				self.HasInputPort = false;
				self.HasOutputPort = true;
				outputs[part] = self;
				var rows = node.AddRollup("Properties", null);
				// Takes public instance properties declared on the part's own type, readable and
				// not indexed, at most eight, in the order reflection returns them.
				foreach (var property in part.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(property => property.CanRead && property.GetIndexParameters().Length == 0).Take(8))
					AddRow(rows, part, property);
				rows.Collapsed = false;
				node.Collapsed = false;
			}
			// The handler records the source on the target row and accepts every connection.
			NodeConnected += (from, to, fromPort, toPort) => {
				if (to != null)
					to.InputConnection = from;
				return true;
			};
			// Runs after every node exists, so a property that refers to a part later in the array
			// still finds its output.
			foreach (var node in Nodes.OfType<SchematicNode>())
				foreach (var row in node.Inputs.Where(row => row.Tag is PropertyInfo)) {
					var value = ((PropertyInfo)row.Tag).GetValue(node.Tag);
					// Only values that are themselves one of the five parts get a wire.
					if (value != null && outputs.ContainsKey(value))
						NodeConnect(outputs[value], row);
				}
			RequestImage += (node, size) => Swatch(node, size);
			ShowInternalOutputs = true;
			InternalOutputs.AddOutput("Skin.Default", null, 0);
			// Nodes are laid out after all wires are made.
			LayoutNodes();
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			// ZoomExtents is skipped while the view has no area, such as before it is first sized.
			if (Width > 0 && Height > 0)
				ZoomExtents();
		}

		static void AddRow(RollupNode rows, object part, PropertyInfo property)
		{
			// Every property gets a row, but read-only properties return before any control is
			// added, so they show only their name.
			var row = rows.AddValue(property.Name, property);
			object value = property.GetValue(part);
			if (!property.CanWrite)
				return;
			// Numbers get a Spinner whose minimum is zero, boxed in the value's own type (0 for
			// int, 0f for float).
			if (value is int || value is float)
				row.Add(new Spinner { Value = value, ValueMinimum = value is int ? (object)0 : 0f });
			else if (value is string)
				row.Add(new Dorvara.Gui.NodeViews.Controls.TextBox { Value = value });
			else if (value is bool || property.PropertyType.IsEnum) {
				var list = new Dorvara.Gui.NodeViews.Controls.ListBox();
				// A bool offers false and true, and an enum offers all its values, each as a
				// (name, value) tuple.
				foreach (var choice in value is bool ? new object[] { false, true } : Enum.GetValues(property.PropertyType).Cast<object>())
					list.Items.Add(Tuple.Create(choice.ToString(), choice));
				// Selects the item equal to the current value; FindIndex gives -1 when none
				// matches.
				list.SelectedItemIndex = list.Items.FindIndex(item => item.Item2.Equals(value));
				row.Add(list);
			}
		}

		/// <summary>
		/// Fills the node's image with a disc whose colour comes from the hash of its name with
		/// alpha forced to 255, so within a run the same name gets the same colour.
		/// </summary>
		static Image Swatch(SchematicNode node, Size size)
		{
			var image = new Bitmap(size.Width, size.Height);
			using (var graphics = Graphics.FromImage(image))
			using (var brush = new SolidBrush(Color.FromArgb(255, Color.FromArgb(node.Name.GetHashCode() | unchecked((int)0xFF000000)))))
				graphics.FillEllipse(brush, 0, 0, size.Width - 1, size.Height - 1);
			return image;
		}

		public override void OnControlNodeValueChange(Dorvara.Gui.NodeViews.Controls.Control node, ChangeState changeState)
		{
			base.OnControlNodeValueChange(node, changeState);
			var row = node.Parent as ValueNode;
			// Only committed changes (Once or End) on property rows are written back, and Begin
			// and Update are ignored; the value is converted with Convert.ChangeType to the
			// property's type.
			if (row == null || !(row.Tag is PropertyInfo) || (changeState != ChangeState.Once && changeState != ChangeState.End))
				return;
			((PropertyInfo)row.Tag).SetValue(row.Root.Tag, Convert.ChangeType(node.Value, ((PropertyInfo)row.Tag).PropertyType));
			// Repaints because the skin the view draws with has just changed.
			Invalidate();
		}
	}
}
