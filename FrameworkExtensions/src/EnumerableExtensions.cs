using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FrameworkExtensions
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// Computes the variance for a sequence of Doubles.
		/// </summary>
		/// <param name="source">A sequence of Doubles to calculate the variance of.</param>
		/// <returns>The variance of the sequence of Double values.</returns>
		public static double Variance(this IEnumerable<double> source)
		{
			// Population variance: divides by the count, not count minus one. The source is
			// enumerated three times, so a one-shot sequence must be materialized first. Average
			// throws on an empty sequence.
			double avg = source.Average();
			double sumOfSquares = 0.0d;
			foreach (double val in source)
			{
				sumOfSquares += ((val - avg) * (val - avg));
			}
			return sumOfSquares / (double)source.Count();
		}

		/// <summary>
		/// Computes the standard deviation based on a sequence of Double values.
		/// </summary>
		/// <param name="source">A sequence of Double values to calculate the standard deviation of.</param>
		/// <returns>The standard deviation of the sequence of Double values.</returns>
		public static double StandardDeviation(this IEnumerable<double> source)
		{
			// Example: {2, 4, 4, 4, 5, 5, 7, 9} has mean 5, variance 4, deviation 2.
			return Math.Sqrt(source.Variance());
		}

		/// <summary>
		/// Lets callers enumerate or chain LINQ on a possibly null sequence without a null check.
		/// </summary>
		public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> that) { return that ?? Enumerable.Empty<T>(); }

		// A quick way to force existential reification of the elements of an IEnumerable.
		public static List<object> ToList(this IEnumerable that)
		{
			var list = new List<object>();
#pragma warning disable 168, 219
			// A null source gives an empty list rather than an exception.
			if (that != null)
				foreach (var t in that) list.Add(t);
#pragma warning restore 168, 219
			return list;
		}
	}
}
