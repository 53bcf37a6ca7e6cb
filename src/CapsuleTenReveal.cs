/*
 * Draws the ten-capsule reveal as a function of t. CapsuleTenScene stacks a back canvas, one
 * CapsuleTenCard per result, and a front canvas. The back canvas paints the stage, the best pick's
 * burst and motes, and the unrevealed shells. The front canvas paints sparks, reveal flashes,
 * quick-mode stars and the windup dimming. TenTiming supplies each card's reveal time and frame,
 * plus Best, Windup, Pop, Settle and Quick. Update stores t and the cascade, and Apply shows each
 * card whose reveal time has passed and steps it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FenneFen.UI;

namespace FenneFen;

/// <summary>One card of the ten-capsule reveal: its item and, shortly after it
/// appears, its new or duplicate tag.</summary>
public sealed partial class CapsuleTenCard : Panel
{
    private readonly BuddySpriteView? sprite;
    private readonly Control tagNew, tagDuplicate;
    public CapsuleResult Result { get; }
    /// <summary>
    /// Checks whichever tag matches the result's IsNew.
    /// </summary>
    public bool ShowsTag => (Result.IsNew ? tagNew : tagDuplicate).IsVisible;

    /// <summary>The item's cell steps 1 -> 3 -> 2 after it appears; the tag
    /// shows from 120ms. Step sprites only — no fade, no scale.</summary>
    public void Update(double since)
    {
        if (sprite is not null)
        {
            // Overshoot in three steps: cell 1 for 40 ms, 3 until 80 ms, then 2.
            sprite.Cell = since < 0.04 ? 1 : since < 0.08 ? 3 : 2;
        }
        (Result.IsNew ? tagNew : tagDuplicate).IsVisible = since >= 0.12;
    }
}

/// <summary>
/// Ten-capsule reveal: the cards cascade in, then the best pick builds up and
/// pops. A pure function of its time, like the single reveal.
/// </summary>
public sealed class CapsuleTenScene : Panel
{
    private readonly IReadOnlyList<CapsuleResult> results;
    private readonly List<CapsuleTenCard> cards = [];
    private readonly RevealCanvas back = new(), front = new();
    private double t;
    /// <summary>
    /// When null, Timing builds a fresh TenTiming from the result tiers on every access.
    /// </summary>
    private TenTiming? cascade;

    public CapsuleTenScene(
        IReadOnlyList<CapsuleResult> results,
        IReadOnlyList<Look?> looks,
        double t,
        TenTiming? cascade = null
    )
    {
        this.results = results;
        this.t = t;
        this.cascade = cascade;
        IsHitTestVisible = false;
        back.Draw = PaintBack;
        front.Draw = PaintFront;
        Children.Add(back);
        // Indexes looks with each result's index, so looks must have at least results.Count
        // entries.
        for (var i = 0; i < results.Count; i++)
        {
            var card = new CapsuleTenCard(results[i], looks[i]) { IsVisible = false };
            cards.Add(card);
            Children.Add(card);
        }
        Children.Add(front);
        Apply();
    }

    public IReadOnlyList<CapsuleTenCard> Cards => cards;
    /// <summary>
    /// Built anew each time it is read when no cascade is given; Apply, ArrangeOverride and both
    /// painters each read it once.
    /// </summary>
    public TenTiming Timing => cascade ?? new TenTiming(results.Select(r => r.Tier).ToArray());

    public void Update(double t, TenTiming? cascade)
    {
        this.t = t;
        this.cascade = cascade;
        Apply();
    }

    private void Apply()
    {
        var timing = Timing;
        for (var i = 0; i < cards.Count; i++)
        {
            var since = t - timing.Reveal(i);
            // A card is hidden until t reaches its reveal time and is only stepped from then on.
            cards[i].IsVisible = since >= 0;
            if (since >= 0)
            {
                cards[i].Update(since);
            }
        }
        back.InvalidateVisual();
        front.InvalidateVisual();
        InvalidateArrange();
    }

    /// <summary>
    /// Same sine as the single reveal: amplitude 3 and zero before Settle. Only the best card uses
    /// it.
    /// </summary>
    private double Bob(TenTiming timing)
    {
        return t >= timing.Settle
            ? RevealPixels.Snap(Math.Sin((t - timing.Settle) * 2.4) * 3)
            : 0;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        back.Arrange(new Rect(finalSize));
        front.Arrange(new Rect(finalSize));
        var timing = Timing;
        for (var i = 0; i < cards.Count; i++)
        {
            var rect = timing.Frame(i, results.Count, finalSize);
            var bob = i == timing.Best ? Bob(timing) : 0;
            var d = cards[i].DesiredSize;
            // Centers each card's desired size in its frame.
            cards[i].Arrange(new Rect(rect.Center.X - d.Width / 2, rect.Center.Y + bob - d.Height / 2, d.Width, d.Height));
        }
        return finalSize;
    }

    private Point BestCenter(TenTiming timing, Size size) =>
        timing.Frame(timing.Best, results.Count, size).Center;

    /// <summary>Below the cards: the stage, the best pick's burst and motes,
    /// and the shells not yet revealed.</summary>
    private void PaintBack(DrawingContext context, Size size)
    {
        var timing = Timing;
        var best = results[timing.Best].Tier;
        context.FillRectangle(PixelPaint.Brush(CapsuleInk.Stage), new Rect(size));
        context.FillRectangle(
            PixelPaint.Brush(CapsuleInk.StageLow),
            new Rect(0, RevealPixels.Snap(size.Height * 0.7), size.Width, size.Height)
        );

        if (t >= timing.Pop)
        {
            // The burst is at full strength for Epic and up; lower tiers get 0.35.
            RevealFX.Burst(context, best, t - timing.Pop, t, size, BestCenter(timing, size), best >= CapsuleTier.Epic ? 1 : 0.35);
        }
        if (t >= timing.Settle)
        {
            RevealFX.Motes(context, t - timing.Settle, size, best == CapsuleTier.Legendary ? CapsuleInk.CoinLight : CapsuleInk.Light(best), 12, 0.4);
        }
        for (var i = 0; i < results.Count; i++)
        {
            Shell(context, i, size, timing);
        }
    }

    private void PaintFront(DrawingContext context, Size size)
    {
        var timing = Timing;
        var best = results[timing.Best].Tier;
        if (t >= timing.Pop)
        {
            RevealFX.Sparks(context, best, t - timing.Pop, BestCenter(timing, size), best >= CapsuleTier.Epic ? 1 : 0.6);
        }
        // Each card flashes in its tier's light as it appears.
        for (var i = 0; i < results.Count; i++)
        {
            var since = t - timing.Reveal(i);
            var rect = timing.Frame(i, results.Count, size);
            var tier = results[i].Tier;
            // The flash lasts 0.1 s, at 0.9 for the first 0.05 s and 0.4 after. Its bloom is 8
            // pixels for Epic-and-up cards in quick mode, 4 otherwise.
            if (since >= 0 && since < 0.10)
            {
                var bloom = timing.Quick && tier >= CapsuleTier.Epic ? 8 : 4;
                var alpha = since < 0.05 ? 0.9 : 0.4;
                context.FillRectangle(PixelPaint.Brush(CapsuleInk.Light(tier).Opacity(alpha)), rect.Inflate(bloom));
            }
            // In quick mode, Epic and up cards other than the best pop stars.
            if (timing.Quick && tier >= CapsuleTier.Epic && i != timing.Best && since >= 0)
            {
                RevealFX.Stars(context, tier, since, rect.Center);
            }
        }
        // Revealed cards other than the best dim while the best pick builds.
        if (t >= timing.Windup && t < timing.Pop)
        {
            for (var i = 0; i < results.Count; i++)
            {
                if (i != timing.Best && t >= timing.Reveal(i))
                {
                    context.FillRectangle(PixelPaint.Brush(CapsuleInk.Outline.Opacity(0.45)), timing.Frame(i, results.Count, size));
                }
            }
        }
    }

    private void Shell(DrawingContext context, int index, Size size, TenTiming timing)
    {
        // Shells are skipped once their card is revealed; the card itself replaces them.
        if (t >= timing.Reveal(index))
        {
            return;
        }
        var rect = timing.Frame(index, results.Count, size);
        var tier = results[index].Tier;
        // In quick mode a stagger of -1 means drop is already 1 from t = -0.74 on. Otherwise each
        // shell starts 0.04 × index later and falls for 0.26 s; for example, index 5 falls from
        // 0.2 to 0.46.
        var stagger = timing.Quick ? -1 : 0.04 * index;
        var drop = Math.Min(1, Math.Max(0, (t - stagger) / 0.26));
        var since = timing.Reveal(index) - t;
        // In quick mode the shell steps down 4 -> 3 -> 2 -> 1 in the last 80ms
        // before its reveal.
        var egg = timing.Quick && since < 0.08
            ? since < 0.03 ? 1 : since < 0.055 ? 2 : 3
            : 4;
        var center = rect.Center;
        var restY = center.Y - 18;
        // Falls from -40 to restY with drop², accelerating.
        var y = -10 * 4 + (restY + 10 * 4) * (drop * drop);
        // The best pick's build before it pops: a growing shake and, for Epic
        // and up, a glow ring.
        double time = 0;
        if (index == timing.Best && t >= timing.Windup)
        {
            var build = Math.Min(1, (t - timing.Windup) / Math.Max(0.1, timing.Pop - timing.Windup));
            // For Epic and up the shake grows in thirds of the build, from 2 to 4 to 6. Other
            // tiers stay at 2. The sign flips every 0.04 s.
            var amp = tier >= CapsuleTier.Epic ? build > 0.66 ? 6 : build > 0.33 ? 4 : 2 : 2;
            time = ((int)Math.Floor((t - timing.Windup) / 0.04) % 2 == 0 ? 1 : -1) * amp;
            if (tier == CapsuleTier.Legendary)
            {
                RevealPixels.Ring(context, center, 34 + build * 10, 4, CapsuleInk.Coin.Opacity(0.4 + 0.5 * build));
            }
            else if (tier == CapsuleTier.Epic)
            {
                RevealPixels.Ring(context, center, 32 + build * 6, 4, CapsuleInk.Light(tier).Opacity(0.3 + 0.5 * build));
            }
        }
        // The windup ring above is drawn before this return, so it shows even before the shell
        // starts to drop.
        if (drop <= 0)
        {
            return;
        }
        // The shell is centered using egg as its half-width. The halves are 4 high, so the bottom
        // one sits 20 (5 × 4) below the top.
        var jx = center.X - 4.5 * egg + time;
        RevealPixels.Shell(context, RevealPixels.ShellTop, new Point(jx, y), egg, 4, tier, true);
        RevealPixels.Shell(context, RevealPixels.ShellBottom, new Point(jx, y + 20), egg, 4, tier, true);
    }
}
