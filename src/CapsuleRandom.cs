/*
 * Turns raw 64-bit values into a fraction for tier rolls and an unbiased index for item picks, the
 * index by multiplying into 128 bits, keeping the high word and redrawing a thin slice of low
 * words.
 */
namespace FenneFen;

/// <summary>
/// Turns a stream of bits into the values a draw needs.
/// </summary>
public static class CapsuleRandom
{
	// 2^-53, one step of a 53-bit grid. Every fraction this can return is exactly representable as a double.
	private static readonly double HalfUlp = Math.ScaleB(1, -53);

	/// <summary>
	/// A value in <c>[0, 1)</c>, on a 53-bit grid.
	/// </summary>
	public static double Unit(ICapsuleRandom rng)
	{
		// 53 bits — more would be precision a double can't hold.
		return (rng.Next() & ((1UL << 53) - 1)) * HalfUlp;
	}

	/// <summary>
	/// A whole number in <c>[0, upperBound)</c>, without modulo bias.
	/// <para/>
	/// A plain <c>% upperBound</c> lets some picks come up one time too many, because 2^64 isn't a multiple of <paramref name="upperBound"/>.
	/// </summary>
	public static ulong Below(ICapsuleRandom rng, ulong upperBound)
	{
		// Take the high word of the product as the result.
		var product = Math.BigMul(rng.Next(), upperBound, out var low);

		if (low < upperBound)
		{
			// Only the awkward slice of draws loops, and each retry is rejected with a chance below upperBound / 2^64, so this terminates.
			var threshold = (0 - upperBound) % upperBound;

			// threshold is 2^64 mod upperBound, which is below upperBound, so the outer test never
			// skips a needed redraw; with upperBound 3 it is 1, so only a low word of 0 is redrawn
			// and every result keeps the same number of accepted values.
			while (low < threshold)
				product = Math.BigMul(rng.Next(), upperBound, out low);
		}

		return product;
	}

	/// <summary>
	/// One of <paramref name="count"/> indexes, or <c>null</c> if there are none.
	/// </summary>
	public static int? PickIndex(int count, ICapsuleRandom rng)
	{
		// Below with a bound of 0 would return 0, an index into nothing.
		if (count == 0) return null;
		return (int)Below(rng, (ulong)count);
	}
}
