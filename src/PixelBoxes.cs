/*
 * Builds the word scramble screen from the session's state: a drawn arena in the back and the word
 * field with its buttons on top. The arena never takes pointer input, so clicks and typing reach
 * the controls. Typing and button presses call into the session. Each session property change then
 * runs Sync, which copies state back into the controls and asks the arena to redraw from the same
 * session. The PixelBoxes extensions fill plain and notched rectangles for the arena's drawing.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// The word scramble screen: the drawn arena behind, with the word field and the shuffle, skip and enter
/// buttons laid over it.
/// </summary>
sealed class ScrambleBoard : Panel
{
    readonly ScrambleSession session;
    readonly ScrambleArena canvas;
    readonly ScrambleTextBox field;
    readonly TextBlock placeholder;
    readonly PixelPanelBox fieldBox;
    readonly StackPanel buttons;
    readonly StackPanel controls;
    /// <summary>
    /// Last session focus token acted on. Starting at -1 means the first Sync asks for focus unless
    /// the session's token is also -1.
    /// </summary>
    int focusToken = -1;
    /// <summary>
    /// True while Sync writes the field's text itself, so the TextChanged handler does not send
    /// that text back to the session.
    /// </summary>
    bool syncing;

    public TextBox Field { get { return @field; } }

    public ScrambleBoard(ScrambleSession session)
    {
        this.session = session;

        Width = session.Arena.Width;
        Height = session.Arena.Height;

        canvas = new ScrambleArena(session)
        {
            IsHitTestVisible = false,
        };
        Children.Add(canvas);

        field = new ScrambleTextBox
        {
            FontFamily = ArcadeFonts.ArcadeBody,
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            AcceptsReturn = false,
        };

        // These theme resources are set on the field alone, so it shows no background or border in
        // any state and the pixel box behind it shows through.
        string[] transparent = { "TextControlBackground", "TextControlBackgroundPointerOver",
            "TextControlBackgroundFocused", "TextControlBackgroundDisabled",
            "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
            "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled" };
        foreach (string key in transparent)
        {
            field.Resources[key] = Brushes.Transparent;
        }
        string[] ink = { "TextControlForeground", "TextControlForegroundPointerOver",
            "TextControlForegroundFocused", "TextControlForegroundDisabled" };
        foreach (string key in ink)
        {
            field.Resources[key] = PixelPaint.Brush(Arcade.Ink);
        }
        field.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        field.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        field.Foreground = PixelPaint.Brush(Arcade.Ink);
        // Typing goes to the session first and then Sync runs. When Sync set the text, the guard
        // returns early; without it SetTyped would be called again from inside Sync.
        field.TextChanged += (_, _) =>
        {
            if (syncing)
            {
                return;
            }
            session.SetTyped(field.Text ?? "");
            Sync();
        };
        // The handler is on the tunnel route, so it sees Enter before the text box does. Marking
        // it handled keeps the key from reaching the box.
        field.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                session.Submit();
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        placeholder = new TextBlock
        {
            Text = "Type the word",
            FontFamily = ArcadeFonts.ArcadeBody,
            FontSize = 18,
            Foreground = PixelPaint.Brush(Arcade.InkSoft),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsHitTestVisible = false,
        };

        // The placeholder and field share one panel, so the hint sits behind the transparent field
        // and shows through it.
        Panel fieldInner = new()
        {
            Children = { placeholder, field },
        };
        // Sync moves the field sideways to shake it by changing this TranslateTransform. It tests
        // for that type, so putting another transform here would stop the shake.
        fieldBox = new PixelPanelBox(fieldInner, Arcade.BevelLight, Arcade.Outline, false, true, 2)
        {
            Padding = new Thickness(16, 12),
            RenderTransform = new TranslateTransform(),
        };

        buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        buttons.Children.Add(new PixelLabelButton("Shuffle", PixelButtonKind.Bad, 2, null,
            () => session.ShuffleTiles()));
        buttons.Children.Add(new PixelLabelButton("Skip -3s", PixelButtonKind.Bad, 2, null,
            () => session.Skip()));
        buttons.Children.Add(new PixelLabelButton("Enter", PixelButtonKind.Good, 2, null,
            () => session.Submit()));

        controls = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
            Spacing = 12,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children = { fieldBox, buttons },
        };

        Children.Add(new Panel
        {
            Width = 440,
            Height = 636,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Margin = new Thickness(100, 0, 0, 0),
            Children = { controls },
        });

        Sync();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Subscribing on attach and unsubscribing on detach means the session's event stops
        // pointing at a view that has left the tree.
        session.PropertyChanged += Changed;
        Sync();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        session.PropertyChanged -= Changed;
        base.OnDetachedFromVisualTree(e);
    }

    void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Sync();
    }

    /// <summary>
    /// Each write here is guarded or can be repeated, so calling Sync many times is harmless. It
    /// runs at construction, on attach, after typing and on every session property change.
    /// </summary>
    void Sync()
    {
        canvas.InvalidateVisual();
        controls.Opacity = session.Phase == GamePhase.Playing ? 1 : 0;

        bool enabled = session.AsleepAt == null;
        // The text is written back only when it differs, such as when the session clears or
        // changes the word. The caret then goes to the end.
        if (field.Text != session.Typed)
        {
            syncing = true;
            field.Text = session.Typed;
            field.CaretIndex = session.Typed.Length;
            syncing = false;
        }
        field.IsEnabled = enabled;
        buttons.IsEnabled = enabled;
        placeholder.IsVisible = session.Typed.Length == 0 && session.Phase == GamePhase.Playing;

        // A shake lasts 0.4 seconds after ShakeAt. During that time the outline turns to the bad
        // colour and the box jitters.
        double shake = session.Elapsed - session.ShakeAt;
        bool shaking = shake < 0.4;
        Paint outline = shaking ? Arcade.Bad : Arcade.Outline;
        if (fieldBox.Outline != outline)
        {
            fieldBox.Outline = outline;
            fieldBox.InvalidateVisual();
        }
        // The jitter decays to zero and snaps to even pixels. At shake = 0.1: sin(6) ≈ -0.279,
        // times 4, times 0.75 gives -0.84. That rounds to -1 and doubles to -2.
        double offset = shaking ? Math.Round(Math.Sin(shake * 60) * 4 * (1 - shake / 0.4), MidpointRounding.AwayFromZero) * 2 : 0;
        if (fieldBox.RenderTransform is TranslateTransform transform && transform.X != offset)
        {
            transform.X = offset;
        }

        // Focus is asked for once per new token, and only while playing and awake. Posting it to
        // the dispatcher runs it after the current work, not inside Sync.
        if (session.FocusToken != focusToken)
        {
            focusToken = session.FocusToken;
            if (session.Phase == GamePhase.Playing && enabled)
            {
                Dispatcher.UIThread.Post(() => field.Focus());
            }
        }
    }
}

/// <summary>
/// The arena draws: the day-to-night sky, FenneFen at the centre, the timer bar and the tiles in the air.
/// </summary>
sealed partial class ScrambleArena : PixelControl
{
    static readonly Color TileFace = ColorExtensions.Hex(0xFFF3D6u);
    static readonly Color TileFaceDark = ColorExtensions.Hex(0xF0DDB4u);
    static readonly Color TileSide = ColorExtensions.Hex(0xD9AC72u);
    static readonly Color TileLine = ColorExtensions.Hex(0x5A3E2Bu);
    static readonly Color TileInk = ColorExtensions.Hex(0x66422Au);
    static readonly Color Night = ColorExtensions.Hex(0x14263Au);

    readonly ScrambleSession session;

    public ScrambleArena(ScrambleSession session)
    {
        this.session = session;
        Width = session.Arena.Width;
        Height = session.Arena.Height;
    }

    /// <summary>
    /// Returning false lets pointer input pass through to the controls laid over the arena.
    /// </summary>
    public override bool HitTest(Point point)
    {
        return false;
    }

    /// <summary>
    /// Layers go back to front, so tiles and effects paint over the pet and the sky.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        Size size = session.Arena;
        DrawSky(context, size);
        DrawTimer(context, size);
        DrawFenneFen(context);
        DrawTiles(context);
        DrawEffects(context);
    }

    /// <summary>
    /// Linear blend: t = 0 gives a, t = 1 gives b, and alpha is always opaque.
    /// </summary>
    static Color Mix((double r, double g, double b) a, (double r, double g, double b) b, double t)
    {
        return ColorExtensions.Rgb(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, 1);
    }

    /// <summary>The sky darkens toward night as sleepiness grows; past halfway the stars come out.</summary>
    void DrawSky(DrawingContext context, Size size)
    {
        double sleepiness = session.Sleepiness;
        // Both ends of the gradient darken as sleepiness goes from 0 to 1. At 1 the day colour is
        // (0.10, 0.16, 0.30).
        var day = (r: 0.62 - 0.52 * sleepiness, g: 0.80 - 0.64 * sleepiness, b: 0.98 - 0.68 * sleepiness);
        var dusk = (r: 0.98 - 0.76 * sleepiness, g: 0.88 - 0.58 * sleepiness, b: 0.78 - 0.42 * sleepiness);
        // There are six bands 64 high. The last one stretches from 320 to the ground at 380. Band
        // i blends at (i + 0.5) / 6, so the top is about 8% dusk and the bottom about 92%.
        for (int i = 0; i < 6; i++)
        {
            double y = i * 64;
            double height = i == 5 ? 380 - y : 64;
            context.Fill(new Rect(0, y, size.Width, height), Mix(day, dusk, (i + 0.5) / 6));
        }
        if (sleepiness > 0.5)
        {
            // Star positions come from the index, so they don't move between frames: x from 10 to
            // 629, y from 30 to 229. Every half second a rotating third of them dims to 0.4.
            for (int i = 0; i < 26; i++)
            {
                double x = (i * 131) % 620 + 10;
                double y = (i * 71) % 200 + 30;
                double phase = (int)(session.Elapsed * 2 + i) % 3 == 0 ? 0.4 : 1;
                // Star alpha ramps from 0 at sleepiness 0.5 to full at 1.
                double alpha = (sleepiness - 0.5) * 2 * phase;
                context.Fill(new Rect(x, y, 2, 2), Colors.White.Opacity(alpha));
            }
        }
        // The sun sinks in even pixel steps, from y 70 at sleepiness 0 to 400 at 1. Its centre, 24
        // lower, then lies under the ground, which is painted after it.
        double sunY = PixelBoxes.Round((70 + sleepiness * 330) / 2) * 2;
        Color sun = ColorExtensions.Rgb(1, 0.85 - 0.3 * sleepiness, 0.4, 1);
        context.Fill(Disc(new Point(598, sunY + 24), 23, 4), sun.Opacity(1 - sleepiness * 0.6));
        context.Fill(new Rect(0, 380, size.Width, 60), ColorExtensions.Rgb(0.4 - 0.25 * sleepiness, 0.62 - 0.4 * sleepiness, 0.4 - 0.15 * sleepiness, 1));
        context.Fill(new Rect(0, 380, size.Width, 4), ColorExtensions.Rgb(0.48 - 0.28 * sleepiness, 0.7 - 0.44 * sleepiness, 0.44 - 0.16 * sleepiness, 1));
    }

    void DrawTimer(DrawingContext context, Size size)
    {
        Rect bar = new(20, 14, size.Width - 40, 16);
        context.DrawBox(bar, 2, Arcade.PaperDeep, Arcade.Outline, null, null);
        Rect fill = bar.Deflate(4);
        // A full bar means 30 seconds. The width is floored to a multiple of 4 to keep pixel
        // steps.
        double fraction = Math.Min(1, session.TimeLeft / 30);
        Color colour = session.TimeLeft > 5 ? Arcade.Ink : Arcade.Bad;
        double width = Math.Floor(fill.Width * fraction / 4) * 4;
        if (width > 0)
        {
            context.Fill(new Rect(fill.X, fill.Y, width, fill.Height), colour);
        }
        // Time above 30 shows as a thin paper-coloured stripe inside the full bar. For example, 45
        // seconds left draws a stripe across half the bar.
        if (session.TimeLeft > 30)
        {
            double extra = session.TimeLeft - 30;
            double extraFraction = extra / 30;
            double stripeWidth = Math.Floor(fill.Width * extraFraction / 4) * 4;
            context.Fill(new Rect(fill.X, fill.Y + 2, stripeWidth, 4), Arcade.PaperDeep);
        }
        Color timerInk = session.Sleepiness < 0.45 ? Night : Colors.White;
        // Ceiling, so 0.2 seconds left still reads 1s until time runs out.
        context.DrawPixelText($"{(int)Math.Ceiling(session.TimeLeft)}s", new Point(size.Width / 2, 46), 2, timerInk);
        // For 1.4 seconds after a level change, the label sits on a paper badge. After that it
        // goes back to plain text in the timer ink.
        if (session.Elapsed - session.LevelAt < 1.4)
        {
            string lifeline = $"Level {session.Level}";
            int labelWidth = PixelFont.Width(lifeline) * 2 + 20;
            context.DrawPixelBox(new Rect(20, 34, labelWidth, 26), 2, Arcade.Paper,
                null, true, null, null, true);
            context.DrawPixelText(lifeline, new Point(30, 47), 2, Arcade.Ink, UnitPoint.Leading);
        }
        else
        {
            context.DrawPixelText($"Level {session.Level}", new Point(22, 46), 2, timerInk, UnitPoint.Leading);
        }
    }

    void DrawFenneFen(DrawingContext context)
    {
        // Two stacked rectangle pairs form a stepped shadow and a lighter cushion under the feet.
        Point feet = new(320, 112);
        context.Fill(new List<Rect>
        {
            new(feet.X - 44, feet.Y + 30, 88, 22),
            new(feet.X - 56, feet.Y + 36, 112, 10),
        }, ColorExtensions.Hex(0x8F84B8u));
        context.Fill(new List<Rect>
        {
            new(feet.X - 40, feet.Y + 28, 80, 12),
            new(feet.X - 50, feet.Y + 32, 100, 6),
        }, ColorExtensions.Hex(0xC4BCE3u));
        BuddyDrawing.DrawBuddy(context, session.Pose(), feet, 5, true, session.Look, 0, 1, false, 1, null, 0);
        if (session.ShowsZs)
        {
            for (int i = 0; i < 3; i++)
            {
                // The three Zs are a third of a cycle apart, and each cycle takes about 1.43
                // seconds. Each one drifts up and right while wobbling. It grows in half-steps
                // from 1.5 to 3 and fades in and out with sin(t·π).
                double t = (session.Elapsed * 0.7 + i / 3.0) % 1;
                double x = feet.X + 50 + t * 40 + Math.Sin(t * 6 + i) * 6;
                double y = feet.Y - 20 - t * 60;
                double glyph = 1.5 + Math.Floor(t * 4) * 0.5;
                using (context.PushOpacity(Math.Sin(t * Math.PI)))
                {
                    context.DrawPixelText("Z", new Point(x, y), glyph, Colors.White, null, Night.Opacity(0.4));
                }
            }
        }
    }

    /// <summary>
    /// An unpressed tile first gets a side slab 4 pixels lower, so the face looks raised. A pressed
    /// tile draws the face alone.
    /// </summary>
    static void DrawTile(char letter, Rect rect, bool pressed, DrawingContext context)
    {
        if (!pressed)
        {
            context.DrawBox(rect.Translate(new Vector(0, 4)), 2, TileSide, TileLine, null, null);
        }
        context.DrawBox(rect, 2, TileFace, TileLine, Colors.White, TileFaceDark);
        context.DrawPixelText(letter.ToString(), new Point(rect.Center.X, rect.Center.Y + 1), 4, TileInk);
    }

    /// <summary>
    /// The word's tiles in a row: tiles already typed sit pressed 4 pixels down, and hint tiles get
    /// a gold ring.
    /// </summary>
    void DrawTiles(DrawingContext context)
    {
        bool[] used = session.UsedMask;
        List<int> hints = session.HintTiles;
        for (int i = 0; i < session.Letters.Length; i++)
        {
            Point center = ScrambleLayout.TileCenter(i, session.Letters.Length);
            Size size = ScrambleLayout.TileSize;
            Rect rect = new(center.X - size.Width / 2, center.Y - size.Height / 2 + (used[i] ? 4 : 0), size.Width, size.Height - 4);
            if (hints.Contains(i))
            {
                context.DrawBox(rect.Inflate(4), 2, Arcade.Gold, TileLine, null, null);
            }
            DrawTile(session.Letters[i], rect, used[i], context);
        }
    }

    /// <summary>Solved tiles are tossed up and fall away as they fade; the popups rise above the critter.</summary>
    void DrawEffects(DrawingContext context)
    {
        foreach (ScrambleSession.Floater floater in session.Floaters)
        {
            // The tile path is a toss: up at 140 px/s with a 320 px/s² pull down. It peaks near
            // age 0.44 s, about 31 px up, and is fully faded at 0.8 s.
            double age = session.Elapsed - floater.Born;
            Point at = new(floater.Start.X + floater.Drift * age, floater.Start.Y - 140 * age + 160 * age * age);
            Rect tile = new(at.X - 22, at.Y - 24, 44, 46);
            Point center = tile.Center;
            // The translate, rotate, translate order spins the tile about its own centre, by Drift
            // × age × 3 degrees.
            using (context.PushOpacity(Math.Max(0, 1 - age / 0.8)))
            using (context.PushTransform(Matrix.CreateTranslation(-center.X, -center.Y)
                * Matrix.CreateRotation(floater.Drift * age * 3 * Math.PI / 180)
                * Matrix.CreateTranslation(center.X, center.Y)))
            {
                DrawTile(floater.Letter, tile, false, context);
            }
        }
        foreach (ScrambleSession.Popup popup in session.Popups)
        {
            double age = session.Elapsed - popup.Born;
            // Popups older than 1.3 seconds are skipped here but not removed from the list.
            if (age >= 1.3)
            {
                continue;
            }
            // Popups rise 22 px a second in 4-pixel steps. At age 1 the rise is floor(5.5) × 4 =
            // 20.
            double rise = Math.Floor(age * 22 / 4) * 4;
            double y = 160 - rise;
            double halfWidth = PixelBoxes.Round((PixelFont.Width(popup.Text) * 2 + 24) / 2.0);
            // The centre is held between 470 and 626 minus the half width, and never left of 392
            // plus the half width. A half width of 40 gives 470, and 100 gives 492.
            double x = Math.Min(626 - halfWidth, Math.Max(470, 392 + halfWidth));
            Rect box = new(x - halfWidth, y - 15, halfWidth * 2, 30);
            context.DrawPixelBox(box, 2, Arcade.Paper, null, true, null, null, true);
            context.DrawPixelText(popup.Text, new Point(x, y), 2, popup.Color);
        }
    }

    /// <summary>
    /// Builds a pixel disc from horizontal strips. Each strip's half width comes from the circle at
    /// the strip's middle and is rounded to whole steps. With radius 23 and step 4, the top strip
    /// (d = -21) gets half width 8, and there are 12 strips.
    /// </summary>
    static List<Rect> Disc(Point center, double radius, double step)
    {
        List<Rect> rows = new();
        for (double dy = -radius; dy < radius; dy += step)
        {
            double d = dy + step / 2;
            double half = PixelBoxes.Round(Math.Sqrt(Math.Max(0, radius * radius - d * d)) / step) * step;
            if (half > 0)
            {
                rows.Add(new Rect(center.X - half, center.Y + dy, half * 2, step));
            }
        }
        return rows;
    }
}

/// <summary>Small helpers for the many notched (8-bit chunky) rectangles the rooms are made of.</summary>
static class PixelBoxes
{
    /// <summary>
    /// Midpoint rounding goes away from zero, so 2.5 becomes 3 and not the banker's 2.
    /// </summary>
    public static double Round(double value)
    {
        return Math.Round(value, MidpointRounding.AwayFromZero);
    }

    public static void Fill(DrawingContext context, Rect rect, Color color)
    {
        // Fully transparent colours and empty or negative rectangles draw nothing.
        if (color.A == 0 || rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }
        context.FillRectangle(PixelPaint.Brush(color), rect);
    }

    public static void Fill(DrawingContext context, List<Rect> rects, Color color)
    {
        if (color.A == 0 || rects.Count == 0)
        {
            return;
        }
        // Opaque rectangles are filled one by one. Translucent ones are merged into one NonZero
        // geometry, so overlaps are filled once and don't get darker.
        if (color.A == 255)
        {
            IBrush solid = PixelPaint.Brush(color);
            foreach (Rect rect in rects)
            {
                context.FillRectangle(solid, rect);
            }
            return;
        }
        GeometryGroup group = new() { FillRule = FillRule.NonZero };
        foreach (Rect rect in rects)
        {
            group.Children.Add(new RectangleGeometry(rect));
        }
        context.DrawGeometry(PixelPaint.Brush(color), null, group);
    }

    public static void DrawBox(DrawingContext context, Rect rect, double px, Color fill, Color outline,
        Color? light, Color? dark, bool drop = false)
    {
        IBrush outlineBrush = PixelPaint.Brush(outline);
        // The drop shadow is the same notched shape in the outline colour, shifted down by one
        // pixel unit.
        if (drop)
        {
            context.DrawGeometry(outlineBrush, null,
                PixelBox.Notched(rect.Translate(new Vector(0, px)), px));
        }
        // The notched outline shape is filled whole, and then the inner rectangle, deflated by px,
        // paints over it. That leaves a px-wide border. The optional light and dark rows are px
        // high at the inner top and bottom.
        context.DrawGeometry(outlineBrush, null, PixelBox.Notched(rect, px));
        Rect inner = rect.Deflate(px);
        Fill(context, inner, fill);
        if (light != null)
        {
            Fill(context, new Rect(inner.X, inner.Y, inner.Width, px), light.Value);
        }
        if (dark != null)
        {
            Fill(context, new Rect(inner.X, inner.Bottom - px, inner.Width, px), dark.Value);
        }
    }
}
