using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FenneFen;

/// <summary>The plan as the server reports it: whether payments are on, and the tier
/// this machine is owed.</summary>
public sealed record Entitlement
{
    public Entitlement()
    {
        TierName = PremiumTier.Free.RawValue;
        Purchases = Array.Empty<Purchase>();
    }

    public bool PaymentsEnabled { get; init; }
    public string TierName { get; init; }
    public string? Status { get; init; }
    public DateTimeOffset? RenewsAt { get; init; }
    public DateTimeOffset? FirstPaidAt { get; init; }
    public bool WelcomeUsed { get; init; }
    public IReadOnlyList<Purchase> Purchases { get; init; }
    public bool HasCustomer { get; init; }

    /// <summary>One permanent purchase. The product id is ours and unchangeable;
    /// the purchase id is Stripe's and what a support request quotes.</summary>
    public sealed record Purchase(string Id, string Product);

    /// <summary>What this memo means. <see cref="PremiumTierExtensions.FromRaw"/>
    /// owns the unknown case, so nothing mistakes a name it has never heard of for a
    /// lapsed tier.</summary>
    public PremiumTier Tier => PremiumTierExtensions.FromRaw(TierName.ToLowerInvariant()) ?? PremiumTier.Free;

    /// <summary>One machine's memo. No signature: this file is where the plan is
    /// enforced, and an account already has its own plan from what it paid.</summary>
    public const string CacheKey = "payments.entitlement";
    public const string FetchedAtKey = "payments.fetchedAt";

    /// <summary>The two shapes the protocol emits for a date: whole seconds ending in
    /// `Z` or in an offset. The fractional variants are accepted separately.</summary>
    private static readonly string[] PlainFormats =
        { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:sszzz" };
    private static readonly string[] FractionalFormats =
        { "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz" };

    /// <summary>The protocol's date syntax: seconds exactly, `Z` or `+00:00`. A string it
    /// fails to parse yields nothing rather than a guessed date.</summary>
    public static DateTimeOffset? DateFrom(string text)
    {
        if (DateTimeOffset.TryParseExact(text, PlainFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTimeOffset plain))
            return plain;

        // A Stripe period boundary CAN carry fractional seconds, and rejecting those
        // would throw away a perfectly known expiry.
        return text.Contains('.') && DateTimeOffset.TryParseExact(text, FractionalFormats,
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset fractional)
            ? fractional : null;
    }

    /// <summary>A boolean the protocol always sends. Absent reads as false, which is the
    /// same as saying so.</summary>
    private static bool Flag(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;

    /// <summary>A string member, or null where absent or of the wrong type.</summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>An expiry whether it arrived as a date string or as an epoch number.
    /// Either way it is a date and nothing else: a value that is neither reads as null,
    /// exactly as a missing one does.</summary>
    private static DateTimeOffset? Date(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement value))
            return null;
        if (value.ValueKind == JsonValueKind.String)
            return value.GetString() is string text ? DateFrom(text) : null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double seconds))
            return null;
        try
        {
            // Seconds since the epoch; a value too large for that is taken as milliseconds.
            return DateTimeOffset.UnixEpoch.AddSeconds(seconds > 1e11 ? seconds / 1000.0 : seconds);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static List<Purchase> Listed(JsonElement root)
    {
        List<Purchase> purchases = new();
        if (!root.TryGetProperty("purchases", out JsonElement value)
            || value.ValueKind != JsonValueKind.Array)
            return purchases;

        foreach (JsonElement element in value.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
                continue;
            string? id = Text(element, "id");
            string? product = Text(element, "product");
            if (id != null && product != null)
                purchases.Add(new Purchase(id, product));
        }
        return purchases;
    }

    /// <summary>Lenient: anything that is not the object we expect becomes null, not a
    /// throw, because this is fed straight off the wire.</summary>
    public static Entitlement? Decode(byte[] data)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(data);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            return new Entitlement
            {
                PaymentsEnabled = Flag(root, "payments_enabled"),
                TierName = Text(root, "tier") ?? PremiumTier.Free.RawValue,
                Status = Text(root, "status"),
                RenewsAt = Date(root, "renews_at"),
                FirstPaidAt = Date(root, "first_paid_at"),
                WelcomeUsed = Flag(root, "welcome_used"),
                Purchases = Listed(root),
                HasCustomer = Flag(root, "has_customer"),
            };
        }
        catch (JsonException) { return null; }
    }

    public static Entitlement? Cached(Defaults defaults)
    {
        string? text = defaults.String(CacheKey);
        return text == null ? null : Decode(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Whether the copy we hold came from a server we actually asked. A memo
    /// without this date is one we do not know the age of, which is not one we are
    /// willing to believe is current.</summary>
    public static DateTimeOffset? FetchedAt(Defaults defaults)
    {
        if (!defaults.Has(FetchedAtKey))
            return null;
        double seconds = defaults.Double(FetchedAtKey);
        if (!(seconds > 0) || !(seconds < 1e11))
            return null;
        return DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(seconds * 1000.0));
    }

    /// <summary>How long a memo is believed after it was fetched.</summary>
    public static readonly TimeSpan TrustedFor = TimeSpan.FromDays(7);

    /// <summary>How far a memo's fetch date may lie in THIS computer's future before it is
    /// believed no more.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromDays(1);

    /// <summary>What a machine is owed RIGHT NOW, which is not always what the memo
    /// STATES. A memo fetched too long ago still says a paid `premium`. A copy a machine
    /// never asked for (nothing dated, or a clock that cannot be trusted) is the same as
    /// one whose answer has expired: free.</summary>
    public static PremiumTier TrustedTier(Entitlement? cached, DateTimeOffset? fetchedAt, DateTimeOffset now)
    {
        if (cached == null || fetchedAt is not DateTimeOffset when)
            return PremiumTier.Free;
        TimeSpan age = now - when;
        return age <= TrustedFor && age >= -ClockSkew ? cached.Tier : PremiumTier.Free;
    }

    public static PremiumTier TrustedTier(Defaults defaults, DateTimeOffset now) =>
        TrustedTier(Cached(defaults), FetchedAt(defaults), now);

    /// <summary>Whether this machine has been LEFT behind: its memo says premium, but
    /// the tier it is trusted with is not. The one case a user can still tell from the
    /// outside, so the one case that earns an explanation.</summary>
    public static bool Lapsed(Defaults defaults, PremiumTier trusted) =>
        trusted != PremiumTier.Premium && Cached(defaults)?.Tier == PremiumTier.Premium;
}
