/*
 * Static GDI+ drawing helpers for a Windows Forms UI. They cover nine-slice image stretching,
 * resize grips, expand/collapse glyphs, 3D edges, drop shadows, rounded-corner fills and
 * color-matrix image drawing, plus geometry helpers for aspect fitting and corner normalisation.
 * Several routines save a Graphics setting (smoothing, interpolation or compositing), change it
 * for their own drawing, and set it back before returning. The shadow corners all come from one
 * 10x10 alpha-gradient bitmap, built on first use, cached in static fields, and copied and rotated
 * for the other corners. Color matrices can be combined through Multiply, which works on jagged
 * arrays produced by the ToArray extension.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.IO;
using System.Drawing.Imaging;

namespace Dorvara.Gui
{
	public static class Utilities
	{
		/// <summary>
		/// Caches filled on first access by the Gradient, GradientTopRight and GradientBottomLeft
		/// getters; nothing here clears or disposes them.
		/// </summary>
		static Bitmap gradient;
		static Image gradientTopRight;
		static Image gradientBottomLeft;

		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		extern static int SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

		internal const int WM_SETREDRAW = 11;

		/// <summary>
		/// The first rectangle goes to GDI+ as the destination on the graphics, and the second as
		/// the source area within the image. DrawImageWithPadding calls it that way: the
		/// bounds-based rectangle first, the image-based one second.
		/// </summary>
		static void DrawImage(
			System.Drawing.Graphics graphics, 
			System.Drawing.Image image, 
			Rectangle sourceBounds, 
			Rectangle destinationBounds
			)
		{
			graphics.DrawImage(
				image,
				sourceBounds,
				destinationBounds,
				GraphicsUnit.Pixel
				);
		}

		public enum ResizeGripOrientation { Horizontal, SouthEast, SouthWest }

		/// <summary>
		/// Draws four parallel lines whose spacing comes from the fraction i/3 (0, 1/3, 2/3, 1) of
		/// half a length, so the last line sits halfway across.
		/// </summary>
		public static void DrawResizeGrip(Graphics graphics, Rectangle bounds, Color color, ResizeGripOrientation orientation)
		{
			using(Pen pen = new Pen(color))
			{
				pen.Width = 0.5f;
				for(int i = 0; i < 4; i++)
				{
					switch (orientation)
					{
						case ResizeGripOrientation.Horizontal:
							// Vertical lines step in from the right edge; for Width 12 the offsets
							// are 0, 2, 4 and 6, giving lines at X+12, X+10, X+8 and X+6 over the
							// full height.
							int offset = (int)((i / 3.0f) * bounds.Width / 2);
							graphics.DrawLine(pen, new Point(bounds.X + bounds.Width - offset, bounds.Y), new Point(bounds.X + bounds.Width - offset, bounds.Y + bounds.Height));
							break;
						case ResizeGripOrientation.SouthEast:
							// Offsets are fractions of half the diagonal; for a 10x10 box the
							// diagonal is about 14.14, so the offsets truncate to 0, 2, 4 and 7,
							// each line running from the right edge down to the bottom edge.
							int offset2 = (int)((i / 3.0f) * (float)Math.Sqrt((bounds.Width * bounds.Width + bounds.Height * bounds.Height)) / 2);
							graphics.DrawLine(pen, new Point(bounds.X + bounds.Width, bounds.Y + offset2), new Point(bounds.X + offset2, bounds.Y + bounds.Height));
							break;
						case ResizeGripOrientation.SouthWest:
							// Mirror of the south-east case: each line runs from the left edge at
							// Y+offset to the bottom edge at Right-offset, so offset 0 is the full
							// top-left to bottom-right diagonal.
							int offset3 = (int)((i / 3.0f) * (float)Math.Sqrt((bounds.Width * bounds.Width + bounds.Height * bounds.Height)) / 2);
							graphics.DrawLine(pen, new Point(bounds.X, bounds.Y + offset3), new Point(bounds.X + bounds.Width - offset3, bounds.Y + bounds.Height));
							break;
					}


				}
			}
		}

		/// <summary>
		/// Nine-slice drawing: padding.Left and padding.Top are the left and top margins, and
		/// padding.Width and padding.Height are the right and bottom margins. Corners are copied at
		/// native size, edges are stretched along one axis, and the centre is stretched along both.
		/// For a 30x30 image, all margins 5 and bounds 100x40 at the origin, the centre source
		/// (5,5,20,20) fills (5,5,90,30).
		/// </summary>
		public static void DrawImageWithPadding(
			Graphics graphics,
			Image image,
			Rectangle bounds,
			Rectangle padding)
		{
			// Total horizontal and vertical margin; subtracting these from the bounds or image
			// size gives the stretched middle span.
			int widthOtherThanScaledPart = padding.Left + padding.Width;
			int heightOtherThanScaledPart = padding.Top + padding.Height;

			// Each piece is skipped when one of its margins is zero, so a zero padding on a side
			// draws no corner or edge there.
			if (padding.Left > 0 && padding.Top > 0)
			{
				DrawImage(
					graphics,
					image,
					new Rectangle(bounds.Left, bounds.Top, padding.Left, padding.Top),
					new Rectangle(0, 0, padding.Left, padding.Top));
			}

			if (padding.Top > 0)
			{
				DrawImage(
					graphics,
					image,
					new Rectangle(bounds.Left + padding.Left, bounds.Top, bounds.Width - widthOtherThanScaledPart, padding.Top),
					new Rectangle(padding.Left, 0, image.Width - widthOtherThanScaledPart, padding.Top));
			}

			if (padding.Top > 0 && padding.Width > 0)
			{
				DrawImage(
					graphics,
					image,
					new Rectangle(bounds.Right - padding.Width, bounds.Top, padding.Width, padding.Top),
					new Rectangle(image.Width - padding.Width, 0, padding.Width, padding.Top));
			}

			if (padding.Left > 0)
			{
				DrawImage(
					graphics,
					image,
					new Rectangle(bounds.Left, bounds.Top + padding.Top, padding.Left, bounds.Height - heightOtherThanScaledPart),
					new Rectangle(0, padding.Top, padding.Left, image.Height - heightOtherThanScaledPart));
			}

			// The centre is drawn unconditionally; with all margins zero it is the whole image
			// stretched over the whole bounds.
			DrawImage(
				graphics,
				image,
				new Rectangle(bounds.Left + padding.Left, bounds.Top + padding.Top, bounds.Width - widthOtherThanScaledPart, bounds.Height - heightOtherThanScaledPart),
				new Rectangle(padding.Left, padding.Top, image.Width - widthOtherThanScaledPart, image.Height - heightOtherThanScaledPart));

			if (padding.Width > 0)
			{
				// The destination height of the right edge is one pixel taller than the other
				// middle pieces.
				DrawImage(
					graphics,
					image,
					new Rectangle(bounds.Right - padding.Width, bounds.Top + padding.Top, padding.Width, bounds.Height - heightOtherThanScaledPart + 1),
					new Rectangle(image.Width - padding.Width, padding.Top, padding.Width, image.Height - heightOtherThanScaledPart));
			}

			if (padding.Left > 0 && padding.Height > 0)
			{
				DrawImage(
					graphics,
					image,
					new Rectangle(bounds.Left, bounds.Bottom - padding.Height, padding.Left, padding.Height),
					new Rectangle(0, image.Height - padding.Height, padding.Left, padding.Height));
			}

			if (padding.Height > 0)
			{
				DrawImage(
					graphics,
					image,
					new Rectangle(bounds.Left + padding.Left, bounds.Bottom - padding.Height, bounds.Width - widthOtherThanScaledPart, padding.Height),
					new Rectangle(padding.Left, image.Height - padding.Height, image.Width - widthOtherThanScaledPart, padding.Height));
			}

			if (padding.Height > 0 && padding.Width > 0)
			{
				DrawImage(
					graphics,
					image,
					new Rectangle(bounds.Right - padding.Width, bounds.Bottom - padding.Height, padding.Width, padding.Height),
					new Rectangle(image.Width - padding.Width, image.Height - padding.Height, padding.Width, padding.Height));
			}
		}

		/// <summary>
		/// Draws the whole image stretched into rectangle. Unless opacity is exactly 1, a color
		/// matrix multiplies each pixel's alpha by opacity, so 0.5 halves it and 0 makes the image
		/// invisible.
		/// </summary>
		internal static void DrawImage(
			Graphics graphics,
			Image image,
			float opacity,
			Rectangle rectangle)
		{
			if (opacity != 1.0f)
			{
				float[][] imgMat = 
				{
					new float[]{1, 0, 0, 0, 0},
					new float[]{0, 1, 0, 0, 0},
					new float[]{0, 0, 1, 0, 0},
					new float[]{0, 0, 0, opacity, 0},
					new float[]{0, 0, 0, 0, 1}
				};
				ColorMatrix colorMatrix = new ColorMatrix(imgMat);
				using (ImageAttributes attributes = new ImageAttributes())
				{
					attributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
					graphics.DrawImage(
						image,
						rectangle,
						0, 0, image.Width, image.Height,
						GraphicsUnit.Pixel,
						attributes);
				}
			}
			else
			{
				// Only this plain branch catches exceptions; a failed draw leaves the area
				// unpainted instead of propagating, while the opacity branch has no such catch.
				try
				{
					graphics.DrawImage(
							image,
							rectangle,
							0, 0, image.Width, image.Height,
							GraphicsUnit.Pixel);
				}
				catch (Exception)
				{
					// GDI+ exceptions are thrown sometimes due to context switches?
				}
			}
		}


		/// <summary>
		/// Both polylines start at the bottom-left corner. The highlight pen covers the left and
		/// top edges and the shadow pen the bottom and right edges, reaching X+Width and Y+Height
		/// inclusive.
		/// </summary>
		internal static void Draw3DRect(Graphics gfx, Pen penHighlight, Pen penShadow, Rectangle rect)
		{
			gfx.DrawLines(penHighlight, new Point[] {
				new Point(rect.X, rect.Y + rect.Height),
				new Point(rect.X, rect.Y),
				new Point(rect.X + rect.Width, rect.Y)});
			gfx.DrawLines(penShadow, new Point[] {
				new Point(rect.X, rect.Y + rect.Height),
				new Point(rect.X + rect.Width, rect.Y + rect.Height),
				new Point(rect.X + rect.Width, rect.Y)});
		}

		/// <summary>
		/// GDI+ angles run clockwise from the positive x axis with y pointing down. The 0..180
		/// sweep therefore puts the highlight pen on the lower half, and the negative sweep puts
		/// the shadow pen on the upper half.
		/// </summary>
		internal static void Draw3DEllipse(Graphics gfx, Pen penHighlight, Pen penShadow, Rectangle rect)
		{
			gfx.DrawArc(penHighlight, rect, 0, 180);
			gfx.DrawArc(penShadow, rect, 0, -180);
		}

		/// <summary>
		/// The horizontal bar alone shows the expanded state; collapsed adds a vertical bar to make
		/// a plus. For a 9-pixel-high box the bar sits at Y+4 due to integer division.
		/// </summary>
		internal static void DrawExpandCollapseButton(System.Drawing.Graphics gfx, System.Drawing.Pen pen, System.Drawing.Rectangle rectExpandCollapse, bool collapsed)
		{
			// Draw the -
			gfx.DrawLine(
				pen,
				rectExpandCollapse.X,
				rectExpandCollapse.Y + rectExpandCollapse.Height / 2,
				rectExpandCollapse.X + rectExpandCollapse.Width,
				rectExpandCollapse.Y + rectExpandCollapse.Height / 2);

			// Draw the |
			if (collapsed)
			{
				gfx.DrawLine(
					pen,
					rectExpandCollapse.X + rectExpandCollapse.Width / 2,
					rectExpandCollapse.Y,
					rectExpandCollapse.X + rectExpandCollapse.Width / 2,
					rectExpandCollapse.Y + rectExpandCollapse.Height
					);
			}
		}

		/// <summary>
		/// Fills a triangle spanning the box: collapsed points the apex down to the bottom centre,
		/// expanded points it up to the top centre.
		/// </summary>
		internal static void DrawExpandCollapseButtonWithTriangles(System.Drawing.Graphics gfx, System.Drawing.Brush brush, System.Drawing.Rectangle rectExpandCollapse, bool collapsed)
		{
			if (collapsed)
			{
				Point[] points = new Point[] { new Point(rectExpandCollapse.Left, rectExpandCollapse.Top), new Point(rectExpandCollapse.Right, rectExpandCollapse.Top), new Point(rectExpandCollapse.Left + rectExpandCollapse.Width / 2, rectExpandCollapse.Bottom) };
				gfx.FillPolygon(brush, points);
			}
			else
			{
				Point[] points = new Point[] { new Point(rectExpandCollapse.Left, rectExpandCollapse.Bottom), new Point(rectExpandCollapse.Right, rectExpandCollapse.Bottom), new Point(rectExpandCollapse.Left + rectExpandCollapse.Width / 2, rectExpandCollapse.Top) };
				gfx.FillPolygon(brush, points);
			}
		}

		/// <summary>
		/// padding insets both bars from the box edges. For a 9x9 box with padding 2 the horizontal
		/// bar runs from X+2 to X+7 at Y+4. The outline box, when requested, is drawn with its own
		/// pen.
		/// </summary>
		internal static void DrawExpandCollapseButton(System.Drawing.Graphics gfx, System.Drawing.Pen pen, System.Drawing.Pen penRectangle, System.Drawing.Rectangle rectExpandCollapse, int padding, bool collapsed, bool drawOutlineBox)
		{
			// Antialiasing is turned on for this glyph, then set back to the caller's earlier mode
			// at the end.
			System.Drawing.Drawing2D.SmoothingMode oldSmoothingMode = gfx.SmoothingMode;
			gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			if (drawOutlineBox)
				gfx.DrawRectangle(penRectangle, rectExpandCollapse);
			// Draw the -
			gfx.DrawLine(
				pen,
				new Point(rectExpandCollapse.X + padding, rectExpandCollapse.Y + rectExpandCollapse.Height / 2),
				new Point(rectExpandCollapse.X + rectExpandCollapse.Width - padding, rectExpandCollapse.Y + rectExpandCollapse.Height / 2));

			// Draw the |
			if (collapsed)
			{
				gfx.DrawLine(
					pen,
					new Point(rectExpandCollapse.X + rectExpandCollapse.Width / 2, rectExpandCollapse.Y + padding),
					new Point(rectExpandCollapse.X + rectExpandCollapse.Width / 2, rectExpandCollapse.Y + rectExpandCollapse.Height - padding));
			}
			gfx.SmoothingMode = oldSmoothingMode;
		}

		/// <summary>
		/// Reads the keyboard modifier state at the moment of the call, not from any event, so it
		/// reflects what is held down while the code runs.
		/// </summary>
		internal static bool ControlPressed
		{
			get
			{
				return (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0;
			}
		}

		internal static bool AltPressed
		{
			get
			{
				return (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Alt) != 0;
			}
		}

		/// <summary>
		/// 10x10 black bitmap whose alpha falls off with distance from pixel (0,0), using
		/// coordinates scaled to 0..1 by x/9 and y/9. Pixel (0,0) gets alpha 255. Pixel (3,4) is at
		/// distance about 0.556 and gets alpha 113. Pixels at distance 1 or more, such as (9,0) and
		/// (9,9), get alpha 0.
		/// </summary>
		private static Bitmap Gradient
		{
			get
			{
				if (gradient == null)
				{
					gradient = new Bitmap(10, 10);
					for (int x = 0; x < 10; x++)
					{
						float percentageX = x / 9.0f;
						for (int y = 0; y < 10; y++)
						{
							float percentageY = y / 9.0f;
							float distance = (percentageX > 0 || percentageY > 0) ? (float)Math.Sqrt(percentageX * percentageX + percentageY * percentageY) : 0;
							gradient.SetPixel(x, y, Color.FromArgb((int)(Math.Max(0, (1 - distance)) * 255), Color.Black));
						}
					}

				}
				return gradient;
			}
		}

		/// <summary>
		/// A copy of the base gradient flipped vertically (180° rotation plus horizontal flip),
		/// moving the opaque corner to the bottom-left. The base bitmap is copied first, so the
		/// cached original keeps its orientation.
		/// </summary>
		private static Image GradientTopRight
		{
			get
			{
				if (gradientTopRight == null)
				{
					gradientTopRight = new Bitmap(Gradient);
					gradientTopRight.RotateFlip(RotateFlipType.Rotate180FlipX);
				}
				return gradientTopRight;
			}
		}

		/// <summary>
		/// The base gradient is used as-is: its opaque corner is top-left, the inner corner of a
		/// bottom-right shadow square.
		/// </summary>
		private static Image GradientBottomRight
		{
			get
			{
				return Gradient;
			}
		}

		/// <summary>
		/// A copy rotated 90° clockwise, moving the opaque corner to the top-right, the inner
		/// corner of a bottom-left shadow square.
		/// </summary>
		private static Image GradientBottomLeft
		{
			get
			{
				if (gradientBottomLeft == null)
				{
					gradientBottomLeft = new Bitmap(Gradient);
					gradientBottomLeft.RotateFlip(RotateFlipType.Rotate90FlipNone);
				}
				return gradientBottomLeft;
			}
		}

		/// <summary>
		/// Draws a shadow inside the right and bottom strips of rectangle, offset pixels thick. It
		/// uses corner squares stretched from the cached gradients and straight strips filled with
		/// linear gradients. The shadow's starting alpha is 1 - opacity: opacity 0.6 gives alpha
		/// 102, fading to 0.
		/// </summary>
		internal static void DrawShadow(Graphics graphics, Rectangle rectangle, int offset, float opacity, bool drawLeft)
		{
			InterpolationMode oldInterpolationMode = graphics.InterpolationMode;
			// Nearest-neighbour scaling is used while the 10x10 gradient images are stretched to
			// offset x offset squares; the caller's mode is restored at the end.
			graphics.InterpolationMode = InterpolationMode.NearestNeighbor;

			Color startColor = Color.FromArgb(
				(int)((1.0f - opacity) * 255),
				Color.Black);
			Color endColor = Color.FromArgb(0, Color.Black);

			// Drawing the images with higher opacity than 50% didn't work well, most likely due to the banding in them
			// So we draw the images with 100% opacity and then go over it trying to bake in the opacity

			ColorMatrix colorMatrix = new ColorMatrix();
			// Matrix33 scales alpha, so the corner images fade with the same 1 - opacity factor as
			// the strip brushes' start color.
			colorMatrix.Matrix33 = 1.0f - opacity;

			ImageAttributes imgAttribute = new ImageAttributes();
			imgAttribute.SetColorMatrix(
				colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

			// Top corner square at the right edge. Unlike the other pieces it has no size check.
			Rectangle topRectangle = new Rectangle(
				rectangle.Right - offset,
				rectangle.Top,
				offset,
				offset);
			graphics.DrawImage(
				GradientTopRight,
				topRectangle,
				0,
				0,
				GradientTopRight.Width,
				GradientTopRight.Height,
				GraphicsUnit.Pixel,
				imgAttribute);


			// For a 100x50 rectangle at the origin with offset 8, the right strip is (92,8,8,34),
			// shading from dark on its left to clear on its right. Non-positive strips are skipped
			// because a gradient brush needs a non-empty rectangle.
			Rectangle rightRectangle = new Rectangle(
					rectangle.Right - offset,
					rectangle.Top + offset,
					offset,
					rectangle.Height - offset * 2);
			if (rightRectangle.Width > 0 && rightRectangle.Height > 0)
			{
				using (LinearGradientBrush rightBrush = new LinearGradientBrush(rightRectangle, startColor, endColor, LinearGradientMode.Horizontal))
					graphics.FillRectangle(rightBrush, rightRectangle);
			}

			// Bottom strip between the corner squares: (8,42,84,8) in the same example, shading
			// from dark at its top to clear at its bottom.
			Rectangle bottomRectangle = new Rectangle(
					rectangle.Left + offset,
					rectangle.Bottom - offset,
					rectangle.Width - offset * 2,
					offset);
			if (bottomRectangle.Width > 0 && bottomRectangle.Height > 0)
			{
				using (LinearGradientBrush bottomBrush = new LinearGradientBrush(bottomRectangle, startColor, endColor, LinearGradientMode.Vertical))
					graphics.FillRectangle(bottomBrush, bottomRectangle);
			}


			Rectangle bottomRightRectangle = new Rectangle(
					rectangle.Right - offset,
					rectangle.Bottom - offset,
					offset,
					offset);
			if (bottomRightRectangle.Width > 0 && bottomRightRectangle.Height > 0)
			{
				graphics.DrawImage(
					GradientBottomRight,
					bottomRightRectangle,
					0,
					0,
					GradientBottomRight.Width,
					GradientBottomRight.Height,
					GraphicsUnit.Pixel,
					imgAttribute);
			}

			// Without drawLeft, the bottom-left square is left unpainted, since the bottom strip
			// begins at Left+offset.
			if (drawLeft)
			{
				Rectangle bottomLeftRectangle = new Rectangle(
						rectangle.Left,
						rectangle.Bottom - offset,
						offset,
						offset);

				graphics.DrawImage(
					GradientBottomLeft,
					bottomLeftRectangle,
					0,
					0,
					GradientBottomLeft.Width,
					GradientBottomLeft.Height,
					GraphicsUnit.Pixel,
					imgAttribute);
			}

			// Disposed explicitly because it was created outside a using block.
			imgAttribute.Dispose();
			graphics.InterpolationMode = oldInterpolationMode;
		}

		/// <summary>
		/// Copies data.Length raw bytes straight to the bitmap's pixel memory. data must therefore
		/// already follow the 24bpp layout in memory: blue, green, red per pixel, with each row
		/// padded to the stride (a 5-pixel row is 15 bytes padded to 16).
		/// </summary>
		public static Bitmap CopyDataToBitmap(int width, int height, byte[] data)
		{
			Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
			System.Runtime.InteropServices.Marshal.Copy(data, 0, bmpData.Scan0, data.Length);
			bmp.UnlockBits(bmpData);

			return bmp;
		}

		/// <summary>
		/// Returns a new bitmap, 32bpp ARGB by default, with the image stretched to exactly width x
		/// height; the aspect ratio is not preserved.
		/// </summary>
		public static Bitmap ResizeBitmap(Image image, int width, int height)
		{
			Bitmap result = new Bitmap(width, height);
			using (Graphics graphics = Graphics.FromImage(result))
			{
				graphics.DrawImage(image, 0, 0, width, height);
			}
			return result;
		}

		/// <summary>
		/// Builds a rectangle with non-negative size from two opposite corners in either order. For
		/// (10,20) and (4,25) it gives X 4, Width 6, Y 20, Height 5. Width and height are plain
		/// differences, so equal coordinates give zero size.
		/// </summary>
		internal static Rectangle RectangleContaining(Point pointA, Point pointB)
		{
			Rectangle rectangle = new Rectangle();

			if (pointA.X < pointB.X)
			{
				rectangle.X = pointA.X;
				rectangle.Width = pointB.X - pointA.X;
			}
			else
			{
				rectangle.X = pointB.X;
				rectangle.Width = pointA.X - pointB.X;
			}

			if (pointA.Y < pointB.Y)
			{
				rectangle.Y = pointA.Y;
				rectangle.Height = pointB.Y - pointA.Y;
			}
			else
			{
				rectangle.Y = pointB.Y;
				rectangle.Height = pointA.Y - pointB.Y;
			}

			return rectangle;
		}

		/// <summary>
		/// Casting truncates toward zero, so 2.9 becomes 2 and -1.7 becomes -1.
		/// </summary>
		internal static Point ToInt(PointF pt)
		{
			return new Point((int)pt.X, (int)pt.Y);
		}

		internal static PointF ToFloat(Point pt)
		{
			return new PointF(pt.X, pt.Y);
		}

		/// <summary>
		/// Looks up an embedded resource in the assembly that contains this code, by its full
		/// manifest name. GetManifestResourceStream returns null when no resource has that name,
		/// and the caller owns and must dispose the stream.
		/// </summary>
		internal static Stream LoadResource(string name)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			return assembly.GetManifestResourceStream(name);
		}

		/// <summary>
		/// Uses the inner rectangle only for its aspect ratio; a zero height gives an infinite
		/// ratio under float division, not an exception.
		/// </summary>
		public static Rectangle FitBoundsInside(Rectangle outsideBounds, Rectangle insideBounds)
		{
			return FitBoundsInside(outsideBounds, (float)insideBounds.Width / (float)insideBounds.Height);
		}

		/// <summary>
		/// Letterboxes or pillarboxes to the largest centred rectangle of the given width/height
		/// ratio. For outside (0,0,200,100) and ratio 4:3, the outside ratio 2 is wider, so the
		/// height stays 100, the width becomes 133 and X is (200-133)/2 = 33.
		/// </summary>
		public static Rectangle FitBoundsInside(Rectangle outsideBounds, float insideAspectRatio)
		{
			float widerAspectRatio = (float)outsideBounds.Width / (float)outsideBounds.Height;
			
			Rectangle boundsInside = new Rectangle();
			if (insideAspectRatio > widerAspectRatio)
			{
				boundsInside.Width = outsideBounds.Width;
				boundsInside.Height = (int)(boundsInside.Width / insideAspectRatio);
				boundsInside.Y = outsideBounds.Y + (outsideBounds.Height - boundsInside.Height) / 2;
				boundsInside.X = outsideBounds.X;
			}
			else
			{
				boundsInside.Height = outsideBounds.Height;
				boundsInside.Width = (int)(boundsInside.Height * insideAspectRatio);
				boundsInside.X = outsideBounds.X + (outsideBounds.Width - boundsInside.Width) / 2;
				boundsInside.Y = outsideBounds.Y;
			}

			return boundsInside;
		}

		/// <summary>
		/// Square product sized by f1.Length with result[i][j] = sum over k of f2[i][k]*f1[k][j],
		/// i.e. f2 times f1. Each row of f2 must be at least that long.
		/// </summary>
		private static float[][] Multiply(float[][] f1, float[][] f2)
		{
			float[][] result = new float[f1.Length][];
			for (int i = 0; i < f1.Length; i++)
				result[i] = new float[f1.Length];
			int size = f1.Length;
			float[] column = new float[f1.Length];
			for (int j = 0; j < f1.Length; j++)
			{
				for (int k = 0; k < f1.Length; k++)
					column[k] = f1[k][j];
				for (int i = 0; i < f1.Length; i++)
				{
					float[] row = f2[i];
					float s = 0;
					for (int k = 0; k < size; k++)
						s += row[k] * column[k];
					result[i][j] = s;
				}
			}
			return result;
		}

		/// <summary>
		/// Copies the 5x5 entries row by row into a jagged array suitable for Multiply or the
		/// ColorMatrix constructor.
		/// </summary>
		public static float[][] ToArray(this ColorMatrix colorMatrix)
		{
			return new float[][]{
					new float[]{colorMatrix.Matrix00, colorMatrix.Matrix01, colorMatrix.Matrix02, colorMatrix.Matrix03, colorMatrix.Matrix04},
					new float[]{colorMatrix.Matrix10, colorMatrix.Matrix11, colorMatrix.Matrix12, colorMatrix.Matrix13, colorMatrix.Matrix14},
					new float[]{colorMatrix.Matrix20, colorMatrix.Matrix21, colorMatrix.Matrix22, colorMatrix.Matrix23, colorMatrix.Matrix24},
					new float[]{colorMatrix.Matrix30, colorMatrix.Matrix31, colorMatrix.Matrix32, colorMatrix.Matrix33, colorMatrix.Matrix34},
					new float[]{colorMatrix.Matrix40, colorMatrix.Matrix41, colorMatrix.Matrix42, colorMatrix.Matrix43, colorMatrix.Matrix44},
				};
		}

		/// <summary>
		/// GDI+ color matrices multiply a row color vector on the left. The product f2·f1 from
		/// Multiply therefore applies matrix2 first and then matrix1 to each pixel.
		/// </summary>
		public static ColorMatrix Multiply(ColorMatrix matrix1, ColorMatrix matrix2)
		{
			return new ColorMatrix(Multiply(
				matrix1.ToArray(),
				matrix2.ToArray()));
		}
		/// <summary>
		/// Each output R, G and B is 0.3R + 0.59G + 0.11B, and alpha is scaled to 0.3. Opaque pure
		/// red therefore becomes gray 0.3 at alpha 0.3.
		/// </summary>
		public static readonly ColorMatrix TintedGrayscaleColorMatrix = new ColorMatrix(new float[][]{
				new float[]{0.3f, 0.3f, 0.3f, 0.0f, 0.0f},
				new float[]{0.59f, 0.59f, 0.59f, 0.0f, 0.0f},
				new float[]{0.11f, 0.11f, 0.11f, 0.0f, 0.0f},
				new float[]{0.0f, 0.0f, 0.0f, 0.3f, 0.0f},
				new float[]{0.0f, 0.0f, 0.0f, 0.0f, 1.0f}});

		/// <summary>
		/// The first three rows give each output color channel half of every input channel, so a
		/// mid gray of 0.4 per channel maps to 0.6 after clamping.
		/// </summary>
		public static readonly ColorMatrix GrayscaleColorMatrix = new ColorMatrix(new float[][]{
                    new float[]{.5f, .5f, .5f, 0, 0},
                    new float[]{.5f, .5f, .5f, 0, 0},
                    new float[]{.5f, .5f, .5f, 0, 0},
                    new float[]{0, 0, 0, 1, 0, 0},
                    new float[]{0, 0, 0, 0, 1, 0},
                    new float[]{0, 0, 0, 0, 0, 1}});

		/// <summary>
		/// The -1 diagonal plus the 1s in the translation row give each channel 1 - value (0.2
		/// becomes 0.8); alpha passes through unchanged.
		/// </summary>
		public static readonly ColorMatrix InvertColorMatrix = new ColorMatrix(new float[][]{
                    new float[]{-1, 0, 0, 0, 0, 0},
                    new float[]{0, -1, 0, 0, 0, 0},
                    new float[]{0, 0, -1, 0, 0, 0},
                    new float[]{0, 0, 0, 1, 0, 0},
                    new float[]{1, 1, 1, 0, 1, 0},
                    new float[]{1, 1, 1, 0, 0, 1}});

		/// <summary>
		/// Nothing is drawn when the target size or the image size is zero or negative. Otherwise
		/// the whole image goes through colorMatrix with high-quality interpolation, and the
		/// caller's interpolation mode is restored afterwards.
		/// </summary>
		public static void Draw(
			Graphics graphics,
			Image image,
			ColorMatrix colorMatrix,
			int x,
			int y,
			int width,
			int height,
			bool constrainProportions
			)
		{
			if (width > 0 && height > 0 && image.Width > 0 && image.Height > 0)
			{
				using (ImageAttributes attributes = new ImageAttributes())
				{
					InterpolationMode oldInterpolationMode = graphics.InterpolationMode;
					graphics.InterpolationMode = InterpolationMode.High;
					attributes.SetColorMatrix(colorMatrix);
					// With constrainProportions the drawn area is fitted to the image's aspect
					// ratio inside the target; without it the image fills the target.
					Rectangle insideBounds = constrainProportions ? Utilities.FitBoundsInside(new Rectangle(x, y, width, height), new Rectangle(0, 0, image.Width, image.Height)) : new Rectangle(x, y, width, height);
					graphics.DrawImage(
						image,
						insideBounds,
						0, 0, image.Width, image.Height,
						GraphicsUnit.Pixel,
						attributes);
					graphics.InterpolationMode = oldInterpolationMode;
				}
			}
		}

		/// <summary>
		/// The target matches the original's size, so fitting proportions changes nothing. The
		/// result carries TintedGrayscaleColorMatrix's 0.3 alpha scaling and is partly transparent.
		/// </summary>
		public static Bitmap MakeGrayscale(Image original)
		{
			//create a blank bitmap the same size as original
			Bitmap newBitmap = new Bitmap(original.Width, original.Height);

			//get a graphics object from the new image
			using (Graphics graphics = Graphics.FromImage(newBitmap))
				Draw(graphics, original, TintedGrayscaleColorMatrix, 0, 0, original.Width, original.Height, true);

			return newBitmap;
		}

		public enum CornerType { TopLeft, TopRight, BottomLeft, BottomRight }

		/// <summary>
		/// bounds is one quadrant of an ellipse. It is doubled and shifted so that the chosen
		/// quarter of the full ellipse exactly covers the original bounds. For TopRight with
		/// (10,10,20,20), the ellipse becomes (-10,10,40,40) and its 270..360 quarter spans x
		/// 10..30 and y 10..30.
		/// </summary>
		public static void DrawCornerEllipse(System.Drawing.Graphics graphics, RectangleF bounds, Color backgroundColor, Color outlineColor1, Color outlineColor2, CornerType corner)
		{
			bounds.Width *= 2;
			bounds.Height *= 2;

			using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
			{
				switch (corner)
				{
					case CornerType.TopLeft:
						path.AddPie(bounds.X, bounds.Y, bounds.Width, bounds.Height, 180, 90);
						break;
					case CornerType.TopRight:
						bounds.X -= bounds.Width / 2;
						path.AddPie(bounds.X, bounds.Y, bounds.Width, bounds.Height, 270, 90);
						break;
					case CornerType.BottomLeft:
						bounds.Y -= bounds.Height / 2;
						path.AddPie(bounds.X, bounds.Y, bounds.Width, bounds.Height, 90, 90);
						break;
					case CornerType.BottomRight:
						bounds.Y -= bounds.Height / 2;
						bounds.X -= bounds.Width / 2;
						path.AddPie(bounds.X, bounds.Y, bounds.Width, bounds.Height, 0, 90);
						break;
				}

				path.Flatten();
				// Point 0 of the flattened pie is moved to the enlarged bounds' corner outside the
				// arc, which equals the original bounds' matching corner. The filled polygon then
				// covers the area between that corner and the curve.
				PointF[] points = path.PathData.Points;
				switch (corner)
				{
					case CornerType.TopLeft:
						points[0] = bounds.Location;
						break;
					case CornerType.TopRight:
						points[0] = new PointF(bounds.Right, bounds.Top);
						break;
					case CornerType.BottomLeft:
						points[0] = new PointF(bounds.Left, bounds.Bottom);
						break;
					case CornerType.BottomRight:
						points[0] = new PointF(bounds.Right, bounds.Bottom);
						break;
				}

				path.Reset();
				path.AddPolygon(points);

				// We want to draw out of bounds to fill the visual void
				switch (corner)
				{
					case CornerType.TopRight:
						// Extra strips of one or two pixels just past the right or bottom edge,
						// added only for the right-hand corners.
						path.AddRectangle(new RectangleF(bounds.Right, bounds.Y, 1, bounds.Height / 2));
						break;
					case CornerType.BottomRight:
						path.AddRectangle(new RectangleF(bounds.Right, bounds.Y + bounds.Height / 2, 2, bounds.Height / 2));
						path.AddRectangle(new RectangleF(bounds.X + bounds.Width / 2, bounds.Bottom, bounds.Width / 2, 2));						
						break;
				}

				System.Drawing.Drawing2D.CompositingMode originalCompositingMode = graphics.CompositingMode;
				System.Drawing.Drawing2D.SmoothingMode originalSmoothingMode = graphics.SmoothingMode;

				// SourceCopy writes the background color, alpha included, without blending. With
				// smoothing off, no antialiased half-covered pixels appear along the arc; both
				// settings are restored after the fill.
				graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
				graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
				using(Brush brush = new SolidBrush(backgroundColor))
					graphics.FillPath(brush, path);
				graphics.CompositingMode = originalCompositingMode;
				graphics.SmoothingMode = originalSmoothingMode;
			}

			// The outline reuses the enlarged and shifted bounds from above, so the arc lies along
			// the filled edge. When outlineColor2 is empty the arc is solid; otherwise it shades
			// from outlineColor1 to outlineColor2. TopLeft is always solid.
			if (outlineColor1 != Color.Empty)
			{
				switch (corner)
				{
					case CornerType.TopLeft:
						using (Pen pen = new Pen(outlineColor1))
							graphics.DrawArc(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height, 180, 90);
						break;
					case CornerType.TopRight:
						// The gradient runs from the top-centre of the enlarged ellipse to the
						// middle of its right side, across the drawn quarter.
						using (Brush brush = outlineColor2 == Color.Empty ? new SolidBrush(outlineColor1) :
							new System.Drawing.Drawing2D.LinearGradientBrush(
						   new Point((int)(bounds.Left + bounds.Width / 2), (int)bounds.Top),
						   new Point((int)bounds.Right, (int)(bounds.Bottom - bounds.Height / 2)),
						   outlineColor1, outlineColor2))
						using (Pen pen = new Pen(brush))
							graphics.DrawArc(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height, 270, 90);
						break;
					case CornerType.BottomLeft:
						using (Brush brush = outlineColor2 == Color.Empty ? new SolidBrush(outlineColor1) :
						    new System.Drawing.Drawing2D.LinearGradientBrush(
						   new Point((int)bounds.Left, (int)(bounds.Top + bounds.Height / 2)),
						   new Point((int)(bounds.Left + bounds.Width / 2), (int)bounds.Bottom),
						   outlineColor1, outlineColor2))
						using (Pen pen = new Pen(brush))
							graphics.DrawArc(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height, 90, 90);
						break;
					case CornerType.BottomRight:
						using (Brush brush = outlineColor2 == Color.Empty ? new SolidBrush(outlineColor1) :
							new System.Drawing.Drawing2D.LinearGradientBrush(
						   new Point((int)bounds.Left, (int)(bounds.Top + bounds.Height / 2)),
						   new Point((int)(bounds.Left + bounds.Width / 2), (int)bounds.Bottom),
						   outlineColor1, outlineColor2))
						using (Pen pen = new Pen(brush))
							graphics.DrawArc(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0, 90);
						break;
				}
			}
		}
	}
}
