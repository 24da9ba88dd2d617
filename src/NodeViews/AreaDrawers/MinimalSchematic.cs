/*
 * Paints each named area of a schematic node in a flat, minimal style. The drawing for an area
 * depends on the node's kind: schematic node, value row, rollup header, or internal input or
 * output tab. Every node's colors come from one base color, which is turned into a palette of HSV
 * variants and cached by ARGB value in a shared static dictionary guarded by a lock. DrawArea is
 * the single entry point: within each node kind it switches on the area's name and passes names
 * without a case to the base drawer, and three static helpers draw the hidden-port counters and
 * tab buttons. Rounded corners and the bottom border of schematic nodes are drawn only when the
 * post-draw area is passed in, after the base drawer has painted it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using static Dorvara.Gui.NodeViews.Skin;
using System.Windows.Forms;
using static Dorvara.Gui.NodeViews.Schematic;

namespace Dorvara.Gui.NodeViews.AreaDrawers
{
    /// <summary>
    /// Implements a minimal theme for the schematic
    /// </summary>
    public class MinimalSchematic : NodeSkin.DefaultAreaDrawer
    {
		/// <summary>
		/// Side in pixels of the square each rounded corner is drawn in. Vertical body borders stop
		/// this far from the top and bottom to meet the corners, and the internal tab strips are
		/// this tall.
		/// </summary>
		private const int RoundedCornerSize = 10;

		/// <summary>
		/// Palette built from one base color by keeping its hue and saturation and scaling only its
		/// HSV value. Values are set once in the constructor and never change afterwards.
		/// </summary>
		private class NodeColors
		{
			public NodeColors(Color baseColor)
			{
				// Worked example: a base color with value 0.8 gives Background 0.72, Foreground
				// and BorderColor 0.16, RollupBackground 0.48 and ValueText 0.08. ValueBackground
				// keeps the base value unchanged.
				float hue, saturation, intensity;
				Dorvara.Utilities.Color.ConvertRgbToHsv(baseColor, out hue, out saturation, out intensity);

				Background = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, intensity * 0.9f);
				Foreground = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, intensity * 0.2f);

				RollupBackground = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, intensity * 0.6f);
				RollupAlternateBackground = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, intensity * 0.55f);
				// RollupText ignores the base value and always uses full brightness in the base
				// hue, so it reads against the darker rollup rows.
				RollupText = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, 1f);

				ValueBackground = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, intensity * 1.0f);
				ValueAlternateBackground = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, intensity * 0.93f);
				ValueText = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, intensity * 0.1f);
				
				BorderColor = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, intensity * 0.2f);
				BorderColorHighlight = Dorvara.Utilities.Color.ConvertHsvToRgb(hue, saturation, intensity * 0.8f);
			}

			public Color Background
			{
				get;
				private set;
			}

			public Color Foreground
			{
				get;
				private set;
			}

			public Color RollupBackground
			{
				get;
				private set;
			}

			public Color RollupAlternateBackground
			{
				get;
				private set;
			}

			public Color RollupText
			{
				get;
				private set;
			}

			public Color ValueBackground
			{
				get;
				private set;
			}

			public Color ValueAlternateBackground
			{
				get;
				private set;
			}

			public Color ValueText
			{
				get;
				private set;
			}

			public Color BorderColor
			{
				get;
				private set;
			}

			public Color BorderColorHighlight
			{
				get;
				private set;
			}
		}
		/// <summary>
		/// Keyed by the ARGB integer, so equal colors share one palette. Being static, it is shared
		/// by every drawer and view, and entries are never removed.
		/// </summary>
		static Dictionary<int, NodeColors> nodeColors = new Dictionary<int, NodeColors>();

		/// <summary>
		/// Returns the cached palette for a color, creating and storing it on first use. The lock
		/// keeps the check and the add together, so two callers can't both add the same key
		/// (Dictionary.Add throws on a duplicate).
		/// </summary>
		private static NodeColors GetNodeColors(Color baseColor)
		{
			int color = baseColor.ToArgb();

			lock (nodeColors)
			{
				if (!nodeColors.ContainsKey(color))
					nodeColors.Add(color, new NodeColors(baseColor));
				return nodeColors[color];
			}
		}

		/// <summary>
		/// Draws the 'NodeView.Node.Area' argument of the 'NodeView.Node' argument onto the 'GraphicsContext' argument
		/// </summary>
		/// <param name="context">The 'GraphicsContext' of the 'NodeView' that owns the 'NodeView.Node' in question</param>
		/// <param name="node">The 'NodeView.Node' in question</param>
		/// <param name="area">The 'NodeView.Node.Area' to draw</param>
		/// <param name="skin">The 'Skin.NodeSkin' of the node</param>
		public override void DrawArea(GraphicsContext context, NodeView.Node node, NodeView.Node.Area area, NodeSkin skin)
		{
			// Rectangle is a struct, so rect is a copy, and the adjustments made to it below leave
			// area.Bounds untouched.
			Rectangle rect = area.Bounds;
			// A negative width or height means there is nothing to draw, so the method returns
			// before any palette lookup. A zero size still passes this check.
			if (area.Bounds.Width < 0 || area.Bounds.Height < 0) return;

			if (node is SchematicNode)
			{
				SchematicNode sn = (SchematicNode)node;

				// Schematic nodes take their palette from their own color, while the child node
				// kinds below use their Root's color, so they share its tint.
				NodeColors colors = GetNodeColors(sn.Color);

				switch (area.Name)
				{
					case "Node":
						{
							// Draws only a drop shadow from the body bounds, moved right and down
							// and grown by 3. For example, a body of 100×40 at (10,10) gives a
							// shadow of 103×43 at (13,13).
							Rectangle shadowArea = node.GetAreaBounds("Body");
							shadowArea.X += 3;
							shadowArea.Y += 3;
							shadowArea.Width += 3;
							shadowArea.Height += 3;
							Utilities.DrawShadow(context.Graphics, shadowArea, 7, 0.7f, true);
						}
						break;
					case "Body":
						{
							// A selected node is filled with the skin's selected background
							// instead of its palette color. The same rule recurs for every kind
							// below.
							using (SolidBrush brushBackground = new SolidBrush(node.Owner.Selection.Contains(node) ? node.Owner.Skin.Schematic.SelectedNodeBackgroundSystemColor : colors.Background))
							{
								context.Graphics.FillRectangle(brushBackground, rect);
							}

							// The highlight left and top edges are skipped only when the node and
							// its image are both collapsed. The left line stops RoundedCornerSize
							// short of each end to leave room for the corners.
							if (!node.Collapsed || !sn.IsImageCollapsed)
							{
								using (Pen penBorderTopHighlight = new Pen(colors.BorderColorHighlight))
								{
									context.Graphics.DrawLine(penBorderTopHighlight, rect.Left, rect.Top + RoundedCornerSize, rect.Left, rect.Bottom - RoundedCornerSize);
									context.Graphics.DrawLine(penBorderTopHighlight, rect.Left, rect.Top, rect.Right, rect.Top);
								}
							}

							// The right edge is always drawn in the dark border color. The bottom
							// edge is drawn later, with the rounded corners.
							using (Pen penBorderRight = new Pen(colors.BorderColor))
							{
								context.Graphics.DrawLine(penBorderRight, rect.Right, rect.Top + RoundedCornerSize, rect.Right, rect.Bottom - RoundedCornerSize);
							}

							break;
						}
					case "Text":
					case "TypeText":
						{
							Color backgroundColor = node.Owner.Selection.Contains(node) ? node.Owner.Skin.Schematic.SelectedNodeBackgroundSystemColor : Color.White;

							// Horizontal gradient from alpha 100 at the left edge to fully
							// transparent one pixel past the right edge, in white or the selection
							// color. The base drawer then writes the text over it.
							using (LinearGradientBrush gradientBrush = new LinearGradientBrush(area.Bounds.Location, new Point(area.Bounds.X + area.Bounds.Width + 1, area.Bounds.Y), Color.FromArgb(100, backgroundColor), Color.FromArgb(0, backgroundColor)))
							{
								context.Graphics.FillRectangle(gradientBrush, area.Bounds);
							}
							
							base.DrawArea(context, node, area, skin);
						}
						break;
					case "ExpandCollapseButton":
						using (SolidBrush b = new SolidBrush(node.Owner.Selection.Contains(node) ? Color.White : colors.Foreground))
						{
							// Narrows the button to a 20-pixel strip centered horizontally. For
							// example, a 100-wide area at x=0 gives x=40. The strip is 5 pixels
							// tall, at the bottom when expanded and at the top when collapsed.
							rect.X += (rect.Width - 20) / 2;
							rect.Width = 20;
							if (!node.Collapsed)
								rect.Y = rect.Bottom - 5;
							rect.Height = 5;
							Utilities.DrawExpandCollapseButtonWithTriangles(context.Graphics, b, rect, node.Collapsed);
						}
						break;
					case "ImageExpandCollapseButton":
						// Only nodes with a collapsible image get this button. It is a dotted
						// outline with one half filled: the lower half when the image is
						// collapsed, the upper half otherwise. For example, a 10-high area shrinks
						// to 8, and the collapsed fill starts 4 pixels down.
						if (sn.IsImageCollapsable)
						{
							rect.Inflate(-1, -1);
							
							Color color = (node.Owner.Selection.Contains(node) ? Color.White : colors.Foreground);

							using (Pen p = new Pen(color))
							{
								p.DashStyle = DashStyle.Dot;
								context.Graphics.DrawRectangle(p, rect);
							}
							using (SolidBrush b = new SolidBrush(color))
							{
								context.Graphics.FillRectangle(b, new Rectangle(rect.X, rect.Y + ((sn.IsImageCollapsed) ? rect.Height / 2 : 0), rect.Width, rect.Height / 2));
							}
						}
						break;
					case "ResizeGrip":
						// Antialiasing is set on the shared Graphics here and not reset, so it
						// stays in effect for whatever is drawn on it afterwards.
						context.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
						Utilities.DrawResizeGrip(context.Graphics, rect, (node.Owner.Selection.Contains(node) ? Color.White : colors.BorderColor), sn.IsImageCollapsed ? Utilities.ResizeGripOrientation.Horizontal : Utilities.ResizeGripOrientation.SouthEast);
						break;
					case "HiddenInputs":
						DrawHiddenInputs(context.Graphics, sn, rect, colors, skin);
						break;
					case "HiddenOutputs":
						DrawHiddenOutputs(context.Graphics, sn, rect, colors, skin);
						break;
					default:
						base.DrawArea(context, node, area, skin);
						break;
				}

				#region Draw rounded corners after base to make sure they're on top

				// The post-draw area falls to the default case above, so the base drawer paints it
				// first and the corners land over it. Each corner is a RoundedCornerSize square at
				// a body corner. Only the bottom-right one receives the translucent black shadow
				// (alpha 50) instead of a fully transparent color.
				if (area == NodeView.Node.PostDrawArea)
				{
					Rectangle bodyRect = node.GetAreaBounds("Body");
					Rectangle rectTopLeft = new Rectangle(bodyRect.X, bodyRect.Y, RoundedCornerSize, RoundedCornerSize);
					Rectangle rectTopRight = new Rectangle(bodyRect.Right - RoundedCornerSize, bodyRect.Y, RoundedCornerSize, RoundedCornerSize);
					Rectangle rectBottomLeft = new Rectangle(bodyRect.X, bodyRect.Bottom - RoundedCornerSize, RoundedCornerSize, RoundedCornerSize);
					Rectangle rectBottomRight = new Rectangle(bodyRect.Right - RoundedCornerSize, bodyRect.Bottom - RoundedCornerSize, RoundedCornerSize, RoundedCornerSize);

					Color shadow = Color.FromArgb(50, Color.Black);

					Utilities.DrawCornerEllipse(context.Graphics, rectTopLeft, Color.FromArgb(0, 0, 0, 0), colors.BorderColorHighlight, Color.Empty, Utilities.CornerType.TopLeft);
					Utilities.DrawCornerEllipse(context.Graphics, rectTopRight, Color.FromArgb(0, 0, 0, 0), colors.BorderColorHighlight, colors.BorderColor, Utilities.CornerType.TopRight);
					Utilities.DrawCornerEllipse(context.Graphics, rectBottomLeft, Color.FromArgb(0, 0, 0, 0), colors.BorderColorHighlight, colors.BorderColor, Utilities.CornerType.BottomLeft);
					Utilities.DrawCornerEllipse(context.Graphics, rectBottomRight, shadow, colors.BorderColor, colors.BorderColor, Utilities.CornerType.BottomRight);

					using (Pen penBorderBottom = new Pen(colors.BorderColor))
					{
						// The bottom border spans only between the two bottom corners, mirroring
						// how the side borders stop short of them.
						context.Graphics.DrawLine(penBorderBottom, bodyRect.Left + RoundedCornerSize, bodyRect.Bottom, bodyRect.Right - RoundedCornerSize, bodyRect.Bottom);
					}
				}

				#endregion
			}
			else if (node is ValueNode)
			{
				ValueNode vn = (ValueNode)node;

				NodeColors colors = GetNodeColors(vn.Root.Color);

				switch (area.Name)
				{
					case "Node":
						{
							// Rows alternate by their index among their siblings. For example,
							// index 3 is odd and gets ValueAlternateBackground (value ×0.93), and
							// index 2 gets ValueBackground.
							Color background = (node.Parent.Nodes.IndexOf(node) % 2 != 0) ? colors.ValueAlternateBackground : colors.ValueBackground;

							using (SolidBrush brushBackground = new SolidBrush(node.Owner.Selection.Contains(node) ? node.Owner.Skin.Schematic.SelectedNodeBackgroundSystemColor : background))
							{
								// The fill is extended one pixel upward so it meets the row above
								// without a seam.
								Rectangle backgroundRect = rect;
								backgroundRect.Y -= 1;
								backgroundRect.Height += 1;
								context.Graphics.FillRectangle(brushBackground, backgroundRect);
							}

							// Dirty fix to remove gap when node is not visible
							using (Pen penBorderTopHiglight = new Pen(colors.BorderColorHighlight))
							{
								context.Graphics.DrawLine(penBorderTopHiglight, rect.Left, rect.Top - 1, rect.Left, rect.Bottom);
							}

							// The right border also starts one pixel above the row, matching the
							// highlight line on the left.
							using (Pen penBorderRight = new Pen(colors.BorderColor))
							{
								context.Graphics.DrawLine(penBorderRight, rect.Right, rect.Top - 1, rect.Right, rect.Bottom);
							}
						}
						break;
					case "InputTip":
						// Nothing is drawn without an input port. A compatible port gets a circle;
						// an incompatible but connected one gets a short wire stub from the left
						// edge to the center.
						if (vn.HasInputPort)
						{
							if (vn.IsInputCompatible)
							{
								Schematic schematic = (Schematic)node.Owner;

								// The input currently being dragged by the schematic is shown as a
								// yellow circle.
								if (schematic.DraggedInput == node)
								{
									using (SolidBrush b = new SolidBrush(Color.Yellow))
									{
										context.Graphics.FillEllipse(b, rect);
									}
								}
								else
								{
									if (vn.InputConnection != null || vn.HasHiddenInputConnection)
									{
										// Wire color priority: the node's own WireColor, then the
										// skin's read-only color for non-settable values, then the
										// normal color. The skin colors are forced fully opaque.
										Color color;

										if (vn.WireColor != Color.Empty)
											color = vn.WireColor;
										else if (!vn.IsSettable)
											color = Color.FromArgb(255, node.Owner.Skin.Schematic.WireColors.ReadOnlyColor);
										else
											color = Color.FromArgb(255, node.Owner.Skin.Schematic.WireColors.NormalColor);

										using (SolidBrush b = new SolidBrush(color))
										{
											context.Graphics.FillEllipse(b, rect);
										}
									}
									else
									{
										if (vn.IsInputCompatible)
										{
											// With SourceCopy, the zero-alpha fill replaces the
											// pixels under the circle instead of blending,
											// clearing the port to transparent. SourceOver is
											// restored right after so later drawing blends
											// normally.
											context.Graphics.CompositingMode = CompositingMode.SourceCopy;
											using (SolidBrush b = new SolidBrush(Color.FromArgb(0, Color.Black)))
											{
												context.Graphics.FillEllipse(b, rect);
											}
											context.Graphics.CompositingMode = CompositingMode.SourceOver;
										}
									}
								}

								// GDI+ measures arc angles clockwise from the positive x axis. So
								// 0→90 is the lower-right quarter in the dark border color, and
								// -90→0 is the upper-right quarter in the highlight color.
								using (Pen penBorderBottomRight = new Pen(colors.BorderColor))
								{
									context.Graphics.DrawArc(penBorderBottomRight, rect, 0, 90);
								}
								using (Pen penBorderTopLeft = new Pen(colors.BorderColorHighlight))
								{
									context.Graphics.DrawArc(penBorderTopLeft, rect, -90, 90);
								}
							}
							else if (vn.InputConnection != null)
							{
								using (Pen p = new Pen(Color.Black, node.Owner.Skin.Schematic.WireThickness))
								{
									// The stub runs from the tip's left edge to its center at
									// mid-height, with the skin's wire thickness.
									context.Graphics.DrawLine(p, new Point(rect.X, rect.Y + rect.Height / 2), new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
								}
							}
						}
						break;
					case "OutputTip":
						if (vn.HasOutputPort)
						{
							Schematic schematic = (Schematic)node.Owner;
							Color color;

							// Outputs use the node's WireColor, or else the skin's normal wire
							// color forced opaque. Unlike inputs, they have no read-only variant.
							if (vn.WireColor != Color.Empty)
							{
								color = vn.WireColor;
							}
							else
							{
								color = Color.FromArgb(255, node.Owner.Skin.Schematic.WireColors.NormalColor);
							}

							if (vn.IsOutputCompatible)
							{
								// Growing the rectangle by 1 on each side makes the half-disc
								// slightly larger than the tip. Starting at -90 with a sweep of
								// 180 fills the right half, and the output being dragged is
								// yellow.
								rect.Inflate(1, 1);
								if (schematic.DraggedOutput == node)
								{
									using (SolidBrush b = new SolidBrush(Color.Yellow))
									{
										context.Graphics.FillPie(b, rect, -90, 180);
									}
								}
								else
								{
									using (SolidBrush b = new SolidBrush(color))
									{
										context.Graphics.FillPie(b, rect, -90, 180);
									}
								}
							}
							else if (vn.OutputConnections != null && vn.OutputConnections.Count > 0)
							{
								// For incompatible outputs that have connections, a wire stub runs
								// from the center to the right edge.
								using (Pen p = new Pen(color, node.Owner.Skin.Schematic.WireThickness))
								{
									context.Graphics.DrawLine(p, new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2), new Point(rect.Right, rect.Y + rect.Height / 2));
								}
							}
						}
						break;
					default:
						base.DrawArea(context, node, area, skin);
						break;
				}
			}
			else if (node is RollupNode)
			{
				RollupNode rn = (RollupNode)node;

				NodeColors colors = GetNodeColors(rn.Root.Color);

				switch (area.Name)
				{
					case "Header":
						{
							// Same alternating scheme as value rows, but on the darker rollup
							// shades (value ×0.6 and ×0.55).
							Color background = (node.Parent.Nodes.IndexOf(node) % 2 != 0) ? colors.RollupAlternateBackground : colors.RollupBackground;

							using (SolidBrush brushBackground = new SolidBrush(node.Owner.Selection.Contains(node) ? node.Owner.Skin.Schematic.SelectedNodeBackgroundSystemColor : background))
							{
								Rectangle backgroundRect = area.Bounds;
								backgroundRect.Y -= 1;
								backgroundRect.Height += 1;
								context.Graphics.FillRectangle(brushBackground, backgroundRect);
							}

							using (Pen penBorderLeft = new Pen(colors.BorderColorHighlight))
							{
								context.Graphics.DrawLine(penBorderLeft, rect.Left, rect.Top, rect.Left, rect.Bottom);
							}

							using (Pen penBorderRight = new Pen(colors.BorderColor))
							{
								context.Graphics.DrawLine(penBorderRight, rect.Right, rect.Top, rect.Right, rect.Bottom);
							}
						}
						break;
					case "ExpandCollapseButton":
						// Shrinks the button by 2 pixels on each side and draws it with a 2-pixel
						// pen in the rollup text color.
						rect.Inflate(-2, -2);
						using (Pen penText = new Pen(colors.RollupText))
						{
							penText.Width = 2;
							Utilities.DrawExpandCollapseButton(context.Graphics, penText, rect, node.Collapsed);
						}
						break;
					case "Text":
						// Nothing is drawn for a rollup without a name. Selected rollups use black
						// text, and the skin's font is used if set, otherwise the owner's font.
						if (rn.Name != null)
						{
							Color color = (node.Owner.Selection.Contains(node) ? Color.Black : colors.RollupText);

							using (SolidBrush b = new SolidBrush(color))
							{
								Font font = skin.Font != null ? skin.Font.Font : node.Owner.Font;
								context.Graphics.DrawString(rn.Name, font, b, area.Bounds, NodeView.GlobalStringFormat);
							}
						}
						break;
					default:
						base.DrawArea(context, node, area, skin);
						break;
				}
			}
			else if (node is InternalOutputsNode)
			{
				InternalOutputsNode ion = (InternalOutputsNode)node;

				NodeColors colors = GetNodeColors(ion.Root.Color);

				switch (area.Name)
				{
					case "ExpandCollapseButton":
						// Outputs pass Collapsed as facingRight, while inputs below pass its
						// negation, so the two tabs point in mirrored directions.
						DrawTabTriangleButton(context.Graphics, rect, colors.Background, colors.Foreground, ion.Collapsed);
						break;
					case "HiddenOutputs":
						using (SolidBrush brushBackground = new SolidBrush(colors.Background))
						{
							// The pie's bounding square is twice the height and centered on
							// (Right−h, Top). Its 0→90 sweep fills the quadrant below and right of
							// that center, giving a rounded bottom-right corner. For example, rect
							// (0,0,60,12) gives pie (36,−12,24,24), and the rectangle covers the
							// remaining 48 pixels.
							context.Graphics.FillPie(brushBackground, new Rectangle(rect.Right - rect.Height * 2, rect.Top - rect.Height, rect.Height * 2, rect.Height * 2), 0, 90);
							Rectangle rectangle = rect;
							rectangle.Width -= rectangle.Height;
							context.Graphics.FillRectangle(brushBackground, rectangle);
						}
						// The counter's text box is narrowed by a third of the height (4 for
						// h=12), keeping it off the curve.
						rect.Width -= rect.Height / 3;
						DrawHiddenOutputs(context.Graphics, ion, rect, colors, skin);
						break;
					case "Body":
						{
							// The strip starts at the area's left edge and stops RoundedCornerSize
							// short of the right. It is RoundedCornerSize tall and drawn at alpha
							// 200 over what lies beneath.
							rect.Width -= RoundedCornerSize;
							rect.Height = RoundedCornerSize;
							int alpha = 200;

							using (SolidBrush backgroundBrush = new SolidBrush(Color.FromArgb(alpha, node.Owner.Selection.Contains(node) ? node.Owner.Skin.Schematic.SelectedNodeBackgroundSystemColor : colors.RollupBackground)))
							{
								context.Graphics.FillRectangle(backgroundBrush, rect);
							}
						}
						break;
					default:
						base.DrawArea(context, node, area, skin);
						break;
				}
			}
			else if (node is InternalInputsNode)
			{
				InternalInputsNode iin = (InternalInputsNode)node;

				NodeColors colors = GetNodeColors(iin.Root.Color);

				switch (area.Name)
				{
					case "ExpandCollapseButton":
						DrawTabTriangleButton(context.Graphics, rect, colors.Background, colors.Foreground, !iin.Collapsed);
						break;
					case "HiddenInputs":
						context.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
						using (SolidBrush brushBackground = new SolidBrush(colors.Background))
						{
							// Mirror of the outputs tab: the pie is centered on (Left+h, Top) and
							// sweeps 90→180, the lower-left quadrant. The rectangle starts h to
							// the right of the left edge.
							context.Graphics.FillPie(brushBackground, new Rectangle(rect.Left, rect.Top - rect.Height, rect.Height * 2, rect.Height * 2), 90, 90);
							Rectangle rectangle = rect;
							rectangle.X += rectangle.Height;
							context.Graphics.FillRectangle(brushBackground, rectangle);
						}
						// The counter's text box moves right by a third of the height and loses
						// the same width, so it keeps clear of the curve.
						rect.X += rect.Height / 3;
						rect.Width -= rect.Height / 3;
						DrawHiddenInputs(context.Graphics, iin, rect, colors, skin);
						break;
					case "Body":
						{
							// Mirror of the outputs strip: it starts RoundedCornerSize right of
							// the area's left edge, where the rounded corner ends, and stops at
							// the right edge.
							rect.X += RoundedCornerSize;
							rect.Width -= RoundedCornerSize;
							rect.Height = RoundedCornerSize;
							int alpha = 200;

							using (SolidBrush backgroundBrush = new SolidBrush(Color.FromArgb(alpha, node.Owner.Selection.Contains(node) ? node.Owner.Skin.Schematic.SelectedNodeBackgroundSystemColor : colors.RollupBackground)))
							{
								context.Graphics.FillRectangle(backgroundBrush, rect);
							}
						}
						break;
					default:
						base.DrawArea(context, node, area, skin);
						break;
				}
			}
		}

		/// <summary>
		/// Writes "+N" in the far-aligned string format when N outputs are hidden, with a 3-pixel
		/// margin at the right. Nothing is drawn when N is zero.
		/// </summary>
		static void DrawHiddenOutputs(System.Drawing.Graphics graphics, SchematicRootNode node, Rectangle bounds, NodeColors colors, NodeSkin skin)
		{
			if (node.InvisibleOutputs.Count > 0)
			{
				using (SolidBrush b = new SolidBrush(node.Owner.Selection.Contains(node) ? Color.White : colors.Foreground))
				{
					bounds.Width -= 3;
					Font font = skin.Font != null ? skin.Font.Font : node.Owner.Font;
					graphics.DrawString("+" + node.InvisibleOutputs.Count, font, b, bounds, NodeView.GlobalStringFormatAlignFar);
				}
			}
		}

		static void DrawHiddenInputs(System.Drawing.Graphics graphics, SchematicRootNode node, Rectangle bounds, NodeColors colors, NodeSkin skin)
		{
			// The counter sums hidden inputs and hidden value nodes. For example, 2 and 3 give
			// "+5", and a total of zero draws nothing.
			int total = node.InvisibleInputs.Count + node.InvisibleValueNodes.Count;
			if (total > 0)
			{
				using (SolidBrush b = new SolidBrush(node.Owner.Selection.Contains(node) ? Color.White : colors.Foreground))
				{
					bounds.X += 3;
					bounds.Width -= 3;
					Font font = skin.Font != null ? skin.Font.Font : node.Owner.Font;
					// The counter is drawn at 0.7 of the font size, in place.
					using (Font small = new Font(font.FontFamily, font.Size * 0.7f, font.Style, font.Unit))
						graphics.DrawString("+" + total, small, b, bounds, NodeView.GlobalStringFormat);
				}
			}
		}

		/// <summary>
		/// Fills the upper half of an ellipse twice the height of the bounds (the sweep 180→360),
		/// so the bounds hold a rounded tab with a flat bottom. A triangle is then drawn inside the
		/// bounds, shrunk by 7 horizontally and 2 vertically; for example, 30×12 gives a 16×8
		/// triangle box.
		/// </summary>
		static void DrawTabTriangleButton(Graphics graphics, Rectangle bounds, Color background, Color foreground, bool facingRight)
		{
			using (SolidBrush brushBackground = new SolidBrush(background))
			{
				graphics.FillPie(brushBackground, new Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height * 2), 180, 180);
			}
			using (SolidBrush b = new SolidBrush(foreground))
			{
				bounds.Inflate(-7, -2);
				if (facingRight)
				{
					// Facing right, the tip is at the middle of the right edge and the base is the
					// left side. The else branch mirrors this.
					Point[] points = new Point[3] { new Point(bounds.Right, bounds.Top + bounds.Height / 2), new Point(bounds.Left, bounds.Top), new Point(bounds.Left, bounds.Bottom) };
					graphics.FillPolygon(b, points);
				}
				else
				{
					Point[] points = new Point[3] { new Point(bounds.Left, bounds.Top + bounds.Height / 2), new Point(bounds.Right, bounds.Top), new Point(bounds.Right, bounds.Bottom) };
					graphics.FillPolygon(b, points);
				}
			}
		}
	}
}
