/*
 * Defines the one 64-bit source every draw reads, with a seeded generator for reproducible runs
 * and one filled from RandomNumberGenerator for live draws.
 */
using System.Security.Cryptography;

namespace FenneFen;

/// <summary>
/// One stream of random bits. Everything else is built on top of <see cref="Next"/>.
/// </summary>
public interface ICapsuleRandom
{
	/// <summary>
	/// The next 64 bits of the stream.
	/// </summary>
	ulong Next();
}

/// <summary>
/// A deterministic stream seeded with a single value. Same seed, same stream — which is what lets odds tune against a Monte-Carlo.
/// </summary>
public sealed class SplitMix64 : ICapsuleRandom
{
	private ulong state;

	public SplitMix64(ulong seed) => this.state = seed;

	public ulong Next()
	{
		// The state steps by a fixed odd constant and only a mixed copy is returned, so the output
		// depends on nothing but the seed and how many calls came before.
		this.state += 0x9E3779B97F4A7C15UL;
		var z = this.state;
		z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
		z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
		return z ^ (z >> 31);
	}
}

/// <summary>
/// The operating system's CSPRNG. This is the one that makes a draw fair.
/// </summary>
public sealed class SystemCapsuleRandom : ICapsuleRandom
{
	public ulong Next()
	{
		Span<byte> bytes = stackalloc byte[sizeof(ulong)];
		RandomNumberGenerator.Fill(bytes);
		return BitConverter.ToUInt64(bytes);
	}
}
