/*
 * Small helpers for code carried over from the original port: an enum value's raw name is its
 * member name with the first letter lowered ("RedPanda" gives "redPanda"), and FromRawName reads
 * that form back, null for a name no member has. Range counts from one whole number to another
 * inclusive, Until stops before the end, and Capitalized raises the first letter. Also runs a
 * block on a value and hands the value back, for setting up a control inside an expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

public static class PortKit
{
    public static string RawName<T>(this T value) where T : struct, Enum
    {
        var name = value.ToString();
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static T? FromRawName<T>(string? raw) where T : struct, Enum
        => Enum.GetValues<T>().Cast<T?>().FirstOrDefault(v => RawName(v!.Value) == raw);

    public static IEnumerable<int> Range(int from, int to) => from > to ? [] : Enumerable.Range(from, to - from + 1);

    public static IEnumerable<int> Until(int from, int to) => from >= to ? [] : Enumerable.Range(from, to - from);

    public static string Capitalized(this string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    public static T Also<T>(this T value, Action<T> block)
    {
        block(value);
        return value;
    }
}

/// <summary>A closed range of whole numbers, both ends included, as Swift's ClosedRange.</summary>
public readonly record struct IntRange(int Lower, int Upper)
{
    public bool Contains(int value) => value >= Lower && value <= Upper;
}
