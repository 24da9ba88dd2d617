using System;

namespace Dorvara.Gui.NodeViews.Remoting
{
	/// <summary>
	/// Hands a list view item across application domains by reference.
	/// </summary>
	[Serializable]
	public class ListViewItem : MarshalByRefObject
	{
		readonly System.Windows.Forms.ListViewItem item;

		public ListViewItem(System.Windows.Forms.ListViewItem item)
		{
			this.item = item;
		}
	}
}
