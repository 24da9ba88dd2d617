using System.Drawing;

namespace Dorvara.Gui.NodeViews.Controls
{
	/// <summary>
	/// A node which wants to contain some Control-derived control must implement this interface.
	/// </summary>
	public interface IControlNodeContainer
	{
		/// <summary>
		/// This function notifies to the container the size of the rectangle spanned by the body of the node.
		/// This is useful because, for the time being, the ControlNode only sizes itself to contain the contols
		/// but not the text, image and other area of the node.
		/// </summary>
		/// <param name="nodeControl">The control whose body must be sized</param>
		/// <returns>The rectangle of this node's body, controlled by sibling controls. This rect must start at 0,0; size will be adjusted by parent control.
		/// If the rect is RectangleF.Empty the control will be hidden.</returns>
		RectangleF RectBodyControlNode(Control nodeControl);
		
		/// <summary>
		/// Add the specified control to this node
		/// </summary>
		/// <param name="nodeControl">Control to add</param>
		void Add(Control nodeControl);
		
		/// <summary>
		/// Remove the specified control from this node
		/// </summary>
		/// <param name="nodeControl">Control to remove</param>
		bool Remove(Control nodeControl);
		
		/// <summary>
		/// Returns the list of controls hosted in this container
		/// </summary>
		Control[] Controls { get; }
	}
}
