using System.Drawing;
using System.Windows.Forms;

namespace Dorvara.Gui.NodeViews
{
	/// <summary>
	/// An icon of a tree node: an image of its own or an entry of an image list, with an optional
	/// overlay drawn over it.
	/// </summary>
	public class IconImage
	{
		public IconImage(Image image)
		{
			Image = image;
		}

		public IconImage(ImageList imageList, int imageListIndex)
		{
			ImageList = imageList;
			ImageListIndex = imageListIndex;
		}

		public Image Image { get; private set; }
		public ImageList ImageList { get; private set; }
		public int ImageListIndex { get; private set; }
		public bool DisplayGrayscale { get; set; }
		public Image ImageOverlay { get; set; }
	}
}
