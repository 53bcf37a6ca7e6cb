/*
 * Builds the achievements panel from the shared GameProgress. It has a header with the earned
 * count and a bar, up to three badges already in progress, every badge as a tile grouped by
 * AchievementGroup, and a bottom strip describing one badge. Build refills all four hosts and
 * bumps a generation counter, and SetHover drops hover callbacks captured under an older
 * generation. Hovering rebuilds only the strip. Pick stores the selection, plays a sound and
 * rebuilds everything, because tiles fix their selected look when constructed. The strip's badge
 * comes from Focus: hover first, then selection, then the top of NextUp, then the first open
 * badge.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// The Achievements panel. The goal is a place that says *which stamp to
/// win for next*. A header (count + an overall progress bar), a "next up"
/// strip of the badges a few taps from earning, the badges grouped but all
/// on one face (titled, so they read as achievements and not as shop items),
/// and a selection strip carrying the selected badge's detail and its position.
public sealed class AchievementsPanel : HubPanel
{
    /// <summary>
    /// Cleared and refilled by BuildSections on every Build, so a tile reference kept from an
    /// earlier build points at a discarded tile.
    /// </summary>
    public List<TrophyTile> Tiles { get; } = new();
    /// <summary>
    /// The four hosts are created once and docked by the constructor; each build only replaces
    /// their children.
    /// </summary>
    private readonly Panel headerHost = new Panel { Margin = new Thickness(22, 14, 22, 12) };
    private readonly Panel nextHost = new Panel();
    private readonly StackPanel sections = new StackPanel
    {
        Orientation = Orientation.Vertical, Spacing = 16, Margin = new Thickness(22, 14)
    };
    private readonly Panel stripHost = new Panel { Height = 58, Margin = new Thickness(22, 0) };
    /// <summary>
    /// Set only by Pick and kept across rebuilds; BuildSections compares each badge with it to give
    /// one tile the selected look.
    /// </summary>
    private Achievement? selected;
    // The badge the cursor is on right now. Hovering a tile tells you at once
    // what it is and what it takes, without selecting it — so moving the
    // cursor across the shelf reads like thumbing through the case. It falls
    // back to the last selection the moment the cursor leaves (see `Focus`).
    private Achievement? hovered;
    // Guards stale pointer callbacks: `Pick` rebuilds the panel, which can
    // leave the ghost of the tile under the cursor firing `PointerEntered`.
    private int generation;

    /// <summary>
    /// DockPanel order matters here. Top-docked children stack in the order added: header, next-up,
    /// then a rule. Bottom-docked children stack upward: strip, then the rule above it. The last
    /// child added, the scroller, fills what is left.
    /// </summary>
    public AchievementsPanel()
    {
        var dock = new DockPanel();
        DockPanel.SetDock(headerHost, Dock.Top);
        dock.Children.Add(headerHost);
        DockPanel.SetDock(nextHost, Dock.Top);
        dock.Children.Add(nextHost);
        var topRule = new PixelRule { Margin = new Thickness(22, 0) };
        DockPanel.SetDock(topRule, Dock.Top);
        dock.Children.Add(topRule);
        // Close the panel with the strip rather than leaving the scroll's
        // corner edging in on its own.
        DockPanel.SetDock(stripHost, Dock.Bottom);
        dock.Children.Add(stripHost);
        var bottomRule = new PixelRule { Margin = new Thickness(22, 0) };
        DockPanel.SetDock(bottomRule, Dock.Bottom);
        dock.Children.Add(bottomRule);
        // Added last so it takes the remaining space between the top and bottom docked children.
        dock.Children.Add(HubKit.Scroller(sections));
        Children.Add(dock);
        // Fills the hosts at once so the panel is never shown empty.
        Build();
    }

    // --- what the focus line shows ---

    /// Which badge the focus line describes: hover wins, then a selection, and
    /// when neither exists the next badge worth earning. Null only in the
    /// degenerate case of an empty case.
    public Achievement? Focus => FocusFor(hovered, selected, NextUp, FirstOpen);

    /// Which badge the focus line describes. Split out so the choice is
    /// testable apart from the rendering: the cursor wins, then a selection,
    /// then the next badge worth earning — and the first open badge as the
    /// last resort.
    public static Achievement? FocusFor(
        Achievement? hovered,
        Achievement? selected,
        IEnumerable<Achievement> nextUp,
        Achievement? firstOpen)
        => hovered ?? selected ?? nextUp.Cast<Achievement?>().FirstOrDefault() ?? firstOpen;

    /// <summary>
    /// Nothing is cached: every property below reads GameProgress.Shared at the moment it is
    /// evaluated.
    /// </summary>
    private static GameProgress Progress => GameProgress.Shared;

    /// The first badge this player can still win, in case order, preferring
    /// one not held back by Premium. Default focus only.
    private static Achievement? FirstOpen
    {
        // Two passes over the cases. The first skips unearned badges held back by Premium. The
        // second accepts any unearned badge, so a player whose only open badges need Premium still
        // gets one. The getter returns null only when every case is earned.
        get
        {
            foreach (var a in Achievement.AllCases)
                if (!Progress.Achievements.Contains(a) && !IsPremiumLocked(a)) return a;
            foreach (var a in Achievement.AllCases)
                if (!Progress.Achievements.Contains(a)) return a;
            return null;
        }
    }

    // --- build ---

    protected override void Build()
    {
        // Bumped before anything is built, so handlers created in this build capture the new value
        // and every older handler fails the check in SetHover.
        generation++;
        BuildHeader();
        BuildNext();
        BuildSections();
        BuildStrip();
    }

    private void BuildHeader()
    {
        headerHost.Children.Clear();
        // The header fraction casts to double before dividing. For example, 7 earned of 20 gives
        // 0.35, where integer division would give 0.
        int total = Achievement.AllCases.Length;
        int unlocked = Progress.Achievements.Count;

        var row = new DockPanel();

        // The streak, off on the side rather than a second line down.
        var streak = new PixelText(
            Progress.BestStreak > 1 ? $"Best streak {Progress.BestStreak} days" : "No streak yet",
            1.5, ArcadeColor.InkSoft)
        { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // Docked right and added before the count-and-bar stack, so that stack takes the rest of
        // the row.
        DockPanel.SetDock(streak, Dock.Right);
        row.Children.Add(streak);

        var count = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        count.Children.Add(new PixelText(GameSession.Formatted(unlocked), 4));
        count.Children.Add(new PixelText($"of {total} unlocked", 2, ArcadeColor.InkSoft)
        { VerticalAlignment = VerticalAlignment.Bottom });

        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center
        };
        bar.Children.Add(HubKit.VCenter(count));
        bar.Children.Add(HubKit.VCenter(new PixelBar((double)unlocked / total, ArcadeColor.Gold, 2)
        { Width = 168, Height = 14 }));
        row.Children.Add(bar);

        headerHost.Children.Add(row);
    }

    // --- next up ---

    /// The badges closest to being earned: anything already under way, a few
    /// taps from a goal. "Not started" catalogue content is skipped — it says
    /// nothing about what to do next.
    public static List<Achievement> NextUp => Achievement.AllCases
        .Where(a => !Progress.Achievements.Contains(a) && !IsPremiumLocked(a)
                    && a.ShowsProgress && Progress.Current(a) > 0)
        .OrderByDescending(Fraction).Take(3).ToList();

    /// <summary>
    /// NextUp is recomputed on every access. It keeps unearned, non-Premium-locked,
    /// progress-showing badges with a current count above zero, then takes the three highest
    /// fractions.
    /// </summary>
    private void BuildNext()
    {
        nextHost.Children.Clear();
        var list = NextUp;
        // With no badge in motion, the host stays empty and the row takes no space.
        if (list.Count == 0) return;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(22, 0, 22, 12) };
        row.Children.Add(HubKit.VCenter(new PixelText("Next up", 1.5, ArcadeColor.InkSoft) { Width = 60 }));
        foreach (var achievement in list)
        {
            // Captured by the tap and the hover closures below, so each card acts on its own
            // badge.
            var a = achievement;
            var card = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Width = 176 };
            card.Children.Add(HubKit.VCenter(new TrophyIcon(a.Badge, new Size(30, 24), Progress.ShownLook.Skin, showsLock: false)
            { Width = 34, Height = 28 }));
            card.Children.Add(HubKit.VCenter(HubKit.Column(4,
                new PixelText(a.Title, 1.5, ArcadeColor.Ink),
                HubKit.Row(6,
                    HubKit.VCenter(new PixelBar(Fraction(a), null, 1) { Width = 64, Height = 6 }),
                    HubKit.VCenter(new PixelText(ShortCount(a), 1, ArcadeColor.InkSoft))))));
            // Hover shows what the badge takes; click picks it (the same
            // selection the shelf uses, so both strips agree).
            var slot = new Panel { Background = Brushes.Transparent }; // a hit area, uncoloured
            slot.Children.Add(card);
            // A click goes through Pick, the same path the shelf tiles use, so the selection and
            // both strips stay in step.
            var tap = new TapArea(slot, () => Pick(a));
            // The generation at build time. After a rebuild, these handlers carry a stale value
            // and SetHover ignores them.
            var mine = generation;
            tap.PointerEntered += (_, _) => SetHover(a, true, mine);
            tap.PointerExited += (_, _) => SetHover(a, false, mine);
            row.Children.Add(tap);
        }
        nextHost.Children.Add(row);
    }

    /// <summary>
    /// Entering sets the hovered badge. Leaving clears it only if that badge is still the hovered
    /// one, so exits that arrive late do no harm. For example: enter A, enter B, exit A leaves B
    /// hovered. A repeated enter, or an exit from a badge that is no longer hovered, returns before
    /// the strip is rebuilt.
    /// </summary>
    private void SetHover(Achievement achievement, bool inside, int mine)
    {
        if (mine != generation) return;   // the panel rebuilt under the cursor
        if (inside)
        {
            if (hovered == achievement) return;
            hovered = achievement;
        }
        else
        {
            if (hovered != achievement) return;
            hovered = null;
        }
        // Only the strip is rebuilt. A tile's own hover look comes from its HoverTile base, not
        // from this field.
        BuildStrip();
    }

    // --- the badges themselves ---

    private void BuildSections()
    {
        // Both lists are emptied together so Tiles matches exactly what the shelf shows.
        sections.Children.Clear();
        Tiles.Clear();
        // Every tile wears the look in use — hovering to read about a badge
        // must not undress it first.
        var skin = Progress.ShownLook.Skin;
        foreach (var group in AchievementGroup.AllCases)
        {
            var achievements = Achievement.AllCases.Where(a => a.Group == group).ToArray();
            // Counts the earned badges in this group. The heading turns LoveInk when all are
            // earned, for example 4/4. An empty group reads 0/0 and also matches.
            int have = achievements.Count(Progress.Achievements.Contains);
            var heading = HubKit.RuleRow(HubKit.Row(8,
                new PixelText(group.Title, 1.5),
                new PixelText($"{have}/{achievements.Length}", 1.5,
                    have == achievements.Length ? ArcadeColor.LoveInk : ArcadeColor.InkSoft)));
            var tiles = new List<Control>();
            foreach (var achievement in achievements)
            {
                var a = achievement;
                // Each tile receives a fixed snapshot of its earned, locked, progress and selected
                // state. Its properties are get-only, so any change to these needs a rebuild.
                var tile = new TrophyTile(a, skin, Progress.Achievements.Contains(a),
                    IsPremiumLocked(a), TileFraction(a), selected == a);
                var mine = generation;
                // The tile reports both enter (true) and leave (false); both go through the same
                // generation check as the next-up cards.
                tile.Hovered += inside => SetHover(a, inside, mine);
                tile.Click += () => Pick(a);
                Tiles.Add(tile);
                tiles.Add(tile);
            }
            sections.Children.Add(HubKit.Column(10, heading, HubKit.Grid(tiles, 6)));
        }
    }

    // --- the strip: what the hovered or selected badge is ---

    private void BuildStrip()
    {
        // The strip is rebuilt from scratch on every hover change and every Build.
        stripHost.Children.Clear();
        // Nothing committed and nothing hovered: point at the next thing worth
        // earning rather than sitting silent under the shelf.
        if (Focus is not { } a)
        {
            // Focus is null only with no hover, no selection, an empty NextUp and no open badge,
            // which means every case has been earned.
            stripHost.Children.Add(new PixelText("Every badge is yours", 2) { VerticalAlignment = VerticalAlignment.Center });
            return;
        }
        bool unlocked = Progress.Achievements.Contains(a);
        bool locked = IsPremiumLocked(a);
        var dock = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
        Control state;
        // The checks run in order: earned, then Premium-locked, then a countable badge with a
        // Goal, then "Not yet". A progress-showing badge with no Goal falls through to "Not yet".
        // In the count line the current value is capped at the goal, so 57 toward 50 reads "50 /
        // 50".
        if (unlocked)
            state = HubKit.Row(6,
                HubKit.VCenter(new PixelText("★", 2, ArcadeColor.Gold)),
                HubKit.VCenter(new PixelText("Unlocked", 1.5, ArcadeColor.Ink)));
        else if (locked)
            state = HubKit.Row(6,
                HubKit.VCenter(new PixelLock(null, 1.5)),
                HubKit.VCenter(new PixelText("Premium", 1.5, ArcadeColor.InkSoft)));
        else if (a.ShowsProgress && a.Goal is { } goal)
            state = HubKit.Column(5,
                new PixelText($"{GameSession.Formatted(System.Math.Min(Progress.Current(a), goal))} / {GameSession.Formatted(goal)}",
                    1.5, ArcadeColor.Ink) { HorizontalAlignment = HorizontalAlignment.Right },
                new PixelBar(Fraction(a), null, 1)
                { Width = 96, Height = 6, HorizontalAlignment = HorizontalAlignment.Right });
        else
            state = new PixelText("Not yet", 1.5, ArcadeColor.InkSoft);
        // Applied to whichever branch produced the state.
        state.VerticalAlignment = VerticalAlignment.Center;
        state.Margin = new Thickness(8, 0, 0, 0);
        // Docked right and added before the title block, so the text fills the rest of the strip.
        DockPanel.SetDock(state, Dock.Right);
        dock.Children.Add(state);

        var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Here any unearned badge shows the lock; the next-up cards pass false instead.
        text.Children.Add(HubKit.VCenter(new TrophyIcon(a.Badge, new Size(36, 30), Progress.ShownLook.Skin, showsLock: !unlocked)
        { Width = 40, Height = 34 }));
        text.Children.Add(HubKit.VCenter(HubKit.Column(5,
            new PixelText(a.Title, 2),
            new PixelText(a.Detail, 1.5, ArcadeColor.InkSoft, 380))));
        dock.Children.Add(text);

        stripHost.Children.Add(dock);
    }

    /// Selects a badge for the strip and the shelf, with the select sound.
    public void Pick(Achievement achievement)
    {
        // Picking the badge already selected returns with no sound and no rebuild; this method
        // offers no way to clear the selection.
        if (selected == achievement) return;
        selected = achievement;
        SoundPlayer.Shared.Play(GameSound.Select);
        // A full Build, not just the strip, because each tile's selected border is fixed when the
        // tile is constructed.
        Build();
    }

    /// A Premium-only badge before it is earned: still shown, still teasing,
    /// still says Premium if the player picks it. Owning the badge keeps the
    /// ordinary unlocked look.
    public static bool IsPremiumLocked(Achievement achievement)
        => !Progress.Achievements.Contains(achievement)
           && achievement.NeedsPremium
           && !AppSettings.Shared.IsPremium;

    /// How close a countable, unearned badge is to its goal. Zero before any
    /// progress, so a badge only reads as "in motion" once it has begun to.
    public static double Fraction(Achievement achievement)
    {
        // A missing goal or one of zero or less gives 0, which also avoids dividing by zero.
        if (achievement.Goal is not { } goal || goal <= 0) return 0;
        // The result is capped at 1. For example, 3 toward 50 gives 0.06, and 57 toward 50 gives
        // 1.
        return System.Math.Min(1, (double)Progress.Current(achievement) / goal);
    }

    /// The bar on a tile's face: only for an unearned badge the player has
    /// begun, and not for one held back by Premium.
    private static double? TileFraction(Achievement achievement)
        => Progress.Achievements.Contains(achievement)
           || IsPremiumLocked(achievement)
           || !achievement.ShowsProgress
           || Progress.Current(achievement) <= 0
            ? null
            : Fraction(achievement);

    /// "3/50", capped at the goal so an overshoot does not read "57/50".
    private static string ShortCount(Achievement achievement)
    {
        // A missing Goal counts as 0, so the capped count reads "0/0".
        int goal = achievement.Goal ?? 0;
        return GameSession.Formatted(System.Math.Min(Progress.Current(achievement), goal)) + "/" + GameSession.Formatted(goal);
    }
}

/// One achievement in the panel: its badge beside its trophy (greyed until
/// earned). Selection is an alternate look the parent applies.
public sealed class TrophyTile : HoverTile
{
    /// <summary>
    /// Kept so HoverChanged can repaint just the face.
    /// </summary>
    private readonly TrophyFace face;

    /// <summary>
    /// These get-only values are read by TrophyFace each time it renders.
    /// </summary>
    public Achievement Achievement { get; }
    public bool Unlocked { get; }
    public bool PremiumLocked { get; }
    public bool Selected { get; }

    public TrophyTile(Achievement achievement, Skin skin, bool unlocked, bool premiumLocked, double? fraction, bool selected)
    {
        Achievement = achievement;
        Unlocked = unlocked;
        PremiumLocked = premiumLocked;
        Selected = selected;

        // Added first, so the icon, bar and corner mark added after it draw on top of it.
        face = new TrophyFace(this);
        var content = new Panel { Width = 96, Height = 60 };
        content.Children.Add(face);
        content.Children.Add(new TrophyIcon(achievement.Badge, new Size(52, 34), skin, showsLock: !unlocked)
        {
            Width = 52, Height = 34,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            // Held clear of the progress bar along the foot.
            Margin = new Thickness(0, 0, 0, fraction is null ? 0 : 6)
        });
        // How close a badge in motion is. Drawn only for one the player has
        // begun, so the shelf does not mark every unvisited badge; a badge
        // still locked behind Premium shows nothing at all.
        if (fraction is { } bar)
        {
            // Sits 7 above the foot; the icon's 6 bottom margin above keeps the two apart.
            content.Children.Add(new PixelBar(bar, null, 1)
            {
                Width = 72, Height = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 7)
            });
        }
        // The earned mark: a star in the corner, readable across the room.
        if (unlocked)
            content.Children.Add(new PixelText("★", 1.5, ArcadeColor.Gold)
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(5)
            });
        else if (premiumLocked)
            content.Children.Add(new PixelLock(null, 1.5)
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6)
            });

        // The name is its own row, outside the pressable face, held inside
        // the tile's 96pt cell regardless of width.
        var nameRow = new Panel { Width = 96, Height = 28 };
        // Earned titles draw in Cream, all others in InkSoft.
        nameRow.Children.Add(new PixelText(achievement.Title, 1.5,
                unlocked ? ArcadeColor.Cream : ArcadeColor.InkSoft, 96, HorizontalAlignment.Center)
            { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top });

        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 5 };
        stack.Children.Add(content);
        stack.Children.Add(nameRow);
        Children.Add(stack);
        // Screen readers hear the title followed by "unlocked", "needs Premium" or the badge's
        // Detail, checked in that order.
        AutomationProperties.SetName(this,
            $"{achievement.Title}, {(unlocked ? "unlocked" : premiumLocked ? "needs Premium" : achievement.Detail)}");
    }

    /// <summary>
    /// Hover only changes the face's paint, so only the face is invalidated; the icon and text are
    /// left alone.
    /// </summary>
    protected override void HoverChanged() => face.InvalidateVisual();

    /// <summary>
    /// Reads the owning tile's state at render time instead of copying it.
    /// </summary>
    private sealed class TrophyFace : PixelControl
    {
        private readonly TrophyTile tile;
        public TrophyFace(TrophyTile tile) => this.tile = tile;

        public override void Render(DrawingContext context)
        {
            // The face is Paper when the badge is earned, hovered or selected, and Ink otherwise,
            // so unearned tiles stay dark until the cursor reaches them.
            bool beReal = tile.Unlocked || tile.IsHovered || tile.Selected;
            // Border colour goes Gold for selected, then LoveInk for earned, then Charcoal. The
            // drop shadow is left off only on the selected tile.
            PixelPanel.Draw(context, Bounds.Size,
                face: beReal ? ArcadeColor.Paper : ArcadeColor.Ink,
                border: (tile.Selected ? ArcadeColor.Gold
                         : tile.Unlocked ? ArcadeColor.LoveInk
                         : ArcadeColor.Charcoal),
                shadow: !tile.Selected);
        }
    }
}
