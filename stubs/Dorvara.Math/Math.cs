// Stand-in for the maker's Dorvara.Math library, which no registry serves: the function and range
// types that GraphControl plots.
namespace Dorvara.Math
{
	public interface IFunction<TIn, TOut>
	{
		TOut Evaluate(TIn input);

		/// <summary>The inputs the function is defined on, or null when it has no bounds.</summary>
		Range<TIn> InputRange { get; }
	}

	public class Range<T>
	{
		public Range(T minimum, T maximum)
		{
			Minimum = minimum;
			Maximum = maximum;
		}

		public T Minimum { get; private set; }
		public T Maximum { get; private set; }
	}
}
