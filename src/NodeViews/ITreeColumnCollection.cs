/*
 * Tree column list that can also add a column by name and width.
 */
using System.Collections.Generic;

namespace Dorvara.Gui.NodeViews
{
	public interface ITreeColumnCollection : IList<TreeColumn>
	{
		TreeColumn Add(string name, int width);
	}
}
