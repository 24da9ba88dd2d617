/*
 * Checks GraphControl by drawing it into a bitmap and counting pixels of an exact colour inside
 * given rectangles, and by reading its time window after mouse input. Each test function maps a
 * time to the hours since a fixed start and applies a formula to that number, with an optional
 * input range that the zoom-to-fit uses. NewGraph gives a 400 by 300 graph with a ten-hour window.
 * The Graph subclass sends drags, hovers, wheel turns and raw double-click messages to the
 * protected handlers, as a user's input would arrive.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dorvara.Math;
using Xunit;

namespace Dorvara.Gui.Tests
{
	public class GraphControlTests
	{
		static readonly DateTime Start = new DateTime(2024, 1, 1);

		class Function : IFunction<DateTime, float>
		{
			readonly Func<double, float> formula;

			public Function(Func<double, float> formula, Range<DateTime> inputRange = null)
			{
				this.formula = formula;
				InputRange = inputRange;
			}

			/// <summary>
			/// For example, an input two and a half hours after the start passes 2.5 to the
			/// formula.
			/// </summary>
			public float Evaluate(DateTime input) { return formula((input - Start).TotalHours); }

			public Range<DateTime> InputRange { get; private set; }
		}

		/// <summary>The host's subclass, which reaches the mouse handlers as a user would.</summary>
		class Graph : GraphControl
		{
			/// <summary>
			/// The drag is one press, a single move and a release, all at y = 100.
			/// </summary>
			public void Drag(int fromX, int toX)
			{
				OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, fromX, 100, 0));
				OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, toX, 100, 0));
				OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, toX, 100, 0));
			}

			public void Hover(int x) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, 100, 0)); }

			/// <summary>
			/// x = 200 is the horizontal middle of the 400-pixel graph.
			/// </summary>
			public void Wheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 200, 100, delta)); }

			/// <summary>A left double-click at x, sent as the window messages a user's two clicks give.</summary>
			public void DoubleClick(int x)
			{
				// wParam is 1 on every message except 0x0202, where it is 0. lParam holds y = 100
				// in the high 16 bits and x in the low 16, so x = 200 gives 6553800. Handle
				// creates the window if it does not exist yet.
				foreach (int msg in new[] { 0x0201, 0x0202, 0x0203, 0x0202 }) {
					var message = Message.Create(Handle, msg, (IntPtr)(msg == 0x0202 ? 0 : 1), (IntPtr)(100 << 16 | x));
					WndProc(ref message);
				}
			}

			/// <summary>
			/// Only exact ARGB matches count, so blended edge pixels are left out. The area must
			/// lie inside the bitmap, because GetPixel throws outside it.
			/// </summary>
			public int Count(Color color, Rectangle area)
			{
				using (var bitmap = new Bitmap(Width, Height)) {
					DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
					int count = 0;
					for (int x = area.Left; x < area.Right; x++)
						for (int y = area.Top; y < area.Bottom; y++)
							if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
								count++;
					return count;
				}
			}

			public Rectangle All { get { return new Rectangle(0, 0, Width, Height); } }
		}

		static Graph NewGraph()
		{
			var graph = new Graph { Width = 400, Height = 300 };
			graph.Window = new GraphControl.TimeWindow(Start, Start.AddHours(10));
			return graph;
		}

		[Fact]
		public void PlotsEachFunctionInItsColourWithGapsWhereItHasNoValue()
		{
			var graph = NewGraph();
			// The second of the five functions is NaN before hour 5. The assertions below expect
			// the first in DarkRed and the second in DarkGreen.
			graph.Functions = Enumerable.Range(0, 5).Select(i => (IFunction<DateTime, float>)new Function(h => h < 5 && i == 1 ? float.NaN : (float)(h * (i + 1)))).ToArray();
			graph.Window = new GraphControl.TimeWindow(Start, Start.AddHours(10));
			// For h below 5 the index is negative and the lookup throws. The assertions expect
			// that span to stay blank, like the NaN gap.
			var samples = new float[] { 5, 6, 7, 8, 9, 10 };
			var sampled = graph.AddGraph("samples");
			sampled.Function = new Function(h => samples[(int)System.Math.Floor(h) - 5]);
			sampled.Color = Color.DarkOrange;

			Assert.True(graph.Count(Color.DarkRed, graph.All) > 50);
			foreach (var color in new[] { Color.DarkGreen, Color.DarkOrange }) {
				// The 20 pixels between the two rectangles leave room around hour 5, where each
				// curve begins.
				Assert.Equal(0, graph.Count(color, new Rectangle(0, 0, 190, 280)));
				Assert.True(graph.Count(color, new Rectangle(210, 0, 190, 280)) > 20);
			}
		}

		[Fact]
		public void ValueGridHasADarkerZeroLine()
		{
			var graph = NewGraph();
			// The line runs from -0.5 to 0.5, so zero lies inside the value range. The test
			// expects a darker zero line in DarkGray.
			graph.AddGraph("line").Function = new Function(h => (float)(h - 5) / 10f);
			Assert.True(graph.Count(Color.DarkGray, new Rectangle(0, 0, 360, 280)) > 50);
		}

		[Fact]
		public void TimeAxisLabelsEveryWindowSpan()
		{
			var graph = NewGraph();
			graph.AddGraph("line").Function = new Function(h => (float)h);
			// The spans run from 10 minutes to 3000 days. Each one must still put over 20 black
			// label pixels in the bottom 20-pixel strip, and the span's text names any that fails.
			foreach (var span in new[] { TimeSpan.FromMinutes(10), TimeSpan.FromHours(1), TimeSpan.FromHours(12), TimeSpan.FromDays(3), TimeSpan.FromDays(20), TimeSpan.FromDays(100), TimeSpan.FromDays(300), TimeSpan.FromDays(3000) }) {
				graph.Window = new GraphControl.TimeWindow(Start, Start + span);
				Assert.True(graph.Count(Color.Black, new Rectangle(0, 280, 400, 20)) > 20, span.ToString());
			}

			// This graph is built without a size, so the label strip is measured from the
			// control's own height.
			var unsized = new Graph { Window = graph.Window };
			unsized.AddGraph("line").Function = new Function(h => (float)h);
			Assert.True(unsized.Count(Color.Black, new Rectangle(0, unsized.Height - 20, unsized.Width, 20)) > 20);
		}

		[Fact]
		public void DragPansWheelZoomsAboutTheMiddleAndZoomAllFitsTheRanges()
		{
			var graph = NewGraph();
			graph.AddGraph("line").Function = new Function(h => (float)h, new Range<DateTime>(Start.AddDays(1), Start.AddDays(3)));

			// A 40-pixel drag to the left moves the window one hour later. The 400 pixels stand
			// for 10 hours, so one hour is 40 pixels.
			graph.Drag(200, 160);
			Assert.Equal(Start.AddHours(1), graph.Window.Start);
			Assert.Equal(Start.AddHours(11), graph.Window.End);

			// From hours 1 to 11 (centre 6, half-width 5), one wheel notch divides the width by
			// 1.6 about the centre: 6 ± 3.125.
			graph.Wheel(120);
			Assert.Equal(6 - 5 / 1.6, (graph.Window.Start - Start).TotalHours, 3);
			Assert.Equal(6 + 5 / 1.6, (graph.Window.End - Start).TotalHours, 3);

			// ZoomAll fits the window to the line's input range, days 1 to 3.
			graph.ZoomAll();
			Assert.Equal(Start.AddDays(1), graph.Window.Start);
			Assert.Equal(Start.AddDays(3), graph.Window.End);

			// Nothing to fit, or a single instant, leaves the window as it is.
			graph.Functions = new IFunction<DateTime, float>[0];
			// The functions were replaced by an empty array, so the days-1-to-3 line is gone and
			// only this zero-width range remains to fit.
			graph.AddGraph("instant").Function = new Function(h => 1f, new Range<DateTime>(Start, Start));
			graph.ZoomAll();
			Assert.Equal(Start.AddDays(1), graph.Window.Start);
			Assert.Equal(Start.AddDays(3), graph.Window.End);

			// Zooming out stops before the window leaves the dates a DateTime holds, and so does a drag.
			for (int i = 0; i < 40; i++)
				graph.Wheel(-120);
			var widest = graph.Window;
			// Forty notches outward give a window wider than about 2000 years, still centred on
			// day 2. The centre is the start plus half the span, because two DateTimes cannot be
			// added.
			Assert.True((widest.End - widest.Start).TotalDays > 2000 * 365);
			Assert.Equal(2, (widest.Start + TimeSpan.FromTicks((widest.End - widest.Start).Ticks / 2) - Start).TotalDays, 1);
			var start = widest.Start;
			// At the widest window a drag 200 pixels to the right must leave the start where it
			// was, and the axis must still show labels.
			graph.Drag(100, 300);
			Assert.Equal(start, graph.Window.Start);
			Assert.True(graph.Count(Color.Black, new Rectangle(0, 280, 400, 20)) > 20);
		}

		[Fact]
		public void DoubleClickSwitchesToIndividualScales()
		{
			var graph = NewGraph();
			// Even with no functions, a double-click switches to individual scales and the axis
			// labels still draw.
			graph.DoubleClick(200);
			Assert.True(graph.IndividualFunctionScales);
			Assert.True(graph.Count(Color.Black, new Rectangle(0, 280, 400, 20)) > 20);

			var small = graph.AddGraph("small");
			small.Function = new Function(h => (float)(10 - h));
			small.Color = Color.DarkRed;
			// On individual scales the small function, 10 down to 0, fills its own height, so it
			// reaches the top 140 pixels. On the shared scale its peak of 10 against the large
			// function's 1000 keeps it near the bottom.
			graph.AddGraph("large").Function = new Function(h => (float)h * 100);
			Assert.True(graph.Count(Color.DarkRed, new Rectangle(0, 0, 400, 140)) > 50);
			graph.DoubleClick(200);
			Assert.False(graph.IndividualFunctionScales);
			Assert.Equal(0, graph.Count(Color.DarkRed, new Rectangle(0, 0, 400, 140)));
		}

		[Fact]
		public void HoverShowsTheReadoutAndADotOnEachCurve()
		{
			var graph = NewGraph();
			var line = graph.AddGraph("flat");
			line.Function = new Function(h => 1f);
			line.Color = Color.DarkBlue;
			// The readout rectangle must hold no DarkBlue before the hover.
			var readout = new Rectangle(0, 0, 300, 100);
			Assert.Equal(0, graph.Count(Color.DarkBlue, readout));

			// Hovering at x = 200 should draw readout text in the curve's colour and a dot near x
			// = 200, inside the band from 250 to 279.
			graph.Hover(200);
			Assert.True(graph.Count(Color.DarkBlue, readout) > 10);
			Assert.True(graph.Count(Color.DarkBlue, new Rectangle(196, 250, 9, 30)) > 20);
		}

		[Fact]
		public void SelectedGraphsAreDrawnWider()
		{
			var graph = NewGraph();
			graph.Functions = new IFunction<DateTime, float>[] { new Function(h => (float)System.Math.Sin(h)) };
			graph.Window = new GraphControl.TimeWindow(Start, Start.AddHours(10));
			int normal = graph.Count(Color.DarkRed, graph.All);

			// The test selects the sine graph by the name "Main" and expects over one and a half
			// times as many DarkRed pixels. Clearing the selection restores the exact count.
			graph.SelectionAdd("Main");
			Assert.True(graph.Count(Color.DarkRed, graph.All) > normal * 3 / 2);
			graph.SelectionClear();
			Assert.Equal(normal, graph.Count(Color.DarkRed, graph.All));
		}
	}
}
