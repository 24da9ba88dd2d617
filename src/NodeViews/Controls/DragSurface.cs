/*
 * A square handle that draws its image, or a filled and outlined box with its text when there is
 * no image. It raises BeginDrag once a pressed pointer moves more than 2 pixels on either axis
 * from where it went down. Pressing captures the mouse, and releasing drops the capture.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Dorvara.Gui.Resources;

namespace Dorvara.Gui.NodeViews.Controls
{
	public class DragSurface : Control
	{
		public delegate void BeginDragHandler();
		
		string text;
		static readonly int defaultWidth = 20;
		Font font = new Font(FontFamily.GenericSansSerif, 12, GraphicsUnit.Pixel);
		Image image;
		Point mouseDownPosition;
		bool mouseDown = false;
		
		public DragSurface()
		{
			Width = defaultWidth;
			Height = defaultWidth;
		}

		#region Drawing
		
		public override void OnDraw(GraphicsContext graphicsContext)
		{
			Graphics gfx = graphicsContext.Graphics;

			if (Image != null)
			{
				gfx.DrawImage(Image, BodyBounds);
			}
			else
			{
				using (Brush backBrush = new SolidBrush(Owner.Skin.BackgroundColor))
				{
					gfx.FillRectangle(backBrush, BodyBounds);
				}
				gfx.DrawRectangle(Pens.Black, BodyBounds);
				gfx.DrawString(Text, Font, Brushes.Black, BodyBounds);
			}
		}

		public string Text
		{
			get
			{
				return text;
			}
			set
			{
				text = value;
			}
		}

		public Font Font
		{
			get
			{
				return font;
			}
			set
			{
				font = value;
			}
		}
		
		public Image Image
		{
			get
			{
				return image;
			}
			set
			{
				image = value;
			}
		}
		
		/// <summary>
		/// The control carries no value: reads return 0 and writes are ignored.
		/// </summary>
		public override object Value
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}
		
		#endregion
		
		#region Input Handling

		public override void OnMouseDown(MouseEventArgs e, Control.ControlArguments args)
		{
			args.Capture = true;
			mouseDown = true;
			mouseDownPosition = e.Location;

			base.OnMouseDown(e, args);
		}
		
		public override void OnMouseUp(MouseEventArgs e, Control.ControlArguments args)
		{
			mouseDown = false;
			args.Capture = false;
			
			base.OnMouseUp(e, args);
		}
		
		public override void OnMouseMove(MouseEventArgs e, Control.ControlArguments args)
		{
			// With a press at (10, 10), a move to (13, 10) starts the drag, but a move to (12, 12)
			// does not.
			if (mouseDown && (Math.Abs(e.X - mouseDownPosition.X) > 2 || Math.Abs(e.Y - mouseDownPosition.Y) > 2))
			{
				// Without a subscriber, the press state and the capture stay in place, so later
				// moves keep checking the distance.
				if (BeginDrag != null)
				{
					// The state is cleared before the event is raised, so one press starts at most
					// one drag.
					mouseDown = false;
					args.Capture = false;
					BeginDrag();
				}
			}
			
			base.OnMouseMove(e, args);
		}

		public event BeginDragHandler BeginDrag;

		#endregion
	}
}
