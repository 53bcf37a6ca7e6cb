using FenneFen;
using Xunit;

namespace FenneFen.Tests;

public class CapsuleRandomTests
{
	private sealed class Stream(params ulong[] values) : ICapsuleRandom
	{
		private int index;
		public ulong Next() => values[this.index++];
	}

	[Fact]
	public void BelowRedrawsOnlyTheBiasedSliceAndKeepsTheHighWord()
	{
		// With a bound of 3 a low word of 0 (threshold 1) is redrawn; the next draw's high word is the pick.
		var rng = new Stream(0, ulong.MaxValue);
		Assert.Equal(2UL, CapsuleRandom.Below(rng, 3));
		Assert.Null(CapsuleRandom.PickIndex(0, new Stream()));
	}
}
