/*
 * Draws a single capsule opening as a function of a time value t, so any frame can be drawn by
 * setting t. Each Update stores the full state and calls Apply, which shows or hides the item
 * sprite and new tag and then invalidates both the canvas drawing and the layout. The canvas
 * paints through Paint: the stage, Legendary dimming, the floor, the effects, the capsule and a
 * pop flash. ArrangeOverride places the sprite and tag around the same center with the same Jolt
 * and Bob offsets. Every phase mark comes from RevealTiming for the current tier, so closing the
 * capsule changes all of them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FenneFen.UI;

namespace FenneFen;

/// <summary>
/// Single capsule-open reveal, drawn as pixel art against RevealTiming — a
/// pure function of its time. The capsule's tier picks the accents.
/// </summary>
public sealed class CapsuleRevealScene : Panel
{
    private readonly RevealCanvas canvas;
    private readonly BuddySpriteView sprite;
    private readonly CapsuleNewTag tag;
    private CapsuleResult result;
    private Look? look;
    /// <summary>
    /// Scene time in seconds, compared against the RevealTiming marks; every visual in the scene is
    /// derived from it.
    /// </summary>
    private double t;
    /// <summary>
    /// When set, Capsule runs the idle waiting loop: a 1.4-second cycle of shake and hop with a
    /// pulsing ring.
    /// </summary>
    private double? waiting;
    private bool closed;
    /// <summary>
    /// Time at which the Legendary background starts to darken; the darkening reaches full 0.5
    /// after it.
    /// </summary>
    private double dimFrom;
    public double T => t;
    public bool ShowsItem => sprite.IsVisible;
    public bool ShowsNewTag => tag.IsVisible;
    public double ItemCell => sprite.Cell;

    // A closed capsule shows as Common; an opened one shows the item's tier.
    private CapsuleTier Tier => closed ? CapsuleTier.Common : result.Tier;
    /// <summary>
    /// Rebuilt on each access, so a change to closed moves every phase mark used by Apply,
    /// ArrangeOverride and Paint.
    /// </summary>
    private RevealTiming Timing => RevealTiming.Of(Tier);

    public CapsuleRevealScene(
        CapsuleResult result,
        Look? look,
        double t
    )
    {
        canvas = new RevealCanvas();
        sprite = new BuddySpriteView(
            new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Big },
            6
        )
        {
            IsVisible = false,
        };
        tag = new CapsuleNewTag(2) { IsVisible = false };
        this.result = result;
        this.look = look;
        this.t = t;
        // The canvas is added first so that the sprite and tag sit above the painted capsule and
        // effects.
        IsHitTestVisible = false;
        canvas.Draw = Paint;
        Children.Add(canvas);
        Children.Add(sprite);
        Children.Add(tag);
        Apply();
    }

    /// <summary>
    /// Replaces every input at once, so callers pass the whole state on each frame, not just the
    /// values that changed.
    /// </summary>
    public void Update(
        CapsuleResult result,
        Look? look,
        double t,
        double? waiting,
        bool closed,
        double dimFrom
    )
    {
        this.result = result;
        this.look = look;
        this.t = t;
        this.waiting = waiting;
        this.closed = closed;
        this.dimFrom = dimFrom;
        Apply();
    }

    private void Apply()
    {
        // The sprite appears from Pop, and only when a look exists; the null-forgiving read below
        // relies on this check.
        var showItem = t >= Timing.Pop && look.HasValue;
        sprite.IsVisible = showItem;
        if (showItem)
        {
            sprite.Look = look!.Value;
            sprite.Cell = ItemCellAt();
        }
        tag.IsVisible = t >= Timing.Settle && result.IsNew && result.Item is not null;
        // Both invalidations are needed because Paint and ArrangeOverride both read t.
        canvas.InvalidateVisual();
        InvalidateArrange();
    }

    /// <summary>
    /// After Settle this is a snapped sine with amplitude 3 and period 2π/2.4 ≈ 2.6 s. It is zero
    /// before Settle.
    /// </summary>
    private double Bob =>
        t >= Timing.Settle
            ? RevealPixels.Snap(Math.Sin((t - Timing.Settle) * 2.4) * 3)
            : 0;

    /// <summary>Pop impulse: ~250ms shrinking jolt for Epic and up — never a scale tween.</summary>
    private double Jolt
    {
        get
        {
            var since = t - Timing.Pop;
            if (Tier < CapsuleTier.Epic || since < 0 || since >= 0.25)
            {
                return 0;
            }
            // The amplitude decays linearly, and its sign flips every 0.033 s. For example, Epic
            // at 0.05 s after Pop gives floor(0.05/0.033) = 1, which is odd, so the value is -(4 ×
            // 0.8) = -3.2 before snapping.
            var amp = (Tier == CapsuleTier.Legendary ? 6 : 4) * (1 - since / 0.25);
            return RevealPixels.Snap((int)Math.Floor(since / 0.033) % 2 == 0 ? amp : -amp);
        }
    }

    /// <summary>The item sprite's cell: 2 → 4 → 8/7 → 7/6 → 6, settling on 6.</summary>
    private double ItemCellAt()
    {
        var since = t - Timing.Pop;
        // True for both Epic and Legendary, which overshoot to 8 and then 7 before settling; lower
        // tiers peak at 7.
        var legendary = Tier >= CapsuleTier.Epic;
        if (since < 0.04)
        {
            return 2;
        }
        if (since < 0.08)
        {
            return 4;
        }
        if (since < 0.14)
        {
            return legendary ? 8 : 7;
        }
        if (since < 0.2)
        {
            return legendary ? 7 : 6;
        }
        return 6;
    }

    /// <summary>
    /// Horizontally centered and 40% of the way down; snapped so all placement stays on the pixel
    /// grid.
    /// </summary>
    private static Point Center(Size size) =>
        new(RevealPixels.Snap(size.Width / 2), RevealPixels.Snap(size.Height * 0.4));

    protected override Size ArrangeOverride(Size finalSize)
    {
        canvas.Arrange(new Rect(finalSize));
        var c = Center(finalSize);
        // Both children bob together after Settle; only the sprite takes the horizontal jolt.
        Place(sprite, c.X + Jolt, c.Y + 6 + Bob);
        Place(tag, c.X + 70, c.Y - 52 + Bob);
        return finalSize;
    }

    private static void Place(Control child, double x, double y)
    {
        // Uses DesiredSize, so the child must already have been measured for it to be centered
        // correctly.
        var d = child.DesiredSize;
        child.Arrange(new Rect(x - d.Width / 2, y - d.Height / 2, d.Width, d.Height));
    }

    private void Paint(DrawingContext context, Size size)
    {
        var c = Center(size);
        var timing = Timing;
        var tier = Tier;
        var bounds = new Rect(size);
        context.FillRectangle(PixelPaint.Brush(CapsuleInk.Stage), bounds);
        if (tier == CapsuleTier.Legendary)
        {
            // The darkening ramps from 0 to 1 over 0.5 s after dimFrom, and the fade drops from 1
            // to 0 over 0.4 s after Pop. For example, at dimFrom + 0.25 before Pop the opacity is
            // 0.55 × 0.5 × 1 = 0.275.
            var darken = Math.Min(1, Math.Max(0, (t - dimFrom) / 0.5));
            var fade = t >= timing.Pop ? Math.Max(0, 1 - (t - timing.Pop) / 0.4) : 1;
            context.FillRectangle(
                PixelPaint.Brush(CapsuleInk.Outline.Opacity(0.55 * darken * fade)),
                bounds
            );
        }
        var floor = RevealPixels.Snap(size.Height * 0.62);
        context.FillRectangle(
            PixelPaint.Brush(CapsuleInk.StageLow),
            new Rect(0, floor, size.Width, size.Height)
        );

        // Everything drawn inside this block shakes with the pop jolt; the full-screen flash is
        // drawn after it, so the flash stays fixed.
        using (context.PushTransform(Matrix.CreateTranslation(Jolt, 0)))
        {
            if (tier == CapsuleTier.Legendary && t < timing.Pop)
            {
                RevealFX.Motes(context, t - 0.2, size, CapsuleInk.CoinLight, 18, 1);
            }
            if (t >= timing.Pop)
            {
                RevealFX.Burst(context, tier, t - timing.Pop, t, size, c);
            }
            if (tier != CapsuleTier.Legendary && t >= timing.Settle)
            {
                RevealFX.Motes(context, t - timing.Settle, size, CapsuleInk.Light(tier), 10, 0.4);
            }
            Capsule(context, c, timing, tier);
            if (t >= timing.Pop)
            {
                RevealFX.Stars(context, tier, t - timing.Pop, c);
                RevealFX.Sparks(context, tier, t - timing.Pop, c);
            }
        }
        // A three-step flash over 0.1 s: full alpha, then 0.6 of it, then 0.3. The base alpha is
        // 0.9, 0.7 or 0.4 by tier.
        if (t >= timing.Pop)
        {
            var since = t - timing.Pop;
            var alpha = tier == CapsuleTier.Legendary ? 0.9 : tier == CapsuleTier.Epic ? 0.7 : 0.4;
            var flash =
                since < 0.034 ? alpha
                : since < 0.067 ? alpha * 0.6
                : since < 0.1 ? alpha * 0.3
                : 0.0;
            if (flash > 0)
            {
                var brush = tier == CapsuleTier.Legendary ? CapsuleInk.ShellCream : CapsuleInk.Light(tier);
                context.FillRectangle(PixelPaint.Brush(brush.Opacity(flash)), bounds);
            }
        }
    }

    private void Capsule(DrawingContext context, Point center, RevealTiming timing, CapsuleTier tier)
    {
        // Legendary uses a larger cell; the rest position is 4.5 cells above the center.
        var cell = tier == CapsuleTier.Legendary ? 10.0 : 8.0;
        var restY = center.Y - 4.5 * cell;
        var y = restY;
        var halfW = cell;
        var halfH = cell;
        if (t < timing.Land)
        {
            var span = timing.Land - timing.DropStart;
            // u is clamped only below, at 0. Others fall with u², accelerating; for example, at
            // cell 8 and u = 0.5, y = -80 + (restY + 80) × 0.25.
            var u = Math.Max(0, (t - timing.DropStart) / span);
            // accel for others; Legendary rises easeOut over the full drop
            var p = tier == CapsuleTier.Legendary ? u * (2 - u) : u * u;
            y = -10 * cell + (restY + 10 * cell) * p;
            // In the last 40% of the fall the capsule stretches: one pixel narrower and one pixel
            // taller.
            if (tier != CapsuleTier.Legendary && u > 0.6)
            {
                halfW = cell - 1;
                halfH = cell + 1;
            }
        }
        else if (t < timing.Land + 0.05 && tier != CapsuleTier.Legendary)
        {
            halfW = cell + 1;
            halfH = cell - 1;
            // A 0.05 s squash after landing: halfH is cell - 1, so y works out to restY + 4.
            y = restY + 4 * cell * (cell - halfH) / cell;
        }
        else if (t < timing.Land + 0.16 && tier != CapsuleTier.Legendary)
        {
            // This is followed by an 8-pixel sine hop lasting 0.11 s.
            var hop = (t - timing.Land - 0.05) / 0.11;
            y = restY - 8 * Math.Sin(Math.PI * hop);
        }
        double time = 0;
        // time is the horizontal shake offset, flipping sign every 0.04 s. If shakes overlap, the
        // later entry in Shakes wins.
        foreach (var shake in timing.Shakes)
        {
            if (t >= shake.Start && t < shake.End)
            {
                time = ((int)Math.Floor((t - shake.Start) / 0.04) % 2 == 0 ? 1 : -1) * shake.Amp;
            }
        }
        if (waiting is { } w)
        {
            // In the first 0.32 s of each cycle, a ±2 shake replaces any Shakes offset; from 0.32
            // to 0.5 a 6-pixel hop lifts the capsule.
            var phase = w % 1.4;
            if (phase < 0.32)
            {
                time = ((int)Math.Floor(phase / 0.08) % 2 == 0 ? 1 : -1) * 2;
            }
            else if (phase < 0.5)
            {
                y -= RevealPixels.Snap(Math.Sin(Math.PI * (phase - 0.32) / 0.18) * 6);
            }
            var glow = 0.5 + 0.5 * Math.Sin(w * 4);
            var accent = closed ? CapsuleInk.Silver
                : tier == CapsuleTier.Legendary ? CapsuleInk.Coin
                : CapsuleInk.Light(tier);
            RevealPixels.Ring(
                context,
                new Point(center.X, restY + 4.5 * cell),
                6.5 * cell + glow * 6,
                4,
                accent.Opacity(0.25 + 0.3 * glow)
            );
        }
        // Offsets by 4.5 halfW so the shell art is centered on center.X, the same span Crack uses
        // to find its middle.
        var jx = center.X - 4.5 * halfW + time;
        if (tier == CapsuleTier.Legendary && t < timing.Pop)
        {
            var pulse = 1 + 0.5 * Math.Sin(t * 9);
            RevealPixels.Ring(context, new Point(center.X + time, y + 4.5 * cell), 7 * cell + pulse * 6, 4, CapsuleInk.Coin.Opacity(0.5 + 0.2 * pulse));
            RevealPixels.Ring(context, new Point(center.X + time, y + 4.5 * cell), 8.5 * cell + pulse * 8, 2, CapsuleInk.CoinLight.Opacity(0.35));
        }
        if (t < timing.Pop)
        {
            // progress is 0 until Crack and reaches 1 at Pop; the 0.1 floor keeps the division
            // finite when Crack equals Pop. For example, with Crack at 1.0, Pop at 1.5 and t at
            // 1.25, progress is 0.5.
            var progress =
                t < timing.Crack
                    ? 0.0
                    : Math.Min(1, (t - timing.Crack) / Math.Max(0.1, timing.Pop - timing.Crack));
            // A closed capsule stays whole even past Crack.
            var whole = closed || t < timing.Crack;
            RevealPixels.Shell(context, RevealPixels.ShellTop, new Point(jx + time / 2, y), halfW, halfH, tier, whole);
            RevealPixels.Shell(context, RevealPixels.ShellBottom, new Point(jx, y + 5 * halfH), halfW, halfH, tier, whole, progress * 0.6);
            if (progress > 0)
            {
                Crack(context, jx, y + 5 * halfH, halfW, progress, tier);
            }
        }
        else
        {
            var since = t - timing.Pop;
            // After the pop the halves fly apart for 0.6 s. The top half drifts left at 160/s and
            // rises by 900s − 1400s², peaking near 145 px at s ≈ 0.32. The bottom half drifts
            // right at 120/s and falls 2600s².
            var halfDrop = since * 900 - since * since * 1400;
            var yDrop = since * since * 2600;
            if (since < 0.6)
            {
                RevealPixels.Shell(context, RevealPixels.ShellTop, new Point(jx - since * 160, y - halfDrop), cell, cell, tier, false);
                RevealPixels.Shell(context, RevealPixels.ShellBottom, new Point(jx + since * 120, y + 5 * cell + yDrop), cell, cell, tier, false);
            }
        }
    }

    private static void Crack(DrawingContext context, double x, double y, double cellW, double progress, CapsuleTier tier)
    {
        var stroke = tier == CapsuleTier.Legendary ? CapsuleInk.CoinLight : CapsuleInk.Light(tier);
        // Up to 9 crack boxes, one cell apart, alternating 2 pixels above and below the seam.
        var segments = (int)(9 * progress);
        for (var i = 0; i < segments; i++)
        {
            var horizontal = i % 2 == 0;
            RevealPixels.Box(context, x + i * cellW + cellW / 2, y + (horizontal ? -2 : 2), 4, stroke);
        }
        // Debris grows with progress to at most 5 pieces, or 10 for Epic and up. Each piece is
        // placed by RevealPixels.Unit of its index, with the horizontal distance stretched 2.2
        // times the vertical.
        var count = (int)(progress * (tier >= CapsuleTier.Epic ? 10 : 5));
        for (var i = 0; i < count; i++)
        {
            var angle = -Math.PI * (0.1 + 0.8 * RevealPixels.Unit(i * 7 + 3));
            var dist = 10 + 30 * progress * RevealPixels.Unit(i * 11 + 5);
            var px = x + 4.5 * cellW + Math.Cos(angle) * dist * 2.2;
            var py = y + Math.Sin(angle) * dist;
            RevealPixels.Box(context, px, py, 2, stroke.Opacity(0.85));
        }
    }
}
