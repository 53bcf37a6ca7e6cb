namespace FenneFen;

/// <summary>
/// One line of the upgrade window: what it unlocks, and a badge to draw as its icon.
/// <see cref="Skin"/>, when set, is the critter the line shows.
/// </summary>
public sealed record PremiumFeature(PremiumFeature.PerkKind Perk, AchievementBadge Badge, string Title, string Caption, Skin? Skin = null)
{
    /// <summary>
    /// Which perk a line describes. <see cref="PremiumUpgrade.Perks"/> matches on it to order
    /// the lines and retitle them for the selected plan.
    /// </summary>
    public enum PerkKind { Moods, Chat, Games, Feed, Critters, Outfits, Coins, Luck, HideOnShare, Invisible }
}
