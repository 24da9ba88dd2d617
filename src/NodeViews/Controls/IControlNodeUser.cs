namespace Dorvara.Gui.NodeViews.Controls
{
	/// <summary>
	/// Clients that want to control a ControlNode must implement this interface
	/// </summary>
	public interface IControlNodeUser
	{
		/// <summary>
		/// The ControlNode calls this method to notify to the client that the node control value has changed
		/// </summary>
		/// <param name="node">The ControlNode that notifies the change</param>
		/// <param name="changeState">Whether the control is beginning its change, updating or ending its change</param>
		void ControlNodeValueChanged(Control node, ChangeState changeState);
	}
}
