using System;
using System.IO;
using System.Linq;
using Dorvara.Math;

namespace Dorvara.Gui.Example
{
	/// <summary>
	/// Two functions of time: how many files of the folder had been written by then, sampled from
	/// their timestamps, and a daily wave given by a formula.
	/// </summary>
	static class GraphTab
	{
		class FilesWrittenBy : IFunction<DateTime, float>
		{
			readonly DateTime[] times;

			public FilesWrittenBy(string folder)
			{
				times = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(File.GetLastWriteTime).OrderBy(time => time).ToArray();
				if (times.Length > 0)
					InputRange = new Range<DateTime>(times[0], times[times.Length - 1]);
			}

			public float Evaluate(DateTime input)
			{
				int index = Array.BinarySearch(times, input);
				return index >= 0 ? index + 1 : ~index;
			}

			public Range<DateTime> InputRange { get; private set; }
		}

		class DailyWave : IFunction<DateTime, float>
		{
			public float Evaluate(DateTime input) { return (float)System.Math.Sin(input.TimeOfDay.TotalHours / 24 * 2 * System.Math.PI); }

			public Range<DateTime> InputRange { get { return null; } }
		}

		public static GraphControl Create(string folder)
		{
			var graph = new GraphControl();
			graph.Functions = new IFunction<DateTime, float>[] { new FilesWrittenBy(folder) };
			var wave = graph.AddGraph("Daily wave");
			wave.Function = new DailyWave();
			wave.Color = System.Drawing.Color.DarkOrange;
			graph.SelectionAdd("Main");
			return graph;
		}
	}
}
