/*
 * Reads the published version feed into a release. Read caps the size, parses the JSON and picks
 * this platform's object. Decode then requires a "latest" string that AppVersion.Parse accepts and
 * checks that "url" and "notes" are strings when present. It passes the url through SafeUrl, the
 * notes through CleanNotes, and the zip, sha256 and size fields to UpdatePackage.From. AppVersion
 * stores numeric parts with trailing zeros stripped, so comparison, equality and hashing agree
 * part by part.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace FenneFen;

/// <summary>A public version number, the way people write one — "1.0", "1.2", "2.10.1". Numbers
/// rather than text, because "1.10" has to be newer than "1.9" and a word sort says it isn't.</summary>
public readonly record struct AppVersion : IComparable<AppVersion>
{
    /// <summary>
    /// Null only in a default AppVersion; Parts then reads as [0], so such a value compares equal
    /// to "0".
    /// </summary>
    private readonly int[]? parts;

    private AppVersion(int[] parts) => this.parts = parts;

    public System.Collections.Generic.IReadOnlyList<int> Parts => parts ?? [0];

    /// <summary>A written number — digits and dots, at most four parts — or null.</summary>
    public static AppVersion? Parse(string text)
    {
        // Null text counts as empty, and one leading "v" or "V" is dropped, so "v1.2" reads as
        // "1.2". An empty string splits into one empty piece and is refused below.
        var s = (text ?? "").Trim();
        if (s.StartsWith('v') || s.StartsWith('V')) s = s.Substring(1);
        var pieces = s.Split('.');
        // Five or more pieces, as in "1.2.3.4.5", are refused.
        if (pieces.Length is < 1 or > 4) return null;
        var numbers = new System.Collections.Generic.List<int>();
        foreach (var piece in pieces)
        {
            // Digits only: double.TryParse takes "1e3" and "NaN" and "0x1A", none of which
            // is anyone's version number and all of which would sort somewhere false.
            if (piece.Length == 0 || piece.Length > 6 || !piece.All(c => c is >= '0' and <= '9')) return null;
            // The six-digit cap keeps each piece under 1,000,000, so int.Parse cannot overflow.
            // NumberStyles.None lets no sign or space in.
            numbers.Add(int.Parse(piece, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture));
        }
        // Trailing zeros say nothing: "1.0" is 1.0, and "1.0.0" asks the same question.
        while (numbers.Count > 1 && numbers[^1] == 0) numbers.RemoveAt(numbers.Count - 1);
        // "2.10.0" is stored as [2, 10], and "0.0" as [0], since the loop keeps at least one part.
        return new AppVersion(numbers.ToArray());
    }

    /// <summary>The number the way it is written: "1.2", "1.0.1".</summary>
    public string Text => Parts.Count == 1 ? Parts[0] + ".0" : string.Join(".", Parts);

    /// <summary>Missing parts are zero, so "1.2" sorts equal to "1.2.0" and above "1.1.9".</summary>
    public int CompareTo(AppVersion other)
    {
        // Compares part by part and pads the shorter with zeros: "1.10" against "1.9" is [1, 10]
        // against [1, 9], and 10 > 9 makes it newer.
        var count = Math.Max(Parts.Count, other.Parts.Count);
        for (var i = 0; i < count; i++)
        {
            var a = i < Parts.Count ? Parts[i] : 0;
            var b = i < other.Parts.Count ? other.Parts[i] : 0;
            if (a != b) return a.CompareTo(b);
        }
        return 0;
    }

    /// <summary>
    /// Compares the stored parts directly. Parse strips trailing zeros, so "1.2" and "1.2.0" both
    /// hold [1, 2] and are equal here as well as under CompareTo.
    /// </summary>
    public bool Equals(AppVersion other) => Parts.SequenceEqual(other.Parts);

    /// <summary>
    /// Folds the same parts Equals compares. For [1, 2] the hash is (17 × 31 + 1) × 31 + 2 = 16370.
    /// </summary>
    public override int GetHashCode() => Parts.Aggregate(17, (hash, part) => hash * 31 + part);

    public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;

    public override string ToString() => Text;
}

/// <summary>What the site says is out.</summary>
public sealed record UpdateRelease(AppVersion Version, string Url, string? Notes, UpdatePackage? Package = null)
{
    /// <summary>Where a release is described.</summary>
    public const string FeedUrl = "https://app-home.example/version.json";

    /// <summary>Where the prompt sends people.</summary>
    public const string DownloadUrl = "https://app-home.example/download";

    /// <summary>The key this build's entry is read under.</summary>
    public const string PlatformKey = "windows";

    /// <summary>The most a version document may weigh; anything larger is refused.</summary>
    public const int MaxFeedBytes = 16 * 1024;

    /// <summary>The most of the site's note that will be shown, counted in characters a person
    /// counts rather than UTF-16 units.</summary>
    public const int MaxNotesLength = 140;

    /// <summary>What reading the feed answered.</summary>
    public enum Feed
    {
        Release,    // The feed named a release.
        NoRelease,  // Nothing there for this platform.
        Bad,        // It answered, but with something that is not a version document.
    }

    /// <summary>A version document, read from its bytes. A platform key naming null is as much "no
    /// release" as one that isn't there, and a document past the size cap is trouble rather than
    /// news.</summary>
    public static (Feed, UpdateRelease?) Read(byte[] data, bool allowLoopback = false)
    {
        // The byte count is checked before any parsing, so an oversized body is never read as
        // JSON.
        if (data.Length > MaxFeedBytes) return (Feed.Bad, null);
        try
        {
            // Malformed JSON throws JsonException, which is caught below as Bad. A root that is an
            // array or a string is Bad too.
            using var json = JsonDocument.Parse(data);
            if (json.RootElement.ValueKind != JsonValueKind.Object) return (Feed.Bad, null);
            if (!json.RootElement.TryGetProperty(PlatformKey, out var platform) ||
                platform.ValueKind == JsonValueKind.Null)
                return (Feed.NoRelease, null);
            var release = Decode(platform, allowLoopback);
            // A platform object that is present but cannot be decoded is Bad, not NoRelease.
            return release is not null ? (Feed.Release, release) : (Feed.Bad, null);
        }
        catch (JsonException) { return (Feed.Bad, null); }
    }

    /// <summary>A release, read from a platform's feed object.</summary>
    public static UpdateRelease? Decode(JsonElement feed, bool allowLoopback = false)
    {
        if (feed.ValueKind != JsonValueKind.Object) return null;
        // A missing or non-string "latest" rejects the whole entry.
        if (!feed.TryGetProperty("latest", out var latest) || latest.ValueKind != JsonValueKind.String)
            return null;
        // A field that is present must look like one; a field nobody wrote is just missing.
        if (!OptionalText(feed, "url", out var url) ||
            !OptionalText(feed, "notes", out var notes))
            return null;
        // A "latest" that Parse refuses, such as "1.x", also rejects the entry. The url is always
        // replaced by SafeUrl's answer, so a release never carries an address outside the
        // project's ground.
        return AppVersion.Parse(latest.GetString() is string s ? s : "") is not { } version
            ? null
            : new UpdateRelease(version, SafeUrl(url), CleanNotes(notes), ReadPackage(feed, allowLoopback));
    }

    /// <summary>The file self-update would fetch, read from a platform's feed object.</summary>
    private static UpdatePackage ReadPackage(JsonElement feed, bool allowLoopback)
    {
        // Absent or non-string keys come through as null. A size that is not a whole number
        // fitting in a long, such as 1.5, comes through as null too.
        string? StringIn(string key) =>
            feed.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        return UpdatePackage.From(
            StringIn("zip"),
            StringIn("sha256"),
            feed.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out var bytes)
                ? bytes : (long?)null,
            allowLoopback);
    }

    /// <summary>Absent is fine to skip; present but not text is the problem.</summary>
    private static bool OptionalText(JsonElement feed, string key, out string? text)
    {
        text = null;
        // Absent gives true with null, JSON null gives true with null, and a string gives true
        // with its text. Any other kind, such as a number, gives false, and Decode then rejects
        // the entry.
        return !feed.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null ||
            value.ValueKind == JsonValueKind.String && (text = value.GetString()) is not null;
    }

    /// <summary>A download address the prompt will take: https on the project's own ground —
    /// the name itself or a subdomain of it. Anything else falls back to the download page.</summary>
    public static string SafeUrl(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return DownloadUrl;
        var trimmed = text.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return DownloadUrl;
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return DownloadUrl;
        var host = uri.Host.ToLowerInvariant();
        // The host must equal the name or end with a dot before it. "files.app-home.example"
        // passes, while "evilapp-home.example" fails the suffix test for want of that dot.
        if (host != "app-home.example" && !host.EndsWith(".app-home.example", StringComparison.Ordinal)) return DownloadUrl;
        // A userinfo part lets a lookalike name — app-home.example@evil.example — point the browser
        // anywhere it likes while reading true here; nothing in the feed has a reason to carry one
        if (uri.UserInfo.Length > 0) return DownloadUrl;
        // Hands back the trimmed text as written, not the Uri's normalised form.
        return trimmed;
    }

    /// <summary>
    /// Line feed, carriage return, vertical tab, form feed, next line, line separator and paragraph
    /// separator all break a line here.
    /// </summary>
    static readonly char[] Newlines = ['\n', '\r', '\u000B', '\u000C', '\u0085', '\u2028', '\u2029'];

    /// <summary>The site's note, flattened to one line and cut to what the prompt has room for.
    /// Counting text elements means the cut lands at a character's edge rather than through a
    /// surrogate pair.</summary>
    public static string? CleanNotes(string? text)
    {
        if (text is null) return null;
        // RemoveEmptyEntries drops the blank piece between "\r" and "\n", so "a\r\nb" becomes "a
        // b" rather than "a  b".
        var flattened = string.Join(" ", text.Split(Newlines, StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (flattened.Length == 0) return null;
        var count = new System.Globalization.StringInfo(flattened).LengthInTextElements;
        if (count <= MaxNotesLength) return flattened;
        // A note of 200 text elements keeps its first 139, trimmed, plus "…", which is 140 at
        // most.
        return new System.Globalization.StringInfo(flattened).SubstringByTextElements(0, MaxNotesLength - 1).Trim() + "…";
    }
}
