/*
 * Captures a schematic node's offset, size and (for a SchematicNode) its image-collapsed flag into
 * a serializable value, and later writes them back onto a node through Restore.
 */
using System;
using System.Drawing;

namespace Dorvara.Gui.NodeViews
{
    [Serializable()]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true,Feature = "all")]
    public class SchematicNodeDisplayState
    {
        public SchematicNodeDisplayState()
        {
        }

        public SchematicNodeDisplayState(RectangleF position)
        {
            Position = position;
        }

        public SchematicNodeDisplayState(Schematic.SchematicRootNode node)
        {
            Position = new RectangleF(node.Offset, new SizeF(node.Width, node.Height));
            if (node is Schematic.SchematicNode)
            {
                ImageCollapsed = ((Schematic.SchematicNode)node).IsImageCollapsed;
                // For a SchematicNode the rectangle's height holds HeadHeight, replacing the
                // Height taken above; RestoreNodePosition writes it back to HeadHeight.
                Position = new RectangleF(Position.X, Position.Y, Position.Width, ((Schematic.SchematicNode)node).HeadHeight);
            }
        }

        public void Restore(Schematic.SchematicRootNode node, bool restoreImageCollapseState)
        {
            RestoreNodePosition(node, Position);
            // Position is restored whatever restoreImageCollapseState is; only the collapse flag
            // depends on it.
            if (node is Schematic.SchematicNode && restoreImageCollapseState)
            {
                ((Schematic.SchematicNode)node).IsImageCollapsed = ImageCollapsed;
            }
        }

        private static void RestoreNodePosition(Schematic.SchematicRootNode node, RectangleF nodeBounds)
        {
            node.Offset = nodeBounds.Location;
            // A zero or negative size, such as the empty rectangle from the parameterless
            // constructor, keeps the node's current dimension; only the offset is always
            // overwritten.
            if (nodeBounds.Width > 0)
            {
                // The cast truncates, so a width of 120.7 becomes 120.
                node.Width = (int)nodeBounds.Width;
            }
            if (nodeBounds.Height > 0)
            {
                if (node is Schematic.SchematicNode)
                {
                    ((Schematic.SchematicNode)node).HeadHeight = (int)nodeBounds.Height;
                }
                else
                {
                    node.Height = (int)nodeBounds.Height;
                }
            }
        }

        public RectangleF Position { get; set; }
        public bool ImageCollapsed { get; set; }
    }
}
