/*
 * Plots time-series functions in a WinForms user control: it samples each visible function across
 * a movable time window and draws lines, a value grid, a date axis and a hover readout. Each paint
 * runs PaintGraphsPrepare first, which fills each visible Graph's Points list and the min, max and
 * vertical-scale arrays. PaintValueAxis, PaintGraphs, PaintCurMousePos and PaintIndex then read
 * those lists and arrays, so they depend on that order. Dragging shifts the TimeWindow, and the
 * mouse wheel rescales it around its midpoint; both set dirtyBits and invalidate. The Functions
 * setter replaces all graphs and calls ZoomAll to fit the window to their input ranges.
 */
extern alias DorvaraMath;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DorvaraMath::Dorvara.Math;
using Dorvara.Modeling.Attributes;
using Dorvara.Utilities.Collections;

namespace Dorvara.Gui {
	[Pluggable]
	public class GraphControl : UserControl {
		/// <summary>
		/// One plotted series. PaintGraphsPrepare fills Points with one float per sample, NaN where
		/// the function gave no finite value. The draw and hover methods read Points at the same
		/// indices.
		/// </summary>
		public class Graph {
			public Graph() {
				Visible = true;
				Color = Color.Black;
				Points = new List<float>();
			}

			public string Name { get; set; }
			public bool Visible { get; set; }
			public IFunction<DateTime, float> Function { get; set; }
			public Color Color { get; set; }
			internal List<float> Points { get; private set; }
		}

		/// <summary>
		/// Mutable time range shown on the x axis. The control reads Start and End on every paint,
		/// so changing them in place takes effect at the next repaint.
		/// </summary>
		public class TimeWindow {
			public TimeWindow(DateTime start, DateTime end) {
				this.Start = start;
				this.End = end;
			}
			/// <summary>
			/// There is no bound check here: DateTime.Add throws ArgumentOutOfRangeException when
			/// End would pass DateTime.MaxValue.
			/// </summary>
			public void Add(TimeSpan ts) {
				Start = Start.Add(ts);
				End = End.Add(ts);
			}
			// A shift back past the first date a DateTime holds leaves the window where it is.
			public void Substract(TimeSpan ts) {
				if (ts > Start - DateTime.MinValue)
					return;
				Start = Start.Subtract(ts);
				End = End.Subtract(ts);
			}
			/// <summary>
			/// Keeps the midpoint fixed and multiplies the half-span by |value|, or by 1/|value|
			/// when value is negative. A 10 h window with 1.6 becomes 16 h, and with -1.6 becomes
			/// 6.25 h. A window that would reach past the first or last date a DateTime holds is
			/// left as it is.
			/// </summary>
			public void Scale(float value) {
				// Example: value -1.6 gives 1 / -1.6 = -0.625, and Abs turns that into the factor
				// 0.625.
				double zoomOut = System.Math.Abs(value < 0 ? 1d / value : value);
				TimeSpan diff = End.Subtract(Start);
				TimeSpan halfDiff = TimeSpan.FromMinutes(diff.TotalMinutes / 2);
				DateTime mid = Start.Add(halfDiff);
				// The comparison is done in minutes as doubles, so the check itself builds no
				// out-of-range TimeSpan or DateTime.
				if (halfDiff.TotalMinutes * zoomOut > System.Math.Min((mid - DateTime.MinValue).TotalMinutes, (DateTime.MaxValue - mid).TotalMinutes))
					return;
				TimeSpan scaledHalfDiff = TimeSpan.FromMinutes(halfDiff.TotalMinutes * zoomOut);
				Start = mid.Subtract(scaledHalfDiff);
				End = mid.Add(scaledHalfDiff);
			}

			public DateTime Start { get; set; }

			public DateTime End { get; set; }
		}

		/// <summary>
		/// Ordered from finest to coarsest. AxisScale never returns UnknownScale.
		/// </summary>
		public enum AxisScaleType : byte { UnknownScale, MinutesScale, HourQuartersScale, HoursScale, DayQuartersScale, DaysScale, WeeksScale, MonthScale, QuatersScale, YearsScale }
		private int offsetMultiplier = 1;
		public int OffsetMultiplier { get { return offsetMultiplier; } set { offsetMultiplier = value; } }

		private int scaleWidth = 80;

		private Color timeAxisForeColor = Color.Black;
		private Color timeAxisBackColor = Color.PowderBlue;

		private int timeAxisHeigh = 20;
		private int scrollBarHeight = 100;
		/// <summary>
		/// Pixels kept free above the highest and below the lowest plotted value.
		/// </summary>
		private int graphVertMargin = 20;

		/// <summary>
		/// Horizontal pixels between samples. Each function is evaluated once per 2 px, and hover
		/// positions are turned back into sample indices by dividing by this value.
		/// </summary>
		private int funcIncrement = 2;

		private Rectangle timeAxisBounds;
		private Rectangle graphBounds;
		private Rectangle indexBounds;
		private Rectangle scrollBarBounds;

		private Matrix transformMatrix = new Matrix();
		/// <summary>
		/// Indexed by scale slot, which is the graph index when IndividualFunctionScales is on and
		/// 0 otherwise. PaintGraphsPrepare rebuilds these arrays on every call.
		/// </summary>
		private double[] currentVerticalScale;
		private double[] maximumGraphValue;
		private double[] minimumGraphValue;

		private TimeSpan timeFuncIncrement;

		private TimeSpan Span { get { return Window.End.Subtract(Window.Start); } }
		/// <summary>
		/// Converts a fraction of the width into a duration. For example, 0.5 of a 7-day window
		/// gives 3.5 days.
		/// </summary>
		private TimeSpan TimeWidth(double width) { return TimeSpan.FromMinutes(Span.TotalMinutes * width); }

		private Font font = new Font(FontFamily.Families[0], 10, FontStyle.Regular);

		/// <summary>
		/// Index is 3, so it carries both the TimeAxis and Graph bits. As a result, OnPaint's first
		/// test is true for every value except None.
		/// </summary>
		private enum DirtyBits : byte { All = 0xFF, None = 0, TimeAxis = 1, Graph = 2, Index = 3 };
		private DirtyBits dirtyBits = DirtyBits.All;
		private GraphicsState graphicsState = null;
		/// <summary>
		/// (-1,-1) means no button is held. OnMouseMove treats a non-negative X as a drag in
		/// progress.
		/// </summary>
		private Point mouseDownPoint = new Point(-1, -1);
		private int curMouseXPos = -1;
		/// <summary>
		/// Zoom step per wheel-delta unit. A standard 120 notch gives a factor of 1 + 0.005 × 120 =
		/// 1.6.
		/// </summary>
		private float zoomRate = 0.005f;

		/// <summary>
		/// Span thresholds in hours for AxisScale; the span must exceed a threshold to select that
		/// scale. For example, 96 h is four days, 672 h is 28 days and 8760 h is 365 days.
		/// </summary>
		private const int TimeAxisThreshHours = 1;
		private const int TimeAxisThreshDays = 96;
		private const int TimeAxisThreshDayQuarters = 24;
		private const int TimeAxisThreshWeeks = 672;
		private const int TimeAxisThreshMonths = 2880;
		private const int TimeAxisThreshQuaters = 8760;
		private const int TimeAxisThreshYears = 25440;

		/// <summary>
		/// Sampling bounds and sample count from the last PaintGraphsPrepare. PaintGraphs reuses
		/// them to walk Points.
		/// </summary>
		private int axisX1;
		private int axisX2;
		private int pointCount;

		private List<Graph> graphs = new List<Graph>();

		private IContainer components = null;

		/// <summary>
		/// Lays out the same rectangles as OnResize from the initial client size, and opens a
		/// window covering the last seven days up to now.
		/// </summary>
		public GraphControl() {
			InitializeComponent();
			DoubleBuffered = true;

			scrollBarBounds = new Rectangle(0, ClientRectangle.Height - scrollBarHeight,
				ClientRectangle.Width, scrollBarHeight);
			timeAxisBounds = new Rectangle(0, ClientRectangle.Height - timeAxisHeigh,
				ClientRectangle.Width, timeAxisHeigh);
			graphBounds = new Rectangle(0, 0,
				ClientRectangle.Width, ClientRectangle.Height - timeAxisHeigh);
			indexBounds = new Rectangle(0, 0, 300, 200);

			IndividualFunctionScales = false;
			Window = new TimeWindow(DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0)), DateTime.Now);
			// A HashSet, so adding the same name twice keeps a single entry.
			Selection = new HashSet<string>();
		}

		/// <summary>
		/// Fits the window to the union of all graphs' input ranges, then repaints. With no graphs,
		/// min stays at MaxValue, which is above max, so the window is kept.
		/// </summary>
		public void ZoomAll() {
			DateTime min = DateTime.MaxValue;
			DateTime max = DateTime.MinValue;
			foreach (var graph in graphs) {
				// A graph without InputRange counts as 1970 to 2020, which spans more than 2000
				// days. Any such graph therefore makes the test below fail, and the window stays
				// where it is.
				var timeRange = graph.Function.InputRange ?? new Range<DateTime>(new DateTime(1970, 01, 01), new DateTime(2020, 01, 01));
				if (timeRange == null)
					continue;

				if (timeRange.Minimum < min)
					min = timeRange.Minimum;
				if (timeRange.Maximum > max)
					max = timeRange.Maximum;
			}
			// The window is only moved when the graphs give a range longer than an instant and
			// under 2000 days. Otherwise the current window is kept.
			if (min < max && (max - min).TotalDays < 2000) {
				this.Window.Start = min;
				this.Window.End = max;
			}
			Invalidate();
		}

		public TimeWindow Window {
			get { return window; }
			set { window = value; Invalidate(); }
		}
		TimeWindow window;

		/// <summary>
		/// Picks the coarsest scale whose threshold the span exceeds. The default 7-day window is
		/// 168 h, which is above 96 but not above 672, so it gives DaysScale; a 10-minute window
		/// gives MinutesScale.
		/// </summary>
		private AxisScaleType AxisScale {
			get {
				var axisScaleType = AxisScaleType.UnknownScale;

				if (Span.TotalHours > TimeAxisThreshYears) {
					axisScaleType = AxisScaleType.YearsScale;
				} else if (Span.TotalHours > TimeAxisThreshQuaters) {
					axisScaleType = AxisScaleType.QuatersScale;
				} else if (Span.TotalHours > TimeAxisThreshMonths) {
					axisScaleType = AxisScaleType.MonthScale;
				} else if (Span.TotalHours > TimeAxisThreshWeeks) {
					axisScaleType = AxisScaleType.WeeksScale;
				} else if (Span.TotalHours > TimeAxisThreshDays) {
					axisScaleType = AxisScaleType.DaysScale;
				} else if (Span.TotalHours > TimeAxisThreshDayQuarters) {
					axisScaleType = AxisScaleType.DayQuartersScale;
				} else if (Span.TotalHours > TimeAxisThreshHours) {
					axisScaleType = AxisScaleType.HoursScale;
				} else if (Span.TotalMinutes > 15) {
					axisScaleType = AxisScaleType.HourQuartersScale;
				} else {
					axisScaleType = AxisScaleType.MinutesScale;
				}

				return axisScaleType;
			}
		}

		/// <summary>
		/// Marks each visible graph's interpolated value under the pointer with a 6 px dot, and
		/// draws a short tick on the time axis. Example: a pointer at x = 101 gives sample 50.5, so
		/// the value is halfway between Points[50] and Points[51].
		/// </summary>
		private void PaintCurMousePos(Graphics graphics) {
			if (curMouseXPos < 0)
				return;

			int actualPos = curMouseXPos - graphBounds.X;
			float actualIndex = (float)actualPos / (float)funcIncrement;
			int curPointIndex = (int)System.Math.Floor(actualIndex);
			float frac = actualIndex - curPointIndex;

			int i = 0;
			foreach (Graph graph in graphs) {
				int scaleIndex = IndividualFunctionScales ? i : 0;

				// The next sample is needed as well, so the last sample and positions past the
				// data draw nothing.
				if (graph.Visible && (curPointIndex + 1) < graph.Points.Count) {
					var currentYValue = graph.Points[curPointIndex];
					var nextYValue = graph.Points[curPointIndex + 1];
					// Same value-to-pixel mapping as PaintGraphs.
					var yPos = graphBounds.Height - ((currentYValue + (nextYValue - currentYValue) * frac - (float)minimumGraphValue[scaleIndex]) * (float)currentVerticalScale[scaleIndex] + graphVertMargin);
					if (!float.IsNaN(yPos))
						using (var brush = new SolidBrush(graph.Color))
							graphics.FillEllipse(brush, actualPos - 3, (int)yPos - 3, 6, 6);
				}
				i++;
			}

			graphics.DrawLine(Pens.DarkBlue, actualPos, timeAxisBounds.Y, actualPos, timeAxisBounds.Y + 5);
		}

		/// <summary>
		/// Writes the pointer's date, then one line per graph with its interpolated value to six
		/// decimals, stacked by font height from the top-left of indexBounds. The date is the
		/// pixel's share of graphBounds.Width applied to the window span.
		/// </summary>
		private void PaintIndex(Graphics gc) {
			var mRect = indexBounds;
			float y = 0;
			if (curMouseXPos >= 0) {
				int actualPos = curMouseXPos - graphBounds.X;
				float actualIndex = (float)actualPos / (float)funcIncrement;
				int curPointIndex = (int)System.Math.Floor(actualIndex);
				float frac = actualIndex - curPointIndex;

				var ts = TimeWidth(actualPos / (double)graphBounds.Width);
				var dateTime = Window.Start.Add(ts);

				gc.DrawString(dateTime.ToString(), font, Brushes.Black, mRect.X, mRect.Y + y);
				y += font.Height;

				foreach (Graph graph in graphs) {
					// Visible is not tested here. A hidden graph is therefore listed while its
					// Points still hold enough samples from an earlier prepare.
					if ((curPointIndex + 1) < graph.Points.Count) {
						var currentYValue = graph.Points[curPointIndex];
						var nextYValue = graph.Points[curPointIndex + 1];
						var valueAtPos = currentYValue + (nextYValue - currentYValue) * frac;
						if (float.IsNaN(valueAtPos))
							continue;
						var print = graph.Name + ":\t " + valueAtPos.ToString("f6");
						using (var brush = new SolidBrush(graph.Color))
							gc.DrawString(print, font, brush, mRect.X, mRect.Y + y);
						y += font.Height;
					}
				}
			}
		}

		/// <summary>
		/// Draws dashed horizontal grid lines for one scale slot, with labels at the right edge.
		/// The step is a power of 5, one below the range's magnitude. For values from 0 to 100,
		/// log5(100) ≈ 2.86 truncates to 2, so power is 1 and step is 5, and lines run from 0 to
		/// 105.
		/// </summary>
		private void PaintValueAxis(Graphics gc, int graphIndex) {
			const int valueAxisWidth = 32;
			const int scaleFactor = 5;

			double ya = maximumGraphValue[graphIndex] - minimumGraphValue[graphIndex];
			int power = (int)(System.Math.Log(ya) / System.Math.Log(scaleFactor)) - 1;
			double step = System.Math.Pow(scaleFactor, power);
			// Grid lines start and end on multiples of step that enclose the data range. Each value
			// is recomputed as a whole multiple of step, so the zero line is exactly 0.
			double firstScaleValue = step * System.Math.Floor(minimumGraphValue[graphIndex] / step);
			double lastScaleValue = step * (System.Math.Floor(maximumGraphValue[graphIndex] / step) + 1);
			for (double curVal = firstScaleValue; curVal <= lastScaleValue; curVal = step * System.Math.Round(curVal / step + 1)) {
				double yPos = (float)graphBounds.Height - ((curVal - (float)minimumGraphValue[graphIndex]) * (float)currentVerticalScale[graphIndex] + (float)graphVertMargin);
				// Only the line at exactly zero gets the darker gray.
				bool curIsAxis = (curVal == 0);
				Pen pen = new Pen(curIsAxis ? Color.DarkGray : Color.FromArgb(200, 200, 200), 1);
				pen.DashStyle = DashStyle.Dash;
				gc.DrawLine(pen, new Point(0, (int)yPos), new Point(Width - valueAxisWidth, (int)yPos));
				pen.Dispose();
				gc.DrawString(curVal.ToString(), font, Brushes.Gray, Width - valueAxisWidth + 2, (int)yPos - 8);
			}
		}

		/// <summary>
		/// When true, each graph is scaled to its own min and max, and OnPaint draws no value grid
		/// unless there are no graphs.
		/// </summary>
		public bool IndividualFunctionScales { get; set; }

		/// <summary>
		/// Samples every visible graph across graphBounds, one evaluation per funcIncrement pixels,
		/// and derives each slot's min, max and pixels per unit. Example: a width of 448 and a
		/// 7-day window give 224 samples, 45 minutes apart.
		/// </summary>
		private void PaintGraphsPrepare() {
			int graphWidth = graphBounds.Width;

			axisX1 = 0;
			axisX2 = axisX1 + graphWidth;
			pointCount = 0;
			// The arrays have one slot per graph when scales are individual, otherwise (or with no
			// graphs) one shared slot. Slot j always belongs to graph j, including hidden graphs.
			maximumGraphValue = new double[IndividualFunctionScales && graphs.Count > 0 ? graphs.Count : 1];
			minimumGraphValue = new double[IndividualFunctionScales && graphs.Count > 0 ? graphs.Count : 1];
			currentVerticalScale = new double[IndividualFunctionScales && graphs.Count > 0 ? graphs.Count : 1];

			// The bounds start inverted so that the first finite value sets both of them.
			maximumGraphValue.Fill(double.MinValue);
			minimumGraphValue.Fill(double.MaxValue);

			timeFuncIncrement = TimeWidth((double)funcIncrement / (double)graphWidth);

			int j = 0;
			foreach (Graph graph in graphs) {
				int scaleIndex = IndividualFunctionScales ? j : 0;
				if (graph.Visible) {
					graph.Points.Clear();
					// Every visible graph ends with the same count, because the loop depends only
					// on the pixel bounds.
					pointCount = 0;
					DateTime curDateTime = Window.Start;
					for (int curPixel = axisX1; curPixel < axisX2; curPixel += funcIncrement, curDateTime += timeFuncIncrement) {
						pointCount++;
						try {
							double value = graph.Function.Evaluate(curDateTime);
							// Values that are NaN or overflow a float are stored as NaN points.
							// They leave the bounds untouched, and the draw methods skip them as
							// gaps.
							if (!double.IsNaN(value) && !float.IsInfinity((float)value)) {
								if (value < minimumGraphValue[scaleIndex]) {
									minimumGraphValue[scaleIndex] = value;
								}
								if (value > maximumGraphValue[scaleIndex]) {
									maximumGraphValue[scaleIndex] = value;
								}

								graph.Points.Add((float)value);
							} else {
								graph.Points.Add(float.NaN);
							}
						} catch (IndexOutOfRangeException) {
							graph.Points.Add(float.NaN);
						}
					}
				}
				j++;
			}

			for (int i = 0; i < maximumGraphValue.Length; i++) {
				// A range of 1e-5 or less leaves the slot's scale at 0, so every value maps to
				// graphVertMargin above the bottom. Otherwise min maps to Height - 20 and max to
				// 20 px from the top.
				if (maximumGraphValue[i] - minimumGraphValue[i] > 0.00001) {
					currentVerticalScale[i] = (graphBounds.Height - 2 * graphVertMargin) / (maximumGraphValue[i] - minimumGraphValue[i]);
				}
			}
		}

		/// <summary>
		/// Joins consecutive samples with straight segments funcIncrement pixels apart, dropping a
		/// segment when either end is NaN. Selection holds names, so every graph with a selected
		/// name is drawn 2 px wide.
		/// </summary>
		private void PaintGraphs(Graphics graphics) {
			DateTime curDateTime = Window.Start;

			int i = 0;
			foreach (Graph graph in graphs) {
				if (graph.Visible) {
					int scaleIndex = IndividualFunctionScales ? i : 0;
					bool selected = Selection.Contains(graph.Name);
					for (int curPixel = axisX1, j = 0; j < pointCount - 1; curPixel += funcIncrement, curDateTime += timeFuncIncrement, j++) {
						float xpos1 = curPixel;
						float xpos2 = xpos1 + funcIncrement;
						var yvalue1 = graph.Points[j];
						var yvalue2 = graph.Points[j + 1];
						if (float.IsNaN(yvalue1) || float.IsNaN(yvalue2))
							continue;

						yvalue1 = graphBounds.Height - ((yvalue1 - (float)minimumGraphValue[scaleIndex]) * (float)currentVerticalScale[scaleIndex] + graphVertMargin);
						yvalue2 = graphBounds.Height - ((yvalue2 - (float)minimumGraphValue[scaleIndex]) * (float)currentVerticalScale[scaleIndex] + graphVertMargin);

						using (var pen = new Pen(graph.Color, selected ? 2 : 1))
							graphics.DrawLine(pen, xpos1, yvalue1, xpos2, yvalue2);
					}
				}
				i++;
			}
		}

		/// <summary>
		/// Fills the axis strip and rounds Window.Start down to a boundary of the current
		/// AxisScale. It then steps by that unit, labelling each tick that falls right of x = 0.
		/// </summary>
		private void PaintTimeAxis(Graphics graphics) {
			int timeAxisWidth = timeAxisBounds.Width;
			int x1 = 0;

			var timeAxisRect = new Rectangle(x1, timeAxisBounds.Y, timeAxisWidth, timeAxisHeigh);
			graphics.FillRectangle(Brushes.PowderBlue, timeAxisRect);

			var curScaleFormat = string.Empty;
			var upperScaleFormat = string.Empty;
			switch (this.AxisScale) {
				case AxisScaleType.MinutesScale:
				case AxisScaleType.HourQuartersScale:
					upperScaleFormat = "dd MMM yyyy";
					curScaleFormat = "HH:mm";
					break;
				case AxisScaleType.HoursScale:
					upperScaleFormat = "dd MMM yyyy";
					curScaleFormat = "hh tt dd MMM";
					break;
				case AxisScaleType.DayQuartersScale:
					upperScaleFormat = "dd MMM yyyy";
					curScaleFormat = "hh tt";
					break;
				case AxisScaleType.DaysScale:
				case AxisScaleType.WeeksScale:
					upperScaleFormat = "dd MMM yyyy";
					curScaleFormat = "dd MMM";
					break;
				case AxisScaleType.MonthScale:
					upperScaleFormat = "dd MMM yyyy";
					curScaleFormat = "MMM yyyy";
					break;
				case AxisScaleType.QuatersScale:
					upperScaleFormat = "dd MMM yyyy";
					curScaleFormat = "MMM yyyy";
					break;
				case AxisScaleType.YearsScale:
					upperScaleFormat = "dd MMM yyyy";
					curScaleFormat = "yyyy";
					break;
			}

			TimeSpan timeStep;

			timeStep = TimeWidth(scaleWidth / (double)timeAxisWidth);
			DateTime curDateTime = Window.Start;

			switch (this.AxisScale) {
				case AxisScaleType.DaysScale:
					curDateTime = new DateTime(curDateTime.Year, curDateTime.Month, curDateTime.Day);
					break;
				case AxisScaleType.DayQuartersScale:
					// Example: 14:37 becomes 12:00.
					curDateTime = new DateTime(curDateTime.Year, curDateTime.Month, curDateTime.Day, (curDateTime.Hour / 6) * 6, 0, 0);
					break;
				case AxisScaleType.WeeksScale:
					// Days 1 to 6 give 0, which Max raises to 1; day 17 becomes 14.
					curDateTime = new DateTime(curDateTime.Year, curDateTime.Month, System.Math.Max((curDateTime.Day / 7) * 7, 1));
					break;
				case AxisScaleType.HoursScale:
					curDateTime = new DateTime(curDateTime.Year, curDateTime.Month, curDateTime.Day, curDateTime.Hour, 0, 0);
					break;
				case AxisScaleType.HourQuartersScale:
					curDateTime = new DateTime(curDateTime.Year, curDateTime.Month, curDateTime.Day, curDateTime.Hour, (curDateTime.Minute / 15) * 15, 0);
					break;
				case AxisScaleType.MinutesScale:
					curDateTime = new DateTime(curDateTime.Year, curDateTime.Month, curDateTime.Day, curDateTime.Hour, curDateTime.Minute, 0);
					break;
				case AxisScaleType.MonthScale:
					curDateTime = new DateTime(curDateTime.Year, curDateTime.Month, 1, 0, 0, 0);
					break;
				case AxisScaleType.QuatersScale:
					// May becomes March, while January and February give 0 and are raised to 1.
					curDateTime = new DateTime(curDateTime.Year, System.Math.Max((int)(curDateTime.Month / 3.0) * 3, 1), 1, 0, 0, 0);
					break;
				case AxisScaleType.YearsScale:
					curDateTime = new DateTime(curDateTime.Year, 1, 1, 0, 0, 0);
					break;
			}

			var secRange = (Window.End - Window.Start).TotalSeconds;
			for (var curDate = curDateTime; curDate < Window.End; ) {
				// The position is the tick's offset from Window.Start as a share of secRange,
				// scaled to the strip width.
				var xPos = (int)(((Dorvara.Utilities.DateTime.ToEpochTime(curDate)
					- Dorvara.Utilities.DateTime.ToEpochTime(Window.Start)) / secRange) * timeAxisRect.Width) + timeAxisRect.X;
				if (xPos > 0) {
					var str = curDate.ToString(curScaleFormat);
					graphics.DrawString(str, font, Brushes.Black, xPos, timeAxisBounds.Y);
					graphics.DrawLine(Pens.Black, new Point(xPos, timeAxisBounds.Y), new Point(xPos, timeAxisBounds.Y - 3));
				}
				// AxisScale never returns UnknownScale, so one branch always advances curDate and
				// the loop ends.
				switch (AxisScale) {
					case AxisScaleType.DaysScale:
						curDate = curDate.AddDays(1);
						break;
					case AxisScaleType.DayQuartersScale:
						curDate = curDate.AddHours(6);
						break;
					case AxisScaleType.WeeksScale:
						curDate = curDate.AddDays(7);
						break;
					case AxisScaleType.HoursScale:
						curDate = curDate.AddHours(1);
						break;
					case AxisScaleType.MinutesScale:
						curDate = curDate.AddMinutes(1);
						break;
					case AxisScaleType.HourQuartersScale:
						curDate = curDate.AddMinutes(15);
						break;
					case AxisScaleType.MonthScale:
						curDate = curDate.AddMonths(1);
						break;
					case AxisScaleType.QuatersScale:
						curDate = curDate.AddMonths(3);
						break;
					case AxisScaleType.YearsScale:
						curDate = curDate.AddYears(1);
						break;
				}
			}
		}

		/// <summary>
		/// The control is cleared and redrawn on each paint. When dirtyBits is exactly Index, the
		/// state saved after the graphs is restored before the hover overlay is drawn.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e) {
			e.Graphics.MultiplyTransform(transformMatrix);
			e.Graphics.Clear(Color.LightGray);

			// Index (3) also passes this test, so hover moves recompute all samples too.
			if ((dirtyBits & DirtyBits.TimeAxis) != 0 || (dirtyBits & DirtyBits.Graph) != 0) {
				PaintGraphsPrepare();
				if (graphs.Count == 0 || !IndividualFunctionScales) {
					PaintValueAxis(e.Graphics, 0);
				}
				PaintTimeAxis(e.Graphics);
				PaintGraphs(e.Graphics);
				graphicsState = e.Graphics.Save();
			}

			if (dirtyBits == DirtyBits.Index) {
				e.Graphics.Restore(graphicsState);
				PaintIndex(e.Graphics);
				PaintCurMousePos(e.Graphics);
			} else if ((dirtyBits & DirtyBits.Index) != 0) {
				PaintIndex(e.Graphics);
				PaintCurMousePos(e.Graphics);
			}

			base.OnPaint(e);
			// Resetting to All means that any later invalidation not preceded by a plain hover
			// repaints everything.
			dirtyBits = DirtyBits.All;
		}

		/// <summary>
		/// Rebuilds the layout rectangles from the new client size. The time axis strip is the
		/// bottom timeAxisHeigh pixels, and graphBounds is everything above it.
		/// </summary>
		protected override void OnResize(EventArgs e) {
			base.OnResize(e);

			scrollBarBounds = new Rectangle(0, ClientRectangle.Height - scrollBarHeight,
				ClientRectangle.Width, scrollBarHeight);
			timeAxisBounds = new Rectangle(0, ClientRectangle.Height - timeAxisHeigh,
				ClientRectangle.Width, timeAxisHeigh);
			graphBounds = new Rectangle(0, 0,
				ClientRectangle.Width, ClientRectangle.Height - timeAxisHeigh);
			indexBounds = new Rectangle(0, 0, 300, 200);

			dirtyBits = DirtyBits.All;
			Invalidate();
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			mouseDownPoint = new Point(e.X, e.Y);
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp(e);
			mouseDownPoint = new Point(-1, -1);
		}

		/// <summary>
		/// While a button is held, moves the window by the horizontal drag distance; otherwise only
		/// a hover repaint is requested.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e) {
			curMouseXPos = e.X;

			int w = timeAxisBounds.Width;

			if (mouseDownPoint.X >= 0) {
				// Dragging left gives a positive diff and shifts the window later. Example: 10 px
				// on a 448 px axis with a 7-day window moves it 10/448 × 10080 = 225 minutes.
				int diff = mouseDownPoint.X - e.X;
				TimeSpan offset = TimeWidth(System.Math.Abs(diff) / (double)w);

				if (diff > 0) {
					Window.Add(offset);
				} else {
					Window.Substract(offset);
				}
				// The anchor follows the pointer, so each move applies only its own increment.
				mouseDownPoint = new Point(e.X, e.Y);
				dirtyBits = DirtyBits.All;
				Invalidate();
			} else {
				dirtyBits = DirtyBits.Index;
				Invalidate();
			}

			base.OnMouseMove(e);
		}

		protected override void OnMouseWheel(MouseEventArgs e) {
			base.OnMouseWheel(e);
			// One positive notch gives -1.6, which Scale reads as 1/1.6, narrowing the window to
			// 62.5%. A negative notch gives 1.6 and widens the window.
			float zoomFactor = 1 + zoomRate * System.Math.Abs(e.Delta);
			zoomFactor *= -System.Math.Sign(e.Delta);
			Window.Scale(zoomFactor);
			dirtyBits = DirtyBits.All;
			Invalidate();
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) {
				// A left double-click switches between one shared scale and per-graph scales.
				IndividualFunctionScales = !IndividualFunctionScales;
				Invalidate();
			}
			base.OnMouseDoubleClick(e);
		}

		/// <summary>
		/// Names of the graphs drawn highlighted. They are matched by Graph.Name, not by instance.
		/// </summary>
		public ICollection<string> Selection {
			get;
			private set;
		}

		public void SelectionAdd(string name) {
			Selection.Add(name);
			Invalidate();
		}

		public void SelectionRemove(string name) {
			Selection.Remove(name);
			Invalidate();
		}

		public void SelectionClear() {
			Selection.Clear();
			Invalidate();
		}

		private static readonly Color[] graphColors = new[] { Color.DarkRed, Color.DarkGreen, Color.DarkBlue, Color.DarkCyan };

		/// <summary>
		/// New graphs start visible and black, with no Function. A Function is needed before the
		/// next paint or ZoomAll, since both dereference it. None of the add, remove or clear
		/// methods invalidate the control.
		/// </summary>
		public Graph AddGraph(string name) {
			var graph = new Graph();
			graph.Name = name;
			this.graphs.Add(graph);

			return graph;
		}

		public void RemoveGraph(Graph graph) {
			this.graphs.Remove(graph);
		}

		public void Clear() {
			this.graphs.Clear();
		}

		/// <summary>
		/// The getter exposes only the first graph's function as a one-element array, or returns
		/// null when there are no graphs.
		/// </summary>
		public IFunction<DateTime, float>[] Functions {
			get {
				return graphs.Count > 0 ? new[]{graphs[0].Function} : null;
			}
			// value must not be null. Every graph is named "Main" and coloured by its position in
			// graphColors, whose four entries repeat from the fifth graph on.
			set {
				Clear();
				foreach (var f in value) {
					var graph = AddGraph("Main");
					graph.Function = f;
					graph.Color = graphColors[(graphs.Count - 1) % graphColors.Length];
				}
				ZoomAll();
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// GraphControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "GraphControl";
			this.Size = new System.Drawing.Size(448, 316);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
