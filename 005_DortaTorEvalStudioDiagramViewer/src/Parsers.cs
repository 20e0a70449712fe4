/*
 * Factories for lambdas that parse strings into numbers or booleans, returning null when the text
 * does not parse.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace DortaTor.EvalStudioDiagramViewer
{
	internal static class Parsers
	{
		public static Func<string, T?> Float<T>(T? minimum = null, T? maximum = null, T? stepSize = null) where T : struct, IBinaryNumber<T>, IFloatingPoint<T>, ISignedNumber<T> =>
			(str) =>
			{
				if (str is not null && T.TryParse(str, null, out var val))
				{
					if (stepSize is { } step)
					{
						// With step 0.25 and input "0.37": 0.37 / 0.25 = 1.48, which rounds to 1,
						// giving 0.25. The limits are then applied to that rounded value.
						T rounded = T.Round(val / step) * step;
						if (minimum is not null && rounded < minimum)
						{
							return minimum;
						}

						if (maximum is not null && rounded > maximum)
						{
							return maximum;
						}

						return rounded;
					}
					else
					{
						return val;
					}
				}
				else
				{
					return null;
				}
			};

		public static Func<string, T?> Integer<T>(T? minimum = null, T? maximum = null) where T : struct, IBinaryInteger<T>, ISignedNumber<T> =>
			(str) =>
			{
				// With minimum 0, input "-5" parses to -5 and is clamped to 0.
				if (str is not null && T.TryParse(str, null, out var val))
				{
					if (minimum is not null && val < minimum)
					{
						return minimum;
					}

					if (maximum is not null && val > maximum)
					{
						return maximum;
					}

					return val;
				}
				else
				{
					return null;
				}
			};

		/// <summary>
		/// The parsed bool comes back boxed, and null or unparsable text yields null.
		/// </summary>
		public static Func<string, object?> Bool { get; } = (str) => bool.TryParse(str, out var val) ? val : null;
	}
}
