/*
 * Layout choices for panes: a single pane, fixed multiple, or dynamic multiple.
 */
namespace Dorvara.Gui.NodeViews
{
	public enum PaneLayoutType
	{
		Single,
		MultipleFixed,
		MultipleDynamic,
	};
}
