// Stand-in for the maker's Dorvara.Utilities.Collections: only the members Dorvara.Gui calls.
using System;
using System.Collections.Generic;

namespace Dorvara.Utilities.Collections
{
	public static class Extensions
	{
		public static void Do<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
				action(item);
		}

		public static void Fill<T>(this T[] array, T value)
		{
			for (int i = 0; i < array.Length; i++)
				array[i] = value;
		}
	}
}
