/*
 * Carries the view a drag started from and the nodes being dragged, exactly as given to the
 * constructor.
 */
namespace Dorvara.Gui.NodeViews
{
    public class DragContext
    {
        public DragContext(NodeView sender, params NodeView.Node[] draggedNodes)
        {
            Sender = sender;
            DraggedNodes = draggedNodes;
        }

        public NodeView Sender { get; set; }
        public NodeView.Node[] DraggedNodes { get; set; }
    }
}
