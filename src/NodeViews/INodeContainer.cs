using System.Collections.Generic;

namespace Dorvara.Gui.NodeViews
{
	/// <summary>
	/// Implemented by anybody who contains a set of nodes
	/// </summary>
	public interface INodeContainer
	{
		/// <summary>
		/// Parent container of this one.
		/// </summary>
		INodeContainer Parent { get; }
		
		/// <summary>
		/// Returns the child node whose name is passed as parameter, null if the node doesn't exists
		/// </summary>
		/// <param name="name">Name of the child node to retrieve</param>
		/// <returns>Child node with requested name, null if such node is not found</returns>
		NodeView.Node GetNode(string name);

		/// <summary>
		/// Returns the child node whose Tag matches the given object.
		/// </summary>
		NodeView.Node GetNode(object tag);
		
		/// <summary>
		/// Returns a list of all the child nodes
		/// </summary>
		
		IList<NodeView.Node> Nodes { get; }
		
		/// <summary>
		/// Returns the string index of the child node passed as parameter; null if the specified node is not child of this container
		/// </summary>
		/// <param name="child">Child node whose index is requested</param>
		/// <returns>The index of tge child node; null if the node is not child of this node</returns>
		string GetChildIndex(NodeView.Node child);
		
		/// <summary>
		/// Returns the child node which corresponds to the index passed as parameter
		/// </summary>
		/// <param name="index">Index of the child node</param>
		/// <returns>The child node; null if this ayer doesn't contain any child node with such index</returns>
		NodeView.Node GetChildByIndex(string index);
		
		/// <summary>
		/// Set/get a user-specified object for this node
		/// </summary>
		object Tag { get; set; }
	}
}
