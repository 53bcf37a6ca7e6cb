/*
 * The chat popup's small controls: ChatIcon draws each ChatIconKind from nine-by-nine pixel rows in
 * one colour; HeaderButton and HeaderGlyphButton are the header's icon buttons; ChatAvatar shows
 * the critter in a round badge; CircleButton is the round camera, send and remove button;
 * BubbleBackground paints the popup's rounded body with its tail; EarlierMessagesButton reveals
 * the hidden older messages; Spinner turns while a capture runs. Easing holds the curves the
 * chat's animations share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

public static class ChatEasing
{
    public static double EaseIn(double t) => t * t * t;
    public static double EaseOut(double t) => 1 - Math.Pow(1 - t, 3);
    public static double EaseInOut(double t) => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
}

public static class LogicalTreeSearch
{
    public static IEnumerable<T> GetLogicalDescendantsOf<T>(this ILogical root) =>
        root.GetLogicalDescendants().OfType<T>();
}

/// <summary>One chat glyph, drawn from pixel rows scaled to its size.</summary>
public sealed class ChatIcon : Control
{
    private static readonly Dictionary<ChatIconKind, string[]> Rows = new()
    {
        [ChatIconKind.SquarePencil] = ["......###", "#####.#.#", "#...#.##.", "#..#.##.#", "#.#.##..#", "#.###...#", "#.......#", "#.......#", "#########"],
        [ChatIconKind.Storefront] = ["#########", "#.#.#.#.#", "#########", ".#.....#.", ".#.###.#.", ".#.#.#.#.", ".#.#.#.#.", ".#.#.#.#.", "#########"],
        [ChatIconKind.GameController] = [".........", ".#######.", "#.#.....#", "###..#.##", "#.#.#.#.#", "#....#..#", "#.......#", ".##...##.", "........."],
        [ChatIconKind.Gear] = ["...#.#...", ".#.###.#.", "..#####..", "###...###", "..#...#..", "###...###", "..#####..", ".#.###.#.", "...#.#..."],
        [ChatIconKind.XMark] = ["#.......#", ".#.....#.", "..#...#..", "...#.#...", "....#....", "...#.#...", "..#...#..", ".#.....#.", "#.......#"],
        [ChatIconKind.VideoSlash] = ["#........", ".#.......", "#######.#", "#..#..###", "#...#.###", "#....####", "#######.#", ".......#.", "........#"],
        [ChatIconKind.Camera] = [".........", "...###...", "#########", "#...#...#", "#..#.#..#", "#...#...#", "#.......#", "#########", "........."],
        [ChatIconKind.CameraFill] = [".........", "...###...", "#########", "####.####", "###...###", "####.####", "#########", "#########", "........."],
        [ChatIconKind.ArrowUp] = ["....#....", "...###...", "..#####..", ".##.#.##.", "#...#...#", "....#....", "....#....", "....#....", "....#...."],
        [ChatIconKind.StopFill] = [".........", ".........", "..#####..", "..#####..", "..#####..", "..#####..", "..#####..", ".........", "........."],
        [ChatIconKind.ChevronDown] = [".........", ".........", "#.......#", ".#.....#.", "..#...#..", "...#.#...", "....#....", ".........", "........."],
        [ChatIconKind.ExclamationCircle] = ["..#####..", ".#..#..#.", "#...#...#", "#...#...#", "#...#...#", "#.......#", "#...#...#", ".#.....#.", "..#####.."],
        [ChatIconKind.Photo] = ["#########", "#.......#", "#.##....#", "#.##....#", "#...#...#", "#..###..#", "#.#####.#", "#########", "........."],
        [ChatIconKind.PhotoBadgePlus] = ["......#..", "#####.###", "#......#.", "#.##....#", "#...#...#", "#..###..#", "#.#####.#", "#########", "........."],
    };

    private readonly ChatIconKind kind;
    private readonly Color color;

    public ChatIcon(ChatIconKind kind, double size, Color color)
    {
        this.kind = kind;
        this.color = color;
        Width = size;
        Height = size;
        IsHitTestVisible = false;
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
    }

    public ChatIconKind Kind => kind;

    public override void Render(DrawingContext context) =>
        PixelDrawing.DrawPixels(context, Rows[kind], default, Width / 9, false, key => key == '#' ? color : null);
}

/// <summary>A crossed-out eye, for the invisibility toggle.</summary>
public sealed class EyeOffGlyph : Control
{
    private static readonly string[] Rows = ["#.........", ".#.####...", "#.#....#..", "#..#.##.#.", "#.#.###..#", "#..#.#..#.", ".#..#..#..", "..####.#..", "........#."];
    private readonly double px;
    private readonly Color color;

    public EyeOffGlyph(double px, Color color)
    {
        this.px = px;
        this.color = color;
        Width = 10 * px;
        Height = 9 * px;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context) =>
        PixelDrawing.DrawPixels(context, Rows, default, px, false, key => key == '#' ? color : null);
}

/// <summary>A square header button holding one icon, tinted while hovered.</summary>
public sealed class HeaderButton : PlainButton
{
    public HeaderButton(ChatIconKind symbol, bool roomy, string title, Action action)
        : base(new ChatIcon(symbol, 14, ChatTheme.Secondary) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, action)
    {
        Symbol = symbol;
        Width = roomy ? 28 : 24;
        Height = 28;
        CornerRadius = new CornerRadius(6);
        AutomationProperties.SetName(this, title);
    }

    public ChatIconKind Symbol { get; }

    protected override void HoverChanged() =>
        Background = IsHovering ? ChatTheme.Brush(ChatTheme.Primary.Opacity(0.08)) : Brushes.Transparent;
}

/// <summary>A header toggle whose glyph takes the tint, on a tinted ground, while it is on.</summary>
public sealed class HeaderGlyphButton : PlainButton
{
    private readonly bool on;
    private readonly Color tint;

    public HeaderGlyphButton(string label, bool on, Color tint, Func<Color, Control> glyph, Action action)
        : base(new Panel(), action)
    {
        this.on = on;
        this.tint = tint;
        var face = glyph(on ? tint : ChatTheme.Secondary);
        face.HorizontalAlignment = HorizontalAlignment.Center;
        face.VerticalAlignment = VerticalAlignment.Center;
        Child = face;
        Width = 26;
        Height = 28;
        CornerRadius = new CornerRadius(6);
        AutomationProperties.SetName(this, label);
        HoverChanged();
    }

    protected override void HoverChanged() =>
        Background = ChatTheme.Brush(on ? tint.Opacity(0.15) : IsHovering ? ChatTheme.Primary.Opacity(0.08) : Colors.Transparent);
}

/// <summary>The critter in a round badge; with ears drawn it may poke out of the circle.</summary>
public sealed class ChatAvatar : Control
{
    private readonly ChatTheme theme;
    private readonly bool drawEars;

    public ChatAvatar(double size, ChatTheme theme, bool drawEars = false)
    {
        this.theme = theme;
        this.drawEars = drawEars;
        Width = size;
        Height = size;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        var box = new Rect(Bounds.Size);
        context.DrawEllipse(ChatTheme.Brush(theme.Tint.Opacity(0.15)), null, box);
        var pose = new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile };
        double cell = box.Width / BuddySprite.Columns * 0.9;
        using (drawEars ? null : (IDisposable)context.PushGeometryClip(new EllipseGeometry(box)))
            BuddyDrawing.DrawBuddy(context, pose, box.Center, cell, true, theme.Look);
    }
}

/// <summary>
/// A round button: Fill paints the circle, Content sits in its middle, inset by Padding. Click runs
/// when it is pressed and released inside while enabled.
/// </summary>
public sealed class CircleButton : PlainButton
{
    private readonly Ellipse circle = new();
    private readonly Panel slot = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Carries the press from the base button to Click, which the base call cannot name.</summary>
    private sealed class Relay { public Action? Fire; }

    public CircleButton(double size) : this(size, new Relay()) { }

    private CircleButton(double size, Relay relay) : base(new Panel(), () => relay.Fire?.Invoke())
    {
        relay.Fire = () => Click?.Invoke();
        Width = size;
        Height = size;
        CornerRadius = new CornerRadius(size / 2);
        var face = (Panel)Child!;
        face.Children.Add(circle);
        face.Children.Add(slot);
    }

    public event Action? Click;

    public Color Fill { set => circle.Fill = ChatTheme.Brush(value); }

    public Control Content
    {
        set
        {
            slot.Children.Clear();
            slot.Children.Add(value);
        }
    }

    public new Thickness Padding { get => slot.Margin; set => slot.Margin = value; }
}

/// <summary>The popup's body: a rounded card with a tail on one side, pointing at the critter.</summary>
public sealed class BubbleBackground : Control
{
    public bool TailOnLeft { get; set; }
    public ChatTheme? Theme { get; set; }

    public BubbleBackground() => IsHitTestVisible = false;

    public override void Render(DrawingContext context)
    {
        if (Theme is not { } theme) return;
        double w = Bounds.Width, h = Bounds.Height, tail = ChatView.TailWidth;
        var body = TailOnLeft ? new Rect(tail, 0, w - tail, h) : new Rect(0, 0, w - tail, h);
        var point = h - ChatView.TailFromBottom;
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            double edge = TailOnLeft ? body.Left : body.Right, tip = TailOnLeft ? 0 : w;
            g.BeginFigure(new Point(edge, point - 10), true);
            g.LineTo(new Point(tip, point));
            g.LineTo(new Point(edge, point + 6));
            g.EndFigure(true);
        }
        var fill = ChatTheme.Brush(theme.Paper);
        var pen = new Pen(ChatTheme.Brush(theme.Rule), 1);
        context.DrawRectangle(fill, pen, body, 14, 14);
        context.DrawGeometry(fill, pen, geometry);
        // Covers the stroke where the tail meets the body, so the two read as one shape.
        double seam = TailOnLeft ? body.Left : body.Right - 1.5;
        context.FillRectangle(fill, new Rect(seam, point - 9, 1.5, 14));
    }
}

/// <summary>The row above the shown messages that brings back the older ones.</summary>
public sealed class EarlierMessagesButton : PlainButton
{
    public EarlierMessagesButton(int count, ChatTheme theme, Action show)
        : base(new TextBlock
        {
            Text = count == 1 ? "Show 1 earlier message" : $"Show {count} earlier messages",
            FontFamily = ChatFonts.System,
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Foreground = ChatTheme.Brush(theme.Tint),
        }, show)
    {
        Count = count;
        HorizontalAlignment = HorizontalAlignment.Center;
        Padding = new Thickness(10, 4);
        CornerRadius = new CornerRadius(10);
        Background = ChatTheme.Brush(theme.Tint.Opacity(0.1));
    }

    public int Count { get; }
}

/// <summary>A turning arc, redrawn about thirty times a second while on screen.</summary>
public sealed class Spinner : Control
{
    private readonly Color color;
    private readonly DispatcherTimer timer;

    public Spinner(double size, Color color)
    {
        this.color = color;
        Width = size;
        Height = size;
        IsHitTestVisible = false;
        timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 30), DispatcherPriority.Render, (_, _) => InvalidateVisual());
        AttachedToVisualTree += (_, _) => timer.Start();
        DetachedFromVisualTree += (_, _) => timer.Stop();
    }

    public override void Render(DrawingContext context)
    {
        double r = Width / 2 - 1, start = ReferenceClock.Seconds * Math.PI * 2;
        var center = new Point(Width / 2, Height / 2);
        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(center + new Vector(Math.Cos(start), Math.Sin(start)) * r, false);
            g.ArcTo(center + new Vector(Math.Cos(start + 4.5), Math.Sin(start + 4.5)) * r, new Size(r, r), 0, true, SweepDirection.Clockwise);
            g.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(ChatTheme.Brush(color), 1.5, lineCap: PenLineCap.Round), arc);
    }
}
