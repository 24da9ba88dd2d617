/*
 * Draws and drives a scroll bar from five hit-test parts: two arrows, the track on each side of
 * the thumb, and the thumb itself. All geometry is derived on demand from size, orientation,
 * Minimum, Maximum and LargeChange, and GetBounds serves both painting and hit-testing. A left
 * press picks a part and captures the mouse. Arrows and tracks scroll once at the press, while a
 * thumb press records a grab offset that OnMouseMove maps back to a value, and OnMouseUp ends the
 * drag. User scrolling goes through ScrollTo, which clamps to TopValue and raises Scroll; the
 * Value setter clamps only to Maximum and raises nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dorvara.Gui.NodeViews
{
	/// <summary>
	/// The scroll bar of the node views, drawn with the colours of the view skin's ScrollBar. The
	/// arrows step by SmallChange, a click on the track pages by LargeChange and the thumb drags;
	/// as in WinForms, the highest value the user reaches is Maximum - LargeChange + 1.
	/// </summary>
	public class ScrollBar : System.Windows.Forms.Control
	{
		public enum ScrollBarOrientation { Vertical, Horizontal }

		enum Part { None, DecreaseArrow, IncreaseArrow, DecreaseTrack, IncreaseTrack, Thumb }

		/// <summary>
		/// ScrollTo keeps it at or below TopValue, but the Value setter allows up to Maximum.
		/// </summary>
		int value;
		/// <summary>
		/// The part under the mouse, tracked only while no part is pressed.
		/// </summary>
		Part overPart = Part.None;
		Part pressedPart = Part.None;
		/// <summary>
		/// The distance from the thumb's start to the press point, so the thumb does not jump to
		/// the cursor when a drag begins.
		/// </summary>
		int thumbGrabOffset;

		public ScrollBar()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			// A click does not take keyboard focus.
			SetStyle(ControlStyles.Selectable, false);
			Minimum = 0;
			Maximum = 100;
			SmallChange = 1;
			LargeChange = 10;
		}

		public event ScrollEventHandler Scroll;

		public ScrollBarOrientation Orientation { get; set; }
		public int Minimum { get; set; }
		public int Maximum { get; set; }
		public int SmallChange { get; set; }
		public int LargeChange { get; set; }

		/// <summary>Set by code: kept within Minimum and Maximum, and raises no Scroll.</summary>
		public int Value
		{
			get { return value; }
			set
			{
				// With Minimum 0 and Maximum 100, setting 150 stores 100, above the TopValue a
				// user can scroll to.
				this.value = Math.Max(Minimum, Math.Min(Maximum, value));
				Invalidate();
			}
		}

		/// <summary>
		/// With Maximum 100 and LargeChange 10 this is 91; when LargeChange exceeds the range it
		/// falls back to Minimum.
		/// </summary>
		int TopValue { get { return Math.Max(Minimum, Maximum - LargeChange + 1); } }

		bool Vertical { get { return Orientation == ScrollBarOrientation.Vertical; } }

		int Length { get { return Vertical ? Height : Width; } }

		int Thickness { get { return Vertical ? Width : Height; } }

		/// <summary>
		/// Arrows are square, but they shrink to half the length on a short bar: width 17 and
		/// height 30 give 15.
		/// </summary>
		int ArrowLength { get { return Math.Min(Thickness, Length / 2); } }

		int TrackLength { get { return Math.Max(0, Length - 2 * ArrowLength); } }

		int ThumbLength
		{
			get
			{
				int range = Maximum - Minimum + 1;
				// The thumb is sized as LargeChange over the range, multiplied in long to avoid
				// overflow: track 200, LargeChange 10 and range 101 give 19. It is at least 8
				// pixels but never longer than the track.
				int length = range > 0 ? (int)((long)TrackLength * Math.Max(LargeChange, 1) / range) : TrackLength;
				return Math.Min(TrackLength, Math.Max(Math.Min(8, TrackLength), length));
			}
		}

		int ThumbPosition
		{
			get
			{
				int span = TopValue - Minimum;
				// Track 200, thumb 19, TopValue 91 and value 45 give 181 × 45 / 91 = 89, plus the
				// arrow length; a value above TopValue pins the thumb to the end.
				int position = span > 0 ? (int)((long)(TrackLength - ThumbLength) * (Math.Min(value, TopValue) - Minimum) / span) : 0;
				return ArrowLength + position;
			}
		}

		Rectangle PartBounds(int start, int length)
		{
			// The start and length run along the bar, and the part spans its full thickness.
			return Vertical ? new Rectangle(0, start, Width, length) : new Rectangle(start, 0, length, Height);
		}

		Rectangle GetBounds(Part part)
		{
			switch (part) {
				case Part.DecreaseArrow: return PartBounds(0, ArrowLength);
				case Part.IncreaseArrow: return PartBounds(Length - ArrowLength, ArrowLength);
				case Part.DecreaseTrack: return PartBounds(ArrowLength, ThumbPosition - ArrowLength);
				case Part.IncreaseTrack: return PartBounds(ThumbPosition + ThumbLength, Length - ArrowLength - ThumbPosition - ThumbLength);
				case Part.Thumb: return PartBounds(ThumbPosition, ThumbLength);
				default: return Rectangle.Empty;
			}
		}

		Part HitTest(Point location)
		{
			// The thumb is tested before the tracks, and the arrows before both.
			foreach (Part part in new[] { Part.DecreaseArrow, Part.IncreaseArrow, Part.Thumb, Part.DecreaseTrack, Part.IncreaseTrack })
				if (GetBounds(part).Contains(location))
					return part;
			return Part.None;
		}

		Skin.ScrollBarSkin ScrollBarSkin
		{
			// Outside a NodeView the bar uses a default skin.
			get { var view = Parent as NodeView; return view != null ? view.Skin.ScrollBar : DefaultSkin; }
		}
		static readonly Skin.ScrollBarSkin DefaultSkin = new Skin().ScrollBar;

		protected override void OnPaint(PaintEventArgs e)
		{
			var skin = ScrollBarSkin;
			var graphics = e.Graphics;
			using (var brush = new SolidBrush(skin.BackgroundSystemColor))
				graphics.FillRectangle(brush, ClientRectangle);
			// A pressed track is highlighted.
			if (pressedPart == Part.DecreaseTrack || pressedPart == Part.IncreaseTrack)
				using (var brush = new SolidBrush(skin.ScrollingBackgroundSystemColor))
					graphics.FillRectangle(brush, GetBounds(pressedPart));

			DrawArrow(graphics, Part.DecreaseArrow, skin);
			DrawArrow(graphics, Part.IncreaseArrow, skin);

			// Pressed takes precedence over hover, and hover over the normal state.
			var thumbSkin = pressedPart == Part.Thumb ? skin.ThumbPressedState : overPart == Part.Thumb ? skin.ThumbOverState : skin.ThumbHotState;
			var thumb = GetBounds(Part.Thumb);
			// The thumb is narrowed by 2 pixels on each side across the bar.
			thumb.Inflate(Vertical ? -2 : 0, Vertical ? 0 : -2);
			if (thumb.Width > 0 && thumb.Height > 0) {
				using (var brush = new SolidBrush(thumbSkin.BackgroundSystemColor))
					graphics.FillRectangle(brush, thumb);
				using (var pen = new Pen(thumbSkin.BorderSystemColor))
					graphics.DrawRectangle(pen, thumb.X, thumb.Y, thumb.Width - 1, thumb.Height - 1);
			}

			using (var pen = new Pen(skin.BorderSystemColor))
				graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
			base.OnPaint(e);
		}

		void DrawArrow(Graphics graphics, Part part, Skin.ScrollBarSkin skin)
		{
			var arrowSkin = pressedPart == part ? skin.ArrowPressed : overPart == part ? skin.ArrowOver : skin.ArrowHot;
			var bounds = GetBounds(part);
			// Arrows too small to draw are skipped.
			if (bounds.Width <= 1 || bounds.Height <= 1)
				return;
			using (var pen = new Pen(arrowSkin.BorderSystemColor))
				graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);

			// A triangle pointing away from the track, a third of the box in size.
			float cx = bounds.X + bounds.Width / 2f, cy = bounds.Y + bounds.Height / 2f;
			float size = Math.Min(bounds.Width, bounds.Height) / 3f;
			// Decrease points up or left and increase points down or right.
			float direction = part == Part.DecreaseArrow ? -1 : 1;
			PointF[] triangle = Vertical
				? new[] { new PointF(cx, cy + direction * size), new PointF(cx - size, cy - direction * size / 2), new PointF(cx + size, cy - direction * size / 2) }
				: new[] { new PointF(cx + direction * size, cy), new PointF(cx - direction * size / 2, cy - size), new PointF(cx - direction * size / 2, cy + size) };
			using (var brush = new SolidBrush(arrowSkin.ArrowSystemColor))
				graphics.FillPolygon(brush, triangle);
		}

		void ScrollTo(int newValue, ScrollEventType type)
		{
			// Clamps to TopValue, not Maximum.
			newValue = Math.Max(Minimum, Math.Min(TopValue, newValue));
			int oldValue = value;
			value = newValue;
			if (Scroll != null)
				Scroll(this, new ScrollEventArgs(type, oldValue, newValue, Vertical ? ScrollOrientation.VerticalScroll : ScrollOrientation.HorizontalScroll));
			Invalidate();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left)
				return;
			pressedPart = HitTest(e.Location);
			switch (pressedPart) {
				case Part.DecreaseArrow: ScrollTo(value - SmallChange, ScrollEventType.SmallDecrement); break;
				case Part.IncreaseArrow: ScrollTo(value + SmallChange, ScrollEventType.SmallIncrement); break;
				case Part.DecreaseTrack: ScrollTo(value - LargeChange, ScrollEventType.LargeDecrement); break;
				case Part.IncreaseTrack: ScrollTo(value + LargeChange, ScrollEventType.LargeIncrement); break;
				// A thumb press only records the grab offset and does not scroll.
				case Part.Thumb: thumbGrabOffset = (Vertical ? e.Y : e.X) - ThumbPosition; break;
			}
			// Capture keeps mouse moves and the release coming while the mouse is outside the bar.
			Capture = true;
			Invalidate();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (pressedPart == Part.Thumb) {
				int travel = TrackLength - ThumbLength;
				int position = (Vertical ? e.Y : e.X) - thumbGrabOffset - ArrowLength;
				// Travel is 0 when the thumb fills the track, and dragging then does nothing.
				if (travel > 0)
					ScrollTo(Minimum + (int)Math.Round((double)position * (TopValue - Minimum) / travel), ScrollEventType.ThumbTrack);
			} else if (pressedPart == Part.None) {
				var part = HitTest(e.Location);
				if (part != overPart) {
					overPart = part;
					Invalidate();
				}
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (pressedPart == Part.Thumb)
				ScrollTo(value, ScrollEventType.ThumbPosition);
			pressedPart = Part.None;
			Capture = false;
			Invalidate();
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			overPart = Part.None;
			Invalidate();
		}
	}
}
