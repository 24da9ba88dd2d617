/*
 * Captures a NodeView's or a single node's display settings so they can be serialized and applied
 * again later. These settings are scroll offset, zoom, per-node collapsed flags, schematic root
 * layouts, internal port docking and tree column widths. UpdateFrom walks the node tree and keys
 * each node's collapsed flag by its position path. The RestoreTo overloads walk the same tree and
 * look nodes up by that key, so a restore lines up only when node order matches the order at
 * capture time. The collapse flags live in a dictionary, but XML carries them through
 * CollapseStatesString.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Drawing;
using System.Xml.Serialization;

using LayoutConfiguration = System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Dorvara.Gui.NodeViews.SchematicNodeDisplayState>>;

using Dorvara.Utilities.Serialization;

namespace Dorvara.Gui.NodeViews
{
	[Serializable()]
	[System.Reflection.Obfuscation(Feature="all", Exclude=true, ApplyToMembers=true)]
	public class NodeControlDisplayState
	{
		/// <summary>
		/// Base for the positional tree key: each tree level contributes one base-100 digit.
		/// </summary>
		private const int MaximumNodesPerTreeLevelCount = 100;

		#region Public Properties

		public NodeControlDisplayState()
		{
			// Only new nodes
			this.IsInternalOutputsDocked = true;
			this.IsInternalInputsDocked = true;
		}

		public NodeControlDisplayState(NodeView view)
		{
			UpdateFrom(view);
		}

		public NodeControlDisplayState(NodeView.Node node)
		{
			UpdateFrom(node);
		}

		public Int32 OffsetX { get; set; }
		public Int32 OffsetY { get; set; }
		public float Zoom { get; set; }

		/// <summary>
		/// Left out of XML; CollapseStatesString carries the same data as text.
		/// </summary>
		[XmlIgnore]
		public SerializableDictionary<Int32, Boolean> NodeCollapseStates { get; set; }

		/// <summary>
		/// Encodes the dictionary as comma-separated key:flag pairs, so {3: true, 103: false}
		/// becomes "3:1,103:0". The setter replaces the dictionary by parsing that format and skips
		/// empty segments, so an empty string gives an empty dictionary.
		/// </summary>
		public string CollapseStatesString
		{
			get
			{
				var builder = new System.Text.StringBuilder();
				foreach (var pair in NodeCollapseStates)
				{
					builder.Append(pair.Key.ToString());
					builder.Append(":");
					builder.Append(pair.Value ? "1" : "0");
					builder.Append(",");
				}
				// Drop the trailing comma, if any
				if (builder.Length > 0)
					builder.Remove(builder.Length - 1, 1);
				return builder.ToString();
			}
			set
			{
				NodeCollapseStates = new SerializableDictionary<Int32, Boolean>();
				var nodeCollapseStateStrings = value.Split(new char[] { ',' });
				foreach (var nodeCollapseStateString in nodeCollapseStateStrings)
				{
					if (nodeCollapseStateString.Length == 0)
						continue;
					var parts = nodeCollapseStateString.Split(new char[] { ':' });
					// Any flag text other than "1" is read as false.
					NodeCollapseStates.Add(Convert.ToInt32(parts[0]), parts[1] == "1" ? true : false);
				}
			}
		}

		public List<SchematicNodeDisplayState> SchematicDisplayStates { get; set; }

		public Boolean IsInternalOutputsDocked { get; set; }
		public Boolean IsInternalInputsDocked { get; set; }

		public int[] TreeViewColumnWidths { get; set; }
		#endregion

		#region Private Methods
		/// <summary>
		/// Builds a key from the node's index path below ancestor: each level adds (index + 1)
		/// times a multiplier that grows by 100 per level upward. A node at index 2 whose parent
		/// sits at index 0 under the root gets 3 + 1 * 100 = 103. The +1 keeps index 0 distinct
		/// from an absent level, and the ancestor itself maps to 0.
		/// </summary>
		private static Int32 GetTreeIndex(INodeContainer ancestor, INodeContainer descendant, Int32 multiplier)
		{
			if (descendant == ancestor) return 0;
			if (descendant == null) throw new ArgumentException("Descendant can't be null");
			return ((descendant.Parent.Nodes.IndexOf((NodeView.Node)descendant)) + 1) * multiplier + GetTreeIndex(ancestor, descendant.Parent, multiplier * MaximumNodesPerTreeLevelCount);
		}

		/// <summary>
		/// Records each node's collapsed flag under its tree index, depth first; a node whose key
		/// is already present is skipped together with its children.
		/// </summary>
		private void CollectNodes(INodeContainer rootContainer, INodeContainer nodeContainer)
		{
			if (nodeContainer is NodeView.Node)
			{
				NodeView.Node node = nodeContainer as NodeView.Node;
				Int32 treeIndex = GetTreeIndex(rootContainer, node, 1);
				if (NodeCollapseStates.ContainsKey(treeIndex)) return;
				NodeCollapseStates.Add(treeIndex, node.Collapsed);
			}

			if (nodeContainer.Nodes != null)
			{
				foreach (NodeView.Node node in nodeContainer.Nodes)
					CollectNodes(rootContainer, node);
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Rebuilds the state from the view. Pushing a schematic's internal port nodes to the end
		/// first gives the node order that RestoreTo also sets up before it reads the collapse
		/// keys.
		/// </summary>
		public void UpdateFrom(NodeView view)
		{
			// This shouldn't belong here, but serialization happens a lot more often than restoration
			if (view is Schematic)
				((Schematic)view).PushInternalPortsNodesToEnd();

			OffsetX = (Int32)view.Offset.X;
			OffsetY = (Int32)view.Offset.Y;
			Zoom = view.Zoom;

			NodeCollapseStates = new SerializableDictionary<Int32, Boolean>();
			CollectNodes(view, view);

			if (view is Schematic)
			{
				SchematicDisplayStates = new List<SchematicNodeDisplayState>();
				for (int i = 0; i < view.Nodes.Count; i++)
					SchematicDisplayStates.Add(new SchematicNodeDisplayState(view.Nodes[i] as Schematic.SchematicRootNode));

				Schematic schematic = (Schematic)view;
				// A hidden internal port panel is stored as docked; only a shown panel keeps its
				// actual dock state.
				IsInternalInputsDocked = !schematic.ShowInternalInputs || schematic.InternalInputs.IsDockedToView;
				IsInternalOutputsDocked = !schematic.ShowInternalOutputs || schematic.InternalOutputs.IsDockedToView;
			}

			if (view is Tree)
			{
				Tree tree = (Tree)view;
				// With no columns, any widths captured earlier stay as they were.
				if (tree.Columns.Count > 0)
				{
					TreeViewColumnWidths = new int[tree.Columns.Count];
					for (int i = 0; i < tree.Columns.Count; i++)
						TreeViewColumnWidths[i] = tree.Columns[i].Width;
				}
			}
		}

		/// <summary>
		/// Captures only the node's subtree, with the node itself under key 0, plus one layout when
		/// the node is a schematic root.
		/// </summary>
		public void UpdateFrom(NodeView.Node node)
		{
			NodeCollapseStates = new SerializableDictionary<Int32, Boolean>();
			CollectNodes(node, node);

			if (node is Schematic.SchematicRootNode)
			{
				SchematicDisplayStates = new List<SchematicNodeDisplayState>();
				SchematicDisplayStates.Add(new SchematicNodeDisplayState((Schematic.SchematicRootNode)node));
			}
		}

		/// <summary>
		/// Needs collapse states from an earlier capture or from deserialization. Only the first
		/// schematic layout is applied, matching the single entry that UpdateFrom(node) stores.
		/// </summary>
		public void RestoreTo(NodeView.Node node)
		{
			if (NodeCollapseStates == null) throw new ApplicationException("Node collapse states weren't loaded");
			RestoreTo(node, node);
			if ((node is Schematic.SchematicRootNode) && SchematicDisplayStates != null)
				SchematicDisplayStates[0].Restore((Schematic.SchematicRootNode)node, true);
		}

		/// <summary>
		/// Mirrors CollectNodes; a node whose key is missing keeps its current collapsed state.
		/// </summary>
		public void RestoreTo(INodeContainer rootContainer, INodeContainer nodeContainer)
		{
			if (nodeContainer is NodeView.Node)
			{
				NodeView.Node node = nodeContainer as NodeView.Node;
				Int32 treeIndex = GetTreeIndex(rootContainer, node, 1);
				if (NodeCollapseStates.ContainsKey(treeIndex))
					node.Collapsed = NodeCollapseStates[treeIndex];
			}

			if (nodeContainer.Nodes != null)
			{
				foreach (NodeView.Node node in nodeContainer.Nodes)
					RestoreTo(rootContainer, node);
			}
		}

		/// <summary>
		/// Docking and port reordering happen before the collapse walk, so tree indices are
		/// computed against the same node order used at capture.
		/// </summary>
		public void RestoreTo(NodeView view)
		{
			if (view is Schematic)
			{
				Schematic schematic = (Schematic)view;
				if (schematic.ShowInternalInputs)
					schematic.InternalInputs.IsDockedToView = this.IsInternalInputsDocked;
				if (schematic.ShowInternalOutputs)
					schematic.InternalOutputs.IsDockedToView = this.IsInternalOutputsDocked;
				schematic.PushInternalPortsNodesToEnd();
			}

			view.Offset = new PointF(OffsetX, OffsetY);
			view.Zoom = Zoom;

			if (NodeCollapseStates == null) throw new ApplicationException("Node collapse states weren't loaded");
			RestoreTo(view, view);

			if (view is Schematic && SchematicDisplayStates != null)
			{
				// Layouts are matched to root nodes by position; stored layouts beyond the view's
				// node count are ignored.
				for (int i = 0; i < SchematicDisplayStates.Count; i++)
				{
					if (i < view.Nodes.Count)
						SchematicDisplayStates[i].Restore((Schematic.SchematicRootNode)view.Nodes[i], true);
					else
						break;
				}
			}
			if (view is Tree && TreeViewColumnWidths != null)
			{
				Tree tree = (Tree)view;
				// Only columns present in both the tree and the stored array are set, each through
				// the Width setter's minimum clamp.
				for (int i = 0; i < Math.Min(tree.Columns.Count, TreeViewColumnWidths.Length); i++)
					tree.Columns[i].Width = TreeViewColumnWidths[i];
			}
		}

		#endregion
	}
}
