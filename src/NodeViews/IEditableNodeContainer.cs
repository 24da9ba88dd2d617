namespace Dorvara.Gui.NodeViews
{
	/// <summary>
	/// A node container whose children may be added, removed and reordered through its Nodes list.
	/// </summary>
	public interface IEditableNodeContainer : INodeContainer
	{
	}
}
