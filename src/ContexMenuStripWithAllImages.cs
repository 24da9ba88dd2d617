using System.Windows.Forms;

namespace Dorvara.Gui
{
	/// <summary>
	/// A context menu that shows the image of every item beside its text.
	/// </summary>
	public class ContexMenuStripWithAllImages : ContextMenuStrip
	{
		public ContexMenuStripWithAllImages()
		{
			ShowImageMargin = true;
		}

		protected override void OnItemAdded(ToolStripItemEventArgs e)
		{
			e.Item.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
			base.OnItemAdded(e);
		}
	}
}
