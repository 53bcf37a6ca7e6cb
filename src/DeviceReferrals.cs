/*
 * Keeps the ledger as one string list under Key in the defaults. Note appends a year-prefixed GUID
 * token and trims the list to the newest MaxKept. Pending hands the oldest MaxSent tokens to a
 * request. Counted matches those tokens against the response header. Sent removes the matched
 * ones. The expected order is Pending before the request, then Counted on its response, then Sent
 * with that result.
 */
using System.Linq;
using System.Net.Http;

namespace FenneFen;

/// <summary>
/// A small ledger of referral tokens kept in the app's defaults. Each token is sent with
/// later requests until a response header names it as counted, and is then forgotten.
/// </summary>
public static class DeviceReferrals
{
    public const string Key = "chat.deviceReferrals";

    /// <summary>
    /// Tokens kept at once. When more are noted, the oldest are dropped.
    /// </summary>
    public const int MaxKept = 20;

    /// <summary>
    /// Tokens named on one request at most.
    /// </summary>
    public const int MaxSent = 5;

    /// <summary>
    /// The response header the server uses to tell the app which tokens it counted,
    /// see <see cref="Counted"/>. A [<c>X-Referrals-Counted</c>] of "a,b,c", with any
    /// other tokens the app did not send ignored.
    /// </summary>
    public const string CountedHeader = "X-Referrals-Counted";

    /// <summary>
    /// The given tokens that this response says the server counted, an empty list when
    /// it counted none or does not carry the header at all.
    /// </summary>
    public static System.Collections.Generic.List<string> Counted(
        HttpResponseMessage response,
        System.Collections.Generic.IReadOnlyCollection<string> tokens)
    {
        // Every header value is split on commas and trimmed, so "a, b" gives {"a","b"}. Matching
        // is then exact and case-sensitive. A missing header gives an empty set, so nothing
        // counts.
        var header = response.Headers.TryGetValues(CountedHeader, out var values)
            ? values.SelectMany(value => value.Split(',')).Select(value => value.Trim()).ToHashSet()
            : new System.Collections.Generic.HashSet<string>();
        // Only tokens the caller passed can come back, in the caller's order.
        return tokens.Where(header.Contains).ToList();
    }

    /// <summary>Record a newly offered token, prefixed with the current year.</summary>
    public static void Note(Defaults? defaults = null)
    {
        var d = defaults ?? Defaults.Standard;
        var count = d.Strings(Key);
        count.Add($"{System.DateTime.UtcNow.Year}:{System.Guid.NewGuid():D}".ToLowerInvariant());
        // With 21 stored tokens, Skip(1) drops the oldest. With fewer than MaxKept, Max clamps the
        // skip to 0.
        d.Set(Key, count.Skip(System.Math.Max(0, count.Count - MaxKept)));
    }

    /// <summary>
    /// The tokens to be named on this request: the oldest waiting tokens, at most
    /// <see cref="MaxSent"/>, and nothing when none are waiting.
    /// </summary>
    public static System.Collections.Generic.List<string> Pending(Defaults? defaults = null) =>
        [.. (defaults ?? Defaults.Standard).Strings(Key).Take(MaxSent)];

    /// <summary>
    /// Forget these tokens once the server has answered them, leaving behind anything
    /// else that is waiting. Tokens that are not in the ledger are ignored.
    /// </summary>
    public static void Sent(System.Collections.Generic.IReadOnlyCollection<string> tokens, Defaults? defaults = null)
    {
        // An empty batch leaves the defaults untouched.
        if (tokens.Count == 0)
        {
            return;
        }

        var d = defaults ?? Defaults.Standard;
        var remaining = d.Strings(Key).Where(token => !tokens.Contains(token)).ToList();
        if (remaining.Count == 0)
        {
            // An emptied ledger deletes the key instead of storing an empty list.
            d.Remove(Key);
            return;
        }

        d.Set(Key, remaining);
    }
}
