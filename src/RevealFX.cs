/*
 * Draws rarity-scaled reveal effects straight into a DrawingContext from elapsed time alone: Burst
 * behind the card, Stars just after launch, Sparks as the card lifts, and Motes drifting upward,
 * which Burst also uses for the top tier. The methods keep no state, so the caller redraws every
 * frame with a new elapsed value. RevealCanvas is a click-through surface whose Draw delegate
 * receives the context and size, clipped to its bounds, to host such calls. Tier checks compare
 * the enum's integer values, so their order decides which effects a tier gets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

public static class RevealFX
{
    // Card-back burst: rays grow in fast, then hold at full reach.
    public static void Burst(DrawingContext context, CapsuleTier tier, double since, double t, Size size, Point center, double scale = 1)
    {
        // Reach grows from 35% to full over the first 0.25 s: with size 200×120, scale 1 and since
        // 0.1, grow is 0.4 and reach is 200 × 0.61 = 122.
        var full = Math.Max(size.Width, size.Height) * scale;
        var grow = Math.Min(1, since / 0.25);
        var reach = full * (0.35 + 0.65 * grow);
        // Rotation grows with elapsed time, faster for Legendary.
        var spin = since * (tier == CapsuleTier.Legendary ? 0.35 : 0.2);
        switch (tier)
        {
            case CapsuleTier.Common:
                RevealPixels.Rays(context, center, reach, 12, spin, CapsuleInk.Light(tier).Opacity(0.16));
                break;
            case CapsuleTier.Rare:
                RevealPixels.Rays(context, center, reach, 14, spin, CapsuleInk.Light(tier).Opacity(0.2));
                break;
            case CapsuleTier.Epic:
                RevealPixels.Rays(context, center, reach, 18, spin, CapsuleInk.Base(tier).Opacity(0.38));
                // A shorter inner set at 55% reach turns the opposite way, starting from a fixed
                // angle offset.
                RevealPixels.Rays(context, center, reach * 0.55, 18, -spin + 0.17, CapsuleInk.Light(tier).Opacity(0.30));
                if (since < 0.5)
                {
                    // Shockwave for the first 0.5 s: the radius starts at 24 and grows by 640 per
                    // second, fading to transparent as since reaches 0.5.
                    RevealPixels.Ring(context, center, (24 + since * 640) * scale, 6, CapsuleInk.Light(tier).Opacity(1 - since / 0.5));
                }

                break;
            // Covers Legendary and any tier not listed above.
            default:
                RevealPixels.Rays(context, center, reach, 24, spin, CapsuleInk.Coin.Opacity(0.42));
                RevealPixels.Rays(context, center, reach * 0.6, 24, -spin + 0.13, CapsuleInk.CoinLight.Opacity(0.36));
                // Two rings, the gold one starting 0.14 s after the cream one, each lasting 0.6 s.
                foreach (var (delay, color) in new[] { (0.0, CapsuleInk.ShellCream), (0.14, CapsuleInk.Coin) })
                {
                    if (since >= delay && since < delay + 0.6)
                    {
                        var local = since - delay;
                        RevealPixels.Ring(context, center, (20 + local * 700) * scale, 8, color.Opacity(1 - local / 0.6));
                    }
                }

                Motes(context, since, size, CapsuleInk.CoinLight);
                break;
        }
    }

    // Rising sparkles once the card has lifted
    public static void Sparks(DrawingContext context, CapsuleTier tier, double since, Point center, double scale = 1)
    {
        // 44, 30, 16 or 12 sparks from Legendary down; any other tier gets 12.
        var count = tier == CapsuleTier.Legendary ? 44 : tier == CapsuleTier.Epic ? 30 : tier == CapsuleTier.Rare ? 16 : 12;
        // Epic and tiers with higher enum values last 1.1 s and the others 0.7 s; after that
        // nothing is drawn.
        var life = (int)tier >= (int)CapsuleTier.Epic ? 1.1 : 0.7;
        if (since >= life)
        {
            return;
        }

        var colors = tier == CapsuleTier.Legendary
            ? new[] { CapsuleInk.Coin, CapsuleInk.CoinLight, CapsuleInk.ShellCream }
            : new[] { CapsuleInk.Light(tier), CapsuleInk.Base(tier), CapsuleInk.ShellCream };
        for (var i = 0; i < count; i++)
        {
            var direction = RevealPixels.Unit(i * 13 + 1) * Math.PI * 2;
            // Speed is 160 plus 340 times a Unit value, multiplied by 1.3 for Epic and above, then
            // by scale.
            var outward = (160 + 340 * RevealPixels.Unit(i * 17 + 2) * ((int)tier >= (int)CapsuleTier.Epic ? 1.3 : 1)) * scale;
            var x = center.X + Math.Cos(direction) * outward * since;
            // The 420·since² term pulls each spark downward over time, bending its straight path
            // into an arc.
            var y = center.Y + Math.Sin(direction) * outward * since + 420 * since * since;
            var fade = 1 - since / life;
            // Size steps through 6, 4 and 2 as fade passes 0.6 and 0.3: with life 0.7 and since
            // 0.35, fade is 0.5 and the size is 4.
            var trail = fade > 0.6 ? 6.0 : fade > 0.3 ? 4.0 : 2.0;
            var color = colors[i % colors.Length];
            // At Epic and above every fourth spark is drawn as a sparkle shape; all the others are
            // boxes.
            if (i % 4 == 0 && (int)tier >= (int)CapsuleTier.Epic)
            {
                RevealPixels.Sparkle(context, x, y, trail, color);
            }
            else
            {
                RevealPixels.Box(context, x, y, trail, color);
            }
        }
    }

    // Small sparkle burst right after launch
    public static void Stars(DrawingContext context, CapsuleTier tier, double since, Point center)
    {
        // Drawn only for Rare and higher, and only during the first 0.45 s.
        if ((int)tier < (int)CapsuleTier.Rare || since >= 0.45)
        {
            return;
        }

        var count = tier == CapsuleTier.Rare ? 6 : 8;
        var color = tier == CapsuleTier.Legendary ? CapsuleInk.CoinLight : CapsuleInk.Light(tier);
        var grow = Math.Min(1, since / 0.3);
        // Size grows from 4 to 10 over 0.3 s, snapped, then drops to 4 and, after 0.38 s, to 2.
        var size = since < 0.3 ? RevealPixels.Snap(4 + 6 * grow) : since < 0.38 ? 4.0 : 2.0;
        for (var i = 0; i < count; i++)
        {
            // Stars sit evenly around the center with a 0.3 rad offset, on an ellipse squashed to
            // 80% of its height.
            var angle = (double)i / count * Math.PI * 2 + 0.3;
            // Distance grows from 30 to 100, or to 121 for Legendary.
            var distance = 30 + 70 * grow * (tier == CapsuleTier.Legendary ? 1.3 : 1);
            var x = RevealPixels.Snap(center.X + Math.Cos(angle) * distance);
            var y = RevealPixels.Snap(center.Y + Math.Sin(angle) * distance * 0.8);
            RevealPixels.Sparkle(context, x, y, size, color);
        }
    }

    // Twinkle particles drifting up over the stage
    public static void Motes(DrawingContext context, double t, Size size, Color color, int count = 18, double scale = 1)
    {
        // With negative time the remainder below can turn negative and put motes under the bottom
        // edge, so nothing is drawn.
        if (t < 0)
        {
            return;
        }

        for (var i = 0; i < count; i++)
        {
            // Period is the rising speed in px per second, 50 plus 70 times a Unit value, times
            // scale; extent is the number of seconds a mote takes to cross the height.
            var period = (50 + 70 * RevealPixels.Unit(i * 5 + 9)) * scale;
            var extent = size.Height / period;
            var phase = RevealPixels.Unit(i * 3 + 4) * extent;
            // Wraps each mote back to the bottom: with height 120 and period 60 the extent is 2 s,
            // and t + phase of 2.5 gives progress 0.5 and y 90.
            var progress = (t + phase) % extent;
            var x = RevealPixels.Unit(i * 19 + 6) * size.Width;
            var y = size.Height - progress * period;
            // Each mote flashes as a 4 px sparkle for one sixth of every half second, offset by
            // its index, and is a dim 2 px box the rest of the time.
            if ((int)((t + i) * 6) % 3 == 0)
            {
                RevealPixels.Sparkle(context, x, y, 4, color.Opacity(0.85));
            }
            else
            {
                RevealPixels.Box(context, x, y, 2, color.Opacity(0.6));
            }
        }
    }
}

public sealed class RevealCanvas : PixelControl
{
    public Action<DrawingContext, Size>? Draw { get; set; }

    public RevealCanvas() => IsHitTestVisible = false;

    /// <summary>
    /// Never takes pointer input, so controls beneath it stay clickable.
    /// </summary>
    public override bool HitTest(Point point) => false;

    public override void Render(DrawingContext context)
    {
        // The clip keeps rays and rings that reach past the edges inside the control.
        using (context.PushClip(new Rect(Bounds.Size)))
        {
            // Nothing is drawn until Draw is set.
            Draw?.Invoke(context, Bounds.Size);
        }
    }
}
