/*
 * What the two quiz games (trivia and 20 Questions) share: QuizText asks the chat backend with a
 * time limit and picks replies apart, SlowReplyException marks a reply that took too long,
 * QuizBuddy draws the pet with a pose and hop from its session, QuizField is the one-line text box
 * the boards reuse across rebuilds, and ThinkingDots bounce while a reply is on its way. The buddy
 * and the dots tick their own redraws while on screen, since the quiz sessions run no frame loop
 * of their own.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>A game reply that did not arrive within its limit.</summary>
public sealed class SlowReplyException : Exception
{
    public SlowReplyException() : base("The reply took too long.") { }
}

public static class QuizText
{
    /// <summary>
    /// Asks the backend once; past the limit the request is cancelled and SlowReplyException is
    /// thrown, while a cancel from the caller's token passes through as it is.
    /// </summary>
    public static async Task<string> AskQuick(ChatBackend backend, string prompt, string system,
        TimeSpan limit, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(limit);
        try
        {
            return await backend.Ask(prompt, system, timeout.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new SlowReplyException();
        }
    }

    /// <summary>
    /// Failures that asking again straight away cannot fix: no backend, a spent allowance, a
    /// refusal or a request too long to send.
    /// </summary>
    public static bool IsHopeless(Exception error) => error is ProxyChatBackend.FailureException
    {
        Failure: ProxyChatBackend.Failure.NotConfigured or ProxyChatBackend.Failure.DailyLimit
            or ProxyChatBackend.Failure.IpDailyLimit or ProxyChatBackend.Failure.BusyToday
            or ProxyChatBackend.Failure.OutOfCredit or ProxyChatBackend.Failure.TooLong
            or ProxyChatBackend.Failure.Refused
    };

    /// <summary>From the first '{' to the last '}', or null when there is no such pair.</summary>
    public static string? ObjectSlice(string? text)
    {
        if (text is null) return null;
        int start = text.IndexOf('{'), end = text.LastIndexOf('}');
        return start >= 0 && end > start ? text[start..(end + 1)] : null;
    }

    /// <summary>Text elements, so an emoji counts as one.</summary>
    public static int Count(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>The first max text elements of the text.</summary>
    public static string Prefix(string text, int max)
    {
        var info = new StringInfo(text);
        return info.LengthInTextElements <= max ? text : info.SubstringByTextElements(0, max);
    }

    /// <summary>Wrapping body text in the system font.</summary>
    public static TextBlock Body(string text, double size, FontWeight weight, Paint color,
        TextAlignment alignment = TextAlignment.Left) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        Foreground = PixelPaint.Brush(color.Resolve()),
        TextAlignment = alignment,
        TextWrapping = TextWrapping.Wrap,
    };
}

/// <summary>The pet in a quiz, posed by its session and redrawn about twenty times a second.</summary>
public sealed class QuizBuddy : PixelControl
{
    private readonly GameSession session;
    private readonly double cell;
    private readonly Func<double, double, BuddyPose> pose;
    private readonly Func<double, double>? hop;
    private readonly double born = GameSession.Uptime;
    private readonly DispatcherTimer timer;

    public QuizBuddy(GameSession session, double cell, Func<double, double, BuddyPose> pose,
        Func<double, double>? hop = null)
    {
        this.session = session;
        this.cell = cell;
        this.pose = pose;
        this.hop = hop;
        var size = BuddySprite.SizeFor(cell);
        // Room above the sprite for a hop of up to two cells.
        Width = size.Width;
        Height = size.Height + cell * 2;
        timer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Render, (_, _) => InvalidateVisual());
        AttachedToVisualTree += (_, _) => timer.Start();
        DetachedFromVisualTree += (_, _) => timer.Stop();
    }

    public override void Render(DrawingContext context)
    {
        double now = GameSession.Uptime;
        double lift = hop?.Invoke(now) ?? 0;
        var size = BuddySprite.SizeFor(cell);
        BuddyDrawing.DrawBuddy(context, pose(now, now - born),
            new Point(size.Width / 2, cell * 2 + size.Height / 2 - lift), cell, true, session.Look);
    }
}

/// <summary>
/// A one-line text box with a placeholder. Every edit goes to the change callback and Enter to the
/// submit callback; the boards keep one and move it between rebuilds.
/// </summary>
public sealed class QuizField : Border
{
    private readonly TextBox box;

    public QuizField(string placeholder, Action<string> changed, Action submit)
    {
        box = new TextBox
        {
            PlaceholderText = placeholder,
            FontSize = 14,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        box.TextChanged += (_, _) => changed(box.Text ?? "");
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            submit();
        };
        Child = box;
        BorderThickness = new Thickness(2);
        Padding = new Thickness(6, 2);
        Recolor();
    }

    public string Text
    {
        get => box.Text ?? "";
        set => box.Text = value;
    }

    public void Recolor()
    {
        Background = PixelPaint.Brush(Arcade.PaperDeep);
        BorderBrush = PixelPaint.Brush(Arcade.Outline);
        box.Foreground = PixelPaint.Brush(Arcade.Ink);
    }

    /// <summary>Focuses the box a beat later, once the new layout is on screen.</summary>
    public void FocusSoon() => DispatcherTimer.RunOnce(() => box.Focus(), TimeSpan.FromMilliseconds(150));

    /// <summary>Leaves whatever panel holds it, so a rebuilt view can take it.</summary>
    public void Detach() => (Parent as Panel)?.Children.Remove(this);
}

/// <summary>Three dots that rise one after another while a reply is on its way.</summary>
public sealed class ThinkingDots : PixelControl
{
    private readonly double dot;
    private readonly DispatcherTimer timer;

    public ThinkingDots(double dot = 6)
    {
        this.dot = dot;
        Width = dot * 5;
        Height = dot * 2;
        timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Render, (_, _) => InvalidateVisual());
        AttachedToVisualTree += (_, _) => timer.Start();
        DetachedFromVisualTree += (_, _) => timer.Stop();
    }

    public override void Render(DrawingContext context)
    {
        // One dot is up for a third of each 0.9 s cycle, left to right.
        int up = (int)(GameSession.Uptime / 0.3) % 3;
        for (int i = 0; i < 3; i++)
            context.FillRectangle(PixelPaint.Brush(Arcade.InkSoft),
                new Rect(i * dot * 2, i == up ? 0 : dot, dot, dot));
    }
}
