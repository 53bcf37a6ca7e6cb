/*
 * Small helpers for code carried over from the original port: an enum value's raw name is its
 * member name with the first letter lowered ("RedPanda" gives "redPanda"), and FromRawName reads
 * that form back, null for a name no member has. Range counts from one whole number to another
 * inclusive, Until stops before the end, and Capitalized raises the first letter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

public static class PortKit
{
    public static string RawName<T>(T value) where T : struct, Enum
    {
        var name = value.ToString();
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static T? FromRawName<T>(string? raw) where T : struct, Enum
        => Enum.GetValues<T>().Cast<T?>().FirstOrDefault(v => RawName(v!.Value) == raw);

    public static IEnumerable<int> Range(int from, int to) => from > to ? [] : Enumerable.Range(from, to - from + 1);

    public static IEnumerable<int> Until(int from, int to) => from >= to ? [] : Enumerable.Range(from, to - from);

    public static string Capitalized(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
