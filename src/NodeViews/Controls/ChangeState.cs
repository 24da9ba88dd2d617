namespace Dorvara.Gui.NodeViews.Controls
{
	/// <summary>
	/// State that a control notifies when its value changes. More explicit than Boolean for changed/not changed.
	/// </summary>
	public enum ChangeState {
		/// <summary>
		/// Sent when a continuous change starts, before any Update.
		/// </summary>
		Begin,
		Update,
		End,
		/// <summary>
		/// A single change with no Begin or End around it.
		/// </summary>
		Once,
		Cancel
	};
}
