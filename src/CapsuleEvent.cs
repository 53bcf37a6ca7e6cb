/*
 * The limited capsule events: each runs from its first to its last calendar day in the shop's
 * zone and stocks the critters machine with its skins and the accessories machine with its
 * outfits. Days are read in the given zone, so the schedule follows the player's clock.
 */
using System;
using System.Linq;

namespace FenneFen;

/// <summary>A limited capsule event: its schedule, its wording and the items its machines hand out.</summary>
public sealed record CapsuleEvent(string Id, string Title, string Subtitle, DateOnly FirstDay, DateOnly LastDay,
    Skin[] Skins, Outfit[] Outfits)
{
    /// <summary>Every event, in schedule order. The launch party runs until the launch offer ends.</summary>
    public static readonly CapsuleEvent[] All =
    [
        new("launchParty", "Launch Party", "New critters and party gear, for a limited time",
            new DateOnly(2026, 12, 5), DateOnly.FromDateTime(LaunchOffer.EndsAt.LocalDateTime),
            SkinExtensions.AllCases.Where(s => Species.LaunchDay.Contains(s.Species)).ToArray(),
            OutfitExtensions.AllCases.Where(o => o.EventRarity is not null).ToArray()),
    ];

    /// <summary>The event running on now's day, or null between events.</summary>
    public static CapsuleEvent? Live(DateTimeOffset now, TimeZoneInfo zone)
    {
        var day = Day(now, zone);
        return All.FirstOrDefault(e => e.FirstDay <= day && day <= e.LastDay);
    }

    /// <summary>The calendar day an instant falls on in the zone.</summary>
    public static DateOnly Day(DateTimeOffset instant, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(instant, zone).DateTime);

    /// <summary>The first instant of a day in the zone; a day whose midnight is skipped starts once the skipped time is past.</summary>
    public static DateTimeOffset StartOfDay(DateOnly day, TimeZoneInfo zone)
    {
        var start = day.ToDateTime(TimeOnly.MinValue);
        while (zone.IsInvalidTime(start))
            start = start.AddMinutes(30);
        return new DateTimeOffset(start, zone.GetUtcOffset(start));
    }

    public static CapsuleEvent? EventOf(Skin skin) => All.FirstOrDefault(e => e.Skins.Contains(skin));
    public static CapsuleEvent? EventOf(Outfit outfit) => All.FirstOrDefault(e => e.Outfits.Contains(outfit));

    /// <summary>Every item of the event, skins first.</summary>
    public CapsuleItem[] Items => [.. Skins.Select(s => (CapsuleItem)new CapsuleItem.SkinItem(s)),
        .. Outfits.Select(o => (CapsuleItem)new CapsuleItem.OutfitItem(o))];

    public CapsuleItem[] ItemsIn(LimitedMachine machine) => Items.Where(i => i.Machine == machine).ToArray();

    public CapsuleItem[] ItemsIn(LimitedMachine machine, CapsuleTier tier)
        => ItemsIn(machine).Where(i => i.Tier == tier).ToArray();

    /// <summary>The tiers the machine's items fall in, lowest first.</summary>
    public CapsuleTier[] TiersIn(LimitedMachine machine)
        => ItemsIn(machine).Select(i => i.Tier).Distinct().Order().ToArray();

    /// <summary>The rarest critters of the event, for the banner.</summary>
    public Skin[] BannerCritters => Skins.OrderByDescending(s => s.Rarity).Take(4).ToArray();

    /// <summary>How the item shows: a skin as itself, an outfit worn by the given skin.</summary>
    public Look LookFor(CapsuleItem item, Skin skin)
    {
        var look = new Look { Skin = item is CapsuleItem.SkinItem s ? s.Skin : skin };
        if (item is CapsuleItem.OutfitItem o)
            look.PutOn(o.Outfit);
        return look;
    }

    /// <summary>The time left, counted in whole days to the end of the last day: "Ends today", "1 day left", "12 days left".</summary>
    public string UntilLine(DateTimeOffset now, TimeZoneInfo zone)
    {
        var days = LastDay.DayNumber - Day(now, zone).DayNumber;
        return days <= 0 ? "Ends today" : days == 1 ? "1 day left" : $"{days} days left";
    }
}
