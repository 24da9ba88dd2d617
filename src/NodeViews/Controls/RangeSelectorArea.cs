/*
 * Names the parts of a range selector control, plus a count.
 */
namespace Dorvara.Gui.NodeViews.Controls
{
	public enum RangeSelectorArea
	{
		None,
		Range,
		RangeStart,
		RangeEnd,
		Text,
		Count,
	}
}
